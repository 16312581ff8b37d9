/*
 * Keeps a fixed set of 32-bit counters in memory and persists them by appending one timestamped
 * line per save to the stats file, so the file also serves as a history. Init restores the
 * counters from the last line. The Inc and Reset methods change a counter, set the shared changed
 * flag and usually call Save, which writes only when that flag is set. HistoryIterator reads the
 * same file back: its helpers seek to the first line stamped at or after a given time, count the
 * lines from there and return to that position so callers can step through the records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using GlobalStuff;

namespace DormeNix.Managers
{
   public static class StatManager
   {
      /**
       * One statistic line is appended per update of the statistics:
       *    [timestamp (12 digits)][: ][uint32_value][;][uint32_value][;][...][\n]
       */
      static readonly uint[] StatValues = new uint[(int) IDs.EnumItemsCount];
      private const int statsLinePrefixLen = 14;
      /// <summary>
      /// Shortest acceptable line: the 14-character prefix plus 11 one-digit values and 10
      /// separators, 14 + 11 + 10 = 35.
      /// </summary>
      private const int statsLineMinLen = 35;
      private const int statsLineMaxLen = 244;

      private static bool Load()
      {
         string line;
         if(Util.ReadLastLine(Variables.StatsFile, statsLineMaxLen, out line, out string exMessage))
         {
            if(line.Length >= statsLineMinLen)
            {
               // Everything after the 12-digit stamp and ": " is parsed as the semicolon-separated
               // counter list.
               var list = Util.StringToUInt32List(line.Substring(statsLinePrefixLen), ';');
               // A list with more or fewer values than IDs defines is rejected as a whole, so
               // counters are never partly loaded and StatValues keeps its current values.
               if(list.Count == (int) IDs.EnumItemsCount)
               {
                  for(int i = 0; i < (int) IDs.EnumItemsCount; i++)
                     StatValues[i] = list[i];
                  return true;/* VALUES LOADED */
               }
               MyLogManager.MyLoggers.AvLog2Error("Unrecognized stat list - setting defaults");
            }
            else
            {
               MyLogManager.MyLoggers.AvLog2Error($"Invalid line read from stats file '{line}' - setting defaults");
            }
         }
         else
         {
            MyLogManager.MyLoggers.AvLog2Error($"Loading statistics '{exMessage}' - setting defaults");
         }

         // Every failure path ends here after logging; Init ignores the result, so the service
         // runs on with the in-memory values.
         return false;
      }


      /// <summary>
      /// Set by every change to StatValues and cleared only after a successful append, so a failed
      /// Save is retried by the next call.
      /// </summary>
      static bool changed = false;
      public static bool Save()
      {
         // With nothing changed no line is written and the call counts as a success.
         if(changed)
         {
            try
            {
               // The config folder may not exist yet at the first start.
               System.IO.Directory.CreateDirectory(Variables.ConfigFolder);
               // The line carries all counters, not just the changed one, which is what lets Load
               // restore everything from the last line alone.
               System.IO.File.AppendAllText(Variables.StatsFile, $"{Util.SafeConvertDatetimeToString2()}: {AllStatsAsStr()}\n");
               changed = false;
            }
            catch(Exception ex)
            {
               MyLogManager.MyLoggers.AvLog2Error("StatManager.Save()", ex);
               return false;
            }
         }
         return true;
      }

      public static void Init() { Load(); }

      public static uint GetStat(IDs id) { return StatValues[(int) id]; }

      public static void IncStat(IDs id, bool save = true)
      {
         uint val = StatValues[(int) id];

         // Counters saturate rather than wrap: at 4294967294 the overflow is logged and the value
         // becomes uint.MaxValue; once there, further calls return at once without setting changed
         // or saving.
         if(val >= uint.MaxValue - 1)
         {
            if(val == uint.MaxValue)
               return;
            MyLogManager.MyLoggers.AvLog2Error($"Statistic {id} overflow");
         }

         StatValues[(int) id] = val + 1;
         changed = true;
         // Callers batching several increments pass false and save once at the end.
         if(save)
            Save();
      }

      public static void IncStats(IDs id1, IDs id2, bool save = true)
      {
         // Only the second increment may save, so both changes land on one appended line.
         IncStat(id1, false);
         IncStat(id2, save);
      }

      public static void ResetStat(IDs id)
      {
         MyLogManager.MyLoggers.AvLog2($"ResetStat {id}");
         StatValues[(int) id] = 0;
         changed = true;
         // Appends a line at once; the result of Save is not passed back here, unlike in
         // ResetAllStats.
         Save();
      }

      public static bool ResetAllStats()
      {
         MyLogManager.MyLoggers.AvLog2("ResetAllStats");
         for(IDs id = 0; id < IDs.EnumItemsCount; id++)
            StatValues[(int) id] = 0;
         changed = true;
         return Save();
      }

      public static string AllStatsAsStr() { return Util.UInt32ArrayToStr(StatValues, ';'); }

      #region HistoryIterator

      /// <summary>
      /// Walks the stats file from the first record stamped at or after a given time. When locating
      /// or counting fails the reader stays null, Count is 0 and every read returns null.
      /// </summary>
      public class HistoryIterator
      {
         private Util.LineReader lineReader;
         /// <summary>
         /// File offset of the first matching line, kept so Restart can seek back to it.
         /// </summary>
         private long startingFileIdx = -1;
         private uint statCount;
         public uint Count { get { return statCount; } }
         public HistoryIterator(DateTime dtm)
         {
            if(LocateHistoryFilePtr(dtm, out Util.LineReader lr))
            {
               startingFileIdx = lr.Position;
               // Counting reads to the end and then seeks back, so the reader is left on the first
               // matching line.
               if(CountRemainingHistoryFileRecs(lr, ref statCount))
               {
                  lineReader = lr;
                  return;
               }
               lr.Close();
            }
         }

         // Special case ctor(DateTime.MinValue)
         public HistoryIterator() : this(DateTime.MinValue) { }

         /// <summary>
         /// Closes a reader left open by a caller that never called Close.
         /// </summary>
         ~HistoryIterator()
         {
            if(lineReader != null)
            {
               lineReader.Close();
               lineReader = null;
            }
         }

         /// <summary>
         /// Returns the raw line with its ": " separator, or null at end of file, on a read error,
         /// or when no reader is open.
         /// </summary>
         public string GetNextFullLine()
         {
            try
            {
               if(lineReader != null)
                  return lineReader.ReadLine();
            }
            catch(Exception ex)
            {
               MyLogManager.MyLoggers.AvLog2Error("StatManager.HistoryIterator.GetNext()", ex);
            }
            return null;
         }

         public string GetNext()
         {
            string line = GetNextFullLine();
            // Short lines come back as null; kept lines lose the two characters after the 12-digit
            // stamp, so the first value follows the stamp directly.
            return ((line == null) || (line.Length < statsLineMinLen)) ? null : line.Remove(12, 2);
         }

         public void Restart()
         {
            if(lineReader != null)
               lineReader.Seek(startingFileIdx, System.IO.SeekOrigin.Begin);
         }

         public void Close()
         {
            if(lineReader != null)
            {
               lineReader.Close();
               lineReader = null;
            }
         }
      }

      #endregion

      #region Helpers

      /// <summary>
      /// Throws on a blank, short or misformatted line; LocateHistoryFilePtr treats any throw,
      /// including the blank result at end of file, as not found.
      /// </summary>
      private static string ReadHistoryLine(Util.LineReader lr)
      {
         String line = lr.ReadLine();
         if(string.IsNullOrWhiteSpace(line))
            throw new Exception($"Empty line read from {Variables.StatsFile}");
         if(line.Length < statsLineMinLen)
            throw new Exception($"Invalid (too short) line read from '{Variables.StatsFile}': {line}");
         // The stamp must be 12 digits followed by ": ", the layout described at the top of the
         // class.
         if(!line.ContainsOnlyNumbers(0, 12))
            throw new Exception($"Invalid date in line read from '{Variables.StatsFile}': {line}");
         if(!line.Substring(12, 2).Equals(": "))
            throw new Exception($"Invalid format in line read from '{Variables.StatsFile}': {line}");
         return line;
      }

      private static bool LocateHistoryFilePtr(DateTime dtm, out Util.LineReader lineReader)
      {
         // The target time is formatted with the same converter Save uses for its stamps, so the
         // two can be compared as strings.
         string strdtm = Util.SafeConvertDatetimeToString2(dtm);
         lineReader = null;
         try
         {
            lineReader = new Util.LineReader(Variables.StatsFile);
            long idx = 0;
            string line = null;
            while(true)
            {
               line = ReadHistoryLine(lineReader);
               // Stops at the first line whose stamp is not less than the target; a target later
               // than every line runs into end of file and fails.
               if(strdtm.CompareTo(line.Substring(0, 12)) <= 0)
               {
                  // Seeks back to the start of the matching line, whose offset was recorded before
                  // reading it, so it becomes the first line the iterator returns.
                  lineReader.Seek(idx, System.IO.SeekOrigin.Begin);
                  return true;
               }
               idx = lineReader.Position;
            }
         }
         catch(Exception ex)
         {
            MyLogManager.MyLoggers.AvLog2Error("LocateHistoryFilePtr", ex);
            if(lineReader != null)
            {
               lineReader.Close();
               lineReader = null;
            }
         }
         return false;
      }

      private static bool CountRemainingHistoryFileRecs(Util.LineReader lineReader, ref uint count)
      {
         count = 0;
         try
         {
            long idx = lineReader.Position;
            // Counting stops at the first blank line or end of file, and includes lines that
            // GetNext may later reject as too short.
            while(!string.IsNullOrWhiteSpace(lineReader.ReadLine()))
               count++;
            lineReader.Seek(idx, System.IO.SeekOrigin.Begin);
            return true;
         }
         catch(Exception ex)
         {
            MyLogManager.MyLoggers.AvLog2Error("CountRemainingHistoryFileRecs", ex);
         }
         return false;
      }

      #endregion

      /// <summary>
      /// Each member's value is its index in StatValues and its position in a saved line;
      /// EnumItemsCount is the number of counters (11), not a counter itself.
      /// </summary>
      public enum IDs : int
      {
         OaDetectedItems = 0, /* on-access scan (OAS) */
         OaDetectedFiles,
         OaUnsolvedFiles,
         OdDetectedItems, /* on-demand scan (ODS) */
         OdDetectedFiles,
         OdUnsolvedFiles,
         ScanErrors,
         FunctionalErrors,
         OdScansCount,
         EngineUpdatesCount,
         ProductUpdatesCount,
         EnumItemsCount
      }
   }
}
