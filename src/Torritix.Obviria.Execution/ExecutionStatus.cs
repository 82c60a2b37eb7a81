namespace Torritix.Obviria.Execution
{
    public enum ExecutionStatus
    {
        /// <summary>The process ran to its end.</summary>
        Finished,

        /// <summary>The process could not be run.</summary>
        Aborted
    }
}
