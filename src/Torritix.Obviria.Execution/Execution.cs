/*
 * Holds the start settings of one process run, and the output, error text and exit code the run
 * produces. StartAsync fills these in on a worker thread.
 */
namespace Torritix.Obviria.Execution
{
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;

    /// <summary>
    /// One run of a process.
    /// </summary>
    public class Execution
    {
        private readonly ProcessStartInfo _startInfo;

        internal Execution(string command, string arguments, bool redirectStandardOutput, bool redirectStandardError,
            string workingDirectory, bool useShellExecute, bool createNoWindow)
        {
            // Surrounding whitespace is trimmed from the command; a null working directory becomes
            // the empty string.
            _startInfo = new ProcessStartInfo(command.Trim(), arguments)
            {
                RedirectStandardOutput = redirectStandardOutput,
                RedirectStandardError = redirectStandardError,
                WorkingDirectory = workingDirectory ?? string.Empty,
                UseShellExecute = useShellExecute,
                CreateNoWindow = createNoWindow,
            };
            // Stays -1 when the process could not be started.
            ExitCode = -1;
        }

        public string StandardExecutionOutput { get; private set; }

        public string ErrorExecutionOutput { get; private set; }

        /// <summary>
        /// The process's exit code; -1 until it has finished.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Runs the process to its end; Aborted when it could not be started.
        /// </summary>
        public Task<ExecutionStatus> StartAsync()
        {
            return Task.Run(() =>
            {
                using (var process = new Process { StartInfo = _startInfo })
                {
                    try
                    {
                        // A start failure is reported as Aborted, with the exception message as
                        // the error output.
                        process.Start();
                    }
                    catch (Exception e)
                    {
                        ErrorExecutionOutput = e.Message;
                        return ExecutionStatus.Aborted;
                    }

                    // Standard error is read in the background while standard output is read here,
                    // so a full pipe on either stream cannot block the child process while the
                    // other is awaited.
                    Task<string> error = _startInfo.RedirectStandardError ? process.StandardError.ReadToEndAsync() : Task.FromResult<string>(null);
                    StandardExecutionOutput = _startInfo.RedirectStandardOutput ? process.StandardOutput.ReadToEnd() : null;
                    ErrorExecutionOutput = error.Result;
                    // Waiting follows the reads, after both streams have reached their end.
                    process.WaitForExit();
                    ExitCode = process.ExitCode;
                    return ExecutionStatus.Finished;
                }
            });
        }
    }
}
