namespace ICoreAntiVirusGw.Entities
{
    /// <summary>
    /// Wraps the enums with the action data so one object can describe the task in progress.
    /// </summary>
    public class CurrentlyRunningActionType
    {
        /// <summary>
        /// Members have implicit values starting at 0, so None is the default and inserting a
        /// member shifts every later value.
        /// </summary>
        public enum RunningActionType   // As appears in SCA
        {
            None,			    // No action
            Update,		        // Update in progress
            QuickScan,		    // Quick scan in progress
            FullScan,			// Full scan in progress
            CustomScan,		    // Custom scan in progress
            Rescan			    // Rescan in progress
        };

        /// <summary>
        /// Unknown is 0, so an unset initiator reads as Unknown rather than Scheduler.
        /// </summary>
        public enum RunningActionInitiatorType
        {
            Unknown,			// Unknown
            Scheduler,			// Scheduler
            Gui,				// SCA GUI
            RemoteAdmin		    // Remote administration interface
        };

        public RunningActionType Action;					// Currently running action/task
        public RunningActionInitiatorType ActionInitiator;	// Which component requested the action
        /// <summary>
        /// Free-form text whose meaning depends on Action, such as a path for a custom scan.
        /// </summary>
        public string ActionData;							// Additional data associated with the action
    }
}
