using GlobalStuff;
using System;
using System.Threading;
using System.Windows;

// Entry point for the tray icon
namespace LandeFenTray
{
    /// <summary>
    /// One tray per machine: the service's watchdog starts LandeFenTray.exe whenever
    /// TraySingleInstanceMutexName is free, so the mutex is held for the whole run and a second
    /// start exits. MainWindow only holds the icon; it is created, never shown, and the
    /// application runs until it closes.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        static void Main()
        {
            Variables.CrtProcessType = Enums.LandeFenProcessType.Other;
            Dbg.Init("-TRAY");
            MyLogManager.MyLoggers.Init("avtray");
            Localizer.Init();

            using (var singleInstanceMutex = new Mutex(true, Variables.TraySingleInstanceMutexName, out bool createdNew))
            {
                if (!createdNew)
                {
                    MyLogManager.MyLoggers.AvLog2("LandeFenTray.exe already running, exiting");
                    return;
                }
                MyLogManager.MyLoggers.AvLog2("LandeFenTray.exe started");

                var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
                app.MainWindow = new MainWindow();
                app.Run();
            }
        }
    }
}
