/*
 * Defines the value sets that describe a single threat detection (severity, category, type and the
 * action taken) and the DetectionDetails record that carries one of each, together with the threat
 * name, process name and detection time. Most of the enums attach a
 * System.ComponentModel.Description text for display, but ThreatCategory has none.
 */
using System;

namespace ICoreAntiVirusGw.Entities
{
    /// <summary>
    /// No member has the value 3, so casting 3 to ThreatSeverity gives an unnamed value with no
    /// Description, though Low &lt; Moderate &lt; High &lt; Severe still holds when compared as
    /// numbers.
    /// </summary>
    public enum ThreatSeverity
    {
        [System.ComponentModel.Description("Unknown")]
        Unknown = 0,
        [System.ComponentModel.Description("Low")]
        Low = 1,
        [System.ComponentModel.Description("Moderate")]
        Moderate = 2,
        [System.ComponentModel.Description("High")]
        High = 4,
        [System.ComponentModel.Description("Severe")]
        Severe = 5
    }

    /// <summary>
    /// Numbered in order from 0 with Unknown last at 20, so an unset field or a zero value reads as
    /// Adware rather than Unknown.
    /// </summary>
    public enum ThreatCategory
    {
        Adware = 0,
        Backdoor = 1,
        Constructor = 2,
        Dialer = 3,
        Dropper = 4,
        Exploit = 5,
        Game = 6,
        Heuristic = 7,
        Joke = 8,
        Macro = 9,
        Packer = 10,
        Phishing = 11,
        Program = 12,
        Riskware = 13,
        Script = 14,
        Trash = 15,
        Trojan = 16,
        Virus = 17,
        Worm = 18,
        Apc = 19,
        Unknown = 20
    }

    /// <summary>
    /// Zero, and so the default of an unset ThreatType field, is KnownBad, not Unknown.
    /// </summary>
    public enum ThreatType
    {
        [System.ComponentModel.Description("Known Bad")]
        KnownBad = 0,
        [System.ComponentModel.Description("Behavior")]
        Behavior = 1,
        [System.ComponentModel.Description("Unknown")]
        Unknown = 2,
        [System.ComponentModel.Description("Known Good")]
        KnownGood = 3,
        [System.ComponentModel.Description("NRI")]
        NRI = 4
    }

    public enum ThreatAction
    {
        [System.ComponentModel.Description("Unknown")]
        Unknown = 0,
        [System.ComponentModel.Description("Blocked")]
        Blocked = 1,
        [System.ComponentModel.Description("Allowed")]
        Allowed = 2,
        [System.ComponentModel.Description("Executing")]
        Executing = 3,
        /// <summary>
        /// The Description text adds spacing, as in "Not Executing" for NotExecuting, so code that
        /// reads the attribute and code that calls ToString() get different strings.
        /// </summary>
        [System.ComponentModel.Description("Not Executing")]
        NotExecuting = 4,
        [System.ComponentModel.Description("Delete")]
        Delete = 5,
        [System.ComponentModel.Description("Quarantine")]
        Quarantine = 6,
        [System.ComponentModel.Description("Rename")]
        Rename = 7
    }

    /// <summary>
    /// A plain mutable record in which ThreatCategory and ThreatCategoryString are set
    /// independently, and nothing here keeps them in agreement.
    /// </summary>
    public class DetectionDetails
    {
        /// <summary>
        /// Threat name associated with threat
        /// </summary>
        public string ThreatName { get; set; }

        /// <summary>
        /// Time of detection
        /// </summary>
        public DateTime DetectionTime { get; set; }

        /// <summary>
        /// Action taken
        /// </summary>
        public ThreatAction ThreatAction { get; set; }

        /// <summary>
        /// Process name associated with threat
        /// </summary>
        public string ProcessName { get; set; }

        /// <summary>
        /// Threat Category
        /// </summary>
        public ThreatCategory ThreatCategory { get; set; }

        /// <summary>
        /// Threat Category String
        /// </summary>
        public string ThreatCategoryString { get; set; }

        /// <summary>
        /// Threat Severity
        /// </summary>
        public ThreatSeverity ThreatSeverity { get; set; }

        /// <summary>
        /// Threat Type
        /// </summary>
        public ThreatType ThreatType { get; set; }
    }
}
