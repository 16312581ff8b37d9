using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;
using ServiceManagers.Managers;
using Xunit;
using Cmd = GlobalStuff.Enums.SvCmd;
using Sv = Avira.SavapiNET;

namespace Security.Tests
{
  /// <summary>On-demand scans started as the GUI's scan screen (StaticComUi/ComUi) and the gateway start them, on files the test writes.</summary>
  [Collection("Service")]
  public class ScanTests
  {
    /// <summary>
    /// One gateway is shared by every test of the class.
    /// </summary>
    static readonly CoreAntiVirusGateway.CoreAntiVirusGateway Gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();

    // a new folder holding eicar.com and two clean files
    static string Folder()
    {
      // Three files, one of them EICAR. This is what the statistics "3;3;1;1;0" below count.
      string dir = Path.Combine(Path.GetTempPath(), "sc_" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "eicar.com"), @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
      File.WriteAllText(Path.Combine(dir, "a.txt"), "clean");
      File.WriteAllText(Path.Combine(dir, "b.txt"), "clean too");
      return dir;
    }

    // runs body with the on-demand action chosen as ScanView chooses it (the old value is put back)
    static void WithAction(Enums.ODActionOnDetection action, Action body)
    {
      ServiceFixture.EnsureTrial();
      // Waits for the engine to be free before the action changes, so a scan still running from
      // another test has finished first.
      Assert.True(ServiceFixture.WaitSavapiFree(60000));
      string old = StaticComUi.GetConfigValue(Enums.ConfigKeys.ODActionOnDetection, "");
      try
      {
        Assert.True(StaticComUi.SetConfigValue(Enums.ConfigKeys.ODActionOnDetection, action));
        body();
      }
      finally
      {
        StaticComUi.SetConfigValue(Enums.ConfigKeys.ODActionOnDetection, old);
      }
    }

    // starts a scan as ScanView.OpenScanWindow does and collects what ScanningWindow.HandleServiceResponse is given, up to the end
    static List<Tuple<Cmd, string>> GuiScan(Cmd scan, string path)
    {
      var msgs = new List<Tuple<Cmd, string>>();
      var end = new ManualResetEventSlim();
      Assert.True(StaticComUi.StartScan(scan, path, (msg, cmd) =>
      {
        // The callback may run on another thread, hence the lock.
        lock (msgs) msgs.Add(Tuple.Create(cmd, msg));
        // Error also ends the wait, so a failed scan does not sit out the 120 s.
        if (cmd == Cmd.ScanStage_ActionOnDetectionFinished || cmd == Cmd.Error) end.Set();
      }));
      Assert.True(end.Wait(120000));
      // Waiting for the engine again lets the next test start with it free.
      Assert.True(ServiceFixture.WaitSavapiFree(60000));
      return msgs;
    }

    static string[] Data(List<Tuple<Cmd, string>> msgs, Cmd cmd)
    {
      return msgs.Where(m => m.Item1 == cmd).Select(m => m.Item2).ToArray();
    }

    [Fact]
    public void QuickScanHelperRunner_CommandFillingStandardErrorFirst_Returns()
    {
      // CmdManager runs the helper as the quick scan does (through mono here): Mono's C# shell writes 200000
      // characters to standard error before its one line of standard output.
      string shell = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "csharp.exe");
      // 200000 characters is more than a pipe buffer holds. A runner that read standard output to
      // its end before standard error would hang here.
      var run = Task.Run(() => new CmdManager($"\"{shell}\" -e \"System.Console.Error.Write(new string('x', 200000)); System.Console.WriteLine(42);\"").Return());
      Assert.True(run.Wait(60000));
      // Standard output comes first in the result, then standard error.
      Assert.Equal(new[] { "42", new string('x', 200000) }, run.Result);
    }

