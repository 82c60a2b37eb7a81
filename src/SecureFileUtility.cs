/*
 * Hardens directory trees on Windows: it rewrites the ACLs on a root directory and everything
 * below it, deletes reparse-point directories and symlinked files it finds, and leaves a
 * FileSystemWatcher on each root that deletes symlinks created later. SecureDirectoryTree,
 * SecureFiles, IsSymLinkFile, SetExplicitSecurity and the watcher handler queue exceptions,
 * deleted paths and messages in three static lists. ReportSecureDirectoryTreeResults drains and
 * logs those lists, so it is meant to run after the securing calls. When writing an ACL throws
 * InvalidOperationException, CanonicalizeDacl reorders the DACL and the failing method retries
 * exactly once with its recursive flag set. SetExplicitSecurity builds a directory ACL from a
 * template directory, and EnsureClientLogFile grants Authenticated Users read/write on the client
 * log file.
 */
using Torritix.Obviria.Interop;
using Torritix.Obviria.Logger;
using Torritix.Obviria.UserSettings.Configuration;
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Torritix.Obviria.Execution;

namespace Torritix.Obviria.ServiceShell.Configuration
{
    /// <summary>
    /// All state here is static, so every caller and every watcher thread share the same queues,
    /// logger and watcher table.
    /// </summary>
    public static class SecureFileUtility
    {
        /// <summary>
        /// Read only by RootWatcher_Created. SecureDirectoryTree and
        /// ReportSecureDirectoryTreeResults overwrite it on every call, so the last logger passed
        /// is used for watcher events. Passing null silences them.
        /// </summary>
        private static ILog _logger;
        /// <summary>
        /// Program name with a trailing space, paired with ICACLS_ARGS in SetDefaultInheritedACLs.
        /// /reset replaces ACLs with default inherited ones, /T recurses, /C continues past errors,
        /// /L acts on links themselves and /Q suppresses success messages.
        /// </summary>
        private const string ICACLS = "icacls ";
        private const string ICACLS_ARGS = "/reset /T /C /L /Q";

        /// <summary>
        /// Filled by SecureDirectoryTree, SecureFiles, IsSymLinkFile and SetExplicitSecurity, and
        /// emptied only by GetUnreportedExceptions. Every access shown locks on the list object
        /// itself.
        /// </summary>
        private static List<Exception> _unreportedExceptions = new List<Exception>();
        /// <summary>
        /// Holds the full paths of reparse directories and symlink files that SecureDirectoryTree
        /// and SecureFiles deleted, in the order they were removed.
        /// </summary>
        private static List<string> _unreportedMitigation = new List<string>();     // Track removed symlinks
        private static List<string> _unreportedMessages = new List<string>();       // Track non-exception messages
        /// <summary>
        /// Holds one watcher per secured root, keyed by DirectoryInfo.FullName. The default
        /// comparer is ordinal and case-sensitive, so only an identical FullName string replaces an
        /// existing entry and its watcher.
        /// </summary>
        private static readonly Dictionary<string, FileSystemWatcher> _rootWatchers = new Dictionary<string, FileSystemWatcher>();

        /// <summary>
        /// Each queued exception is returned exactly once. The copy and the clear happen under one
        /// lock, so nothing added between them is lost. If nothing was queued, the result is an
        /// empty array.
        /// </summary>
        public static Exception[] GetUnreportedExceptions()
        {
            Exception[] exceptionList;
            // The watcher thread adds to this list too, so every access takes its lock.
            lock (_unreportedExceptions)
            {
                exceptionList = _unreportedExceptions.ToArray();
                _unreportedExceptions.Clear();
            }
            return exceptionList;
        }

        /// <summary>
        /// Returns the queued paths in insertion order and empties the queue, so a second call
        /// right after returns an empty array.
        /// </summary>
        public static string[] GetUnreportedMitigation()
        {
            string[] mitigationList = _unreportedMitigation.ToArray();
            _unreportedMitigation.Clear();
            return mitigationList;
        }

        /// <summary>
        /// Returns and clears the queued messages, such as notes that a root directory was created
        /// or recreated.
        /// </summary>
        public static string[] GetUnreportedMessages()
        {
            string[] messageList = _unreportedMessages.ToArray();
            _unreportedMessages.Clear();
            return messageList;
        }

        /// <summary>
        /// Reports the results of securing a directory tree to the logger.
        /// </summary>
        /// <param name="logger">The logger instance to write messages to.</param>
        /// <param name="tree">
        /// A name for the directory tree being reported on. It is included in the log entries to describe
        /// which directory tree was secured.
        /// </param>
        public static void ReportSecureDirectoryTreeResults(ILog logger, string tree)
        {
            // Set global logger for event handling
            _logger = logger;
            
            // Exceptions are drained first and logged only at Debug level, so failures counted by
            // SecureDirectoryTree show up here only in debug output.
            foreach (var exception in GetUnreportedExceptions())
            {
                logger.Debug(exception.Message, exception);
            }

            // Each message queued by SecureDirectoryTree is logged once at Info level.
            foreach (var message in GetUnreportedMessages())
            {
                logger.Info(message);
            }

            // Draining this queue decides which summary line follows. Paths deleted by earlier
            // securing calls that were never reported also appear here.
            var mitigations = GetUnreportedMitigation();
            
            // The "no symlinks" line depends only on the mitigation queue. It is logged even if
            // exceptions were queued.
            if (mitigations.Length == 0)
            {
                logger.Info("No symlinks were detected in the " + tree + " directory tree");
            }
            else
            {
                // Report as warnings, not catastrophic errors - removed symlinks
                // are a successful mitigation, not a failure
                foreach (string mitigation in mitigations)
                {
                    logger.Warn("Removed symlink: " + mitigation);
                }
            }

            // Logged unconditionally, whether or not any exceptions or mitigations were reported
            // above.
            logger.Info("The " + tree + " directory tree has been secured");
        }

