/*
 * Holds engine scan settings in a class that is serialized as XML and whose constructor fills in
 * the defaults: archive scanning on, progress reports off, encrypted MIME reported, plus limits on
 * archive size, ratio and nesting depth. The Category and Description attributes group and
 * describe the archive entries for tools that read System.ComponentModel metadata.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using GlobalStuff;
using static GlobalStuff.Enums;
using Avira.SavapiNET;

namespace ServiceManagers.AviraBridge
{
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    [Serializable()]
    public class SavapiOptionsProperties
    {
        public bool ScanProgress { get; set; }
        public bool ReportEncryptedMime { get; set; }

        [Category("Archive")]
        public bool ScanArchive { get; set; }
        [Category("Archive")]
        public uint ArchiveMaxSize { get; set; }
        [Description("A value of 0 means the maximum allowed value (INT64_MAX bytes). This setting has no meaning if ARCHIVE_SCAN is deactivated.")]
        [Category("Archive")]
        public uint ArchiveMaxCount { get; set; }
        [Category("Archive")]
        public uint ArchiveMaxRatio { get; set; }
        [Category("Archive")]
        public uint ArchiveMaxRecursion { get; set; }


        public SavapiOptionsProperties()
        {
            // ArchiveMaxCount starts at 0, which its Description defines as the largest allowed
            // value, so by default the count is not limited.
            ArchiveMaxCount = 0;
            ArchiveMaxSize = 1073741824;
            ScanArchive = true;
            ScanProgress = false;
            ReportEncryptedMime = true;
            ArchiveMaxRecursion = 200;
            ArchiveMaxRatio = 1000;
        }
    }
}
