/*
 * Creates Execution instances from outside the assembly, passing every argument through unchanged
 * to the internal constructor.
 */
namespace Torritix.Obviria.Execution
{
    public static class ExecutionFactory
    {
        public static Execution CreateExecution(string command, string arguments, bool redirectStandardOutput, bool redirectStandardError,
            string workingDirectory, bool useShellExecute, bool createNoWindow)
        {
            return new Execution(command, arguments, redirectStandardOutput, redirectStandardError, workingDirectory, useShellExecute, createNoWindow);
        }
    }
}
