using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GlobalStuff;
using GlobalStuff.ComBasic;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;
using Quarantine;
using Xunit;

namespace Security.Tests
{
  /// <summary>The quarantine jobs through the service, as the GUI's Quarantine screen (StaticComUi) and the gateway ask for them.</summary>
  [Collection("Service")]
  public class QuarantineServiceTests
  {
    /// <summary>
    /// These are the same bytes the quarantine tests write, so a restored file can be compared byte
    /// for byte.
    /// </summary>
    static readonly byte[] Eicar = QuarantineTests.Plain;

    // Quarantines a new file in the service process as the bridges do; returns its path and fingerprint
    static string Quarantine(out string fp, string name = "eicar.com") { return QuarantineTests.Quarantine(out fp, name); }

    static string Enc(string fp) { return QuarantineTests.Enc(fp); }

    static List<QuarantineFile> GwList()
    {
      Assert.Equal(ApiResult.Success, new CoreAntiVirusGateway.CoreAntiVirusGateway().GetQuarantineInfos(out List<QuarantineFile> list));
      return list;
    }

    static QuarantineFile GwItem(string path)
    {
      // Backslashes become '/' before the comparison, so the match holds whichever separator a
      // path carries. Returns null when nothing matches; SingleOrDefault throws on two matches.
      return GwList().SingleOrDefault(x => x.FilePath.Replace('\\', '/') == path);
    }

    // what a client reads: the service sends UTF-8, the clients decode ASCII, so each non-ASCII byte reads as '?'
    static string Wire(string s) { return System.Text.Encoding.ASCII.GetString(System.Text.Encoding.UTF8.GetBytes(s)); }

    static void Cleanup(params string[] paths)
    {
      // Each path sits alone in its own temp folder, so deleting the parent folder removes only
      // that test's file.
      foreach (var p in paths)
        Directory.Delete(Path.GetDirectoryName(p), true);
    }

    [Fact]
    public void List_ShowsEachFileWithPathAndDetection_ANonAsciiNameLosesNoItem()
    {
      ServiceFixture.Start();
      string a = Quarantine(out string fpA), b = Quarantine(out string fpB, "Zoë.com");
      try
      {
        // GUI: the reply of GetQuarantinedFileList, read as QuarantineView reads it
        var dto = StaticComUi.QuarantineAction(Enums.SvCmd.GetQuarantinedFileList, string.Empty);
        Assert.Equal(Enums.SvCmd.GetQuarantinedFileList, dto.Type);
        var txt = new TxtDeserializer(dto.DataStr, 2);
        var names = new List<string>();
        // Each record holds an int, the file name, the directory, a count of detections (each
        // three strings, the first being the name), one more string, and then the quarantine file
        // name.
        for (int i = 0, n = txt.GetNextInt(); i < n; i++)
        {
          txt.GetNextInt();
          string file = txt.GetNextString(), dir = txt.GetNextString();
          var det = new List<string>();
          for (int c = 0, m = txt.GetNextInt(); c < m; c++)
          {
            det.Add(txt.GetNextString());
            txt.GetNextString();
            txt.GetNextString();
          }
          txt.GetNextString();
          string q = txt.GetNextString();
          // Only this test's two items are kept; the list may hold items from other tests.
          if (q == fpA || q == fpB)
            names.Add($"{dir}/{file}:{string.Join(",", det)}");
        }
        // The expected path for Zoë.com goes through Wire. 'ë' is two UTF-8 bytes, and read as
        // ASCII they become "??". Both sides are sorted, so the reply order does not matter.
        Assert.Equal(new[] { a + ":EICAR-Test", Wire(b) + ":EICAR-Test" }.OrderBy(x => x), names.OrderBy(x => x));

        // gateway: ids, paths and detections
        QuarantineFile ga = GwItem(a), gb = GwItem(Wire(b));
        // The name is altered but the item is still listed and found, with its own id.
        Assert.Equal("Zo??.com", gb.FileName);
        Assert.NotEqual(ga.Id, gb.Id);
        var md = Assert.Single(ga.MalwareArray);
        Assert.Equal(("EICAR-Test", "Infected", "virus"), (md.Name, md.Info, md.Type));
      }
      finally
      {
        // Items are deleted by fingerprint, not by path.
        QuarantineApi.DeleteFiles(new List<string> { fpA, fpB });
        Cleanup(a, b);
      }
    }

