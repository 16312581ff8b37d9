/*
 * Runs text commands through an external executable (Variables.AvSyncExeFile) on a single
 * background worker. SendMsg can be called from any thread: it stores the newest command and
 * starts WorkerThread if no worker is running. The worker first runs "register" every 10 s until
 * the run returns 0 or 300 s have passed. After that it sends pending commands one at a time and
 * ends when none is left. After a registration timeout, every later SendMsg is dropped.
 */
using GlobalStuff;
using GlobalStuff.ComBasic;
using MyLogManager;
using System;
using System.Diagnostics;
using System.Threading;

namespace ServiceManagers.ServiceRoutine
{
    /// <summary>
    /// WSC = Windows Security Center Wrapper
    /// </summary>
    public static class WSC
    {
        /// <summary>
        /// Guards crtMsgToSend and isThreadRunning as a pair; every change to either of them
        /// happens inside this lock, except the clear in the worker's finally block.
        /// </summary>
        private static readonly object lockObj = new Object();

        /// <summary>
        /// One-slot mailbox holding the newest command the worker has not taken yet, or null when
        /// empty. A later SendMsg overwrites it, so if "a" and then "b" arrive during registration,
        /// only "b" is ever sent.
        /// </summary>
        private static volatile string crtMsgToSend = null;
        private static volatile bool isThreadRunning = false;
        /// <summary>
        /// Sequence number printed in the log line of each run of the executable; only the worker
        /// writes it.
        /// </summary>
        private static volatile int callIdx = 0;

        /// <summary>
        /// Moves Init -&gt; Registering -&gt; Registered or Timeout; all writes happen in
        /// WorkerThread, and SendMsg reads it to drop messages once it is Timeout.
        /// </summary>
        private static RegistrationStatus registrationStatus = RegistrationStatus.Init;
        private static Stopwatch timeElapsedSinceFirstCall = null;

        /// <summary>
        /// The stopwatch starts at the first worker pass; with 10 000 ms sleeps between failed
        /// tries, about 30 retries fit into 300 000 ms, and fewer when each run of the executable
        /// takes time.
        /// </summary>
        private const int RegistrationRetryDurationMs = 300_000;
        private const int RegistrationRetryIntervalMs = 10_000;

        private enum RegistrationStatus
        {
            Init = 0, Registering, Registered, Timeout
        }

        private static void WorkerThread()
        {
            bool flagCleared = false;
            try
            {
                string msgToSend = null;

                while (true)
                {
                    // check exit condition
                    switch (registrationStatus)
                    {
                        // Once registered, each pass takes the pending command out of the slot,
                        // and the code after the switch runs it.
                        case RegistrationStatus.Registered:
                            lock (lockObj)
                            {
                                // The flag is cleared under the lock, so a SendMsg right after this starts a new worker.
                                if (crtMsgToSend == null) { isThreadRunning = false; flagCleared = true; return; }        // break loop
                                else
                                {
                                    msgToSend = crtMsgToSend;
                                    crtMsgToSend = null;
                                }
                            }
                            break; // switch 
                        case RegistrationStatus.Registering:
                            // Checked only between tries, so a run that is still going when the
                            // window closes completes before the status turns to Timeout.
                            if (timeElapsedSinceFirstCall.ElapsedMilliseconds > RegistrationRetryDurationMs)
                            {
                                registrationStatus = RegistrationStatus.Timeout;
                                MyLogManager.MyLoggers.AvLog2("WSC Status = Timeout");
                                return; // break loop
                            }
                            break; // switch 
                        case RegistrationStatus.Init:
                            // Runs once per process: no path sets the status back to Init, so only
                            // the first worker starts the stopwatch and the "register" command.
                            timeElapsedSinceFirstCall = Stopwatch.StartNew();

                            lock (lockObj)
                            {
                                // msgToSend stays "register" for every try while Registering,
                                // because that case leaves it unchanged.
                                msgToSend = "register";
                                // clear the first check-enable query to make it instantly
                                if (crtMsgToSend == "enable") { crtMsgToSend = null; }
                            }

                            registrationStatus = RegistrationStatus.Registering;    // set new status!

                            break; // switch 

                        // After a timeout the worker ends without sending the pending command, and
                        // SendMsg no longer starts workers.
                        case RegistrationStatus.Timeout:
                            return; // break loop

                        default:
                            MyLogManager.MyLoggers.OnInternalError("WSC.registrationStatus ERROR unhandled value " + registrationStatus.ToString());
                            return; // break loop

                    }  // switch (registrationStatus)

                    // execute
                    string param1 = "";
                    // param1 is empty, so the executable receives the command text exactly as
                    // stored.
                    int executionResult = Util.ProcessExecute(Variables.AvSyncExeFile, msgToSend + param1, false, 60000);
                    MyLogManager.MyLoggers.AvLog2(String.Format("WSC.SendMsg(#{0}, {1}{2}) ==> {3} [{4:X}]",
                        callIdx++, msgToSend, param1, executionResult, executionResult));

                    // update status
                    if (registrationStatus == RegistrationStatus.Registering)
                    {
                        // Only a result of 0 ends registration; any other value leads to a 10 s
                        // sleep, and the Registering case then checks the time window before the
                        // next "register" run.
                        if (executionResult == 0)       // OK
                        {
                            registrationStatus = RegistrationStatus.Registered;
                            MyLogManager.MyLoggers.AvLog2("WSC Status = Registered");
                        }
                        else
                        {
                            Thread.Sleep(RegistrationRetryIntervalMs);
                        }
                    }

                }  // while(true)
            }  // try
            catch (Exception ex)
            {
                // An exception ends the worker; the finally block clears the flag, so the next
                // SendMsg starts a new worker that continues from the current registration status.
                MyLogManager.MyLoggers.AvLog2Error("Wsc.WorkerThread()", ex);
            }  // catch (Exception ex)
            finally
            {
                // Cleared on every other exit path, so the next SendMsg can start a new worker.
                if (!flagCleared) { isThreadRunning = false; }
            } // finally
        }

        public static void SendMsg(String msg)
        {
            MyLogManager.MyLoggers.AvLog2("_WS S" + msg.SafeTruncate(2));
            // Checked before the blank test, so after a timeout even an empty message only logs
            // "not executed".
            if (BaseServiceRoutine.RunningOnWindowsServer || (registrationStatus == RegistrationStatus.Timeout))
            {
                MyLogManager.MyLoggers.AvLog2Error("_WS S not executed!!!");
                return;  // ignore this operation because there is no WSC instance on this server
            }

            if (String.IsNullOrWhiteSpace(msg)) { MyLogManager.MyLoggers.AvLog2Error("_WS S Empty param " + Util.GetCallerMethod()); return; }

            lock (lockObj)
            {
                crtMsgToSend = msg;
                if (!isThreadRunning)
                {
                    // Set inside the lock before the task starts, so two concurrent callers cannot
                    // both start a worker; the worker clears it when it exits.
                    isThreadRunning = true;
                    Util.TaskRun("WSC.SendMsg", true, WorkerThread);
                }
            }
        }
    }
}
