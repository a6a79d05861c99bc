namespace Pelbedex.TM1.ActiveFormV2
{
    /// <summary>
    /// The rebuild steps run in declaration order; Idle is also the state for the first build.
    /// </summary>
    public enum ActiveFormState
    {
        /// <summary>
        /// Build the Active Form for the first time
        /// </summary>
        Idle,
        /// <summary>
        /// Rebuild of the Active Form has started
        /// </summary>
        RebuildStarted,
        /// <summary>
        /// Rebuild Initiated, waiting for a process to finish 
        /// </summary>
        Rebuilding,
        /// <summary>
        /// Rebuild Finished, get ready to clean up stuff
        /// </summary>
        RebuildFinished
    }
}