    [Fact]
    public void RestoreByNameAndById_ReturnsTheOriginalBytes()
    {
      ServiceFixture.Start();
      string a = Quarantine(out string fpA), b = Quarantine(out string fpB), c = Quarantine(out string fpC);
      try
      {
        // GUI: quarantine file names joined with '|'
        var dto = StaticComUi.ServiceCommand(Enums.SvCmd.RestoreQuarantinedFiles, fpA + "|" + fpB);
        Assert.True(StaticComUi.ServiceCmdSucceeded(dto, Enums.SvCmd.RestoreQuarantinedFiles));
        Assert.Equal(Eicar, File.ReadAllBytes(a));
        Assert.Equal(Eicar, File.ReadAllBytes(b));

        // gateway: by id
        Assert.Equal(ApiResult.Success, new CoreAntiVirusGateway.CoreAntiVirusGateway().ReleaseFilesFromQuarantine(new List<int> { GwItem(c).Id }));
        Assert.Equal(Eicar, File.ReadAllBytes(c));
        Assert.False(File.Exists(Enc(fpC)));
        // After release, none of the three is listed any more.
        Assert.Null(GwItem(a) ?? GwItem(b) ?? GwItem(c));
      }
      finally
      {
        Cleanup(a, b, c);
      }
    }

    [Fact]
    public void DeleteByNameAndById_RemovesFileAndRecord_UnknownIdIsAFailure()
    {
      ServiceFixture.Start();
      string a = Quarantine(out string fpA), b = Quarantine(out string fpB);
      try
      {
        // GUI: a JSON list of names
        var dto = StaticComUi.QuarantineAction(Enums.SvCmd.DeleteQuarantinedFiles, Newtonsoft.Json.JsonConvert.SerializeObject(new[] { fpA }));
        Assert.True(StaticComUi.ServiceCmdSucceeded(dto, Enums.SvCmd.DeleteQuarantinedFiles));
        Assert.False(File.Exists(Enc(fpA)));
        Assert.Null(GwItem(a));

        var gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();
        Assert.Equal(ApiResult.Success, gw.DeleteFilesInQuarantine(new List<int> { GwItem(b).Id }));
        Assert.False(File.Exists(Enc(fpB)));
        Assert.Null(GwItem(b));
        // Quarantining already moved the originals away, so deleting from quarantine brings
        // nothing back.
        Assert.False(File.Exists(a) || File.Exists(b));

        // 1000 above the largest id in use names no item. DefaultIfEmpty(0) covers an empty
        // quarantine, where Max would throw.
        int unknown = GwList().Select(x => x.Id).DefaultIfEmpty(0).Max() + 1000;
        Assert.Equal(ApiResult.Error, gw.DeleteFilesInQuarantine(new List<int> { unknown }));
        Assert.Equal(ApiResult.Error, gw.ReleaseFilesFromQuarantine(new List<int> { unknown }));
      }
      finally
      {
        Cleanup(a, b);
      }
    }

    [Fact]
    public void Rescan_OfAnInfectedQuarantinedFile_KeepsItQuarantinedWithItsDetection()
    {
      // rescans are not licence-gated (neither the GUI nor the service checks a feature)
      Assert.True(ServiceFixture.WaitSavapiFree());
      // Read before the change so that the finally block can put it back.
      string old = StaticComUi.GetConfigValue(Enums.ConfigKeys.ODActionOnDetection, "");
      string a = Quarantine(out string fp);
      try
      {
        Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.ODActionOnDetection, Enums.ODActionOnDetection.Quarantine));
        var done = new ManualResetEventSlim();
        // the GUI's rescan: the quarantine file name, then wait for the end of the scan stream
        Assert.True(StaticComUi.StartScan(Enums.SvCmd.Rescan, fp, (msg, cmd) =>
        {
          // Error ends the wait too, so a failed rescan shows in the asserts below instead of as a
          // 60 s timeout.
          if (cmd == Enums.SvCmd.ScanStage_ActionOnDetectionFinished || cmd == Enums.SvCmd.Error) done.Set();
        }));
        Assert.True(done.Wait(60000));
        Assert.True(ServiceFixture.WaitSavapiFree());

        // After the rescan the item is still only the encrypted copy. No plain copy appears in the
        // quarantine folder and the original is not restored.
        Assert.True(File.Exists(Enc(fp)));
        Assert.False(File.Exists(Variables.QuarantineFolder + fp));
        Assert.False(File.Exists(a));
        var md = Assert.Single(GwItem(a).MalwareArray);
        Assert.Contains("EICAR", md.Name, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("virus", md.Type);
      }
      finally
      {
        StaticComUi.SetConfigValue(Enums.ConfigKeys.ODActionOnDetection, old);
        QuarantineApi.DeleteFiles(new List<string> { fp });
        // Removes a plain copy in the quarantine folder if the rescan left one; File.Delete does
        // nothing when it is absent.
        File.Delete(Variables.QuarantineFolder + fp);
        Cleanup(a);
      }
    }
  }
}
