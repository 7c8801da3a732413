using System;
using System.IO;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
	/// <summary>
	/// POP3 backup provider
	/// </summary>
	public class POP3MailSrvProvider : TCPMailSrvBackupProvider
	{
		/// <summary>
		/// POP3 marks a positive reply with this prefix. Every check here is a prefix test, so
		/// "-ERR" and any other reply count as failure.
		/// </summary>
		const string A_OK = "+OK";

    /// <summary>
    /// Constructor
    /// </summary>
    public POP3MailSrvProvider()
      : base(MailSrvProviderFlags.MAILBOX_LIST_ACCOUNTS | MailSrvProviderFlags.MAILBOX_MESSAGES_READ_BACKUP, MigrTcpClient.LOCAL_HOST, MigrTcpClient.STDPORT_POP3)
    {
    }

    /// <summary>
    /// Id string
    /// </summary>
    public override string IdString
    {
      get { return "POP3"; }
    }

    /// <summary>
    /// Is avaikable
    /// </summary>
    public override bool Available
    {
      get { return true; }
    }

    /// <summary>
    /// Check if connected servise supports POP3
    /// </summary>
    /// <param name="ServerAnswer">First answer frommserver</param>
    /// <returns>true if supporte, false otherwise</returns>
    protected override bool GetInstalled(string ServerAnswer)
    {
      if (ServerAnswer.StartsWith(A_OK))
      {
        // The text after "+OK" is kept as the version. For example, "+OK ready" gives "ready".
        m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();

        return true;
      }
      else
        return false;
    }


    /// <summary>
    /// Login to the POP3 service
    /// </summary>
    /// <param name="MailAccount"></param>
    protected override void DoLogin(CMailAccount MailAccount)
    {
      // The base method only makes sure a connection exists. The greeting is then read and must
      // start with "+OK".
      base.DoLogin(MailAccount);

      // Not need there
      ReadAnswer(true, "Server helo failed");

      // Empty welcome message
      EmptyReciveBuffer();

      // Send account
      SendLine(String.Format("USER {0}", MailAccount.UserName));
      // A reply other than "+OK" throws MailSrvProviderServerException. Login retries the attempt
      // or wraps that exception.
      ReadAnswer(true, "User name failed");

      // Send password
      SendLineWithAlternativeLog(String.Format("PASS {0}", MailAccount.UserPassword), "PASS *****");

      ReadAnswer(true, "Login failed");
    }

    /// <summary>
    /// Logout from POP3 service
    /// </summary>
    protected override void DoLogout()
    {
      SendLine("QUIT");
      // The QUIT reply is drained, not checked, so a refused QUIT still lets the base close the
      // connection.
      EmptyReciveBuffer();

      base.DoLogout();
    }

    /// <summary>
    /// Read server answer
    /// </summary>
    /// <returns></returns>
    protected string ReadAnswer(bool Check, string InfoMsg)
    {
      string Ret = ReadLine();

      if (Check)
        CheckAnswer(Ret, true, InfoMsg);

      return Ret;
    }

    /// <summary>
    /// Check server answer
    /// </summary>
    /// <param name="ServerAnswer"></param>
    protected bool CheckAnswer(string ServerAnswer, bool RaiseError, string InfoMsg)
    {
      // With RaiseError false a failed reply only gives false. A null InfoMsg leaves the raw
      // server line as the exception text.
      bool Ret = ServerAnswer.StartsWith(A_OK);
      if (!Ret)
      {
        if (RaiseError)
        {
          if (InfoMsg != null)
            ServerAnswer = String.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);

          throw new MailSrvProviderServerException(ServerAnswer);
        }
      }

      return Ret;
    }

    /// <summary>
    /// Returns current account message count
    /// </summary>
    /// <returns></returns>
    protected override int DoGetMessagesCount()
    {
      SendLine("STAT");

      string[] Answer = ParseAnswer(ReadAnswer(true, "Get message count failed"));
      // A STAT reply such as "+OK 3 1200" splits so that field 1 is the count, 3. Any exception
      // here is turned into ERR_GET_MESSAGE_COUNT by DoReadMessages.
      return Int32.Parse(Answer[1]);
    }

    /// <summary>
    /// Do read message
    /// </summary>
    /// <param name="MessageNumber"></param>
    /// <param name="MailAccount"></param>
    /// <param name="dumper"></param>
    protected override void DoReadMessage(int MessageNumber, CMailAccount MailAccount, MailBackupWriter dumper)
    {
      // Get Message UID
      SendLine(String.Format("UIDL {0}", MessageNumber + 1));
      // MessageNumber starts at 0 and POP3 numbers start at 1, hence the +1 above.
      string[] UIDLAnswer = ParseAnswer(ReadAnswer(true, "UIDL message failed"));

      string MessageId = null;
      // "+OK 1 abc" has three fields, so the id is field 2 ("abc"). A two-field reply takes field
      // 1.
      if (UIDLAnswer.Length<=2)
        MessageId = UIDLAnswer[1];
      else
      	MessageId = UIDLAnswer[2];	

      // get mesage asnswer
      SendLine(String.Format("RETR {0}", MessageNumber + 1));
      string[] answer = ParseAnswer(ReadAnswer(true, "Read message failed"));

      // -1 means the size is unknown. The first terminator line then ends the message.
      int MessageLenInAnswer = -1;
      try
      {
        MessageLenInAnswer = Int32.Parse(answer[1]); // in octets
      }
      catch (Exception exMy)
      {
        MailLogger.Debug("Get message length failed", exMy.Message);
      }

      // Get data
      int MessageLen = 0;
      MemoryStream tmpStream = new MemoryStream();
      while(true)
      {
        byte[] currentLine = ReadByteLine(false);

        // The terminator is only looked for once the counted bytes reach the size from the RETR
        // reply, or when that size is unknown. The count includes line ends and stuffing dots.
        if ((MessageLenInAnswer < 0) || (MessageLen >= MessageLenInAnswer))
        {
          // Only a three-byte line that begins with a dot, such as ".\r\n", ends the message.
          if (currentLine.Length == 3 && currentLine[0] == (byte)'.')
          {
            MailLogger.Debug("End row found.");

            MailMessage Msg = new MailMessage(MessageId);

            // The stream is rewound so the saved body starts at its first byte rather than at the
            // end.
            tmpStream.Position = 0;
            Msg.BodyPath = dumper.SaveMailMessageBodyFromStream(MailAccount, tmpStream);
            MailLogger.Debug("Dump message");
            dumper.DumpMessage(Msg);
            MailLogger.Debug("Dump message Ok");
            break;
          }
        }

        // A leading dot is dropped, and the rest of the line, with its line end, is kept as
        // received.
        int dot = (currentLine.Length > 0 && currentLine[0] == (byte)'.') ? 1 : 0; // undo the dot-stuffing
        tmpStream.Write(currentLine, dot, currentLine.Length - dot);
        MessageLen += currentLine.Length;
      }

      MailLogger.Debug(String.Format("Input message Len = {0}, internal count = {1}", MessageLenInAnswer, MessageLen));

    }

    /// <summary>
    /// Parse server answer
    /// </summary>
    /// <returns></returns>
    protected string[] ParseAnswer(string SeverAnswer)
    {
      return SeverAnswer.Split(' ');
    }
	}
}
