using System;
using System.Collections.Generic;

namespace ICoreAntiVirusGw.Entities
{
    /// <summary>
    /// Trial is 0, so a default HealthStatus reports a trial license.
    /// </summary>
    public enum ActivationType
    {
        Trial, // Unactivated license or time not expired
        Expired, // Unactivated license or time expired
        Full // License activated
    };

    /// <summary>
    /// Inactive is 0, so an unset status reads as Inactive rather than Active.
    /// </summary>
    public enum AntivirusStatus
    {
        [System.ComponentModel.Description("Inactive")]
        Inactive, // AntiVirus Inactive
        [System.ComponentModel.Description("Active")]
        Active, // AntiVirus Active
        [System.ComponentModel.Description("Not found")]
        NotFound // AntiVirus components not found
    };

    /// <summary>
    /// Reference fields may be null when not filled; LicenseExpirationDate defaults to
    /// DateTime.MinValue.
    /// </summary>
    public class HealthStatus
    {
        public string ProductVersion;
        public bool IsDefinitionUptoDate; // Engine integrity
        public string VirusDefinitionFileVersion;
        public string EngineVersion;
        public ActivationType ActivationType;
        public DateTime LicenseExpirationDate;
        // Detection details for repaired files only while product running. If product restart then empty.
        public List<DetectionDetails> DetectionDetailsList;
        // This can be used to check upper layers if there are is currently running action such as Scan, Update, etc
        public CurrentlyRunningActionType CurrentlyRunningAction;
        /// <summary>
        /// Defaults to false, so an unfilled status reads as protection off.
        /// </summary>
        public bool IsRealTimeProtectionEnabled;
        public string ActivationID;
    }
}
