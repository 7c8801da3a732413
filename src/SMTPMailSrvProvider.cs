/*
 * Restores backed-up messages to a mail server over SMTP. DoConnect expects a 220 greeting, and
 * DoCheckAccount resets any open session with RSET, then sends HELO and VRFY to test whether the
 * server knows the account. DoRestoreMessage requires base.CheckAccount to succeed, then sends
 * MAIL FROM, RCPT TO, DATA, the body lines and a lone dot. After each command, one reply line is
 * read through a CheckAnswer overload, which throws MailSrvProviderServerException when the line
 * lacks the expected code prefix. DoDisconnect sends QUIT and drains pending input.
 */
using System;
using System.Web;
using System.Text;
using System.Security;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
  /// <summary>
  /// MIGR SMTP connector
  /// </summary>
  public class CSMTPMaiSrvProvider : TCPMailSrvProvider
  {
    const string A_220 = "220";
    const string A_354 = "354";
    const string A_250 = "250";
    const string A_551 = "551";

    /// <summary>
    /// Constructor
    /// </summary>
    public CSMTPMaiSrvProvider()
      : base(MailSrvProviderFlags.MAILBOX_RESTORE_BACKUP, MigrTcpClient.LOCAL_HOST, MigrTcpClient.STDPORT_SMTP)
    {
    }

    /// <summary>
    /// Id string
    /// </summary>
    public override string IdString
    {
      get { return "SMTP"; }
    }

    /// <summary>
    /// Is available
    /// </summary>
    public override bool Available
    {
      get { return true; }
    }

    /// <summary>
    /// Check installed
    /// </summary>
    /// <param name="ServerAnswer"></param>
    /// <returns></returns>
    protected override bool GetInstalled(string ServerAnswer)
    {
      if (ServerAnswer.StartsWith(A_220))
      {
        // The version is the greeting text after the code, trimmed; "220 mail ready" gives "mail
        // ready".
        m_VersionString = ServerAnswer.Substring(A_220.Length, ServerAnswer.Length - A_220.Length).Trim();

        return true;
      }
      else
        return false;
    }

    /// <summary>
    /// Chek if account is migratable
    /// </summary>
    /// <param name="MailAccount"></param>
    /// <returns>true OK</returns>
    protected override bool DoCheckAccount(CMailAccount MailAccount)
    {
      // Ensure that current connection is dry
      if (Connected)
      {
        // A session that cannot be reset is dropped rather than reused, so a stale reply cannot be
        // read as the answer to a later command.
        try
        {
          MailLogger.Debug("Reset");
          EmptyReciveBuffer();
          SendLine("RSET");
          CheckAnswer();
        }
        catch (Exception exMy)
        {
          MailLogger.Debug("Can not reset", exMy.ToString());
          Disconnect();
        }
      }

      CheckConnected(true);

      // Hello to the server
      string serverCommand = String.Format("HELO {0}", Environment.MachineName);
      MailLogger.Debug("Say hello", serverCommand);
      SendLine(serverCommand);

      CheckAnswer();
      // Drains whatever else the server has already sent after the HELO reply, so the next
      // ReadLine sees the VRFY answer.
      EmptyReciveBuffer();

      MailLogger.Debug("Hello Ok");

      // Check account
      serverCommand = String.Format(@"VRFY {0}", MailAccount.UserNameWithDomain);
      MailLogger.Debug("Vrfy with domain", serverCommand);
      SendLine(serverCommand);
      try
      {
        // Both 250 and 551 count as success; any other reply is caught below, which retries with
        // the bare user name when it differs from the domain form and returns false otherwise.
        CheckAnswer(new string[] { A_250, A_551 });
      }
      catch (Exception exMy)
      {
        MailLogger.Debug("Vrfy with domain failed", exMy.Message);

        if (MailAccount.UserName != MailAccount.UserNameWithDomain)
        {
          // USER on server - check only user name
          serverCommand = String.Format(@"VRFY {0}", MailAccount.UserName);
          MailLogger.Debug("Vrfy with UserName", serverCommand);
          SendLine(serverCommand);
          try
          {
            CheckAnswer(new string[] { A_250, A_551 });
          }
          catch (Exception exUser)
          {
            MailLogger.Debug("Vrfy with UserName failed", exUser.Message);
            return false;
          }
        }
        else
        {
          return false;
        }
      }

      MailLogger.Debug("Vrfy ok");
      return true;
    }

    /// <summary>
    /// Store message
    /// </summary>
    /// <param name="mailMessage"></param>
    /// <param name="mailBackupReader"></param>
    protected override void DoRestoreMessage(CMailAccount mailAccount, MailMessage mailMessage, MailBackupReader mailBackupReader)
    {
      if (!base.CheckAccount(mailAccount))
        throw new MailSrvProviderAccounException("CheckAccount failed");

      CRfc822Reader rfc822 = new CRfc822Reader(Encoding.Latin1.GetBytes(mailBackupReader.GetMailMessageBodyAsString(mailMessage)));

      // From - mandatory!!!
      MailLogger.Debug("Try get From");
      string From = rfc822.From;

      int PosB = From.IndexOf('<');
      int PosE = From.IndexOf('>');
      if (((PosB >= 0) && (PosE < 0)) || ((PosE >= 0) && (PosB < 0)) || (PosB > PosE))
        From = String.Empty;

      if ((PosB >= 0) && (PosE > 0))
        From = From.Substring(PosB + 1, PosE - PosB - 1);

      if (From == String.Empty)
        From = mailAccount.UserName;

      // MAIL FROM takes the address inside angle brackets.
      From = '<' + From + '>';

      string serverCommand = String.Format(@"MAIL FROM:{0}", From);
      MailLogger.Debug("Send From", serverCommand);
      SendLine(serverCommand);
      CheckAnswer();
      MailLogger.Debug("From Ok");

      // To
      serverCommand = String.Format("RCPT TO:<{0}>", mailAccount.UserNameWithDomain);
      MailLogger.Debug("Rcpt with domain", serverCommand);
      SendLine(serverCommand);
      try
      {
        CheckAnswer();
      }
      catch (Exception exMy)
      {
        MailLogger.Debug("RCPT with domain failed", exMy.ToString());

        // Same fallback as VRFY, but here a final failure throws MailSrvProviderAccounException
        // instead of returning false.
        if (mailAccount.UserName != mailAccount.UserNameWithDomain)
        {
          // USER on server - check only user name
          serverCommand = String.Format("RCPT TO:<{0}>", mailAccount.UserName);
          MailLogger.Debug("Rcpt with UserName", serverCommand);
          SendLine(serverCommand);
          try
          {
            CheckAnswer();
          }
          catch (Exception exUser)
          {
            MailLogger.Debug("RCPT with UserName failed", exUser.ToString());
            throw new MailSrvProviderAccounException("RCPT failed", exUser);
          }
        }
        else
        {
          throw new MailSrvProviderAccounException("RCPT failed", exMy);
        }
      }
      MailLogger.Debug("Rcpt Ok");

      // Body
      MailLogger.Debug("Data ");
      SendLine("DATA");
      // The server must answer DATA with 354 before any body bytes are sent.
      CheckAnswer(A_354);
      MailLogger.Debug("Data Ok");

      MailLogger.Debug("Send body");
      // The cursor from BeginRead goes to EndRead in the finally block, so that call runs even
      // when a send throws mid-body.
      int cursor = rfc822.BeginRead();
      try
      {
        while (true)
        {
          byte[] curLine = rfc822.ReadByteLine(true, false, false);
          if (curLine == null)
            break;

          // A line starting with a dot gets an extra dot, so the server does not read it as the
          // end-of-data marker; ".x" goes out as "..x".
          if (curLine.Length > 0 && curLine[0] == (byte)'.')
            SendBytes(new byte[] { (byte)'.' }); // dot-stuffing
          SendBytes(curLine);
          // Lines are sent with their own line end; only a line not ending in '\n' gets a CRLF
          // added.
          if (curLine.Length > 0 && curLine[curLine.Length - 1] != (byte)'\n')
            SendLine(String.Empty); // the last line has no line end
        }
      }
      finally
      {
        rfc822.EndRead(cursor);
      }

      // Finish
      SendLine(".");
      CheckAnswer();
      MailLogger.Debug("Send body Ok");

    }

    /// <summary>
    /// Override DoConnect
    /// </summary>
    protected override void DoConnect()
    {
      base.DoConnect();
      // Only the first greeting line is checked; any further greeting lines are drained so they
      // are not taken as replies to later commands.
      CheckAnswer(A_220);
      EmptyReciveBuffer();
    }

    /// <summary>
    /// Disconect
    /// </summary>
    protected override void DoDisconnect()
    {
      MailLogger.Debug("Quit ");
      // The QUIT reply is not checked, only drained.
      SendLine("QUIT");
      EmptyReciveBuffer();
      base.DoDisconnect();
    }

    /// <summary>
    /// Check server answer
    /// </summary>
    public void CheckAnswer()
    {
      CheckAnswer(A_250);
    }

    /// <summary>
    /// Check server answer
    /// </summary>
    public void CheckAnswer(string waitanswer)
    {
      // Only one line is read and matched by prefix, so a continuation line such as "250-..." also
      // passes.
      string answer = ReadLine();

      if (!answer.StartsWith(waitanswer))
      {
        throw new MailSrvProviderServerException("Error! Server answer " + answer);
      }
    }

    /// <summary>
    /// Check server answer
    /// </summary>
    public void CheckAnswer(string[] waitanswer)
    {
      string answer = ReadLine();

      // Returns on the first expected prefix that matches; the exception text carries the server's
      // actual reply.
      for (int i = 0; i < waitanswer.Length; i++)
      {
        if (answer.StartsWith(waitanswer[i]))
        {
          return;
        }
      }

      throw new MailSrvProviderServerException("Error! Server answer " + answer);
    }
  }

}
