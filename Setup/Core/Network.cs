/*
 * Checks on a background thread whether a host accepts TCP connections on a port, and reports the
 * result through the TestEnded event. Test wraps its inputs in a NetworkInit and starts a named
 * thread running DoTest. DoTest connects and closes at once, then raises the event with true; on
 * any exception it logs and raises it with false. Handlers therefore run on that worker thread,
 * and m_locker keeps subscription and the read before raising consistent across threads.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Zaltavex.GarviTra.Log;

namespace Setup.Core
{
    public class Network
    {

        private readonly object m_locker = new object();

        /// <summary>
        /// Test TCP end event subscribe.
        /// </summary>
        public event Action<object,NetworkEventArgs> TestEnded
        {
            add
            {
                lock (m_locker)
                {
                    m_testEnded += value;
                }
            }

            remove
            {
                lock (m_locker)
                {
                    m_testEnded -= value;
                }
            }
        }

        private class NetworkInit
        {
            public string Hostname { get; private set; }
            public int Port { get; private set; }
            public bool UseSsl { get; private set; }

            public NetworkInit(string hostname, int port, bool useSsl)
            {
                this.Hostname = hostname;
                this.Port = port;
                this.UseSsl = useSsl;
            }
        };

        /// <summary>
        /// Each Test call replaces this with a new thread without waiting for the previous one.
        /// </summary>
        private Thread m_testThread;
        private Action <object,NetworkEventArgs>  m_testEnded;

        /// <summary>
        /// Check if the port is accessible.
        /// </summary>
        /// <param name="hostname">The hostname.</param>
        /// <param name="port">The port.</param>
        /// <param name="useSsl">Use SSL (currently not used).</param>
        public void Test(string hostname, int port, bool useSsl)
        {
            m_testThread = new Thread(new ParameterizedThreadStart(DoTest));
            m_testThread.Name = "Network test";
            m_testThread.Start(new NetworkInit(hostname, port, useSsl));
        }

        private void DoTest(object inputParams)
        {
            NetworkInit args = inputParams as NetworkInit;

            try
            {
                // Connects synchronously, resolving the host first; any failure to resolve or
                // connect goes to the catch block.
                var tcpClient = new TcpClient(args.Hostname, args.Port);
                tcpClient.Close();
                OnTestEnded(new NetworkEventArgs(true));
            }
            catch (System.Exception ex)
            {
                Logger.WriteEx(String.Format("Failed to init TCP client to {0}:{1}", args.Hostname, args.Port), ex);
                OnTestEnded(new NetworkEventArgs(false));
            }
        }

        private void OnTestEnded(NetworkEventArgs args)
        {
            Action<object, NetworkEventArgs> ev;
            lock (m_locker)
            {
                // The delegate is copied under the lock and invoked outside it, so handlers never
                // run while m_locker is held.
                ev = m_testEnded;
            }
            if (ev != null)
            {
                ev(this, args);
            }
        }
    }
}
