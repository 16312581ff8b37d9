using System.Timers;
using Avira.SavapiNET;
using GlobalStuff;
using ServiceManagers.API;
using ServiceManagers.ServiceRoutine.Toogle;
using MyLogManager;

namespace ServiceManagers.ServiceRoutine
{
    public class ServiceRoutineManager : BaseServiceRoutine
    {

        /// <summary>
        /// The checks run in priority order and the first match wins: loading, then not
        /// initialized, then scan, then live scan thread, then update. SavapiFree is the idle state
        /// that Service_InitSavapi waits for.
        /// </summary>
        public static Enums.ServiceState Service_SavapiBridgeState()
        {
            if (ToogleBridge.SavapiBusy)
            {
                MyLoggers.AvLog2("Savapi State - SAVAPI is Loading");
                return Enums.ServiceState.SERVICE_STATE_PENDING;
            }
            if (!Savapi.IsInitialized)
            {
                MyLoggers.AvLog2("Savapi State - SAVAPI is Off");
                return Enums.ServiceState.SERVICE_STATE_UNKNOWN;
            }
            if (Variables.ScanInProgress)
            {
                MyLoggers.AvLog2($"Savapi State - A scan is in progress (Rescan = {Variables.RescanInProgress})");
                return Enums.ServiceState.SERVICE_STATE_RUNNING;
            }
            if (ScanApi.ScanThread != null && ScanApi.ScanThread.IsAlive)
            {
                MyLoggers.AvLog2("Savapi State - Scan thread is alive (can't start new one)");
                return Enums.ServiceState.SERVICE_STATE_SHUTTING_DOWN;
            }
            if (Variables.UpdateInProgress)
            {
                MyLoggers.AvLog2("Savapi State - Update in progress");
                return Enums.ServiceState.UpdateInProgress;
            }
            return Enums.ServiceState.SavapiFree;
        }

    }
}
