/*
 * Tests SecureFileUtility against real directories in a fresh temporary folder per test, making
 * symbolic links through libc's symlink, so a Unix-like system is needed. SecureFileUtility keeps
 * exceptions, messages and mitigation in static state that outlives a test, so the constructor
 * reads them out first and later counts reflect only the current test. Results are checked through
 * RecordingLog by line prefix, because the utility reports what it did through the logger. The
 * watcher test polls that log, since new links are deleted after SecureDirectoryTree has returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Torritix.Obviria.Logger;
using Xunit;

namespace Torritix.Obviria.ServiceShell.Configuration.Tests
{
    public class SecureFileUtilityTests : IDisposable
    {
        /// <summary>
        /// Keeps each call as a level word plus the message and drops any exception. Add and Has
        /// lock the list because the watcher test polls it while the utility may be logging at the
        /// same time.
        /// </summary>
        private class RecordingLog : ILog
        {
            public readonly List<string> Lines = new List<string>();

            public void Debug(string message, Exception exception = null) { Add("DEBUG " + message); }
            public void Info(string message) { Add("INFO " + message); }
            public void Warn(string message) { Add("WARN " + message); }
            public void Error(string message, Exception exception = null) { Add("ERROR " + message); }

            private void Add(string line)
            {
                lock (Lines) Lines.Add(line);
            }

            public bool Has(string start)
            {
                lock (Lines) return Lines.Any(line => line.StartsWith(start));
            }
        }

        /// <summary>
        /// Returns 0 on success, and Link asserts that, so a failed link stops the test at once.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string link);

        /// <summary>
        /// Each test gets a new folder, because xUnit builds the class once for each test, and
        /// Dispose deletes the folder with its contents.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "obviria-secure-" + Guid.NewGuid().ToString("N"));
        private readonly RecordingLog _log = new RecordingLog();

        public SecureFileUtilityTests()
        {
            Directory.CreateDirectory(_folder);
            // These are read and discarded so that leftovers from earlier tests don't enter the
            // counts asserted later, such as 3 exceptions or a single one.
            SecureFileUtility.GetUnreportedExceptions();
            SecureFileUtility.GetUnreportedMessages();
            SecureFileUtility.GetUnreportedMitigation();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string Link(string target, string name)
        {
            string link = Path.Combine(_folder, name);
            Assert.Equal(0, symlink(target, link));
            return link;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Checks at most 100 times, 50 ms apart, which is about five seconds. On timeout it
            // returns quietly, and the asserts that follow report the failure.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void SecuringAMissingRootCreatesItAndReportsWhatHappened()
        {
            var root = new DirectoryInfo(Path.Combine(_folder, "root"));

            // A missing root makes the call return false yet leaves the directory created. The
            // report then logs what happened, ending with the secured line, and empties both
            // recorders.
            Assert.False(SecureFileUtility.SecureDirectoryTree(root, logger: _log));
            Assert.True(Directory.Exists(root.FullName));

            SecureFileUtility.ReportSecureDirectoryTreeResults(_log, "Test");
            Assert.True(_log.Has("DEBUG "), "the ACL failure is reported at Debug");
            Assert.True(_log.Has("INFO Created root directory that did not exist " + root.FullName));
            Assert.True(_log.Has("INFO No symlinks were detected in the Test directory tree"));
            Assert.Equal("INFO The Test directory tree has been secured", _log.Lines.Last());
            Assert.Empty(SecureFileUtility.GetUnreportedExceptions());
            Assert.Empty(SecureFileUtility.GetUnreportedMessages());
        }

        [Fact]
        public void SecuringATreeWalksSubDirectoriesChecksFilesAndRecordsEachFailure()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "root", "sub"));
            File.WriteAllText(Path.Combine(_folder, "root", "sub", "file.txt"), "text");
            // The layout of root/sub/file.txt plus a link beside the file gives the 3 recorded
            // exceptions asserted below, so adding entries here changes that count.
            string fileLink = Link(Path.Combine(_folder, "root", "sub", "file.txt"), Path.Combine("root", "sub", "link.txt"));

            Assert.False(SecureFileUtility.SecureDirectoryTree(new DirectoryInfo(Path.Combine(_folder, "root")), logger: _log));

            Assert.True(_log.Has("INFO Securing the sub-directory " + Path.Combine(_folder, "root", "sub")));
            Assert.True(_log.Has("INFO Checking symlink for " + Path.Combine(_folder, "root", "sub", "file.txt")));
            Assert.True(_log.Has("ERROR Error while setting ACL for " + fileLink));
            Assert.Equal(3, SecureFileUtility.GetUnreportedExceptions().Length);
        }

        [Fact]
        public void TheWatcherDeletesSymbolicLinksMadeUnderTheRootAfterwards()
        {
            var root = new DirectoryInfo(Path.Combine(_folder, "root"));
            Directory.CreateDirectory(Path.Combine(_folder, "target"));
            File.WriteAllText(Path.Combine(_folder, "target.txt"), "text");
            SecureFileUtility.SecureDirectoryTree(root, logger: _log);

            // These links are made after SecureDirectoryTree has returned, and the watcher must
            // delete both kinds while their targets survive.
            string directoryLink = Link(Path.Combine(_folder, "target"), Path.Combine("root", "dirlink"));
            string fileLink = Link(Path.Combine(_folder, "target.txt"), Path.Combine("root", "filelink"));
            WaitUntil(() => _log.Has("WARN An illegal symlink file") && _log.Has("WARN An illegal symlink directory"));

            Assert.True(_log.Has("WARN An illegal symlink directory was created and has now been deleted - " + directoryLink));
            Assert.True(_log.Has("WARN An illegal symlink file was created and has now been deleted - " + fileLink));
            Assert.False(Directory.Exists(directoryLink) || File.Exists(fileLink));
            Assert.True(Directory.Exists(Path.Combine(_folder, "target")) && File.Exists(Path.Combine(_folder, "target.txt")));
        }

        [Fact]
        public void AReparseDirectoryIsALinkToADirectory()
        {
            // A link to a directory counts as a reparse directory and a plain directory does not,
            // while a missing path returns false instead of throwing.
            string link = Link(_folder, "link");

            Assert.True(SecureFileUtility.IsReparseDirectory(new DirectoryInfo(link), _log));
            Assert.False(SecureFileUtility.IsReparseDirectory(new DirectoryInfo(_folder), _log));
            Assert.False(SecureFileUtility.IsReparseDirectory(new DirectoryInfo(Path.Combine(_folder, "missing")), _log));
        }

        [Fact]
        public void SetExplicitSecurityCreatesTheDirectoryAndRecordsAFailure()
        {
            string path = Path.Combine(_folder, "explicit");

            // The call creates the missing directory, and its one failure is recorded rather than
            // thrown.
            SecureFileUtility.SetExplicitSecurity(path, _folder, logger: _log);

            Assert.True(Directory.Exists(path));
            Assert.Single(SecureFileUtility.GetUnreportedExceptions());
        }

        [Fact]
        public void EnsureClientLogFileCreatesTheFolderAndTheFileAndKeepsAnExistingFile()
        {
            using (var store = new TestStore())
            {
                string client = store.FilePath("client");
                // Pointing the user setting ClientFullPath here moves the log to
                // client/Client.log. The first call makes the folder and an empty file and logs a
                // warning, and the second keeps existing content.
                store.UserSettings.Write("General", "ClientFullPath", client);
                string logFile = Path.Combine(client, "Client.log");

                SecureFileUtility.EnsureClientLogFile(_log);
                Assert.Equal(string.Empty, File.ReadAllText(logFile));
                Assert.True(_log.Has("WARN Failed to ensure client log file and ACL"));

                File.WriteAllText(logFile, "kept");
                SecureFileUtility.EnsureClientLogFile(_log);
                Assert.Equal("kept", File.ReadAllText(logFile));
            }
        }
    }
}
