/*
 * Keeps one process-wide TcpSrv in Srv. Start creates it, attaches logging handlers to its
 * ConnectionAccepted and ExceptionRaised events, then starts it, and refuses a second start while
 * Srv is set.
 */
using System;
using GlobalStuff;
using ServiceManagers.TCP;

using MyLogManager;
namespace ServiceManagers.TCP
{
    /// <summary>
    /// TcpSrv
    /// </summary>
    public class Tcp
    {
        public static TcpSrv Srv = null;

        public static void Start()
        {

            if (Srv != null)
            {
                MyLoggers.AvLog2Error("TCP server already started");
                return;
            }
            MyLoggers.AvLog2("Tcp.Srv.Start");
            Srv = new TcpSrv();
            Srv.ConnectionAccepted += delegate (object sender, Session e) 
            {
                MyLoggers.AvLog2("[CONN] Tcp.Srv.ConnectionAccepted(sender {0}, Session {1})", sender, e);
            };
            Srv.ExceptionRaised += delegate(object sender, Exception ex)
            {
                MyLoggers.AvLog2Error(string.Format("Tcp.Srv.ExceptionRaised(sender {0})", sender), ex);
            };
            Srv.Start();
        }


        /// <summary>
        /// Stops the server without clearing Srv, so a later Start only logs "already started" and
        /// returns.
        /// </summary>
        public static void StopInstance()
        {

            if (Srv != null && !Srv.IsDisposed)
                Srv.Stop();

        }

    }
}
