/*
 * Runs the real helper executable. One test uses the example's StartHelper and Connect against a
 * temporary profile holding one Inbox mail and expects exit code 0 after LogOff. The other passes
 * bad arguments and expects the matching exit code within ten seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using SpExec.Email.Mapi.Shared;
using Xunit;

namespace SpExec.SE64Mailer.Tests
{
    public class HelperProcessTests
    {
        [Fact]
        public void HelperServesTheControllerUntilLogOff()
        {
            string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(profile, "Inbox"));
            File.WriteAllText(Path.Combine(profile, "Inbox", "m1.eml"), "Subject: One\r\n\r\nBody\r\n");
            // A prefix of its own plus the test process id keep this channel apart from the
            // example's.
            string channelName = "SE64MailerTest" + Process.GetCurrentProcess().Id;

            Process helper = Example.Program.StartHelper(channelName);
            ISERedemptionSession session = Example.Program.Connect(channelName, profile);
            Assert.Equal(1, session.GetMessagesCount());
            session.LogOff();

            Assert.True(helper.WaitForExit(10000));
            Assert.Equal(0, helper.ExitCode);
            Directory.Delete(profile, true);
        }

        [Theory]
        [InlineData("/SEPID=1 /SEName=se", 1)]
        [InlineData("/SEPID=1 /SEName=NoSuchProgram /Channel=SE64MailerNone", 2)]
        public void HelperExitsWithoutItsSEProcess(string arguments, int exitCode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SE64Mailer.exe"), arguments);
            startInfo.UseShellExecute = false;
            Process helper = Process.Start(startInfo);

            Assert.True(helper.WaitForExit(10000));
            Assert.Equal(exitCode, helper.ExitCode);
        }
    }
}
