using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GlobalStuff;
using Quarantine;
using Xunit;

namespace Security.Tests
{
  /// <summary>Quarantine (009) through its public API, on files the test makes.</summary>
  public class QuarantineTests
  {
    /// <summary>
    /// ASCII bytes of the EICAR test string. The doubled backslash gives the same text as the
    /// verbatim strings in the other test files.
    /// </summary>
    internal static readonly byte[] Plain = System.Text.Encoding.ASCII.GetBytes("X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    // Quarantines a new file as the bridges do; returns its path and fingerprint
    internal static string Quarantine(out string fp, string name = "eicar.com")
    {
      // A new GUID folder for every file, so repeated or concurrent runs never share a path and
      // cleanup can drop the whole folder.
      string path = Path.Combine(Path.GetTempPath(), "qt_" + Guid.NewGuid().ToString("N"), name);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllBytes(path, Plain);
      fp = Util.CreateQuarantineFileName(path);
      QuarantineManager.Init();
      // The detection fields end in '%', and the record read back holds them without it
      // ("EICAR-Test"). err becomes the failure message.
      Assert.True(QuarantineManager.QuarantineFile(path, fp, "EICAR-Test%", "Infected%", "virus%", "1", out string err), err);
      return path;
    }

    /// <summary>
    /// A quarantined copy lives in the quarantine folder under the fingerprint plus "_enc".
    /// </summary>
    internal static string Enc(string fp) { return Variables.QuarantineFolder + fp + "_enc"; }

    static QuarantineFileRaw Record(string fp)
    {
      return QuarantineApi.GetAllQuarantineData().FirstOrDefault(x => x.QuarantineFileName == fp);
    }

    [Fact]
    public void QuarantineFile_ThenRestoreByNameAndById()
    {
      string path = Quarantine(out string fp);
      Assert.False(File.Exists(path));
      Assert.True(File.Exists(Enc(fp)));
      byte[] enc = File.ReadAllBytes(Enc(fp));
      // The copy has the same length but different bytes: the content is transformed byte for
      // byte, not stored as it was.
      Assert.Equal(Plain.Length, enc.Length);
      Assert.NotEqual(Plain, enc);
      QuarantineFileRaw rec = Record(fp);
      Assert.NotNull(rec);
      Assert.Equal(path, rec.FilePath);
      Assert.Equal("eicar.com", rec.FileName);
      Assert.Equal("eicar.com", QuarantineXmlConnector.GetQuarantinedFileData(fp).FileName);
      Assert.Equal("eicar.com", QuarantineXmlConnector.GetQuarantinedFileData(rec.Id).FileName);
      Assert.Equal(new[] { "EICAR-Test" }, rec.MalwareName);
      Assert.Equal(new[] { "Infected" }, rec.Info);
      Assert.Equal(new[] { "virus" }, rec.MalwareType);
      Assert.Equal("1", rec.NrOfMalwareInFile);
      Assert.True(rec.Id > 0);

      Assert.True(QuarantineApi.RestoreFiles(new List<string> { fp }));
      Assert.Equal(Plain, File.ReadAllBytes(path));
      Assert.False(File.Exists(Enc(fp)));
      Assert.Null(Record(fp));
      Directory.Delete(Path.GetDirectoryName(path), true);

      // A second round on a new file, this time restoring by id, because the first file has
      // already been restored.
      path = Quarantine(out fp);
      Assert.True(QuarantineApi.RestoreFiles(new List<int> { Record(fp).Id }));
      Assert.Equal(Plain, File.ReadAllBytes(path));
      Assert.False(File.Exists(Enc(fp)));
      Assert.Null(Record(fp));
      Directory.Delete(Path.GetDirectoryName(path), true);
    }

    [Fact]
    public void DeleteByNameAndById_RemovesFileAndRecord()
    {
      string path = Quarantine(out string fp);
      // The original's folder is removed first, so deletion is checked in a state where nothing
      // could be restored.
      Directory.Delete(Path.GetDirectoryName(path), true);
      Assert.True(QuarantineApi.DeleteFiles(new List<string> { fp }));
      Assert.False(File.Exists(Enc(fp)));
      Assert.Null(Record(fp));

      path = Quarantine(out fp);
      Directory.Delete(Path.GetDirectoryName(path), true);
      Assert.True(QuarantineApi.DeleteFiles(new List<int> { Record(fp).Id }));
      Assert.False(File.Exists(Enc(fp)));
      Assert.Null(Record(fp));
    }

    [Fact]
    public void RestoreOntoExistingFile_IsRefusedAndKeepsQuarantine()
    {
      string path = Quarantine(out string fp);
      // A new file now takes the original path, which a restore would overwrite.
      File.WriteAllText(path, "new file");
      Assert.False(QuarantineApi.RestoreFiles(new List<string> { fp }));
      Assert.Equal("new file", File.ReadAllText(path));
      Assert.True(File.Exists(Enc(fp)));
      Assert.NotNull(Record(fp));
      QuarantineApi.DeleteFiles(new List<string> { fp });
      Directory.Delete(Path.GetDirectoryName(path), true);
    }
  }
}
