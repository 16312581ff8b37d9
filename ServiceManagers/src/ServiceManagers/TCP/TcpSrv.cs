using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GlobalStuff;

namespace ServiceManagers.TCP
{
    /// <summary>
    /// The service's TCP server on 127.0.0.1:Variables.TcpServerPort. Start returns at once; every
    /// accepted socket gets a Session whose EstablishConnection runs on its own thread. The socket is
    /// closed when EstablishConnection returns, unless a scan or update took it over to keep streaming
    /// on it (ScanApi.ScanCtx, UpdateApi.UpdateCtx); ScanApi.ClearScanContext shuts that one.
    /// </summary>
    public class TcpSrv
    {
        public event EventHandler<Session> ConnectionAccepted;
        public event EventHandler<Exception> ExceptionRaised;

        public bool IsDisposed { get; private set; }

        private TcpListener listener;

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Variables.TcpServerPort);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "TcpSrv.Accept" }.Start();
        }

        private void AcceptLoop()
        {
            while (!IsDisposed)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        ExceptionRaised?.Invoke(this, ex);
                    }
                    continue;
                }
                new Thread(() => RunSession(socket)) { IsBackground = true, Name = "TcpSrv.Session" }.Start();
            }
        }

        private void RunSession(Socket socket)
        {
            Session session;
            try
            {
                session = new Session(socket);
            }
            catch (Exception ex)
            {
                ExceptionRaised?.Invoke(this, ex);
                socket.Close();
                return;
            }
            try
            {
                ConnectionAccepted?.Invoke(this, session);
                session.EstablishConnection();
            }
            catch (Exception ex)
            {
                ExceptionRaised?.Invoke(this, ex);
            }
            if (API.ScanApi.ScanCtx?.socket != socket && API.UpdateApi.UpdateCtx?.socket != socket)
            {
                socket.Close();
            }
        }

        public void Stop()
        {
            IsDisposed = true;
            listener?.Stop();
        }
    }
}
