using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorStorage;
using ZaltaVex.OutlookConnectorCommunication.Certificates;

namespace Zaltavex.OutlookConnectorCommunication.SmtpServer
{
    /// <summary>
    /// Raised after Outlook's outgoing mail went through the relay, so a sync picks it up.
    /// </summary>
    public delegate void SmtpRequestOccured(object sender, EventArgs e);

    /// <summary>
    /// Local SMTP relay on 127.0.0.1:Port, where Outlook's account sends mail. Each connection
    /// is passed through, byte for byte, to the server's SMTP port (over TLS when SmtpUseSsl is
    /// set), so the server does the SMTP dialogue and authentication; when it ends, SyncRequest
    /// is raised.
    /// </summary>
    public class SmtpServer : WorkerThreadBase
    {
        private static readonly SmtpServer m_instance = new SmtpServer();

        private readonly Logger.Helper m_log = new Logger.Helper("SmtpServer");

        private readonly object m_locker = new object();

        private SmtpRequestOccured m_syncRequestOccured;

        private TcpListener m_listener;

        private SmtpServer()
        {
        }

        public static SmtpServer Instance
        {
            get { return m_instance; }
        }

        /// <summary>
        /// Local port Outlook sends to.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// The server's SMTP port on ConnectorSettings.Hostname.
        /// </summary>
        public int ServerPort { get; set; }

        public event SmtpRequestOccured SyncRequest
        {
            add
            {
                lock (m_locker)
                {
                    m_syncRequestOccured += value;
                }
            }
            remove
            {
                lock (m_locker)
                {
                    m_syncRequestOccured -= value;
                }
            }
        }

        public override void Start()
        {
            try
            {
                m_abort = false;
                m_listener = new TcpListener(IPAddress.Loopback, Port);
                m_listener.Start();
                m_name = "SmtpServer";
                base.Start();
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error, string.Format("SMTP relay cannot listen on {0}: {1}", Port, ex.Message));
            }
        }

        public override void Stop()
        {
            m_abort = true;
            if (m_listener != null)
            {
                m_listener.Stop();
            }
            base.Stop();
        }

        protected override void DoWorkerThread()
        {
            // A Start soon after Stop makes a new listener; this loop ends with its own.
            TcpListener listener = m_listener;
            while (!m_abort && listener == m_listener)
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Relay(client);
                    }
                    OnSyncRequested();
                }
                catch (Exception ex)
                {
                    if (!m_abort)
                    {
                        m_log.WriteLog(LogLevel.Error, "SMTP relay error: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Copies both ways until either side closes.
        /// </summary>
        private void Relay(TcpClient client)
        {
            using (TcpClient server = new TcpClient(ConnectorSettings.Instance.Hostname, ServerPort))
            {
                Stream serverStream = server.GetStream();
                if (ConnectorSettings.Instance.SmtpUseSsl)
                {
                    SslStream sslStream = new SslStream(serverStream, false, CertificateManager.CustomCertificateValidation);
                    sslStream.AuthenticateAsClient(ConnectorSettings.Instance.Hostname, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                    serverStream = sslStream;
                }
                Stream clientStream = client.GetStream();
                Task.WaitAny(clientStream.CopyToAsync(serverStream), serverStream.CopyToAsync(clientStream));
                serverStream.Close();
            }
        }

        private void OnSyncRequested()
        {
            SmtpRequestOccured syncRequest;
            lock (m_locker)
            {
                syncRequest = m_syncRequestOccured;
            }
            if (syncRequest != null)
            {
                syncRequest(this, EventArgs.Empty);
            }
        }
    }
}