    [Fact]
    public void CustomScan_FromGui_ReportsTheDetectionAndTheCleanFiles_AndEnds()
    {
      string dir = Folder(), eicar = Path.Combine(dir, "eicar.com");
      try
      {
        WithAction(Enums.ODActionOnDetection.ProvideFeedback, () =>
        {
          var msgs = GuiScan(Cmd.CustomScan, dir);
          Assert.Equal(Cmd.SavapiStatus, msgs[0].Item1);
          // Detection fields are separated by '|'. The field at index 1 is left out of the
          // comparison.
          Assert.Equal(new[] { "Eicar-Test-Signature", "ProvideFeedback", eicar }, Assert.Single(Data(msgs, Cmd.ScanDetection)).Split('|').Where((f, i) => i != 1));
          Assert.NotEmpty(Data(msgs, Cmd.ScanClean));
          Assert.All(Data(msgs, Cmd.ScanClean), f => Assert.Contains(Path.GetFileName(f), new[] { "a.txt", "b.txt" }));
          // files, items, detected files, detected items, errors; then the action phase for the one detection
          Assert.Equal("3;3;1;1;0", Data(msgs, Cmd.ScanStatistics).Last());
          Assert.Equal(new[] { Cmd.ScanStage_ScanFinished, Cmd.ScanStage_ActionOnDetectionStarted, Cmd.ScanStage_ActionOnDetectionFinished },
            msgs.Select(m => m.Item1).Where(c => c.ToString().StartsWith("ScanStage_")).ToArray());
          // "1" is the number of detections handed to the action phase.
          Assert.Equal("1", Data(msgs, Cmd.ScanStage_ActionOnDetectionStarted).Single());
          Assert.DoesNotContain(Cmd.Error, msgs.Select(m => m.Item1));
          // ProvideFeedback leaves the infected file in place.
          Assert.True(File.Exists(eicar));
        });
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void CustomScan_OfAFolderWithALinkToAFifo_EndsWithoutOpeningIt()
    {
      // The FIFO sits beside the folder, so only the link to it is inside. It is deleted after the
      // folder.
      string dir = Folder(), fifo = dir + ".fifo";
      try
      {
        // nothing writes to the FIFO: a scan that opens it blocks, and GuiScan's wait runs out
        System.Diagnostics.Process.Start("mkfifo", fifo).WaitForExit();
        System.Diagnostics.Process.Start("ln", $"-s {fifo} {dir}/fd3").WaitForExit();
        // Confirms the link exists, where it reads as a ReparsePoint, before the scan starts.
        Assert.True((File.GetAttributes(dir + "/fd3") & FileAttributes.ReparsePoint) != 0);
        WithAction(Enums.ODActionOnDetection.ProvideFeedback, () =>
        {
          var msgs = GuiScan(Cmd.CustomScan, dir);
          // The counts are the same as without the link: it adds no file and no error.
          Assert.Equal("3;3;1;1;0", Data(msgs, Cmd.ScanStatistics).Last());
        });
      }
      finally
      {
        Directory.Delete(dir, true);
        File.Delete(fifo);
      }
    }

    [Fact]
    public void CustomScan_WithQuarantineAction_MovesTheInfectedFileToQuarantine_Listed()
    {
      string dir = Folder(), eicar = Path.Combine(dir, "eicar.com");
      try
      {
        WithAction(Enums.ODActionOnDetection.Quarantine, () =>
        {
          var msgs = GuiScan(Cmd.CustomScan, dir);
          Assert.EndsWith("|Quarantine|" + eicar, Assert.Single(Data(msgs, Cmd.ScanDetection)));
        });
        Assert.False(File.Exists(eicar));
        Assert.True(File.Exists(Path.Combine(dir, "a.txt")) && File.Exists(Path.Combine(dir, "b.txt")));

        Assert.Equal(ApiResult.Success, Gw.GetQuarantineInfos(out List<QuarantineFile> list));
        // Separators are made uniform before the paths are compared.
        var item = Assert.Single(list, q => q.FilePath.Replace('\\', '/') == eicar);
        Assert.Equal("Eicar-Test-Signature", Assert.Single(item.MalwareArray).Name);
        // Deleted by id so that the quarantine keeps nothing from this test.
        Assert.Equal(ApiResult.Success, Gw.DeleteFilesInQuarantine(new List<int> { item.Id }));
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void Cancel_StopsARunningFullScan_ASecondScanMeanwhileIsRefusedAsInProgress()
    {
      string dir = Folder();
      try
      {
        WithAction(Enums.ODActionOnDetection.ProvideFeedback, () =>
        {
          var scanning = new ManualResetEventSlim();
          var canceled = new ManualResetEventSlim();
          Assert.True(StaticComUi.StartScan(Cmd.FullScan, null, (msg, cmd) =>
          {
            // Any clean file or statistics message shows the full scan is under way before the
            // second scan is tried.
            if (cmd == Cmd.ScanClean || cmd == Cmd.ScanStatistics) scanning.Set();
            if (cmd == Cmd.CancelConfirmation) canceled.Set();
          }));
          Assert.True(scanning.Wait(60000));

          // A second scan is refused while the full scan runs. The gateway says ScanInProgress;
          // the GUI call returns false and streams an Error.
          Assert.Equal(ApiResult.ScanInProgress, Gw.StartScan(ScanType.CustomScan, ActionOnDetection.Ignore, dir));
          var refused = new List<Cmd>();
          Assert.False(StaticComUi.StartScan(Cmd.CustomScan, dir, (msg, cmd) => refused.Add(cmd)));
          Assert.Contains(Cmd.Error, refused);

          var confirmed = new ManualResetEventSlim();
          StaticComUi.CancelScan(msg => { if (msg == "Canceled") confirmed.Set(); });
          Assert.True(confirmed.Wait(30000), "confirmed");
          // Both the cancel reply and the scan's own stream must see the cancel.
          Assert.True(canceled.Wait(30000), "stream"); // the scan's own stream is told too
          Assert.True(ServiceFixture.WaitSavapiFree(60000));
        });
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void Gateway_StartScan_RenamesTheDetection_ItsReportIsReturnedByGetReportFiles()
    {
      string dir = Folder(), eicar = Path.Combine(dir, "eicar.com");
      try
      {
        ServiceFixture.EnsureTrial();
        Assert.True(ServiceFixture.WaitSavapiFree(60000));
        Assert.Equal(ApiResult.Success, Gw.StartScan(ScanType.CustomScan, ActionOnDetection.Rename, dir));
        Assert.True(ServiceFixture.WaitSavapiFree(60000));
        Assert.False(File.Exists(eicar));
        // The Rename action appends ".landeFen" to the detected file.
        Assert.True(File.Exists(eicar + ".landeFen"));

        Assert.Equal(ApiResult.Success, Gw.GetReportFiles(ScanType.CustomScan, out List<LogFile> files));
        // The first report in the list is taken as the one for this scan.
        string report = files[0].FileName;
        Assert.True(Util.RetryUntil(() => File.ReadAllLines(report).Any(l => l.Contains("Rename") && l.Contains($"> <{eicar}> <Eicar-Test-Signature>")), 10000, 250), report);
        // scans started within one second share one report (its name ends in the start time to the second)
        Assert.Contains(File.ReadAllLines(report), l => l.Contains($"CustomScan '{dir}'") && l.EndsWith("RemoteAdmin"));
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void QuickScan_FromGui_ScansTheFilesOfTheRunningPrograms()
    {
      WithAction(Enums.ODActionOnDetection.ProvideFeedback, () =>
      {
        var msgs = GuiScan(Cmd.QuickScan, null);
        Assert.DoesNotContain(Cmd.Error, msgs.Select(m => m.Item1));
        Assert.Equal(Cmd.ScanStage_ActionOnDetectionFinished, msgs.Last().Item1);
        // Field 0, the scanned files count, must be above zero.
        Assert.True(Util.StringToUInt64Array(Data(msgs, Cmd.ScanStatistics).Last())[0] > 0);
      });
    }

    [Fact]
    public void Archive_AnInfectedItemWithAnErrorThenACleanItem_IsOneDetectedFileWithItsDetection()
    {
      // this engine unpacks no archives: the callbacks an archive gets are raised on the bridge's scanner
      Assert.True(ServiceFixture.WaitSavapiFree());
      var scanner = ServiceManagers.AviraBridge.BridgeOnDemand.CreateFileScanner(Enums.ODActionOnDetection.ProvideFeedback);
      // Invokes the delegate held in a private event field, with the scanner as sender. A renamed
      // field breaks this.
      void Raise<T>(string evt, T args) => ((EventHandler<T>)typeof(Sv.Scanner).GetField(evt, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(scanner))(scanner, args);
      // Level 1 marks both items as being inside the archive.
      Sv.FileDetails zip = new Sv.FileDetails { Name = "/tmp/a.zip", Type = Sv.FileType.SCAN_TYPE_ARCHIVE },
        bad = new Sv.FileDetails { Name = "bad.com", Level = 1, Type = Sv.FileType.SCAN_TYPE_ARCHIVE_INCLUDED_FILE },
        ok = new Sv.FileDetails { Name = "ok.txt", Level = 1, Type = Sv.FileType.SCAN_TYPE_ARCHIVE_INCLUDED_FILE };
      Sv.FileStatusEventArgs Status(Sv.FileDetails fd, Sv.ScanStatus st, string name = null) =>
        new Sv.FileStatusEventArgs { FileStatusData = new Sv.FileStatusData { FileDetails = fd, ScanAnswer = st, MalwareInfo = new Sv.MalwareInfo { Name = name, Type = "virus" } } };
      var d = ServiceManagers.AviraBridge.BridgeOnDemand.InfectedFiles;
      try
      {
        // Reset so that DetectedFiles counts this archive alone.
        ServiceManagers.AviraBridge.BridgeOnDemand.ResetScanCounters();
        Raise("OnPreScan", new Sv.PreScanEventArgs { PreScanData = new Sv.PreScanData { FileDetails = zip } });
        Raise("OnArchiveOpen", new Sv.OpenArchiveEventArgs { OpenArchiveData = new Sv.OpenArchiveData { FileDetails = zip } });
        Raise("OnPreScan", new Sv.PreScanEventArgs { PreScanData = new Sv.PreScanData { FileDetails = bad } });
        Raise("OnReportFileStatus", Status(bad, Sv.ScanStatus.SCAN_ST_MALWARE_FOUND, "Eicar-Test-Signature"));
        Raise("OnReportError", new Sv.ErrorEventArgs { ErrorCode = "FileRead", ErrorData = new Sv.ErrorData { FileDetails = bad, Category = Sv.ErrorCategory.SCAN_ERR_FILE_READ } });
        Raise("OnPreScan", new Sv.PreScanEventArgs { PreScanData = new Sv.PreScanData { FileDetails = ok } });
        Raise("OnReportFileStatus", Status(ok, Sv.ScanStatus.SCAN_ST_DONE));
        // The archive's own completion comes last, after both of its items.
        Raise("OnReportFileStatus", Status(zip, Sv.ScanStatus.SCAN_ST_DONE));

        // One infected file for the whole archive. The detection in bad.com is recorded against
        // a.zip, and the read error on the same item neither drops it nor adds a second.
        var f = Assert.Single(d);
        Assert.Equal(("/tmp/a.zip", "Eicar-Test-Signature", 1), (f.Path, f.MalwareName, f.NrOfMalwareInFile));
        Assert.Equal(1UL, ServiceManagers.AviraBridge.BridgeOnDemand.DetectedFiles);
      }
      finally
      {
        // InfectedFiles is static, so it is cleared for the scans of other tests.
        d.Clear();
        scanner.Dispose();
      }
    }
  }
}