        /// <summary>
        /// Ensures directory structure is created with given ACL on directory in the given path and its descendants
        /// </summary>
        public static bool SecureDirectoryTree(DirectoryInfo dirInfo, bool isRoot = true, bool takeOwnership = true, ILog logger = null, bool isRecursiveCall = false)
        {
            // SecureDirectoryTree returns true only if every ACL write and sub-directory
            // enumeration in this subtree succeeded. Errors from SecureFiles do not affect the
            // result. The logger is stored even when it is null, and that replaces any logger an
            // earlier call left for the watcher.
            _logger = logger; // Set global logger for use in event handlers
            
            // Track if any operation failed
            bool hasFailure = false;
            
            // A missing directory is created only when it is the root. A missing non-root
            // directory, for example one removed after its parent was enumerated, is skipped and
            // counts as success.
            if (!dirInfo.Exists)
            {
                if (isRoot)
                {
                    try
                    {
                        // Create runs before the ACL is applied, because GetAccessControl needs an
                        // existing directory.
                        dirInfo.Create();
                        _unreportedMessages.Add("Created root directory that did not exist " + dirInfo.FullName);

                        if (logger != null)
                        {
                            logger.Debug("Created root directory that did not exist " + dirInfo.FullName);
                        }

                        // Apply ACL after creating root directory
                        if (logger != null) { logger.Info("Applying ACL on " + dirInfo.FullName); }
                        // With isRoot true, the ACL is protected from inheritance and explicit
                        // rules are cleared. LOCAL SYSTEM then gets inheritable full control,
                        // Administrators get inheritable read/delete rights, and LOCAL SYSTEM
                        // becomes owner if takeOwnership is set.
                        dirInfo.SetAccessControl(ModifyDirectorySecurity(dirInfo.GetAccessControl(), isRoot, takeOwnership, logger));
                        if (logger != null) { logger.Info("ACL set successfully for " + dirInfo.FullName); }
                    }
                    catch (Exception ex)
                    {
                        if (logger != null) { logger.Error(string.Format("Error while setting ACL for {0}: {1}", dirInfo.FullName, ex)); }
                        
                        // Check if the exception is an unrecoverable canonical order error
                        if (ex is InvalidOperationException && !isRecursiveCall)
                        {
                            if (logger != null) { logger.Error("The ACL for " + dirInfo.Name + " is not in canonical order"); }
                            // If canonicalization fails, it only logs. The retry still runs and
                            // normally fails again, and that second failure is queued.
                            CanonicalizeDacl(dirInfo?.FullName, logger);

                            // Recursive call, to retry the operation from the beginning
                            hasFailure = !SecureDirectoryTree(dirInfo, isRoot, takeOwnership, logger, isRecursiveCall: true);
                        }
                        else
                        {
                            // Recoverable failure - track it and continue
                            hasFailure = true;
                            // Any other exception, or an InvalidOperationException during the
                            // retry, is queued for reporting and marks this call as failed without
                            // stopping the caller.
                            lock (_unreportedExceptions) { _unreportedExceptions.Add(ex); }
                        }
                    }
                }
            }
            else if (IsReparseDirectory(dirInfo, logger))
            {
                // Symlink. Treat as root.
                if (logger != null) logger.Info("IsReparseDirectory=True for " + dirInfo.FullName);

                // A reparse-point directory is never descended into. Its own ACL is replaced and
                // it is deleted, so nothing reachable through the link is visited.
                try
                {
                    if (logger != null) { logger.Info("Applying ACL on junction/symlink " + dirInfo.FullName); }
                    // SetDirectorySecurity grants LOCAL SYSTEM full control and Authenticated
                    // Users delete rights, with no inheritance, on the link before it is removed.
                    dirInfo.SetAccessControl(SetDirectorySecurity(dirInfo.GetAccessControl(), logger));
                    if (logger != null) { logger.Info("ACL set successfully for junction/symlink " + dirInfo.FullName); }

                    dirInfo.Attributes = FileAttributes.Normal; // remove ReadOnly attribute so it can be deleted if a symlink
                    dirInfo.Delete();
                    if (logger != null) { logger.Info("Deleted successfully " + dirInfo.FullName); }
                    // The path is queued only after Delete succeeds, so a link that could not be
                    // removed goes to the exception queue instead.
                    _unreportedMitigation.Add(dirInfo.FullName);

                    // Only a root is rebuilt as a real directory after its link is deleted. A
                    // non-root link simply disappears from the tree.
                    if (isRoot)
                    {
                        dirInfo.Create();
                        _unreportedMessages.Add("Created root directory that was previously deleted as a symlink " + dirInfo.FullName);

                        if (logger != null) { logger.Info("Created root directory that was previously deleted as a symlink " + dirInfo.FullName); }

                        // Apply ACL after creating root directory
                        if (logger != null) { logger.Info("Applying ACL on " + dirInfo.FullName); }
                        // The recreated root gets the same root ACL as a freshly created one, but
                        // its new, empty contents are not walked in this call.
                        dirInfo.SetAccessControl(ModifyDirectorySecurity(dirInfo.GetAccessControl(), isRoot, takeOwnership, logger));
                        if (logger != null) { logger.Info("ACL set successfully for " + dirInfo.FullName); }
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null) { logger.Error(string.Format("Error while setting ACL for {0}: {1}", dirInfo.FullName, ex)); }
                    
                    // Check if the exception is an unrecoverable canonical order error
                    if (ex is InvalidOperationException && !isRecursiveCall)
                    {
                        if (logger != null) { logger.Error("The ACL for " + dirInfo.FullName + " is not in canonical order"); }
                        // The retry re-evaluates dirInfo from the start. If Delete already ran,
                        // the retry lands in the missing-root branch (root) or does nothing
                        // (non-root).
                        CanonicalizeDacl(dirInfo?.FullName, logger);

                        // Recursive call, to retry the operation from the beginning
                        hasFailure = !SecureDirectoryTree(dirInfo, isRoot, takeOwnership, logger, true);
                    }
                    else
                    {
                        // Recoverable failure - track it and continue
                        hasFailure = true;
                        // Failures here include a failed ACL write, Delete or Create. After any of
                        // them, later steps in the try block did not run.
                        lock (_unreportedExceptions) { _unreportedExceptions.Add(ex); }
                    }
                }
            }
            else
            {
                // This is an ordinary directory: secure it, then its files, then recurse into each
                // sub-directory.
                if (logger != null) { logger.Info("IsReparseDirectory=False for " + dirInfo.FullName); }

                try
                {
                    // Still modify the directory security for the existing directory
                    if (logger != null) { logger.Info("Applying ACL on " + dirInfo.FullName); }
                    // For a non-root directory, isRoot false turns inheritance back on and removes
                    // only explicit rules. The directory is then governed by what it inherits from
                    // the secured root.
                    dirInfo.SetAccessControl(ModifyDirectorySecurity(dirInfo.GetAccessControl(), isRoot, takeOwnership, logger));
                    if (logger != null) { logger.Info("ACL set successfully for " + dirInfo.FullName); }
                }
                catch (Exception ex)
                {
                    if (logger != null) { logger.Error(string.Format("Error while setting ACL for {0}: {1}", dirInfo.FullName, ex)); }
                    
                    // Check if the exception is an unrecoverable canonical order error
                    if (ex is InvalidOperationException && !isRecursiveCall)
                    {
                        if (logger != null) { logger.Error("The ACL for " + dirInfo.FullName + " is not in canonical order"); }
                        // After canonicalization the retry repeats this whole branch, including
                        // SecureFiles and the sub-directory walk, with isRecursiveCall true.
                        CanonicalizeDacl(dirInfo?.FullName, logger);

                        // Recursive call, to retry the operation from the beginning
                        hasFailure = !SecureDirectoryTree(dirInfo, isRoot, takeOwnership, logger, true);
                    }
                    else
                    {
                        // Recoverable failure - track it and continue
                        hasFailure = true;
                        // A failed ACL write does not stop the file pass or the sub-directory walk
                        // below.
                        lock (_unreportedExceptions) { _unreportedExceptions.Add(ex); }
                    }
                }

                // SecureFiles runs even if the ACL step above failed. It inspects only the files
                // directly in this directory.
                SecureFiles(dirInfo, logger);

                if (logger != null) { logger.Info("Enumerating sub-directories of " + dirInfo.FullName); }

                try
                {
                    // EnumerateDirectories is lazy, so an error partway through lands in the catch
                    // below after some sub-directories have already been secured.
                    foreach (DirectoryInfo subDirInfo in dirInfo.EnumerateDirectories())
                    {
                        if (logger != null) { logger.Info("Securing the sub-directory " + subDirInfo.FullName); }
                        // Each sub-directory is a non-root call with isRecursiveCall false, so it
                        // gets its own single canonicalization retry. The |= keeps any earlier
                        // failure, and recursion depth equals tree depth.
                        hasFailure |= !SecureDirectoryTree(subDirInfo, false, takeOwnership, logger);
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null) { logger.Error(string.Format("Error while enumerating sub-directories of {0}: {1}", dirInfo.FullName, ex)); }
                    hasFailure = true;
                    // An enumeration failure marks the tree as failed, and any remaining
                    // sub-directories are not visited.
                    lock (_unreportedExceptions) { _unreportedExceptions.Add(ex); }
                }
            }

            // The watcher is created for an existing root regardless of failures above, and
            // replaces the one an earlier call made for the same root.
            if (isRoot && Directory.Exists(dirInfo.FullName))
            {
                if (logger != null) logger.Info("Creating file watcher for " + dirInfo.FullName);
                // The watcher reports creations anywhere below the root because
                // IncludeSubdirectories is set. After a canonicalization retry, the inner call
                // installs a watcher first, and this outer call then replaces it.
                FileSystemWatcher rootWatcher = new FileSystemWatcher
                {
                    Path = dirInfo.FullName,
                    IncludeSubdirectories = true,
                };

                rootWatcher.Created -= RootWatcher_Created;
                // The handler is attached before EnableRaisingEvents, so no creation event arrives
                // without a subscriber.
                rootWatcher.Created += RootWatcher_Created;
                rootWatcher.EnableRaisingEvents = true;

                FileSystemWatcher previousWatcher;
                // Disposing the earlier watcher for the same path keeps only one active watcher
                // per root string.
                if (_rootWatchers.TryGetValue(dirInfo.FullName, out previousWatcher)) { previousWatcher.Dispose(); }
                _rootWatchers[dirInfo.FullName] = rootWatcher;
            }
            
            // Return true if no failures occurred, false otherwise
            return !hasFailure;
        }

