// Stands in for the host application's SDK (MailMsgMigrMng): the provider base class, its flags and exceptions.
using System;
using System.Collections.Generic;

namespace MailMsgMigrMng
{
    [Flags]
    public enum MailSrvProviderFlags
    {
        MAILBOX_LIST_ACCOUNTS = 1,
        MAILBOX_MESSAGES_READ_BACKUP = 2,
        MAILBOX_RESTORE_BACKUP = 4,
        UseStdLogin = 8,
        SupportsMessageDump = 16,
        SupportsRestore = 32
    }

    public class MailSrvProviderException : Exception
    {
        public MailSrvProviderException(String Message) : base(Message) { }
        public MailSrvProviderException(String Message, Exception Inner) : base(Message, Inner) { }
    }

    public class MailSrvProviderConnectException : MailSrvProviderException
    {
        public MailSrvProviderConnectException(String Message) : base(Message) { }
        public MailSrvProviderConnectException(String Message, Exception Inner) : base(Message, Inner) { }
    }

    public class MailSrvProviderServerException : MailSrvProviderException
    {
        public MailSrvProviderServerException(String Message) : base(Message) { }
        public MailSrvProviderServerException(String Message, Exception Inner) : base(Message, Inner) { }
    }

    public class MailSrvProviderTimeOutException : MailSrvProviderException
    {
        public MailSrvProviderTimeOutException(String Message) : base(Message) { }
    }

    public class MailSrvProviderAccounException : MailSrvProviderException
    {
        public MailSrvProviderAccounException(String Message) : base(Message) { }
        public MailSrvProviderAccounException(String Message, Exception Inner) : base(Message, Inner) { }
    }

    /// <summary>
    /// Base of every mail server provider that the host loads
    /// </summary>
    public abstract class MailSrvProvider
    {
        private static volatile Boolean m_break;
        private readonly Dictionary<String, String> m_parameters = new Dictionary<String, String>();
        private Int32 m_updateCount;
        private Boolean m_changed;

        public MailSrvProvider(MailSrvProviderFlags Flags)
        {
            this.Flags = Flags;
        }

        public MailSrvProviderFlags Flags { get; private set; }
        public abstract String IdString { get; }
        public abstract Boolean Available { get; }
        public abstract Boolean Installed { get; }
        public abstract String Version { get; }
        public abstract String DisplayName { get; }
        public virtual Int32 Priotity { get { return 0; } }

        public String GetParameterValue(String Name)
        {
            String value;
            return m_parameters.TryGetValue(Name, out value) ? value : null;
        }

        public void SetParameterValue(String Name, String Value)
        {
            m_parameters[Name] = Value;
            changed();
        }

        public void BeginUpdate()
        {
            m_updateCount++;
        }

        public void EndUpdate()
        {
            if (--m_updateCount == 0 && m_changed)
            {
                m_changed = false;
                doSettingsChanged();
            }
        }

        /// <summary>
        /// Settings have changed: doSettingsChanged runs now, or when the update ends
        /// </summary>
        protected void changed()
        {
            if (m_updateCount > 0)
                m_changed = true;
            else
                doSettingsChanged();
        }

        protected virtual void doSettingsChanged() { }

        public Boolean CheckAccount(CMailAccount MailAccount)
        {
            return DoCheckAccount(MailAccount);
        }

        public void BackupMessages(CMailAccount MailAccount, MailBackupWriter Writer)
        {
            DoBackupMessages(MailAccount, Writer);
        }

        public void RestoreMessage(CMailAccount MailAccount, MailMessage Message, MailBackupReader Reader)
        {
            DoRestoreMessage(MailAccount, Message, Reader);
        }

        protected abstract Boolean DoCheckAccount(CMailAccount MailAccount);

        protected virtual void DoBackupMessages(CMailAccount MailAccount, MailBackupWriter Writer)
        {
            throw new NotSupportedException(IdString);
        }

        protected virtual void DoRestoreMessage(CMailAccount MailAccount, MailMessage Message, MailBackupReader Reader)
        {
            throw new NotSupportedException(IdString);
        }

        public virtual void CloseObjects() { }

        /// <summary>
        /// False when the work can't go on: connection and time-out errors and a break
        /// </summary>
        protected Boolean CanCotinueWork(Exception exc)
        {
            for (Exception e = exc; e != null; e = e.InnerException)
                if (e is MailSrvProviderConnectException || e is MailSrvProviderTimeOutException || e is OperationCanceledException)
                    return false;
            return true;
        }

        /// <summary>
        /// The host asks the running work to stop
        /// </summary>
        public static void RequestBreak()
        {
            m_break = true;
        }

        public static void CheckBreak()
        {
            if (m_break)
                throw new OperationCanceledException(Translator.GetString("ERR_BREAK"));
        }

        protected void LogConnectStarted()
        {
            MailLogger.Debug(Translator.Format("CONNECT_STARTED", DisplayName));
        }

        protected void LogConnectFinished()
        {
            MailLogger.Debug(Translator.Format("CONNECT_FINISHED", DisplayName));
        }

        protected void LogDisconnect()
        {
            MailLogger.Debug(Translator.Format("DISCONNECT", DisplayName));
        }

        protected void LogMessageCount(Int32 Count, CMailAccount MailAccount)
        {
            MailLogger.Info(Translator.Format("MESSAGE_COUNT", Count, MailAccount.DisplayName, DisplayName));
        }

        protected void LogReadMessageFailed(Int32 MessageNumber, CMailAccount MailAccount)
        {
            MailLogger.Warning(Translator.Format("ERR_READ_MESSAGE", MessageNumber + 1, MailAccount.DisplayName, DisplayName));
        }
    }
}
