using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Zaltavex.GarviTra.Log;
using static Zaltavex.GarviTra.Log.Logger;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorCommunication.Core;
using Zaltavex.OutlookConnectorDefs.Services;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCommunication.PopServer
{
	/// <summary>
	/// Pop3 dummy server implementation
	/// </summary>
	public class Pop3Server : WorkerThreadBase
	{
        /// <summary>
        /// Encapsulates source of log messages. It is encouraged to use Helper class instead of Logger.
        /// </summary>
        private Helper m_log = new Helper("Pop3Server");

		/// <summary>
		/// Synchronization request evnent
		/// </summary>
		private SyncRequestOccured m_syncRequestOccured;

		/// <summary>
		/// Locker for the event call
		/// </summary>
		private readonly object m_locker = new object();

		/// <summary>
		/// TCP Listener
		/// </summary>
		private TcpListener m_listener;

		/// <summary>
		/// TCP client within this server
		/// </summary>
		private TcpClient m_acceptedClient;

		/// <summary>
		/// Network stream from the above client
		/// </summary>
		private NetworkStream m_networkStream;

		/// <summary>
		/// Auxiliary response buffer
		/// </summary>
		private ResponseBuffer m_responseBuffer;

		/// <summary>
		/// Auxiliary stream operator
		/// </summary>
		private StreamOperator m_streamOperator;

		/// <summary>
		/// Indicates if the server is running
		/// </summary>
		private bool m_isRunning;

		/// <summary>
		/// Server running port
		/// </summary>
		private int m_port;

		/// <summary>
		/// Incoming command buffer
		/// </summary>
		private StringBuilder m_incomingCommand = new StringBuilder();

		/// <summary>
		/// Construct the server instance
		/// </summary>
		private Pop3Server()
		{
		}

		/// <summary>
		/// Comes from references singleton - access to this object is thread safe
		/// </summary>
		public static Pop3Server Instance
		{
			// The nested class holds the single instance, created by the runtime's type
			// initialization on first access, so only one server exists per process.
			get { return Nested.instance; }
		}

		/// <summary>
		/// Indicates it the POP3 client is connected
		/// </summary>
        public bool IsConnected
        {
			get
            {
				bool isConnected = false;

				// Without an accepted client the server reports not connected rather than
				// throwing.
				if(m_acceptedClient != null)
                {
					isConnected |= m_acceptedClient.Connected;
                }

				return isConnected;
            }
        }

		/// <summary>
		/// Indicates it the server is running
		/// </summary>
		public bool IsRunning
        {
			get => m_isRunning;
        }

		/// <summary>
		/// Server running port
		/// </summary>
		public int Port
        {
			get => m_port;
			set => m_port = value;           
        }   

		/// <summary>
		/// synchronization request event
		/// </summary>
        public event SyncRequestOccured SyncRequest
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

		/// <summary>
		/// Start thread
		/// </summary>
		public override void Start()
		{
			try
			{
				// The abort flag is cleared first so a server stopped earlier can run its
				// listening loop again.
				m_abort = false;
				
				// Start listening for client requests.
				m_listener = new TcpListener(IPAddress.Parse("127.0.0.1"), m_port);
				// Exclusive address use is turned off so the listener can share the address, which
				// matters when the port was recently used.
				m_listener.ExclusiveAddressUse = false;

				// Start throws a socket exception when the port is taken, which sends control to
				// the port search below.
				m_listener.Start();

				m_isRunning = true;

				m_name = "Pop3Server";

				// The worker thread starts only after the listener is up, since the loop accepts
				// on that listener.
				base.Start();
			}
			catch(SocketException se)
            {
				// we need to check if the port is in a reserved range to the connector
				// this might be occured i.e. when the outlook transport store the last port and use it next time
				// if so user should reset the setting

				// seek for the port
				if( this.SeekingForThePort( ConnectorSettings.Instance.Pop3Port))
                {
					m_isRunning = true;

					m_name = "Pop3Server";

					// the listener from the port search is up, so the worker thread can accept on it
					base.Start();

					// store the successfully obtained port number
					ConnectorSettings.Instance.Pop3Port = m_port;
					// save the setting
					ConnectorSettings.Instance.Save();								
                }
				else
				{
					// When no free port is found the server stays stopped and the user is told the
					// port is occupied.
					m_isRunning = false;

					// log the occured message
					this.DoLog( LogLevel.Error, $"{se.Message}");
					
					// inform the user
					ServiceProvider.Instance.GuiProvider.PortOccupied();
				}
            }

            catch(Exception ex)
			{
				// Any other failure leaves the server marked as not running without a port search.
				this.DoLog( LogLevel.Error, $"{ex.Message}");

				m_isRunning = false;
			}
		}

		/// <summary>
		/// Stop thread
		/// </summary>
        public override void Stop()
		{
            try
            {
                // The flag is set before the listener is stopped so the worker loop sees it and
                // logs termination instead of an error when the blocking accept fails.
                m_abort = true;

				// in some scenarios the worker thread is not aborted immidiately and hence listener is not created yet, but try to call stop
                if (m_listener != null)
                {
                    m_listener.Stop();

                    m_isRunning = false;
                }

                base.Stop();
            }
            catch (Exception e)
            {
	            this.DoLog( LogLevel.Error, $"{e.Message}");
		        // After a failed stop the listener is dropped so a later start creates a fresh
		        // one.
		        m_listener = null;
				
				m_isRunning = false;
            }

		}

		/// <summary>
		/// Main thread working method
		/// </summary>
		protected override void DoWorkerThread()
		{
			// Buffer for reading data
			string incomingCommand = null;

			try
			{
				this.DoLog(LogLevel.NormalPriority, "Pop3 server started");

				// Enter the listening loop.
				while (!m_abort)
				{
					// Accept blocks until the mail client connects or the listener is stopped;
					// stopping makes it throw a socket exception caught below.
					m_acceptedClient = m_listener.AcceptTcpClient();

					try
					{
						this.DoLog(LogLevel.NormalPriority, "Pop3 client accepted");

						// Every accepted connection, meaning each poll by the mail client, raises
						// a sync request before any POP3 exchange.
						OnSyncRequested(EventArgs.Empty);

						// Get a stream object for reading and writing
						if ((m_networkStream = m_acceptedClient.GetStream()) != null)
						{
							bool continueLoop = false;

							// The buffer and stream operator are rebuilt for each connection so
							// data from an earlier client is not reused.
							this.RespawnDataSources();

							SendCommand("+OK RaldaRex Dummy Server");

							while (!continueLoop && this.IsConnected && !m_abort)
							{
								incomingCommand = m_responseBuffer.GetLine();

								// Authentication is always refused, so the client falls back to
								// commands that just receive the fixed positive reply.
								if (incomingCommand.ToLowerInvariant().Contains("auth"))
								{
									SendCommand("-ERR");
								}
								else if (incomingCommand.ToLowerInvariant().Contains("capa"))
								{
									// A capability reply is multi-line and must end with a single
									// dot line.
									SendCommand("+OK Capability list follows");
									SendCommand("PLAIN");
									SendCommand(".");
								}
								else
								{
									SendCommand("+OK RaldaRex Dummy Server");
								}

								// The reply is sent first and only then the loop ends, so quit
								// still gets its positive answer.
								if (incomingCommand.ToLowerInvariant().Contains("quit"))
								{
									continueLoop = true;
								}
							}

							// The stream is closed here; the client itself is closed in the
							// finally block.
							m_networkStream.Close();
							m_networkStream = null;

							this.DoLog(LogLevel.NormalPriority, "Pop3 client closed");
						}
					}
					catch (SocketException se)
					{
						// we should avoid 
						// Exception thrown: 'System.Net.Sockets.SocketException' in System.dll
						// An unhandled exception of type 'System.Net.Sockets.SocketException' occurred in System.dll

						if (m_abort)
						{
							this.DoLog(LogLevel.Error, $"POP3 server terminated");
						}
						else
						{
							this.DoLog(LogLevel.Error, $"POP3 server error: {se.Message}");
						}
					}
					catch (Exception exception)
					{
						this.DoLog(LogLevel.Error, $"POP3 server error: {exception.Message}");
					}
					finally
					{
						this.DoLog(LogLevel.NormalPriority, "Tcp client closed");

						// Per-connection cleanup runs on every path so the next accept starts with
						// no client, buffer or stream operator.
						if (m_acceptedClient != null)
						{
							m_acceptedClient.Close();
							m_acceptedClient = null;
						}

						this.DoLog(LogLevel.NormalPriority, "Stream operator destructed");
						DestroyStreamOperator();
						
						m_responseBuffer = null;
					}
				}
			}
			catch (SocketException se)
			{
				// we should avoid 
				// Exception thrown: 'System.Net.Sockets.SocketException' in System.dll
				// An unhandled exception of type 'System.Net.Sockets.SocketException' occurred in System.dll

				if (m_abort)
				{
					// A socket error during abort is the expected result of stopping the listener,
					// so it is logged as termination only.
					this.DoLog(LogLevel.Error, $"POP3 server terminated");
				}
				else
				{
					this.DoLog(LogLevel.Error, $"POP3 server error: {se.Message}");
				}
			}
			catch (Exception exception)
			{
				this.DoLog(LogLevel.Error, "POP3 Service Exception " + exception.Message + exception.StackTrace);
			}
			finally
			{
				this.DoLog(LogLevel.NormalPriority, "Tcp client closed 2");

				// Final cleanup repeats the per-connection release in case the loop exits
				// mid-connection.
				if (m_acceptedClient != null)
				{
					m_acceptedClient.Close();
					m_acceptedClient = null;
				}

				this.DoLog(LogLevel.NormalPriority, "Stream operator destructed ");
				DestroyStreamOperator();
				m_responseBuffer = null;
			}
		}

		/// <summary>
		/// Respawns all the data on stream and its buffer
		/// </summary>
		private void RespawnDataSources()
		{
			// respawn to support more connections

			// auxiliary buffer
			DestroyStreamOperator();

			// The stream operator is assigned inside the call so the field and the buffer share
			// one operator, which is later disposed through the field.
			m_responseBuffer = new ResponseBuffer( 
				this.m_log, 
				m_streamOperator = new StreamOperator(m_networkStream));
		}

		/// <summary>
		/// Destroys current stream operator
		/// </summary>
		private void DestroyStreamOperator()
		{
			// Safe to call repeatedly: a null operator is skipped.
			if (m_streamOperator != null)
			{
				m_streamOperator.Dispose();
				m_streamOperator = null;
			}
		}

		/// <summary>
		/// Determines if the given port is no reserved or occupied. 
		/// If so the alternative port number is specified.
		/// </summary>
		/// <param name="initPort">Initial port number to check</param>
		/// <returns>True if the alternative port was obtained</returns>
		private bool SeekingForThePort(int initPort)
        {
			bool result = false;
			Random random = new Random();

			int loopCount = 0;

			// The first attempt retries the stored port itself; only after it fails are random
			// ports tried.
			int alternativePort = initPort;

			do
            {
                try
                {
					// Each attempt replaces the listener field, so on success it holds the
					// listener that owns the chosen port.
					this.DoLog(LogLevel.Error, $"Seeking for the port {alternativePort}");

					// Start listening for client requests.
					m_listener = new TcpListener(IPAddress.Parse("127.0.0.1"), alternativePort);							

					m_listener.Start();

					// start successfully
					m_port = alternativePort;
					result = true;
                }

                catch (Exception e)
                {
					this.DoLog(LogLevel.Error, e.Message);

					// prepare new alternative port within the range
					alternativePort = random.Next(33000, 65535);

					// increase close guard
					loopCount++;
                }

				// seek for the port till an alternative appears or 1000 times is reached
			} while (!result && loopCount < 1000);
			
			return result;
        }

		/// <summary>
		/// POP3 command send
		/// </summary>
		/// <param name="command">POP3 command to send</param>
		/// <returns>True if the command is succefully sent</returns>
		private bool SendCommand(string command)
		{
			bool result = false;

			if(m_streamOperator != null)
            {
				// POP3 lines end with carriage return and line feed, so the terminator is appended
				// here.
				result = m_streamOperator.WriteStream(command + "\r\n");
            }

			return result;
		}

		/// <summary>
		/// Receive the response
		/// </summary>
		/// <returns>The response</returns>
		private string Receive()
		{
			Byte[] buffer = new byte[4096];

			bool doBreak = false;

			do
			{
				int length;

				if ((length = m_networkStream.Read(buffer, 0, buffer.Length)) > 0)
				{
					doBreak = ParseInput(buffer, length);
				}

			} while (!doBreak);

			return string.Empty;
		}

		/// <summary>
		/// Parse incomming buffer
		/// </summary>
		/// <param name="incomingBuffer">Buffer with incomming data</param>
		/// <param name="validLength">Length of valid data</param>
		/// <returns></returns>
		private bool ParseInput(Byte[] incomingBuffer, int validLength)
		{
			return false;
		}

		/// <summary>
		/// Logs the message with given priority and message.
		/// </summary>
		/// <param name="priority">Message priority.</param>
		/// <param name="message">Message being logged.</param>
		private void DoLog(LogLevel priority, string message)
		{
			// Logging is skipped if the helper is missing, so logging never throws from here.
			if (m_log != null)
			{
				m_log.WriteLog(priority, message);
			}
		}

		/// <summary>
		/// Callback for sync request 
		/// </summary>
		/// <param name="e"></param>
		private void OnSyncRequested(EventArgs e)
        {
            SyncRequestOccured syncRequest;

            // The handler is copied under the lock and invoked outside it so subscribers can
            // change subscriptions during the call.
            lock (m_locker)
            {
                syncRequest = m_syncRequestOccured;
            }

            if (syncRequest != null)
            {
                syncRequest(this, e);
            }
        }

		/// <summary>
		/// Base for POP commands and responses
		/// </summary>
		private abstract class PopCommand
		{
			/// <summary>
			/// Positive response - common 
			/// </summary>
			protected const string m_ok = "+OK";

			/// <summary>
			/// Negative response - common
			/// </summary>
			protected const string m_err = "-ERR";

			/// <summary>
			/// Get response to be returned by POP3 server
			/// </summary>
			/// <returns>POP3 response</returns>
			public abstract string GetResponse();
		}

		/// <summary>
		/// POP3 generic command 
		/// </summary>
		private class GenericCommand : PopCommand
		{
			/// <summary>
			/// Get response to be returned by POP3 server
			/// </summary>
			/// <returns>POP3 response</returns>
			public override string GetResponse()
			{
				return m_ok + " RaldaRex Dummy Server";
			}			
		}

		/// <summary>
		/// Authentication state
		/// </summary>
		private enum AuthState
		{
			/// <summary>
			/// User is not yet authenticated
			/// </summary>
			NotAtuhenticated,

			/// <summary>
			/// User is yet authenticated
			/// </summary>
			Authenticated
		}

		/// <summary>
		/// Singleton instance - resolved on access
		/// </summary>
		private class Nested
		{
			/// <summary>
			/// Singleton instance
			/// </summary>
			internal static readonly Pop3Server instance = new Pop3Server();
		}
	}
}