        /// <summary>
        /// Raised on a watcher thread for each created entry. A path that no longer exists when it
        /// is checked matches neither branch and is ignored.
        /// </summary>
        private static void RootWatcher_Created(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Directories are checked first. A reparse point is deleted without securing its
                // ACL first, unlike in SecureDirectoryTree.
                if (Directory.Exists(e.FullPath))
                {
                    DirectoryInfo di = new DirectoryInfo(e.FullPath);

                    // On symlink directories, we discretely delete
                    if (IsReparseDirectory(di, _logger))
                    {
                        // The deletion is not added to the mitigation queue. It is only logged as
                        // a warning through the shared logger.
                        di.Delete();
                        _logger?.Warn("An illegal symlink directory was created and has now been deleted - " + e.FullPath);

                    }
                }
                else if (File.Exists(e.FullPath))
                {
                    FileInfo fi = new FileInfo(e.FullPath);

                    // On symlink files, we discretely delete
                    if (IsSymLinkFile(fi, _logger))
                    {
                        fi.Delete();
                        _logger?.Warn("An illegal symlink file was created and has now been deleted - " + e.FullPath);
                    }
                    else
                    {
                        _logger?.Debug("File creation detected - " + e.FullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged at Debug and swallowed so the handler never throws.
                // These exceptions are not queued for ReportSecureDirectoryTreeResults.
                _logger?.Debug(ex.Message, ex);
            }
        }

        /// <summary>
        /// Ordinary files are left untouched. A symlinked file gets the restrictive file ACL, is
        /// deleted, and its path is queued as a mitigation.
        /// </summary>
        private static void SecureFiles(DirectoryInfo dirInfo, ILog logger)
        {
            if (logger != null) { logger.Info("Securing files under directory " + dirInfo.FullName); }

            // The directory may have been removed since the caller checked it. In that case there
            // is nothing to do.
            if (!dirInfo.Exists)
            {
                return;
            }

            FileInfo[] files = null;
            try
            {
                // GetFiles with no pattern lists only this directory's own files. Subdirectories
                // are covered by SecureDirectoryTree's recursion.
                files = dirInfo.GetFiles();
            }
            catch (Exception ex)
            {
                if (logger != null) { logger.Error(string.Format("Error while getting files from {0}: {1}", dirInfo.FullName, ex)); }
                // A listing failure is logged but neither queued nor reported, so
                // SecureDirectoryTree still counts this directory as successful.
                return;
            }
            
            foreach (FileInfo fileInfo in files)
            {
                if (IsSymLinkFile(fileInfo, logger))
                {
                    try
                    {
                        if (logger != null) { logger.Info("Applying ACL on file " + fileInfo.FullName); }
                        // SetFileSecurity grants only LOCAL SYSTEM full control and Authenticated
                        // Users delete/write-attribute rights before the attributes are cleared
                        // and the file is deleted.
                        fileInfo.SetAccessControl(SetFileSecurity(fileInfo.GetAccessControl(), logger));
                        fileInfo.Attributes = FileAttributes.Normal; // remove ReadOnly attribute so it can be deleted if a symlink
                        fileInfo.Delete();
                        if (logger != null) { logger.Info("Deleted successfully " + fileInfo.FullName); }
                        _unreportedMitigation.Add(fileInfo.FullName);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is queued, and the loop continues with the next
                        // file.
                        lock (_unreportedExceptions) { _unreportedExceptions.Add(ex); }
                        if (logger != null) { logger.Error(string.Format("Error while setting ACL for {0}: {1}", fileInfo.FullName, ex)); }
                    }
                }
            }
        }

        private static bool IsSymLinkFile(FileInfo fileInfo, ILog logger)
        {
            try
            {
                if (logger != null) { logger.Info("Checking symlink for " + fileInfo.FullName); }
                // The symlink decision is made entirely by FileAttributeInfo.CheckSymLink. If it
                // throws, the exception is queued and the file is treated as not a symlink.
                return FileAttributeInfo.CheckSymLink(fileInfo);
            }
            catch (Exception ex)
            {
                if (logger != null) { logger.Error(string.Format("Error while checking symlink for {0}: {1}", fileInfo.FullName, ex)); }
                lock (_unreportedExceptions) { _unreportedExceptions.Add(ex); }
            }

            return false;
        }

        /// <summary>
        /// IsReparseDirectory returns true for any existing directory carrying the ReparsePoint
        /// attribute, which covers junctions and directory symlinks alike. It returns false if the
        /// directory does not exist.
        /// </summary>
        public static bool IsReparseDirectory(DirectoryInfo dirInfo, ILog logger)
        {
            if (logger != null) logger.Info("Checking for Reparse Directory: " + dirInfo.FullName);

            // Exists is checked first, so a missing directory never has its Attributes read.
            return dirInfo.Exists && dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }       

        /// <summary>
        /// This only edits the DirectorySecurity object in memory and returns the same instance.
        /// The caller must pass it to SetAccessControl for anything to change on disk.
        /// </summary>
        private static DirectorySecurity ModifyDirectorySecurity(DirectorySecurity directorySecurity, bool isRoot, bool takeOwnership, ILog logger = null)
        {
            if (logger != null) logger.Info(String.Format("Modify Directory Security Args Root: {0}, TakeOwnership: {1}", isRoot, takeOwnership));

            // disable inheritance and remove all inherited permissions
            directorySecurity.SetAccessRuleProtection(isRoot, false);
            if (logger != null) logger.Info("Set Access rule protection is successful");

            // For a root, the protection call above already drops inherited entries, and explicit
            // plus inherited rules are listed for removal. For a non-root, only explicit rules are
            // listed, so inherited entries from the root remain.
            var accessRules = directorySecurity.GetAccessRules(true, isRoot, typeof(NTAccount));
            if (logger != null) logger.Info("Get access rule is successful");
            foreach (FileSystemAccessRule ace in accessRules)
            {
                // Remove accessrule
                try
                {
                    directorySecurity.RemoveAccessRule(ace);
                }
                catch (ArgumentOutOfRangeException AORex)
                {
                    // RemoveAccessRule can reject a rule it cannot match exactly. As a fallback,
                    // RemoveAccessRuleAll removes every rule for that identity and access type.
                    if (logger != null) logger.Error(string.Format("Error while removing access rule with the following exception: {0}", AORex));
                    if (logger != null) logger.Info("Using RemoveAccessRuleAll to remove the rule as a fallback");
                    try
                    {
                        directorySecurity.RemoveAccessRuleAll(ace);
                        directorySecurity.GetAccessRules(true, false, typeof(NTAccount));
                    }
                    catch (Exception ex)
                    {
                        if (logger != null) logger.Error(string.Format("Error while removing access rule (RemoveAccessRuleAll) with the following exception: {0}", ex));
                        if (logger != null) logger.Info(string.Format("Stack Trace: {0}", ex.StackTrace));
                    }

                }
                catch (ArgumentNullException ANex)
                {
                    if (logger != null) logger.Error(string.Format("Error while removing access rule with the following exception: {0}", ANex));
                    if (logger != null) logger.Info(string.Format("Stack Trace: {0}", ANex.StackTrace));
                }
                catch (Exception ex)
                {
                    // Any other removal error is only logged. The loop moves on, and that rule may
                    // stay in the resulting ACL.
                    if (logger != null) logger.Error(string.Format("Error while removing access rule with the following exception: {0}", ex));
                    if (logger != null) logger.Info(string.Format("Stack Trace: {0}", ex.StackTrace));
                }

            }

            if (logger != null) logger.Info("All Access Rule(s) removed");


            // The same LOCAL SYSTEM SID serves both the full-control rule and the owner below.
            var localSystemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            if (logger != null) logger.Info("Get SID for LOCAL SYSTEM is successful");

            if (isRoot)
            {
                // set up inheritance
                var localSystemAccount = (NTAccount)localSystemSID.Translate(typeof(NTAccount));
                // Container and object inheritance let every sub-directory and file below a root
                // inherit LOCAL SYSTEM full control.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    localSystemAccount,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow)
                );

                if (logger != null) logger.Info("Added Access Rule to directory security for LOCAL SYSTEM SID");

                // provide admin account control
                var adminAccount = (NTAccount)new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount));
                if (logger != null) logger.Info("Get SID for BuiltinAdministrators is successful");

                // Administrators may read data, attributes, extended attributes and permissions,
                // and may delete. They get no write, change-permission or take-ownership rights on
                // the tree.
                FileSystemRights adminRights = FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ReadAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions;

                // Specify what information we want to process for child directories and files
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    adminAccount,
                    adminRights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow)
                );

