/*
 * Starts the helper executable for this process, connects to its controller over an IPC remoting
 * channel, logs on to the profile folder named by the first argument, and runs the one call named
 * by the second. The channel name carries this process id. The helper is given the same id and
 * this executable's name so it can watch for this process. StartHelper must run before Connect,
 * which retries the log on until the helper has published its controller; the tests reuse both.
 * Log off happens in a finally block, and then the program waits for the helper, which ends once
 * the session closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using SpExec.Email.Mapi.Shared;

namespace SpExec.SE64Mailer.Example
{
    /// <summary>
    /// Does the SE program's part: starts SE64Mailer.exe for this process, logs on to a profile
    /// through the channel, makes one call and logs off.
    /// </summary>
    public class Program
    {
        static int Main(string[] args)
        {
            // Only the profile folder and the call name are checked here; each call reads any
            // further arguments by position.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: SEExample.exe <profile folder> count | list | delete <id> | save <id> <folder>"
                    + " | send <to> <cc> <bcc> <prefix> <subject> <body> [<file> ...] | convert <to> <cc> <bcc> <prefix>"
                    + " | pick <to> <cc> <bcc> <caption>   (lists are comma-separated)");
                return 1;
            }

            // The process id keeps the channel unique for each running copy; for example, process
            // 4242 uses the channel SEExample4242.
            string channelName = "SEExample" + Process.GetCurrentProcess().Id;
            Process helper = StartHelper(channelName);
            ISERedemptionSession session = Connect(channelName, args[0]);
            try
            {
                switch (args[1])
                {
                    case "count":
                        Console.WriteLine(session.GetMessagesCount());
                        break;
                    case "list":
                        // The helper keeps the walk position between calls: the first call starts
                        // at the top of the Inbox, and the next call returns null after the last
                        // mail, which ends the loop.
                        for (SERedemptionMailItem mail = session.GetFirstMailFromDefaultFolder(); mail != null; mail = session.GetNextMailFromDefaultFolder())
                        {
                            Console.WriteLine("{0}  {1}  From: {2}  Subject: {3}", mail.ItemId, mail.ReceivedTime, mail.Sender, mail.Subject);
                            // Mail that is read back starts with empty, not null, recipient and
                            // attachment arrays, so Join always has a list to work on.
                            Console.WriteLine("  To: {0}  Cc: {1}  Bcc: {2}  Attachments: {3}", Join(mail.To), Join(mail.Cc), Join(mail.Bcc), Join(mail.Attachments));
                            Console.WriteLine("  " + mail.BodyText);
                        }
                        break;
                    case "delete":
                        session.DeleteMail(args[2]);
                        break;
                    case "save":
                        session.SaveAttachments(args[2], args[3]);
                        break;
                    case "send":
                        // Arguments by position: 2 to 4 are comma lists for To, Cc and Bcc, 5 is
                        // the address prefix, 6 the subject, 7 the body, and every later one an
                        // attachment path; with no files, Skip(8) gives an empty array.
                        SERedemptionSendMailItem item = new SERedemptionSendMailItem();
                        item.To = Split(args[2]);
                        item.Cc = Split(args[3]);
                        item.Bcc = Split(args[4]);
                        item.Subject = args[6];
                        item.BodyText = args[7];
                        item.Attachments = args.Skip(8).ToArray();
                        session.SendMail(item, args[5]);
                        break;
                    case "convert":
                        Print(session.ConvertToOutlookAddresses(Split(args[2]), Split(args[3]), Split(args[4]), args[5]));
                        break;
                    case "pick":
                        // Passes window handle 0 and the given lists as the preselection; Print
                        // reports a null result as no selection.
                        Print(session.DisplayAddressBook(0, new RecipientList(Split(args[2]), Split(args[3]), Split(args[4])), args[5]));
                        break;
                    default:
                        Console.Error.WriteLine("Unknown call: " + args[1]);
                        // Returning from inside try still runs the finally block, so here too the
                        // session is logged off and the helper is awaited.
                        return 1;
                }
            }
            finally
            {
                // LogOff raises the controller's closed event, which ends the helper's wait loop;
                // waiting for exit only after that keeps this program from hanging, and the
                // finally block does this even when a call throws.
                session.LogOff();
                helper.WaitForExit();
            }

            return 0;
        }

        /// <summary>
        /// Starts the helper beside this program for this process and the given channel.
        /// </summary>
        public static Process StartHelper(string channelName)
        {
            // The name is that of this process's executable as other processes see it; under Mono
            // that is mono-sgen, while ProcessName within the process gives the program's name.
            Process current = Process.GetCurrentProcess();
            // The helper sits in this program's base directory; its command line carries this
            // process id, the executable name without extension and the channel, for example
            // /SEPID=4242 /SEName=SEExample /Channel=SEExample4242.
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SE64Mailer.exe"),
                String.Format("/SEPID={0} /SEName={1} /Channel={2}", current.Id, Path.GetFileNameWithoutExtension(current.MainModule.FileName), channelName));
            startInfo.UseShellExecute = false;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Connects to the helper's controller and logs on; the helper needs a moment to open its
        /// channel, so the log on is tried again for a few seconds.
        /// </summary>
        public static ISERedemptionSession Connect(string channelName, string profileName)
        {
            // The client channel must be registered before the proxy is used; a second call in the
            // same process would register another channel under the same default name, which
            // ChannelServices rejects.
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            ISERedemptionSession session = (ISERedemptionSession)Activator.GetObject(typeof(ISERedemptionSession), "ipc://" + channelName + "/" + SE64Mailer.Program.ObjectUri);
            // Makes up to 50 attempts 200 ms apart, about 10 seconds in all: on the 50th the
            // filter is false and the RemotingException reaches the caller, while any other
            // exception, such as a failed log on, leaves at once.
            for (int attempt = 1; ; ++attempt)
            {
                try
                {
                    session.LogOn(profileName, "", false, 0);
                    return session;
                }
                catch (RemotingException) when (attempt < 50)
                {
                    Thread.Sleep(200);
                }
            }
        }

        static string[] Split(string list)
        {
            // Empty entries are dropped, so an empty argument gives an empty list and "a,,b" gives
            // two names; spaces are kept, so "a, b" yields " b".
            return list.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static string Join(string[] list)
        {
            return String.Join(", ", list);
        }

        static void Print(RecipientList recipients)
        {
            // A null list prints "No selection." instead of three empty lines.
            if (recipients == null)
            {
                Console.WriteLine("No selection.");
                return;
            }

            Console.WriteLine("To: {0}\nCc: {1}\nBcc: {2}", Join(recipients.ToList), Join(recipients.CcList), Join(recipients.BccList));
        }
    }
}
