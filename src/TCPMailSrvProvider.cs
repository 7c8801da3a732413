/*
 * Owns one MigrTcpClient and its address, port and timeout settings, stored as named parameters. A
 * settings change disconnects and, when the port is above 0, starts a thread that opens a separate
 * connection, reads the greeting and lets GetInstalled decide Installed and the version. Installed
 * and Version join that thread before answering. The Send and Read helpers log each exchange,
 * binary data as a placeholder.
 */
using System;
using System.Threading;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
    public abstract class TCPMailSrvProvider: MailSrvProvider
    {
        /// <summary>
        /// Written by the probe thread and read only after WaitTryConnect joins it.
        /// </summary>
        private Boolean m_installed = false;
        private Thread m_waitThread;
        protected string m_VersionString;
        
        protected abstract Boolean GetInstalled(String ServerAnswer);

        /// <summary>
        /// One client reused for every Connect and Close of the working session.
        /// </summary>
        private MigrTcpClient m_tcpClient = new MigrTcpClient();
        

        public TCPMailSrvProvider(MailSrvProviderFlags MailSrvProviderFlags, String ServerName, UInt16 ServerPort)
            : base(MailSrvProviderFlags)
        {
            this.BeginUpdate();
            this.ServerName = ServerName;
            this.ServerPort = ServerPort;
            this.TimeOut = 60;
            changed();
            this.EndUpdate();
        }

        /// <summary>
        /// Any failure is only logged, leaving m_installed unchanged and the version unset. The
        /// probe client is closed in every case.
        /// </summary>
        private void tryConnectproc()
        {
            try
            {
                MigrTcpClient tcpClient = null;
                try
                {
                    tcpClient = new MigrTcpClient();
                    tcpClient.Timeout = 0;
                    tcpClient.Connect(ServerName, ServerPort);
                    m_installed = GetInstalled(tcpClient.ReadLine());
                }
                finally
                {
                    if (tcpClient != null)
                        tcpClient.Close();
                }
            }
            catch (Exception exc)
            {
                MailLogger.Debug("TCPMailSrvProvider::TryConnectproc", exc.Message);
            }
        }

        /// <summary>
        /// Each call starts a new thread; the reference to an earlier one is replaced.
        /// </summary>
        protected void TryConnect()
        {
            m_waitThread = new Thread(tryConnectproc);
            m_waitThread.Start();
        }

        protected void WaitTryConnect()
        {
            if (m_waitThread != null)
                m_waitThread.Join();
        }

        public override Boolean Installed { get { WaitTryConnect(); return m_installed; } }

        public override String Version
        {
            get
            {
                WaitTryConnect();
                // Falls back to IdString when the probe set no version.
                return m_VersionString != null ? m_VersionString : IdString;
            }
        }

        public override String DisplayName { get { return ServerName + ":" + ServerPort; } }

        public override Int32 Priotity { get { return 1; } }

        public String ServerName
        {
            get { return GetParameterValue("Address"); }
            set { SetParameterValue("Address", value); }
        }

        public UInt16 ServerPort
        {
            get { return UInt16.Parse(GetParameterValue("Port")); }
            set { SetParameterValue("Port", value.ToString()); }
        }

        /// <summary>
        /// Stored in seconds and returned in milliseconds: 60 is stored as "60" and read as 60000.
        /// Values of 10 or less are stored as 10.
        /// </summary>
        public Int32 TimeOut
        {
            get { return Int32.Parse(GetParameterValue("Timeout")) * 1000; }
            set
            {
                if (value <= 10) value = 10;
                SetParameterValue("Timeout", value.ToString());
            }
        }

        protected override void doSettingsChanged()
        {
            Disconnect();
            if (ServerPort > 0)
                TryConnect();
        }

        public override void CloseObjects()
        {
            Disconnect();
        }

        protected void Disconnect()
        {
            if (Connected)
                DoDisconnect();
        }

        protected virtual void DoDisconnect()
        {
            LogDisconnect();
            m_tcpClient.Close();
        }

        protected Boolean Connected
        {
            get { return m_tcpClient != null && m_tcpClient.Connected; }
        }


        protected virtual void DoConnect()
        {
            LogConnectStarted();
            m_tcpClient.Timeout = TimeOut;
            m_tcpClient.Connect(ServerName, ServerPort);
            LogConnectFinished();
        }

        /// <summary>
        /// Errors are only logged; CheckConnected then detects that no connection exists.
        /// </summary>
        protected void Connect()
        {
            if (Connected)
                return;

            try
            {
                DoConnect();
            }
            catch (Exception exc)
            {
                MailLogger.Debug("TCPMailClient::Connect", exc.ToString());
            }
        }

        /// <summary>
        /// With Restore false, a missing connection throws without a reconnect attempt.
        /// </summary>
        protected void CheckConnected(Boolean Restore)
        {
            if (!Connected)
            {
                if (Restore)
                    Connect();
            }

            if (!Connected)
                throw new MailSrvProviderConnectException(Translator.Format("ERR_MAIL_SERVER_CONNECTION_FAILED", DisplayName));
        }


        /// <summary>
        /// DataToLog lets callers keep a password out of the log while Data is sent unchanged.
        /// </summary>
        protected void SendLineWithAlternativeLog(String Data, String DataToLog)
        {
            MailLogger.Debug("IMAP: >>>", DataToLog);
            m_tcpClient.SendLine(Data);
        }

        protected void SendLine(String Data)
        {
            SendLineWithAlternativeLog(Data, Data);
        }

        protected void SendBytes(Byte[] data)
        {
            MailLogger.Debug("IMAP: >>>", "<<binary data>>");
            m_tcpClient.SendBytes(data);
        }

        protected String ReadLine()
        {
            String Result = m_tcpClient.ReadLine();
            MailLogger.Debug("IMAP: <<<", Result);
            return Result;
        }

        protected void EmptyReciveBuffer()
        {
            m_tcpClient.EmptyReciveBuffer();
        }

        protected Byte[] ReadByteLine(Boolean SkipCLRF)
        {
            MailLogger.Debug("IMAP: <<<", "<<binary data>>");
            return m_tcpClient.ReadByteLine(SkipCLRF);
        }

        protected Boolean GetDataAvailable()
        {
            return m_tcpClient.GetDataAvailable();
        }
    }
}
