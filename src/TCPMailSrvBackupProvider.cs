/*
 * Base for providers that log in over one TCP session and back up messages. DoBackupMessages logs
 * in, records the account for LoginAccount, runs DoReadMessages and always logs out and clears the
 * account. DoReadMessages asks DoGetMessagesCount for a count and calls DoReadMessage for each
 * index from 0, so subclasses supply those two methods and DoLogin.
 */
using System;
using System.Threading;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
    public abstract class TCPMailSrvBackupProvider: TCPMailSrvProvider
    {
        /// <summary>
        /// With a value of 0 or less, Login makes no attempt and raises nothing.
        /// </summary>
        private int m_maxLoginAttempts = 1;
        public int MaxLoginAttempts { set { m_maxLoginAttempts = value; } }

        private CMailAccount m_loginAccount = null;
        protected CMailAccount LoginAccount { get { return m_loginAccount; } }

        public TCPMailSrvBackupProvider(MailSrvProviderFlags MailSrvProviderFlags, String ServerName, UInt16 ServerPort)
            : base(MailSrvProviderFlags, ServerName, ServerPort)
        {
        }
        protected override Boolean DoCheckAccount(CMailAccount MailAccount)
        {
            Login(MailAccount);
            DoLogout();
            return true;
        }

        protected override void DoBackupMessages(CMailAccount MailAccount, MailBackupWriter Dumper)
        {
            Login(MailAccount);
            try
            {
                // Set only after Login succeeds, so LoginAccount is null while DoLogin runs.
                m_loginAccount = MailAccount;
                try
                {
                    DoReadMessages(MailAccount, Dumper);
                }
                finally
                {
                    DoLogout();
                }
            }
            finally
            {
                m_loginAccount = null;
            }
        }

        /// <summary>
        /// Each attempt disconnects first, so DoLogin starts on a fresh connection. Failed attempts
        /// wait one second before the next. After the last attempt a connect exception is rethrown
        /// as is, and anything else is wrapped as an account exception.
        /// </summary>
        protected void Login(CMailAccount MailAccount)
        {
            for (int i = 0; i < m_maxLoginAttempts; i++)
            {
                bool tryAgain = true;
                try
                {
                    Disconnect();
                    DoLogin(MailAccount);
                    tryAgain = false;
                }
                catch (Exception exc)
                {
                    MailLogger.Debug(Translator.Format("ERR_AUTHENTICATION_FAILED", DisplayName, MailAccount.DisplayName), exc.ToString());
                    if (i < m_maxLoginAttempts - 1)
                        Thread.Sleep(1000);
                    else
                    {
                        if (exc is MailSrvProviderConnectException) throw;
                        throw new MailSrvProviderAccounException(Translator.Format("ERR_AUTHENTICATION_FAILED", DisplayName, MailAccount.DisplayName), exc);
                    }
                }
                if (!tryAgain)
                    break;
            }
        }

        protected virtual void DoLogin(CMailAccount MailAccount)
        {
            CheckConnected(true);
        }

        protected virtual void DoLogout()
        {
            Disconnect();
        }


        /// <summary>
        /// A failed message is counted and skipped when CanCotinueWork allows it. An account
        /// exception counts every remaining message and stops the loop: with 10 messages and a
        /// failure at index 4, errorCount grows by 6. One summary exception follows the loop.
        /// </summary>
        protected virtual void DoReadMessages(CMailAccount MailAccount, MailBackupWriter Dumper)
        {
            Int32 MessageCount = 0;
            try
            {
                MessageCount = DoGetMessagesCount();
            }
            catch (Exception exc)
            {
                MailLogger.Debug("TCPMailSrvBackupProvider::DoGetMessagesCount", exc.ToString());
                throw new MailSrvProviderAccounException(Translator.Format("ERR_GET_MESSAGE_COUNT", LoginAccount.UserName, DisplayName), exc);
            }

            LogMessageCount(MessageCount, LoginAccount);

            Int32 i = 0;
            Int32 errorCount = 0;
            while (i < MessageCount)
            {
                try
                {
                    MailLogger.Debug("Start read message number " + i.ToString());
                    DoReadMessage(i, MailAccount, Dumper);
                    MailLogger.Debug("End read message number " + i.ToString());
                    i++;
                }
                catch (Exception exc)
                {
                    LogReadMessageFailed(i, LoginAccount);
                    MailLogger.Debug("TCPMailSrvBackupProvider::DoReadMessages", exc.ToString());
                    if (!CanCotinueWork(exc))
                        throw;
                    if (exc is MailSrvProviderAccounException)
                    {
                        errorCount += MessageCount - i;
                        break;
                    }
                    errorCount++;
                    i++;
                }
            }
            if (errorCount > 0)
                throw new MailSrvProviderException(Translator.Format("ERR_LOAD_MESSAGES", errorCount, MessageCount, LoginAccount.UserName, DisplayName));
        }

        protected virtual Int32 DoGetMessagesCount() { throw new NotSupportedException(); }

        protected virtual void DoReadMessage(Int32 MessageNumber, CMailAccount MailAccount, MailBackupWriter dumper) { throw new NotSupportedException(); }
    }
}
