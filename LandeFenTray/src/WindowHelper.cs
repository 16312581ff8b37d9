/*
 * Opens the GUI page: if a process named "LandeFen" already runs, the first one found is brought
 * to the front and the parameters are not used; otherwise the GUI executable is started with the
 * given parameters. Any exception is logged and not passed on.
 */
using GlobalStuff;
using System;
using System.Diagnostics;
using System.Linq;

namespace LandeFenTray
{
    public static class WindowHelper
    {
        public static void OpenGuiPage(string commandLineParams)
        {
            MyLogManager.MyLoggers.AvLog2("OpenGui " + commandLineParams);
            try
            {
                Process[] processes = Process.GetProcessesByName("LandeFen");
                if (processes.Length > 0)
                {
                    Util.BringProcessToFront(processes.First());
                }
                else
                {
                    Util.SafeProcessStart(Variables.GuiExeFullPath, commandLineParams);
                }
            }
            catch (Exception ex)
            {
                MyLogManager.MyLoggers.AvLog2Error("OpenGuiPage(" + commandLineParams + ")", ex);
            }
        }
    }
}
