/*
 * Helper executable that publishes one Redemption64Controller on the IPC channel named on its
 * command line and runs until its caller logs off or exits. It first checks that the caller named
 * by /SEPID and /SEName is running. The exit code tells the cases apart: 1 for missing arguments,
 * 2 for no such process, 0 otherwise.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Trace = Zentevik.PSP.SpeechExec.Trace;

namespace SpExec.SE64Mailer
{
    public class Program
    {
        /// <summary>
        /// The controller is published under this URI on the IPC channel that /Channel names.
        /// </summary>
        public const string ObjectUri = "Redemption64Controller";

        static int Main(string[] args)
        {
            CommandLineArguments arguments = new CommandLineArguments(args);
            if (!arguments.AreAllParamsProvided)
            {
                Trace.LogWarning("Expected: SE64Mailer.exe /SEPID=<id> /SEName=<name> /Channel=<name>");
                return 1;
            }

            // The id and the name must both match, with the name compared ignoring case, so an id
            // reused by another program is not taken for the caller.
            Process seProcess = Process.GetProcesses().FirstOrDefault(delegate(Process process)
            {
                return process.Id == arguments.SEProcessId && String.Compare(process.ProcessName, arguments.SEProcessName, true) == 0;
            });
            if (seProcess == null)
            {
                Trace.LogWarning("No SE process " + arguments.SEProcessName + " with id " + arguments.SEProcessId + " runs.");
                return 2;
            }

            ChannelServices.RegisterChannel(new IpcServerChannel(arguments.ChannelName), false);
            Redemption64Controller controller = new Redemption64Controller();
            ManualResetEvent sessionClosed = new ManualResetEvent(false);
            controller.SessionClosed += delegate { sessionClosed.Set(); };
            // Marshal publishes this single instance, so every client call shares its log on and
            // its Inbox position.
            RemotingServices.Marshal(controller, ObjectUri);

            // Runs until the SE program has logged off or has exited.
            while (!sessionClosed.WaitOne(500) && !seProcess.HasExited)
            {
            }

            return 0;
        }
    }
}