                if (logger != null) logger.Info("Added Access Rule to directory security for BuiltinAdministrators SID");
            }

            // Ownership is changed for roots and non-roots alike whenever takeOwnership is true.
            if (takeOwnership)
            {
                // set LOCAL SYSTEM as owner
                directorySecurity.SetOwner(localSystemSID);
                if (logger != null) logger.Info("Set the owner to LOCAL SYSTEM is successful");
            }
            
            if (logger != null) logger.Info("Directory security creation successful for ModifyDirectorySecurity");

            return directorySecurity;
        }

        /// <summary>
        /// Rebuilds a directory's ACL from a template directory's rules, removes write bits from
        /// BUILTIN Users, adds Authenticated Users with the given rights, and protects the result
        /// from inheritance. Errors are queued, never thrown. An InvalidOperationException triggers
        /// one canonicalize-and-retry pass.
        /// </summary>
        public static void SetExplicitSecurity(string path, string templatePath, bool isRecursiveCall = false, ILog logger = null, FileSystemRights authenticatedUsersRights = FileSystemRights.ReadAndExecute)
        {
            // Create/Open the directory
            DirectoryInfo di = null;

            if (logger != null) logger.Info(string.Format("Set Explicit Security Args Path: {0} TemplatePath: {1}, IsRecursiveCall: {2}", path, templatePath, isRecursiveCall));

            try
            {
                di = new DirectoryInfo(path);

                // The target is created if needed before its ACL is read. If the template is
                // missing later, the directory stays created with its original ACL.
                if (!di.Exists)
                {
                    di.Create();
                    if (logger != null) logger.Info($"Created directory {di.FullName}");
                }

                // Get the current security settings
                DirectorySecurity directorySecurity = di.GetAccessControl();
                if (logger != null) logger.Info($"Get access control is successful for {di.FullName}");

                if (logger != null) logger.Info($"Setting up explicit Security for {di.FullName}");

                // Remove all existing access rules to start fresh
                var accessRules = directorySecurity.GetAccessRules(true, true, typeof(NTAccount));
                if (logger != null) logger.Info($"Get access rule is successful for {di.FullName}");
                // Explicit and inherited rules are removed from the in-memory object so that only
                // template-derived rules remain.
                foreach (FileSystemAccessRule rule in accessRules)
                {
                    directorySecurity.RemoveAccessRule(rule);
                }

                if (logger != null) logger.Info($"All Access Rule(s) removed for {di.FullName}");

                // Copying the ACL of the specified template path
                DirectoryInfo templateDi = new DirectoryInfo(templatePath);

                // Returning here skips SetAccessControl, so nothing about the target's ACL changes
                // on disk.
                if (!templateDi.Exists)
                {
                    if (logger != null) logger.Info($"Template Info doesn't exist for {di.FullName}");
                    return;
                }

                DirectorySecurity templateDirSecurity = templateDi.GetAccessControl(AccessControlSections.All);
                if (logger != null) logger.Info($"Get access control is successful for {templateDi.FullName}");

                // Both explicit and inherited template rules are read, and each one is added to
                // the target's rule set below.
                var templateDirRule = templateDirSecurity.GetAccessRules(true, true, typeof(NTAccount));

                foreach (FileSystemAccessRule templateRule in templateDirRule)
                {
                    directorySecurity.AddAccessRule(templateRule);
                }

                if (logger != null) logger.Info($"Added all Access Rule(s) of {templateDi.FullName} to directory security of {di.FullName}");

                // Remove BUILTIN Users write permission if present
                var builtinUsersAccount = (NTAccount)new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(NTAccount));
                // The BUILTIN Users account name is compared case-insensitively against each
                // rule's identity, because the rules were read as NTAccount names.
                if (logger != null) logger.Info($"Get SID for BUILTIN Users is successful, account = {builtinUsersAccount.Value}");

                // Evaluate existing access rules in the current directory security
                foreach (FileSystemAccessRule currentRule in directorySecurity.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    // Check if the rule's IdentityReference matches BUILTIN Users and AccessControlType is Allow
                    if (currentRule.IdentityReference.Value.Equals(builtinUsersAccount.Value, StringComparison.OrdinalIgnoreCase) &&
                        currentRule.AccessControlType == AccessControlType.Allow)
                    {
                        // Define the full set of write permissions to remove
                        var writeRightsToRemove = FileSystemRights.Write;

                        // Check if the rule includes any write permissions
                        if ((currentRule.FileSystemRights & writeRightsToRemove) != 0)
                        {
                            // Calculate the updated FileSystemRights by removing write permissions
                            var updatedRights = currentRule.FileSystemRights & ~writeRightsToRemove;

                            // Log the removal of write permissions
                            if (logger != null) logger.Info($"Removing BUILTIN Users write bits from rule: {currentRule.FileSystemRights}");

                            // Remove the existing rule
                            directorySecurity.RemoveAccessRule(currentRule);

                            // Add a new rule with remaining permissions, if any
                            if (updatedRights != 0)
                            {
                                // Only the write bits are dropped. For example, a Modify rule
                                // (0x301BF) minus Write (0x116) leaves 0x300A9: read data, read
                                // attributes and extended attributes, execute, delete and read
                                // permissions. The rule keeps its original inheritance and
                                // propagation flags.
                                var updatedRule = new FileSystemAccessRule(
                                    currentRule.IdentityReference,
                                    updatedRights,
                                    currentRule.InheritanceFlags,
                                    currentRule.PropagationFlags,
                                    currentRule.AccessControlType);

                                directorySecurity.AddAccessRule(updatedRule);
                            }
                        }
                    }
                }

                if (logger != null) logger.Info($"Removed BUILTIN Users write permissions from {di.FullName}");

                // Add Access Rule for Authenticated Users with the provided rights (default: ReadAndExecute)
                var authenticatedUserSID = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                if (logger != null) logger.Info("Get SID for AuthenticatedUser is successful");
                var authenticatedUserAccount = (NTAccount)authenticatedUserSID.Translate(typeof(NTAccount));
                // Added after the BUILTIN Users pass, so these rights are never trimmed. Container
                // and object inheritance pass them to all children.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    authenticatedUserAccount,
                    authenticatedUsersRights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow)
                );
                if (logger != null) logger.Info($"Added {authenticatedUsersRights} to directory security of {di.FullName}");

                // Disable inheritance and protect the ACL
                directorySecurity.SetAccessRuleProtection(true, false);
                // Inheritance is switched off with preserveInheritance false, so only the rules
                // built above remain once the ACL is written.
                if (logger != null) logger.Info("Set Access rule protection is successful");

                // Apply the updated security settings
                di.SetAccessControl(directorySecurity);
                // This is the only write to disk, so the template copy, the BUILTIN Users trimming
                // and the Authenticated Users rule take effect together.
                if (logger != null) logger.Info($"ACL set successfully for {di.FullName}");
            }
            catch (Exception ex)
            {
                // di is still null if constructing the DirectoryInfo threw, so the raw path is
                // logged instead.
                if (logger != null) logger.Error(string.Format("Error while setting ACL for {0}: {1}", di?.FullName ?? path, ex));

                // Handle noncanonical order exception
                if (ex is InvalidOperationException && !isRecursiveCall)
                {
                    if (logger != null) logger.Error($"The ACL for {di.FullName} is not in canonical order");
                    // The retry repeats the whole method with isRecursiveCall true. Any failure on
                    // that second pass, including another InvalidOperationException, is queued.
                    CanonicalizeDacl(di?.FullName, logger);

                    // Retry rearrangement
                    SetExplicitSecurity(di?.FullName, templatePath, true, logger, authenticatedUsersRights);
                }
                else
                {
                    // Add other unanticipated exceptions to _unreportedExceptions
                    lock (_unreportedExceptions) { _unreportedExceptions.Add(ex); }
                }
            }
        }

        // Build a restrictive directory security for LOCAL SYSTEM and authenticated users
        private static DirectorySecurity SetDirectorySecurity(DirectorySecurity directorySecurity, ILog logger = null)
        {
            // Used only on reparse-point directories just before they are deleted. Every rule it
            // adds has InheritanceFlags.None, so nothing propagates.
            if (logger != null) logger.Info("Setting Directory Security");

            // disable inheritance and remove all inherited permissions
            directorySecurity.SetAccessRuleProtection(true, false);
            if (logger != null) logger.Info("Set Access rule protection is successful");

            var localSystemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            if (logger != null) logger.Info("Get SID for LOCAL SYSTEM is successful");

            var accessRules = directorySecurity.GetAccessRules(true, true, typeof(NTAccount));
            if (logger != null) logger.Info("Get access rule is successful");

            // Explicit and inherited rules are cleared, so the result holds exactly the two rules
            // added below.
            foreach (FileSystemAccessRule ace in accessRules)
            {
                directorySecurity.RemoveAccessRule(ace);
            }
            if (logger != null) logger.Info("All Access Rule(s) removed");

            var localSystemAccount = (NTAccount)localSystemSID.Translate(typeof(NTAccount));
            directorySecurity.AddAccessRule(new FileSystemAccessRule(
                localSystemAccount,
                FileSystemRights.FullControl,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow)
            );

            if (logger != null) logger.Info("Added Access Rule to directory security for LOCAL SYSTEM SID");

            var authenticatedUserSID = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            if (logger != null) logger.Info("Get SID for AuthenticatedUser is successful");
            var authenticatedUserAccount = (NTAccount)authenticatedUserSID.Translate(typeof(NTAccount));
            // Authenticated Users get only delete rights and WriteAttributes. Nothing is readable
            // through this ACL except by LOCAL SYSTEM.
            directorySecurity.AddAccessRule(new FileSystemAccessRule(
                authenticatedUserAccount,
                FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow)
            );

            if (logger != null) logger.Info("Added Access Rule to directory security for AuthenticatedUser");

            if (logger != null) logger.Info("Directory security creation successful");

            return directorySecurity;
        }

        // Build a restrictive file security for LOCAL SYSTEM and authenticated users
        private static FileSecurity SetFileSecurity(FileSecurity fileSecurity, ILog logger = null)
        {
            // Used only on symlinked files that SecureFiles is about to delete, in the same way
            // SetDirectorySecurity is used for directories.
            if (logger != null) logger.Info("Setting File Security");

            // disable inheritance and remove all inherited permissions
            fileSecurity.SetAccessRuleProtection(true, false);
            if (logger != null) logger.Info("Set Access rule protection is successful");

            var accessRules = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));
            if (logger != null) logger.Info("Get access rule is successful");

            foreach (FileSystemAccessRule ace in accessRules)
            {
                fileSecurity.RemoveAccessRule(ace);
            }
            if (logger != null) logger.Info("All Access Rule(s) removed");

            var localSystemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            if (logger != null) logger.Info("Get SID for LOCAL SYSTEM is successful");

            var localSystemAccount = (NTAccount)localSystemSID.Translate(typeof(NTAccount));
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                localSystemAccount,
                FileSystemRights.FullControl,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow)
            );
            if (logger != null) logger.Info("Added Access Rule to file security for LOCAL SYSTEM SID");

            var authenticatedUserSID = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            if (logger != null) logger.Info("Get SID for AuthenticatedUser is successful");
            var authenticatedUserAccount = (NTAccount)authenticatedUserSID.Translate(typeof(NTAccount));
            // WriteAttributes and Delete are the rights needed to clear attributes and remove the
            // file. This is the only non-SYSTEM access granted.
            fileSecurity.AddAccessRule(new FileSystemAccessRule(
                authenticatedUserAccount,
                FileSystemRights.WriteAttributes | FileSystemRights.Delete,
                InheritanceFlags.None,
                PropagationFlags.None,
                AccessControlType.Allow)
            );
            if (logger != null) logger.Info("Added Access Rule to file security for AuthenticatedUser");


            if (logger != null) logger.Info("File security creation successful");

            return fileSecurity;
        }

        private static void SetDefaultInheritedACLs(string path, ILog logger = null)
        {
            // The path is wrapped in double quotes so that paths containing spaces reach icacls as
            // one argument.
            var icacls = ExecutionFactory.CreateExecution(ICACLS,
            "\"" + path + "\" " + ICACLS_ARGS, true, true, null, false, false);

            try
            {
                // .Result blocks the calling thread until icacls finishes or is aborted.
                var status = icacls.StartAsync().Result;

                if (logger != null) { logger.Info("Replacing ACLs with default inherited ACLs for '" + path + "'"); }
                // A Finished status logs the captured standard output, and Aborted logs an error.
                // The exit code is checked separately below, so a run can log both its output and
                // a failure.
                if (status == ExecutionStatus.Finished)
                {
                    string output = icacls.StandardExecutionOutput;
                    if (logger != null) { logger.Info(output); }
                }
                else if (status == ExecutionStatus.Aborted)
                {
                    if (logger != null) { logger.Error("Replacing ACLs with default inherited ACLs has been failed for '" + path + "'"); }
                }

                if (icacls.ExitCode != 0)
                {
                    if (logger != null) { logger.Error("Replacing ACLs with default inherited ACLs has been failed for '" + path + "'"); }

                    // Log information and error text messages.
                    if (logger != null) { logger.Error("Error info : " + icacls.ErrorExecutionOutput); }

                    if (logger != null) { logger.Error($"Exit code : {icacls.ExitCode}"); }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. They are not queued for
                // ReportSecureDirectoryTreeResults.
                if (logger != null)
                {
                    logger.Error("Replacing ACLs with default inherited ACLs has been failed for '" + path + "'");
                }

                if (logger != null)
                {
                    logger.Error("Exception message : " + ex.Message, ex);
                }
            }
            finally
            {
                icacls = null;
            }
        }

        /// <summary>
        /// Rearranges the ACEs of the directory DACL into canonical order: explicit deny ACEs, explicit deny object ACEs,
        /// explicit allow ACEs, explicit allow object ACEs, then inherited ACEs.
        /// Used when the directory ACL is not in canonical order, so that it can be modified afterwards.
        /// </summary>
        private static void CanonicalizeDacl(string dirPath, ILog logger = null)
        {
            try
            {
                // This works on the Access section only, so the owner and the audit ACL are left
                // as they are.
                DirectoryInfo directoryInfo = new DirectoryInfo(dirPath);
                DirectorySecurity aclDirectory = directoryInfo.GetAccessControl(AccessControlSections.Access);

                if (string.IsNullOrWhiteSpace(dirPath))
                {
                    throw new ArgumentNullException("Invalid directory path");
                }

                // An ACL that is already canonical is left as is, and the success message below is
                // not logged.
                if (aclDirectory.AreAccessRulesCanonical)
                {
                    return;
                }
                // The DACL is round-tripped through SDDL into a RawSecurityDescriptor so that its
                // ACEs can be read and reinserted in a chosen order.
                var sd = new RawSecurityDescriptor(aclDirectory.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
                var denyExplicitAces = new List<CommonAce>();
                var denyObjectAces = new List<CommonAce>();
                var allowExplicitAces = new List<CommonAce>();
                var inheritedAces = new List<CommonAce>();
                var allowObjectAces = new List<CommonAce>();

                foreach (CommonAce ace in sd.DiscretionaryAcl)
                {
                    // Explicit ACE order is already same.
                    if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                    {
                        inheritedAces.Add(ace);
                        continue;
                    }
                    switch (ace.AceType)
                    {
                        case AceType.AccessAllowed:
                            allowExplicitAces.Add(ace);
                            break;
                        case AceType.AccessDenied:
                            denyExplicitAces.Add(ace);
                            break;
                        case AceType.AccessAllowedObject:
                            allowObjectAces.Add(ace);
                            break;
                        case AceType.AccessDeniedObject:
                            denyObjectAces.Add(ace);
                            break;
                        default:
                            // ACE types outside these four are left out of the new list. That
                            // makes the count check below fail, and nothing is written.
                            continue;
                    }
                }
                int aceIndex = 0;
                // The new RawAcl keeps the original revision, and its capacity equals the old ACE
                // count.
                var newDacl = new RawAcl(sd.DiscretionaryAcl.Revision, sd.DiscretionaryAcl.Count);
                // All five lambdas share one aceIndex counter, so the groups are laid end to end.
                // For example, one deny, two allow and one inherited ACE go to positions 0, then 1
                // and 2, then 3.
                denyExplicitAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
                denyObjectAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
                allowExplicitAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
                allowObjectAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });
                inheritedAces.ForEach(x => { newDacl.InsertAce(aceIndex++, x); });

                // If any ACE was dropped, the counts differ and the method returns without
                // writing. For example, five ACEs with one of another type give 4, not 5.
                if (aceIndex != sd.DiscretionaryAcl.Count)
                {
                    if (logger != null) logger.Error("The DACL cannot be canonicalized since it would potentially result in a loss of information");

                    return;
                }
                sd.DiscretionaryAcl = newDacl;
                aclDirectory.SetSecurityDescriptorSddlForm(sd.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
                // Nothing is written to disk until this call, after the reordered DACL has been
                // applied to the in-memory object via SDDL.
                directoryInfo.SetAccessControl(aclDirectory);
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers go ahead with their retry even if the DACL
                // was not reordered.
                if (logger != null) logger.Error($"Failed in canonicalize DACL. Reason:{ex.Message}", ex);
                return;
            }


            if (logger != null) logger.Info("Succeeded in canonicalize DACL");

            return;

        }

        /// <summary>
        /// Ensure the client log file exists and is readable/writeable by Authenticated Users (explicit ACE).
        /// Uses UserSettings General values: ClientFullPath (directory) and ClientLogPathName (file path).
        /// </summary>
        public static void EnsureClientLogFile(ILog logger = null)
        {
            try
            {
                // Both paths come from the user settings: the directory is created first, so that
                // creating the file below cannot fail for lack of a parent.
                string dirPath = Settings.General.ClientFullPath;
                string filePath = Settings.General.ClientLogPathName;
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                    if (logger != null) logger.Info($"Created client directory {dirPath} for log file.");
                }

                if (!File.Exists(filePath))
                {
                    // The using block closes the new empty file at once, so no handle stays open
                    // while its ACL is changed.
                    using (File.Create(filePath)) { }
                    if (logger != null) logger.Info($"Created client log file {filePath}.");
                }

                var acl = File.GetAccessControl(filePath);
                var authUsers = (NTAccount)new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null).Translate(typeof(NTAccount));

                // Remove existing explicit rules for Authenticated Users to start fresh
                foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    // Every rule whose account name matches Authenticated Users is removed,
                    // case-insensitively, before the single new rule is added.
                    if (rule.IdentityReference.Value.Equals(authUsers.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        acl.RemoveAccessRule(rule);
                    }
                }

                // Grant Read/Write for log collection regardless of parent inheritance
                var rights = FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
                // The three-argument constructor sets no inheritance flags, which suits a file.
                // The rights cover reading and writing data, attributes and extended attributes,
                // but not delete or changing permissions.
                var rule2 = new FileSystemAccessRule(authUsers, rights, AccessControlType.Allow);
                acl.AddAccessRule(rule2);

                // Other identities' rules and any inheritance setting are left as they were. Only
                // the Authenticated Users entries change.
                File.SetAccessControl(filePath, acl);
                if (logger != null) logger.Info($"Ensured ACL on client log file {filePath} for Authenticated Users.");
            }
            catch (Exception ex)
            {
                // Any failure, including a missing setting or a denied ACL write, is logged as a
                // warning. Nothing is queued or thrown.
                if (logger != null) logger.Warn($"Failed to ensure client log file and ACL: {ex}");
            }
        }

        /// <summary>
        /// Returns true only if every bit set in value belongs to some defined FileSystemRights
        /// member.
        /// </summary>
        private static bool IsValidFileSystemRights(int value)
        {
            // Get all valid flags from FileSystemRights
            int validFlags = 0;
            // The union of all members is 0x1F01FF. For example, 0x10 passes, while 0x200 or any
            // negative value has a bit outside that union and fails.
            foreach (FileSystemRights flag in Enum.GetValues(typeof(FileSystemRights)))
            {
                validFlags |= (int)flag;
            }

            // Ensure the value doesn't include flags outside the valid set
            return (value & ~validFlags) == 0;
        }


    }
}
