/*
 * Backs up and restores a mailbox over IMAP4 on top of the TCP backup base. Login sends LOGIN
 * unless the greeting is PREAUTH. A backup lists the folders with LIST, then for each folder runs
 * the base per-message loop: DoGetMessagesCount issues SELECT and DoReadMessage issues FETCH and
 * streams each body to the writer. A restore makes sure a session is open, finds or creates the
 * target folder (parents first) and APPENDs the body as a literal. Every command carries the tag
 * ABCD_n; readAnswers reads until the line with the current tag. m_folders, m_currentFolder and
 * m_folderDelimiter are the state these steps share.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MailMsgMigrMng;

namespace TCPmailsrvprovider
{
    public sealed class IMAP4MailSrvBackupProvider : TCPMailSrvBackupProvider
    {
        /// <summary>
        /// Untagged greeting prefixes checked by GetInstalled and DoLogin.
        /// </summary>
        const string A_OK = "* OK";
        const string A_PREAUTH = "* PREAUTH";
        /// <summary>
        /// Compared after checkAnswer strips all spaces, so a success line reads as the tag
        /// followed directly by OK.
        /// </summary>
        const string A_TAGGED_OK = "OK";

        /// <summary>
        /// Folder names from LIST, unquoted, with the server delimiter replaced by the
        /// &lt;?FolderDelimiter?&gt; placeholder; null means not loaded yet.
        /// </summary>
        private List<String> m_folders;

        /// <summary>
        /// Reset to 1 at login and raised before each send, so the first command after login is
        /// tagged ABCD_2.
        /// </summary>
        Int32 m_commandID;

        /// <summary>
        /// Index into m_folders of the folder being worked on; findFolder can set it to -1, which
        /// getCurrentFolderName maps to INBOX.
        /// </summary>
        Int32 m_currentFolder;

        /// <summary>
        /// Set from the first LIST row that carries a quoted delimiter; stays empty if none does.
        /// </summary>
        String m_folderDelimiter;

        /// <summary>
        /// Last non-go-ahead reply logged by checkGoAhead, so an identical reply is not logged
        /// again.
        /// </summary>
        private String m_lastGoAhead;

        /// <summary>
        /// Account of the last tryLogin; cleared when a restore fails, which forces a fresh login
        /// on the next call.
        /// </summary>
        private CMailAccount m_lastMailAccount;

        public IMAP4MailSrvBackupProvider()
            : base(MailSrvProviderFlags.UseStdLogin | MailSrvProviderFlags.SupportsMessageDump | MailSrvProviderFlags.SupportsRestore, MigrTcpClient.LOCAL_HOST, MigrTcpClient.STDPORT_IMAP4)
        {
        }

        public override string IdString
        {
            get { return "IMAP4";}
        }

        public override bool Available
        {
            get { return true;}
        }

        public override Int32 Priotity { get { return 16; } }

        /// <summary>
        /// Receives the first line read by the base probe connection, e.g. "* OK Server ready"
        /// gives the version "Server ready".
        /// </summary>
        protected override bool GetInstalled(string ServerAnswer)
        {
            if (ServerAnswer.StartsWith(A_OK))
            {
                m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();
                return true;
            }
            if (ServerAnswer.StartsWith(A_PREAUTH))
            {
                m_VersionString = ServerAnswer.Substring(A_PREAUTH.Length, ServerAnswer.Length - A_PREAUTH.Length).Trim();
                return true;
            }

            return false;
        }

        private Boolean isPreauthString(String ServerAnswer)
        {
            return ServerAnswer.StartsWith(A_PREAUTH);
        }

        /// <summary>
        /// Backslashes are escaped before quotes so the added quote escapes are not doubled, e.g.
        /// a"b becomes "a\"b"; null becomes an empty quoted string.
        /// </summary>
        private static String quoteString(String value)
        {
            if (value == null)
                return "\"\"";
            if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
                throw new ArgumentException("Line breaks are not allowed in an IMAP quoted string.", "value");
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Per-session state is reset before the base call ensures a connection. The greeting is
        /// then read. Without PREAUTH, pending input is discarded and LOGIN is sent with the
        /// password masked in the log. readAnswers throws on a non-OK tagged reply, which Login in
        /// the base catches and retries or wraps.
        /// </summary>
        protected override void DoLogin(CMailAccount MailAccount)
        {
            m_folders = null;
            m_currentFolder = 0;
            m_commandID = 1;
            base.DoLogin(MailAccount);
            String ServerAnswer = ReadLine();
            if (!isPreauthString(ServerAnswer))
            {
                EmptyReciveBuffer();
                sendCommandWithAlternativeLog(String.Format("LOGIN {0} {1}", quoteString(MailAccount.UserNameWithDomain), quoteString(MailAccount.UserPassword)),
                    String.Format("LOGIN {0} {1}", quoteString(MailAccount.UserNameWithDomain), "*****"));
                readAnswers("Login failed");
            }
        }

        public List<String> loadFolders(CMailAccount MailAccount)
        {
            tryLogin(MailAccount);

            return loadFolders();
        }

        /// <summary>
        /// Example row: * LIST (\HasNoChildren) "/" "Work/Sub". A name ending in a quote is scanned
        /// back to its opening quote; an unquoted name is scanned back to the last space. pos is
        /// left on the space before the name, so Folder keeps its quotes until UnQuoteString
        /// removes them.
        /// </summary>
        private List<String> loadFolders()
        {
            List<String> Folders = new List<String>();
            sendCommand("LIST \"\" *");
            string[] Answers = readAnswers("Get folders list failed!");
            m_folderDelimiter = String.Empty;
            for (Int32 i = 0; i < Answers.Length; i++)
                if (Answers[i].StartsWith("* LIST"))
                {
                    Boolean Inside = false;
                    String s = Answers[i].Trim();
                    Int32 pos = s.Length - 1;
                    for (; pos >= 0; pos--)
                    {
                        if (s[pos] == '"')
                            if (pos == s.Length - 1)
                                Inside = true;
                            else
                            {
                                pos--; break;
                            }
                        if ((s[pos] == ' ') && !Inside)
                            break;
                    }
                    String Folder = s.Substring(pos + 1, s.Length - pos - 1);
                    // Collects the text between the first pair of quotes left of the name, "/"
                    // giving /. With NIL there are no quotes, so the delimiter stays empty and the
                    // next row tries again.
                    if (m_folderDelimiter == String.Empty)
                    {
                        String Delimiter = String.Empty;
                        Inside = false;
                        for (Int32 k = pos; k >= 0; k--)
                        {
                            if (s[k] == '"')
                            {
                                if (Inside)
                                    break;
                                Inside = true;
                            }
                            else
                                if (Inside)
                                    Delimiter = s[k] + Delimiter;
                        }
                        if (Delimiter != String.Empty)
                            m_folderDelimiter = Delimiter;
                    }

                    // Only the part before the name is searched, so a folder whose own name
                    // contains \Noselect is still kept.
                    if (s.IndexOf("\\Noselect", 0, pos, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        if (m_folderDelimiter != String.Empty)
                            Folder = Folder.Replace(m_folderDelimiter, "<?FolderDelimiter?>");
                        Folders.Add(ForeignMigratorCore.Parser.UnQuoteString(Folder));
                    }
                }

            // An empty result still yields INBOX, so the backup loop always has one folder to
            // select.
            if (Folders.Count == 0)
                Folders.Add("INBOX");

            return Folders;
        }

        /// <summary>
        /// LogRecord is sent to the log in place of Command, with the same tag prefixed.
        /// </summary>
        private void sendCommandWithAlternativeLog(String Command, String LogRecord)
        {
            m_commandID++;
            SendLineWithAlternativeLog(currentCommand() + ' ' + Command, currentCommand() + ' ' + LogRecord);
        }

        private void sendCommand(String Command)
        {
            m_commandID++;
            SendLine(currentCommand() + ' ' + Command);
        }

        private string currentCommand()
        {
            return string.Format("ABCD_{0}", m_commandID);
        }

        /// <summary>
        /// Reads one line after an APPEND. "+ go ahead" returns at once. A tagged reply with the
        /// current tag throws unless it is OK. Any other line is only logged, and a timeout is
        /// logged and ignored, so the caller sends the literal in both cases.
        /// </summary>
        private void checkGoAhead()
        {
            try
            {
                String answer = ReadLine().Trim();
                if (answer.StartsWith("+ go ahead"))
                    return;
                if (answer.StartsWith(currentCommand()))
                    checkAnswer(answer, true, "Append message.");
                if ((m_lastGoAhead == null) || (m_lastGoAhead != answer))
                {
                    m_lastGoAhead = answer;
                    MailLogger.Debug("Go ahead answer", answer);
                }
            }
            catch (MailSrvProviderTimeOutException)
            {
                MailLogger.Debug("Go ahead answer timeout!");
            }
        }

        /// <summary>
        /// Returns every line, untagged ones included, up to and including the first line starting
        /// with the current tag. Only that last line is checked, against the tag read at entry.
        /// </summary>
        private string[] readAnswers(string InfoMsg)
        {
            List<String> answers = new List<String>();
            string currSessionBegin = currentCommand();
            String row;
            do
            {
                row = ReadLine();
                answers.Add(row);
            } while (!row.StartsWith(currSessionBegin));
            checkAnswer(row, true, InfoMsg);
            return answers.ToArray();
        }

        private bool checkAnswer(byte[] ServerAnswer, bool RaiseError, string InfoMsg)
        {
            return checkAnswer(new String(Encoding.ASCII.GetChars(ServerAnswer)), RaiseError, InfoMsg);
        }
        /// <summary>
        /// "ABCD_5 OK done" becomes "ABCD_5OKdone", which starts with "ABCD_5OK". A NO or BAD reply
        /// returns false, or throws with InfoMsg prefixed when RaiseError is set.
        /// </summary>
        private bool checkAnswer(String ServerAnswer, bool RaiseError, string InfoMsg)
        {
            String row = ServerAnswer.Replace(" ",String.Empty);
            String currCommandRowBegin = currentCommand() + A_TAGGED_OK;
            Boolean result = row.StartsWith(currCommandRowBegin);
            if (!result)
                if (RaiseError)
                {
                    if (InfoMsg != null)
                        ServerAnswer = String.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);
                    throw new MailSrvProviderServerException(ServerAnswer);
                }
            return result;
        }


        /// <summary>
        /// Byte prefix test against the current tag; the row must be strictly longer than the tag.
        /// </summary>
        private Boolean isAnswer(Byte[] data)
        {
            Byte[] tag = Encoding.ASCII.GetBytes(currentCommand());
            
            if (data.Length > tag.Length)
            {
                for (Int32 i = 0; i < tag.Length; i++)
                    if (data[i] != tag[i])
                        return false;

                return true;
            }
            
            return false;
        }




        /// <summary>
        /// Native converts the placeholder form to a server name with MakeFolderName and
        /// m_folderDelimiter. INBOX is returned when no list is loaded or the index is out of
        /// range.
        /// </summary>
        private String getCurrentFolderName(Boolean Native)
        {
            if ((m_folders != null) && (m_currentFolder >= 0) && (m_currentFolder < m_folders.Count))
            {
                String s = m_folders[m_currentFolder];
                if (Native)
                    s = MailMessage.MakeFolderName(s, m_folderDelimiter);
                return s;
            }
            return "INBOX";
        }



        /// <summary>
        /// SELECTs the current folder and takes the count from an untagged line such as "* 23
        /// EXISTS", giving 23. Decoding the name as UTF-7 only affects the log line, and a failure
        /// there is logged and ignored.
        /// </summary>
        protected override int DoGetMessagesCount()
        {
            MailLogger.Debug("Select folder " + getCurrentFolderName(false) + " native " + getCurrentFolderName(true));
            sendCommand("SELECT " + quoteString(getCurrentFolderName(true)));
            try
            {
                MailLogger.Info(Translator.Format("SELECT_IMAP_FOLDER", Encoding.UTF7.GetString(Encoding.ASCII.GetBytes(MailMessage.MakeFolderName(getCurrentFolderName(false), "\\"))), LoginAccount.UserName, DisplayName));
            }
            catch (Exception E)
            {
                MailLogger.Debug("IMAP4MailClient::DoGetMessagesCount() UTF-7 encoding", E.ToString());
            }
            String[] Result = readAnswers("Select folder failed.");
            for (Int32 i = 0; i < Result.Length; i++)
                if ((Result[i].IndexOf("EXISTS") > 0) && (Result[i][0] == '*'))
                {
                    String s = Result[i].Replace('*', ' ');
                    s = s.Replace("EXISTS", String.Empty).Trim();
                    return Int32.Parse(s);
                }
            throw new MailSrvProviderException("Can not determine message count");
        }

        /// <summary>
        /// Runs the base loop once per folder, with m_currentFolder choosing the folder that
        /// DoGetMessagesCount selects. A folder failure that CanCotinueWork allows is counted and
        /// the next folder is tried. One summary exception is raised only after all folders are
        /// done.
        /// </summary>
        protected override void DoReadMessages(CMailAccount MailAccount, MailBackupWriter Dumper)
        {
            m_folders = loadFolders();
            for (int i = 0; i < m_folders.Count; i++)
                MailLogger.Debug("Found folder " + m_folders[i]);
            int errorCount = 0;
            m_currentFolder = 0;
            while (m_currentFolder < m_folders.Count)
            {
                try
                {
                    base.DoReadMessages(MailAccount, Dumper);
                }
                catch (Exception exc)
                {
                    MailLogger.Warning("IMAP4MailSrvBackupProvider::DoReadMessages", exc.Message);
                    MailLogger.Debug("IMAP4MailSrvBackupProvider::DoReadMessages", exc.ToString());
                    if (!CanCotinueWork(exc))
                        throw;
                    errorCount++;
                }
                m_currentFolder++;
            }
            if (errorCount > 0)
                throw new MailSrvProviderException(Translator.Format("ERR_LOADING_MESSAGES", LoginAccount.UserName, DisplayName));
        }




        /// <summary>
        /// The base counts from 0 and IMAP sequence numbers from 1, so message 0 is fetched as 1.
        /// The first untagged row holds the metadata and is not written to the stream. All later
        /// rows up to the closing tagged line are written.
        /// </summary>
        protected override void DoReadMessage(int MessageNumber, CMailAccount MailAccount, MailBackupWriter dumper)
        {
            sendCommand(String.Format("FETCH {0} (UID FLAGS BODY.PEEK[])", MessageNumber + 1));
            int rowNum = 0;
            bool endFound = false;
            MemoryStream mailMessageStream = new MemoryStream();
            Int32 RFC822Len = -1;
            Int32 RFC822RestLen = 0;
            String UIDString = null;
            CIMAP4MailMessageFlags flags = 0;
            while (true)
            {
                rowNum++;
                Byte[] row = ReadByteLine(false);
                // Example: * 3 FETCH (UID 812 FLAGS (\Seen) BODY[] {1520}. The UID token after
                // "UID" becomes "812". The flag text "(\Seen" is taken from the '(' up to the ')'.
                // The first digit run after RFC822, or else after BODY, gives 1520. Parse errors
                // are logged and the defaults stay.
                if (rowNum == 1 && (row.Length > 0) && (row[0] == (Byte)'*' ))
                {
                    try
                    {
                        String s = new String(Encoding.ASCII.GetChars(row));
                        Int32 pos = s.IndexOf("UID", 0, s.Length);
                        if (pos > 0)
                        {
                            UIDString = String.Empty;
                            while (pos < s.Length)
                            {
                                if (s[pos] == ' ') break;
                                pos++;
                            }
                            while (pos < s.Length)
                            {
                                if (s[pos] != ' ') break;
                                pos++;
                            }
                            while (pos < s.Length)
                            {
                                if (s[pos] == ' ') break;
                                UIDString = UIDString + s[pos];
                                pos++;
                            }
                            MailLogger.Debug("Message UID=" + UIDString);
                        }
                        pos = s.IndexOf("FLAGS", 0, s.Length);
                        if (pos >= 0)
                        {
                            while (pos < s.Length)
                            {
                                if (s[pos] == '(')
                                    break;
                                pos++;
                            }
                            Int32 begin_fl_pos = pos;
                            while (pos < s.Length)
                            {
                                if (s[pos] == ')')
                                    break;
                                pos++;
                            }
                            if ((s[pos] == ')') && (begin_fl_pos < pos))
                            {
                                flags = MailMessage.GetMailMessageFlagsFromString(s.Substring(begin_fl_pos, pos - begin_fl_pos));
                            }
                            MailLogger.Debug("Message Flags=" + flags.ToString());
                        }
                        pos = s.IndexOf("RFC822", 0, s.Length);
                        if (pos < 0)
                            pos = s.IndexOf("BODY", 0, s.Length);
                        else
                            pos += 6;
                        if (pos > 0)
                        {
                            String len = String.Empty;
                            Boolean digit = false;
                            while (pos < s.Length)
                            {
                                if (Char.IsNumber(s, pos))
                                {
                                    digit = true;
                                    len = len + s[pos];
                                }
                                else if (digit)
                                {
                                    RFC822Len = Int32.Parse(len);
                                    MailLogger.Debug("Message Len=" + RFC822Len.ToString());
                                    break;
                                }
                                pos++;
                            }

                        }
                        
                    }
                    catch (Exception e)
                    {
                        MailLogger.Debug("Get message length failed", e.Message);
                    }
                    MailLogger.Debug("Start row skipped");
                }
                else
                {
                    // The check on the third-from-last byte and the 3-byte trim treat each row as
                    // ending in two line-break bytes. The body ends at a ")" row once the byte
                    // count reaches the literal length, or at any such row if no length was
                    // parsed. With 1520 body bytes, ")\r\n" brings the count to 1523. The tagged
                    // row then ends the loop and the 3 bytes are trimmed. A ")" row followed by an
                    // untagged row is kept as body.
                    if (endFound)
                    {
                        if ((RFC822Len < 0) || (RFC822RestLen >= RFC822Len))
                            if (isAnswer(row))
                            {
                                MailLogger.Debug("End row found. Check for Ok");
                                checkAnswer(row, true, "Fetch message failed");
                                MailLogger.Debug("Ok answered");
                                mailMessageStream.SetLength(mailMessageStream.Length - 3);
                                MailMessage message = new MailMessage(UIDString);
                                message.SetFolderName(getCurrentFolderName(false));
                                message.MailMessageFlags = flags;

                                mailMessageStream.Position = 0;
                                message.BodyPath = dumper.SaveMailMessageBodyFromStream(MailAccount, mailMessageStream);
                                MailLogger.Debug("Dump message");
                                dumper.DumpMessage(message);
                                MailLogger.Debug("Dump message Ok");
                                break;
                            }
                        endFound = false;
                    }

                    if ((row.Length >= 3) && (row[row.Length - 3] == ')'))
                        endFound = true;
                    mailMessageStream.Write(row, 0, row.Length);
                    RFC822RestLen += row.Length;
                }
            }
        }

        /// <summary>
        /// The argument is unquoted before comparing, and the comparison ignores case. Returns -1
        /// when nothing is loaded or no name matches.
        /// </summary>
        private Int32 findFolder(String folderName)
        {
            if (folderName == null)
                throw new ArgumentNullException("folderName");

            folderName = ForeignMigratorCore.Parser.UnQuoteString(folderName);

            if (m_folders == null || m_folders.Count == 0)
                return -1;

            for (int i = 0; i < m_folders.Count; i++)
            {
                if (String.Compare(m_folders[i], folderName, true) == 0)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Logs in afresh when there is no prior account, the account differs by != or the socket
        /// is closed. Otherwise a NOOP probes the session, and any failure there leads to a new
        /// login.
        /// </summary>
        private void tryLogin(CMailAccount MailAccount)
        {
            if (m_lastMailAccount == null || m_lastMailAccount != MailAccount || !Connected)
            {
                Login(MailAccount);
                m_lastMailAccount = MailAccount;
            }
            else
            {
                //check connection
                try
                {
                    sendCommand("NOOP");
                    readAnswers("Noop failed!");
                }
                catch (Exception E)
                {
                    MailLogger.IgnoreError(E);
                    Login(MailAccount);
                    m_lastMailAccount = MailAccount;
                }
            }
        }


        /// <summary>
        /// "A&lt;?FolderDelimiter?&gt;B" first ensures "A" through recursion, then CREATEs "A/B"
        /// with the server delimiter. wasCreated is true whenever this level creates a folder; the
        /// value from the parent call is overwritten. The new name is appended to m_folders so
        /// later lookups find it.
        /// </summary>
        private Int32 findOrCreateMapFolder(String imapFolder, out Boolean wasCreated)
        {
            wasCreated = false;

            Int32 i = findFolder(imapFolder);
            if (i >= 0)
                return i;

            if (imapFolder.IndexOf("<?FolderDelimiter?>") >= 0)
                findOrCreateMapFolder(imapFolder.Substring(0, imapFolder.LastIndexOf("<?FolderDelimiter?>")), out wasCreated );

            wasCreated = true;

            sendCommand(String.Format("CREATE {0}", quoteString(MailMessage.MakeFolderName(imapFolder, m_folderDelimiter))));
            MailLogger.Debug("Try to create IMAP folder", MailMessage.MakeFolderName(imapFolder, m_folderDelimiter));

            readAnswers("Create folder failed.");
            m_folders.Add(imapFolder);
            return findFolder(imapFolder);
        }

        /// <summary>
        /// needFolderReload drops the folder list after a folder was created. Any failure clears
        /// m_lastMailAccount so the next restore logs in again. If creating the folder fails, INBOX
        /// is used; if INBOX is not in the list, the index is -1 and getCurrentFolderName still
        /// yields INBOX.
        /// </summary>
        protected override void DoRestoreMessage(CMailAccount mailAccount, MailMessage mailMessage, MailBackupReader mailBackupReader)
        {
            bool needFolderReload = false;

            tryLogin(mailAccount);
            try
            {
                if (m_folders == null)
                    m_folders = loadFolders();

                String folder = "INBOX";
                if (!String.IsNullOrEmpty(mailMessage.FolderName))
                    folder = mailMessage.FolderName;

                String flags = mailMessage.MailMessageFlagsToString();

                try
                {
                    m_currentFolder = findOrCreateMapFolder(folder, out needFolderReload);
                }
                catch (Exception exc)
                {
                    MailLogger.Warning(string.Format("Cannot create IMAP folder '{0}' [{1}].", folder, exc.Message));
                    folder = "INBOX";
                    m_currentFolder = findFolder(folder);
                }
                // With flags "\Seen" the command becomes APPEND "INBOX" (\Seen) {1520}.
                if (flags != String.Empty)
                    flags = "(" + flags + ") ";
                String mailMessageBody = mailBackupReader.GetMailMessageBodyAsString(mailMessage);
                sendCommand(String.Format("APPEND {0} {1}{{{2}}}", quoteString(getCurrentFolderName(true)), flags, mailMessageBody.Length));
                checkGoAhead();
                // Latin-1 encodes each char as one byte, so the byte count matches the character
                // length announced in the literal.
                CRfc822Reader reader = new CRfc822Reader(Encoding.Latin1.GetBytes(mailMessageBody));
                reader.BeginRead();
                Byte[] row;
                while ((row = reader.ReadByteLine(true, false, false)) != null)
                    SendBytes(row);
                // The empty line ends the APPEND command after the literal bytes.
                SendLine(String.Empty);
                readAnswers("Append message.");
            }
            catch (Exception)
            {
                m_lastMailAccount = null;
                throw;
            }
            finally { if (needFolderReload) m_folders = null; }

        }

        /// <summary>
        /// Box is quoted as given, without delimiter conversion.
        /// </summary>
        public void SelectBox(CMailAccount MailAccount, String Box)
        {
            tryLogin(MailAccount);
            sendCommand(String.Format("SELECT {0}", quoteString(Box)));
            readAnswers(String.Format("Select \"{0}\" failed.", Box));
        }
    }
}
