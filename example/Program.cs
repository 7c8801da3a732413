/*
 * Command-line host for the mail providers: it picks a provider by protocol name, sets its server
 * and port, builds an account from the user argument and runs one command against it. Exit code 0
 * means success, 1 means a failed check or a caught exception, and 2 means bad usage or an unknown
 * protocol or command. Whatever happens inside the command block, the provider's CloseObjects runs
 * afterwards.
 */
using System;
using MailMsgMigrMng;
using TCPmailsrvprovider;

/// <summary>
/// The host's part: creates the provider of PROTOCOL, sets its server and runs one command
/// </summary>
static class Program
{
    static int Main(String[] args)
    {
        // Six arguments are required; the seventh, BOX or DIR, is optional.
        if (args.Length < 6)
        {
            Console.Error.WriteLine("usage: PROTOCOL HOST PORT USER PASSWORD info|check|folders|select BOX|backup DIR|restore DIR");
            return 2;
        }
        TCPMailSrvProvider provider;
        switch (args[0].ToUpperInvariant())
        {
            case "POP3": provider = new POP3MailSrvProvider(); break;
            case "IMAP4": provider = new IMAP4MailSrvBackupProvider(); break;
            case "SMTP": provider = new CSMTPMaiSrvProvider(); break;
            default: Console.Error.WriteLine("unknown protocol " + args[0]); return 2;
        }
        // Setting e.Cancel keeps Ctrl+C from ending the process, so the break request goes to
        // MailSrvProvider.
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; MailSrvProvider.RequestBreak(); };

        provider.BeginUpdate();
        provider.ServerName = args[1];
        // UInt16.Parse only accepts 0 to 65535, and it runs before the try block.
        provider.ServerPort = UInt16.Parse(args[2]);
        provider.EndUpdate();

        // For "name@domain", user[0] is "name" and user[1] is "domain". Without '@' the domain is
        // null, and any text after a second '@' is dropped.
        String[] user = args[3].Split('@');
        CMailAccount account = new CMailAccount(user[0], args[4], user.Length > 1 ? user[1] : null);
        String arg = args.Length > 6 ? args[6] : null;
        try
        {
            switch (args[5])
            {
                case "info":
                    Console.WriteLine("{0} {1}: installed {2}, version {3}, priority {4}", provider.IdString, provider.DisplayName, provider.Installed, provider.Version, provider.Priotity);
                    return 0;
                case "check":
                    Boolean ok = provider.CheckAccount(account);
                    Console.WriteLine("account {0}: {1}", account.DisplayName, ok ? "ok" : "unknown");
                    return ok ? 0 : 1;
                case "folders":
                    // The folders and select commands cast to the IMAP4 provider, so with POP3 or
                    // SMTP the cast throws and the catch returns 1.
                    foreach (String folder in ((IMAP4MailSrvBackupProvider)provider).loadFolders(account))
                        Console.WriteLine(MailMessage.MakeFolderName(folder, "/"));
                    return 0;
                case "select":
                    ((IMAP4MailSrvBackupProvider)provider).SelectBox(account, arg);
                    Console.WriteLine("selected " + arg);
                    return 0;
                case "backup":
                    provider.BackupMessages(account, new MailBackupWriter(arg));
                    // The backup is listed by reading DIR back after the writer has filled it.
                    foreach (MailMessage message in new MailBackupReader(arg).Messages)
                        print("backed up", message);
                    return 0;
                case "restore":
                    MailBackupReader reader = new MailBackupReader(arg);
                    foreach (MailMessage message in reader.Messages)
                    {
                        // The reader is passed along with each message it yielded.
                        provider.RestoreMessage(account, message, reader);
                        print("restored", message);
                    }
                    return 0;
                default:
                    Console.Error.WriteLine("unknown command " + args[5]);
                    return 2;
            }
        }
        catch (Exception exc)
        {
            Console.Error.WriteLine("{0}: {1}", exc.GetType().Name, exc.Message);
            return 1;
        }
        finally
        {
            provider.CloseObjects();
        }
    }

    static void print(String what, MailMessage message)
    {
        // A null folder name becomes "" before formatting, and the size is the length of the body
        // file in bytes.
        Console.WriteLine("{0} {1} [{2}] ({3}) {4} bytes", what, message.Id, MailMessage.MakeFolderName(message.FolderName ?? "", "/"),
            message.MailMessageFlagsToString(), new System.IO.FileInfo(message.BodyPath).Length);
    }
}
