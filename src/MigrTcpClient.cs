using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Net.Mail;
using System.IO;

using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
	/// <summary>
	/// MIGR TCP/IP client
	/// </summary>
	public class MigrTcpClient
	{
    /// <summary>
    /// Local host name
    /// </summary>
    public const string LOCAL_HOST = "localhost";

    /// <summary>
    /// Stsndard POP3 port
    /// </summary>
    public const UInt16 STDPORT_POP3 = 110;

    /// <summary>
    /// Stsndard IMAP4 port
    /// </summary>
    public const UInt16 STDPORT_IMAP4 = 143;

    /// <summary>
    /// Stsndard SMTP port
    /// </summary>
    public const UInt16 STDPORT_SMTP = 25;

    /// <summary>
    /// Send char sequence
    /// </summary>
    static private byte[] CLRF = new byte[] { 13, 10 };

    /// <summary>
    /// TCP client
    /// </summary>
    TcpClient m_tcpClient;

    /// <summary>
    /// Buffer for recived data
    /// </summary>
    private byte[] m_buffer = null;

    /// <summary>
    /// Current buffer position
    /// </summary>
    int m_bufferPosition = 0;

    /// <summary>
    /// Buffer size
    /// </summary>
    int m_reciveBufferSize = 1024;

    /// <summary>
    /// Read / Write timeout in mllisec
    /// </summary>
    int m_timeout = 1 * 60 * 1000;

    /// <summary>
    /// Constructor
    /// </summary>
    public MigrTcpClient()
    {
    }

    /// <summary>
    /// Used as check of connection
    /// </summary>
    public bool Connected
    {
      get
      { return (m_tcpClient == null) ? false : m_tcpClient.Connected; }
    }

    /// <summary>
    /// Connect to 
    /// </summary>
    /// <param name="HostName"></param>
    /// <param name="Port"></param>
    public void Connect(string HostName, UInt16 Port)
    {
      DoConnect(HostName, Port);
    }

    /// <summary>
    /// Closes current connection
    /// </summary>
    public void Close()
    {
      Disconnect();
    }

    /// <summary>
    /// Server timeout in millisec
    /// </summary>
    public int Timeout
    {
      get
      {
        return m_timeout;
      }
      set
      {
        // Values below 10 s are raised to 10 s. Only SendTimeout is set from this; reads use the
        // polling in ReadSocket.
        if (value < 10 * 1000)
          value = 10 * 1000;

        m_timeout = value;
      }
    }

    /// <summary>
    /// Size in bytes to store incomming messages
    /// </summary>
    public int ReciveBufferSize
    {
      get
      { return m_reciveBufferSize; }

      set
      {
        // Resizing would lose unread bytes. The buffer is reallocated lazily at the new size.
        if(m_bufferPosition > 0)
          throw new NotSupportedException("Recive buffer is not empty!");

        if(value < 512)
          value = 512;

        m_reciveBufferSize = value;
        m_buffer = null;
      }
    }

    /// <summary>
    /// Check if some data in the internal server buffer
    /// </summary>
    /// <returns></returns>
    public bool GetDataAvailable()
    {
      return (Connected) ? m_tcpClient.GetStream().DataAvailable : false;
    }

    /// <summary>
    /// Close connection
    /// </summary>
    protected void Disconnect()
    {
      if (m_tcpClient != null)
      {
        if (m_tcpClient.Client != null)
          m_tcpClient.Client.Close();

        m_tcpClient.Close();
        m_tcpClient = null;
      }
    }

    /// <summary>
    /// Connect
    /// </summary>
    /// <param name="HostName"></param>
    /// <param name="Port"></param>
    protected void DoConnect(string HostName, UInt16 Port)
    {
      if (Connected)
        Close();

      try
      {
        m_tcpClient = new TcpClient();
        m_tcpClient.Connect(HostName, Port);
        m_tcpClient.SendTimeout = Timeout;
      }
      catch (Exception exMy)
      {
        // On failure the client stays null, so Connected is false.
        m_tcpClient = null;
        throw new MailSrvProviderConnectException(String.Format("Can not connect to {0}:{1}.", HostName, Port), exMy);
      }
    }

    /// <summary>
    /// Rais exception if not connected
    /// </summary>
    protected void CheckConnected()
    {
      // No connection yet, or one already closed, gives NotSupportedException; a dropped
      // connection gives a connect exception.
      if (m_tcpClient == null)
        throw new NotSupportedException("Call Connect first!");

      if (!Connected)
        throw new MailSrvProviderConnectException("Connestion lost");
    }

    /// <summary>
    /// Send string line
    /// </summary>
    /// <param name="Data"></param>
    public void SendLine(string Data)
    {
      // Encoded with Encoding.Default, while ReadLine decodes ASCII.
      byte[] serverCommand = Encoding.Default.GetBytes(Data);

      byte[] newServerCommand = new byte[serverCommand.Length + CLRF.Length];
      Array.Copy(serverCommand, 0, newServerCommand, 0, serverCommand.Length);
      Array.Copy(CLRF, 0, newServerCommand, serverCommand.Length, CLRF.Length);

      SendBytes(newServerCommand);
    }

    /// <summary>
    /// Sends CLRF bytes
    /// </summary>
    public void SendCLRF()
    {
      SendBytes(CLRF);
    }

    /// <summary>
    /// Send bytes
    /// </summary>
    /// <param name="data">bytes to send</param>
    public void SendBytes(byte[] data)
    {
      CheckConnected();

      try
      {
        int count = 0;
        while (count < data.Length)
        {
          // Sending in SendBufferSize chunks with CheckBreak between them lets a stop request
          // interrupt a large send.
          MailSrvProvider.CheckBreak();

          int len = data.Length - count;
          if (len > m_tcpClient.SendBufferSize)
            len = m_tcpClient.SendBufferSize;

          m_tcpClient.GetStream().Write(data, count, len);
          count += len;
        }
      }
      catch (Exception exMy)
      {
        MailLogger.Debug("MigrTcpClient::SendBytes", exMy.ToString());

        if (exMy is MailSrvProviderServerException)
          throw;

        throw new MailSrvProviderServerException("ERR_TCP_WRITE_DATA", exMy);
      }
    }

    /// <summary>
    /// <remarks>arg "data" has to large - call ReadBytes(byte[] data, int offset, int count, bool Peek)</remarks>
    /// </summary>
    public void ReadBytes(byte[] data)
    {
      // Loops until data is full or a read timeout throws.
      int offset = 0;
      int count = data.Length;
      while (count > 0)
      {
        int ln = ReadBytes(data, offset, count, false);
        offset += ln;
        count -= ln;
      }
    }

    /// <summary>
    /// Read data  
    /// </summary>
    /// <param name="data">buffer to fill</param>
    /// <param name="offset">init offset in the data buffer </param>
    /// <param name="count">bytes to be written</param>
    /// <param name="peek">if true do not remouve data from internal buffer</param>
    /// <returns></returns>
    public int ReadBytes(byte[] data, int offset, int count, bool Peek)
    {
      int written = 0;

      int cnt = count;
      if (cnt < 0)
      {
        if (data == null)
          cnt = m_bufferPosition;
        else
          cnt = data.Length - offset;
      }

      // Buffered bytes are served first. Peek leaves them in place; otherwise the rest shifts to
      // the front. A count of -1 means whatever is buffered, or enough to fill data from offset.
      if (m_bufferPosition > 0)
      {
        int len = cnt;
        if (m_bufferPosition < len)
          len = m_bufferPosition;

        // A null data only consumes or counts. Passing m_buffer itself skips copying the buffer
        // onto itself.
        if ((data != null) && (data != m_buffer))
          Array.Copy(m_buffer, 0, data, offset, len);

        cnt -= len;
        offset += len;
        written += len;

        if (!Peek)
        {
          m_bufferPosition -= len;
          if (m_bufferPosition > 0)
            Array.Copy(m_buffer, len, m_buffer, 0, m_bufferPosition);
        }

        if ((count == -1) || (cnt <= 0))
          return written;
        count = cnt;
      }

      {
        // Read from the port
        ReadSocket(count); //-1 not nobound read

        // After one socket read, the recursive call serves what is now buffered, so it can return
        // fewer bytes than asked.
        int len = ReadBytes(data, offset, count, Peek);

        if (len < 0)
          len = 0;

        written += len;
      }

      return written;
    }

    /// <summary>
    /// Read bytes from the socket
    /// </summary>
    /// <param name="count"></param>
    protected void ReadSocket(int count)
    {
      CheckConnected();

      try
      {
        if (m_buffer == null)
          m_buffer = new byte[m_reciveBufferSize];

        int len = count;
        // A read never exceeds the free buffer space; -1 takes whatever fits.
        if ((len == -1) || (len > m_buffer.Length - m_bufferPosition))
          len = m_buffer.Length - m_bufferPosition;

        // Polls every 100 ms. Received bytes reset the wait, so Timeout bounds a silent stretch,
        // not the whole read.
        int elapsedTime = 0;
        while (true)
        {
          MailSrvProvider.CheckBreak();

          while (m_tcpClient.GetStream().DataAvailable)
          {
            MailSrvProvider.CheckBreak();

            int ln = m_tcpClient.GetStream().Read(m_buffer, m_bufferPosition, len);
            len -= ln;
            m_bufferPosition += ln;

            // With a count of -1, one successful read is enough.
            if ((count == -1) || (len <= 0))
              return;

            if (ln > 0)
              elapsedTime = 0;
          }

          if (elapsedTime > Timeout)
            throw new MailSrvProviderTimeOutException(Translator.GetString("ERR_READ_TIMEOUT"));

          Thread.Sleep(100);

          elapsedTime += 100;
        }
      }
      catch (Exception exMy)
      {
        MailLogger.Debug("MigrTcpClient::ReadSocket", exMy.ToString());
        if ((exMy is MailSrvProviderTimeOutException) || (exMy is MailSrvProviderServerException))
          throw;

        throw new MailSrvProviderServerException("ERR_TCP_READ_DATA", exMy);
      }
    }

    /// <summary>
    /// ReadByteline
    /// </summary>
    /// <param name="SkipCLRF">skip CLRF. Do not add in the string</param>
    /// <returns></returns>
    public byte[] ReadByteLine(bool SkipCLRF)
    {
      MemoryStream memBytes = new MemoryStream();
      byte[] ret = new byte[0];

      while (true)
      {
        // Peeks everything buffered, reading the socket when empty, without consuming it. The
        // search then runs over all accumulated bytes, so a CRLF split across two reads is still
        // found.
        int read = ReadBytes(null, 0, -1, true);

        memBytes.Write(m_buffer, 0, read);

        int idxCLRF = -1;
        byte[] memBuff = memBytes.GetBuffer();
        for (int idx = 0; idx < (memBytes.Length - 1); idx++)
        {
          if ((memBuff[idx] == CLRF[0]) && (memBuff[idx + 1] == CLRF[1]))
          {
            idxCLRF = idx;
            break;
          }
        }


        if (idxCLRF >= 0)
        {

          // Consumes only this chunk's bytes up to and including CRLF; earlier bytes were consumed
          // on earlier passes. With 5 earlier bytes and CRLF at index 9, this consumes 9 + 2 - 5 =
          // 6 bytes and leaves the rest for the next line.
          ReadBytes(null, 0, idxCLRF + CLRF.Length - (int)(memBytes.Length - read), false);

          if (!SkipCLRF)
            idxCLRF += CLRF.Length;

          ret = new byte[idxCLRF];

          memBytes.Position = 0;
          memBytes.Read(ret, 0, ret.Length);
          break;
        }


        // No CRLF yet: the chunk is consumed, so the next peek has to read the socket.
        ReadBytes(null, 0, read, false);
      }

      return ret;
    }

    /// <summary>
    /// Returns next line from TCP/IP without CRLF.
    /// </summary>
    /// <returns></returns>
    public string ReadLine()
    {
      byte[] lineBytes = ReadByteLine(true);

      // ASCII decoding turns bytes above 127 into '?'.
      return new string(Encoding.ASCII.GetChars(lineBytes));
    }

    /// <summary>
    /// Drops buffered data and pending socket data.
    /// </summary>
    public void EmptyReciveBuffer()
    {
      // Drops buffered bytes, then discards what the socket already holds; data arriving later
      // stays.
      m_bufferPosition = 0;

      if (Connected)
      {
        while (m_tcpClient.GetStream().DataAvailable)
        {
          MailLogger.Debug("Empty socket buffer start");

          // "free" buffer
          ReadBytes(m_buffer, 0, -1, false);

          MailLogger.Debug("Empty socket buffer end");
        }
      }
    }
	}
}
