// Stands in for the host application's SDK (MailMsgMigrMng): the backup store (a folder with a body file
// a message and an index) and the reader of a stored RFC 822 message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MailMsgMigrMng
{
    public class MailBackupWriter
    {
        private readonly String m_folder;

        public MailBackupWriter(String Folder)
        {
            m_folder = Folder;
            Directory.CreateDirectory(Folder);
        }

        /// <summary>
        /// Writes a message body to a file of its own; returns its path
        /// </summary>
        public String SaveMailMessageBodyFromStream(CMailAccount MailAccount, Stream Body)
        {
            String path = Path.Combine(m_folder, Guid.NewGuid().ToString("N") + ".eml");
            using (FileStream file = File.Create(path))
                Body.CopyTo(file);
            return path;
        }

        /// <summary>
        /// Records the message in the index: id, folder, flags, body file
        /// </summary>
        public void DumpMessage(MailMessage Message)
        {
            File.AppendAllText(MailBackupReader.IndexPath(m_folder), String.Join("\t", Message.Id, Message.FolderName ?? String.Empty,
                Message.MailMessageFlagsToString(), Path.GetFileName(Message.BodyPath)) + "\n");
        }
    }

    public class MailBackupReader
    {
        public MailBackupReader(String Folder)
        {
            Messages = new List<MailMessage>();
            foreach (String line in File.ReadAllLines(IndexPath(Folder)))
            {
                String[] fields = line.Split('\t');
                MailMessage message = new MailMessage(fields[0]);
                if (fields[1] != String.Empty)
                    message.SetFolderName(fields[1]);
                message.MailMessageFlags = MailMessage.GetMailMessageFlagsFromString(fields[2]);
                message.BodyPath = Path.Combine(Folder, fields[3]);
                Messages.Add(message);
            }
        }

        internal static String IndexPath(String Folder)
        {
            return Path.Combine(Folder, "index.txt");
        }

        public List<MailMessage> Messages { get; private set; }

        /// <summary>
        /// The body, one character a byte, so Length is its size in bytes
        /// </summary>
        public String GetMailMessageBodyAsString(MailMessage Message)
        {
            return Encoding.Latin1.GetString(File.ReadAllBytes(Message.BodyPath));
        }
    }

    public class CRfc822Reader
    {
        private readonly Byte[] m_data;
        private Int32 m_position;

        public CRfc822Reader(Byte[] Data)
        {
            m_data = Data;
        }

        /// <summary>
        /// The value of the From header
        /// </summary>
        public String From
        {
            get
            {
                String headers = Encoding.Latin1.GetString(m_data);
                Int32 end = headers.IndexOf("\r\n\r\n");
                if (end < 0)
                    end = headers.IndexOf("\n\n");
                if (end >= 0)
                    headers = headers.Substring(0, end);
                foreach (String line in headers.Replace("\r\n", "\n").Replace("\n ", " ").Replace("\n\t", " ").Split('\n'))
                    if (line.StartsWith("From:", StringComparison.OrdinalIgnoreCase))
                        return line.Substring(5).Trim();
                return String.Empty;
            }
        }

        /// <summary>
        /// Starts reading at the first line; returns the cursor to give back to EndRead
        /// </summary>
        public Int32 BeginRead()
        {
            Int32 cursor = m_position;
            m_position = 0;
            return cursor;
        }

        public void EndRead(Int32 Cursor)
        {
            m_position = Cursor;
        }

        /// <summary>
        /// The next line as it is stored, with its line end (the last line as it is); null at the end.
        /// The host's two further options are not used by the providers and are not kept here.
        /// </summary>
        public Byte[] ReadByteLine(Boolean WithLineEnd, Boolean Option2, Boolean Option3)
        {
            if (m_position >= m_data.Length)
                return null;
            Int32 end = Array.IndexOf(m_data, (Byte)'\n', m_position);
            end = end < 0 ? m_data.Length : end + 1;
            Int32 length = end - m_position;
            if (!WithLineEnd)
                while (length > 0 && (m_data[m_position + length - 1] == '\n' || m_data[m_position + length - 1] == '\r'))
                    length--;
            Byte[] line = new Byte[length];
            Array.Copy(m_data, m_position, line, 0, length);
            m_position = end;
            return line;
        }
    }
}
