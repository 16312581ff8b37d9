using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DormeNix.Managers;
using GlobalStuff;
using GlobalStuff.ComBasic.LowLevelLogic;
using ICoreAntiVirusGw;
using ICoreAntiVirusGw.Entities;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Xunit;

namespace Security.Tests
{
  /// <summary>Statistics, health status, report files and the telemetry relay, asked for as the gateway and the GUI ask.</summary>
  [Collection("Service")]
  public class StatsTests
  {
    /// <summary>
    /// One gateway instance is shared by every test in this class.
    /// </summary>
    static readonly CoreAntiVirusGateway.CoreAntiVirusGateway Gw = new CoreAntiVirusGateway.CoreAntiVirusGateway();

    static Statistics Stats()
    {
      Assert.Equal(ApiResult.Success, Gw.GetStatistics(out Statistics s));
      return s;
    }

    static string[] Reports(ScanType t)
    {
      Assert.Equal(ApiResult.Success, Gw.GetReportFiles(t, out List<LogFile> files));
      return files.Select(f => f.FileName).ToArray();
    }

    [Fact]
    public void Scan_WithDetection_CountsAndHealthStatusAndReportFiles()
    {
      ServiceFixture.EnsureTrial();
      string dir = Path.Combine(Path.GetTempPath(), "st_" + Guid.NewGuid().ToString("N")), file = Path.Combine(dir, "eicar.com");
      Directory.CreateDirectory(dir);
      File.WriteAllText(file, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
      try
      {
        // The engine must be idle before the counters are read, so only this scan changes them.
        Assert.True(ServiceFixture.WaitSavapiFree(60000));
        var before = Stats();
        Assert.Equal(ApiResult.Success, Gw.StartScan(ScanType.CustomScan, ActionOnDetection.Delete, dir));
        Assert.True(ServiceFixture.WaitSavapiFree(60000));
        Assert.False(File.Exists(file));

        var after = Stats();
        // Exactly one more scan, item and file; tests in the "Service" collection run one at a
        // time, so no other scan adds to these.
        Assert.Equal(before.OdScansCount + 1, after.OdScansCount);
        Assert.Equal(before.OdDetectedItems + 1, after.OdDetectedItems);
        Assert.Equal(before.OdDetectedFiles + 1, after.OdDetectedFiles);

        // the scan log is written in the background: the detection shows once its action line is there
        DetectionDetails det = null;
        HealthStatus hs = null;
        Assert.True(Util.RetryUntil(() =>
        {
          Assert.Equal(ApiResult.Success, Gw.GetHealthStatus(out hs));
          // Separators are normalised so the path matches whichever form the log uses.
          det = hs.DetectionDetailsList.LastOrDefault(d => d.ProcessName.Replace('\\', '/').EndsWith(dir.Replace('\\', '/') + "/eicar.com"));
          return det != null;
        }, 10000, 250));
        Assert.Equal(ThreatAction.Delete, det.ThreatAction);
        Assert.Equal("Eicar-Test-Signature", det.ThreatName);
        Assert.Equal(ThreatCategory.Virus, det.ThreatCategory);
        Assert.Equal(ActivationType.Trial, hs.ActivationType);
        Assert.Equal("1.0.181.0", hs.ProductVersion);

        // the newest custom scan report and its alerts file (the detection went there)
        var reports = Reports(ScanType.CustomScan);
        // The report comes first, then its alerts file.
        Assert.Equal(2, reports.Length);
        Assert.Matches(@"CustomScan\d{14}\.log$", reports[0]);
        // The alerts file is "alerts" plus the report's own name, e.g. CustomScan plus 14 digits
        // and ".log", in LogFolder.
        Assert.Equal(Variables.LogFolder + "alerts" + Path.GetFileName(reports[0].Replace('\\', '/')), reports[1]);
        Assert.Contains("eicar.com", File.ReadAllText(reports[1]));
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void Reset_ZeroesCounters_HistoryKeepsEarlierLine()
    {
      ServiceFixture.Start();
      // Puts a nonzero value into the counters so the pre-reset history line can be told apart.
      StatManager.IncStat(StatManager.IDs.FunctionalErrors);
      uint errors = StatManager.GetStat(StatManager.IDs.FunctionalErrors);

      Assert.Equal(ApiResult.Success, Gw.ResetStatistics());
      var s = Stats();
      // Unboxing to int throws unless every Statistics field is an int.
      Assert.All(typeof(Statistics).GetFields(), f => Assert.Equal(0, (int)f.GetValue(s)));

      Assert.Equal(ApiResult.Success, Gw.GetStatisticsHistory(DateTime.MinValue, out StatisticsHistoryItem[] hist));
      Assert.Contains(hist, h => h.Stats.FunctionalErrors == errors);
      // The last history line is the reset itself, all zeros.
      Assert.All(typeof(Statistics).GetFields(), f => Assert.Equal(0, (int)f.GetValue(hist.Last().Stats)));
    }

    [Fact]
    public void History_SinceDate_ReturnsOnlyLaterLines()
    {
      ServiceFixture.Start();
      StatManager.IncStat(StatManager.IDs.FunctionalErrors);
      // Sleeps over a second on each side of since, so the two increments fall in different
      // seconds; timestamps are checked with one second of slack.
      Thread.Sleep(1100);
      var since = DateTime.Now;
      Thread.Sleep(1100);
      StatManager.IncStat(StatManager.IDs.FunctionalErrors);
      uint errors = StatManager.GetStat(StatManager.IDs.FunctionalErrors);

      Assert.Equal(ApiResult.Success, Gw.GetStatisticsHistory(since, out StatisticsHistoryItem[] hist));
      Assert.Equal(ApiResult.Success, Gw.GetStatisticsHistory(DateTime.MinValue, out StatisticsHistoryItem[] all));
      Assert.NotEmpty(hist);
      Assert.True(hist.Length < all.Length);
      Assert.All(hist, h => Assert.True(h.Timestamp >= since.AddSeconds(-1)));
      Assert.Contains(hist, h => h.Stats.FunctionalErrors == errors);
    }

    [Fact]
    public void ReportFiles_NewestReportAndAlertsOfEachType()
    {
      ServiceFixture.Start();
      var made = new List<string>();
      try
      {
        // two scans of each type, logged by the scan loggers under the names OnScanStart gives them
        foreach (var t in new[] { ScanType.QuickScan, ScanType.FullScan, ScanType.CustomScan })
        {
          string report = null, alerts = null;
          for (int i = 0; i < 2; i++)
          {
            // i=1 is stamped a day earlier but written later. The expected result is the last one
            // written, so the newest is not the one with the latest stamp in its name.
            string ts = DateTime.Now.AddDays(-1 - i).ToString("yyyyMMddHHmmss");
            SvcLoggers.InitOnDemandScanLogFiles(t.ToString(), ts);
            SvcLoggers.SingleScanLog("StatsTests report");
            SvcLoggers.AlertsLog("StatsTests alert");
            made.Add(report = Variables.LogFolder + t + ts + ".log");
            made.Add(alerts = Variables.LogFolder + "alerts" + t + ts + ".log");
            // The loggers write in the background, so this polls for both files.
            Assert.True(Util.RetryUntil(() => File.Exists(report) && File.Exists(alerts), 5000, 50));
            // Separates the write times of consecutive reports.
            Thread.Sleep(50);
          }
          Assert.Equal(new[] { report, alerts }, Reports(t));
        }
        // the on-access alerts log stays (its logger keeps it open)
        SvcLoggers.AlertsOnAccessLog("StatsTests on-access alert");
        Assert.True(Util.RetryUntil(() => File.Exists(Variables.OnAccessAlertsLogFileName), 5000, 50));
        // Only the on-access alerts log is listed for OnAccess.
        Assert.Equal(new[] { Variables.OnAccessAlertsLogFileName }, Reports(ScanType.OnAccess));
      }
      finally
      {
        // Gives the background loggers time to let go of the files before they are deleted.
        Thread.Sleep(500);
        made.ForEach(File.Delete);
      }
    }

    [Fact]
    public void TelemetryEvent_FromClient_ReachesServiceTelemetry()
    {
      ServiceFixture.Start();
      // Telemetry is turned on here and turned off again in the finally block.
      MyLogManager.MyLoggers.InitAppCenter_Async(true);
      try
      {
        // what MyLoggers.AnalyticsTrackEvent sends from a client process
        string name = "StatsTests " + Guid.NewGuid().ToString("N");
        // The wire format is the event name, '|', then the properties as JSON.
        string msg = name + "|" + JsonConvert.SerializeObject(new Dictionary<string, string> { { "Key", "Value" } });
        // Retried because the relay to telemetry is asynchronous.
        Assert.True(Util.RetryUntil(() =>
        {
          Assert.True(StaticComUi.ServiceCmdSucceeded(StaticComUi.ServiceCommand(Enums.SvCmd.TrackTelemetryEvent, msg), Enums.SvCmd.TrackTelemetryEvent));
          return Analytics.LastEventName == name;
        }, 5000, 100));
        Assert.Equal("Value", Analytics.LastEventProperties["Key"]);
      }
      finally
      {
        MyLogManager.MyLoggers.InitAppCenter_Async(false);
      }
    }
  }
}
