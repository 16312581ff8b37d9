/*
 * Runs one command per instance as a child process and collects its output. The constructor only
 * builds the process; Return starts it, reads it to the end and disposes it. TryExec_Sync wraps
 * both for callers that only need to know whether it ran.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ServiceManagers.Managers
{
   public class CmdManager
   {
      private readonly Process _proc;

      public CmdManager(string command)
      {
         MyLogManager.MyLoggers.AvLog2("CmdWrapper preparing to run command : '/c " + command + "'");
         try
         {
            // On Windows (backslash separator) the command runs as cmd.exe /c "command"; elsewhere
            // it is passed as mono's arguments.
            _proc = new Process
            {
               StartInfo = new ProcessStartInfo
               {
                  // Mono off Windows has no cmd.exe: the command (a managed helper beside the service) is run by mono.
                  FileName = Path.DirectorySeparatorChar == '\\' ? "cmd.exe" : "mono",
                  Arguments = Path.DirectorySeparatorChar == '\\' ? "/c \"" + command + "\"" : command,
                  UseShellExecute = false,
                  RedirectStandardOutput = true,
                  RedirectStandardError = true,
                  CreateNoWindow = true
               }
            };
            _proc.StartInfo.Verb = "runas";

         }
         catch(Exception ex)
         {
            MyLogManager.MyLoggers.AvLog2Error("CMD " + command, ex);
         }
      }

      /// <summary>
      /// Returns non-empty trimmed output lines in order, then standard error as one trimmed entry.
      /// Start is outside the try, so a failure to start, including when the constructor could not
      /// build the process, reaches the caller.
      /// </summary>
      public List<string> Return()
      {
         var resultList = new List<string>();

         _proc.Start();
         try
         {
            // Standard error is read in the background while standard output is read here, so a
            // process that fills the error pipe first does not block both sides.
            var errRead = _proc.StandardError.ReadToEndAsync();
            while(!_proc.StandardOutput.EndOfStream)
            {
               string line = _proc.StandardOutput.ReadLine().Trim();
               if(!string.IsNullOrEmpty(line))
               {
                  resultList.Add(line);
               }
            }

            string err = errRead.Result;
            if(!string.IsNullOrEmpty(err))
            {
               err = err.Trim();
               MyLogManager.MyLoggers.AvLog2Error("CMD: " + err);
               resultList.Add(err);
            }
            
            // Waiting comes after both pipes are drained, so the child does not block on a full
            // pipe while this thread waits.
            _proc.WaitForExit();
         }
         catch(Exception ex)
         {
            MyLogManager.MyLoggers.AvLog2Error("CMD: " + ex);
         }
         finally
         {
            // The process is disposed after one run, so each instance can run only once.
            _proc.Dispose();
         }

         return (resultList);
      }

      /// <summary>
      /// Returns true once Return completes, whatever the exit code or error output; false only
      /// when it throws.
      /// </summary>
      public static bool TryExec_Sync(string command)
      {
         try
         {
            new CmdManager(command).Return();
            return true;
         }
         catch(Exception)
         {
            return false;
         }
      }
   }
}
