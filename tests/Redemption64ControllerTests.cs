/*
 * Exercises Redemption64Controller directly, without a channel, on a profile folder with this
 * layout: an Inbox of .eml files whose names without extension are the item ids, an
 * AddressBook.txt of name and address lines, and the Sent Items and Outbox folders. xUnit makes a
 * new instance for each test, so every test gets a fresh folder and a logged-on controller, and
 * Dispose deletes the folder afterwards. SendToInbox turns sent mail into Inbox mail so that the
 * reading calls can check what SendMail wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SpExec.Email.Mapi.Shared;
using Xunit;

namespace SpExec.SE64Mailer.Tests
{
    /// <summary>
    /// Each test logs a controller on to a profile folder of its own in the temp folder.
    /// </summary>
    public class Redemption64ControllerTests : IDisposable
    {
        readonly string _profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly Redemption64Controller _controller = new Redemption64Controller();

        public Redemption64ControllerTests()
        {
            Directory.CreateDirectory(Path.Combine(_profile, "Inbox"));
            // Two book entries in the form Name <address>; names resolve regardless of case, as
            // the lower-case name in the send test shows.
            File.WriteAllText(Path.Combine(_profile, "AddressBook.txt"), "Anna Smith <anna@example.org>\nBob Jones <bob@example.org>\n");
            _controller.LogOn(_profile, "", false, 0);
        }

        public void Dispose()
        {
            Directory.Delete(_profile, true);
        }

        [Fact]
        public void LogOnNeedsAProfileFolderAndLogOffClosesTheSession()
        {
            Assert.ThrowsAny<Exception>(() => new Redemption64Controller().LogOn(Path.Combine(_profile, "none"), "", false, 0));

            ManualResetEvent closed = new ManualResetEvent(false);
            _controller.SessionClosed += delegate { closed.Set(); };
            _controller.LogOff();
            // LogOff raises SessionClosed, the event the helper's main loop waits on.
            Assert.True(closed.WaitOne(5000));
        }

        [Fact]
        public void SentMailReadsBackWithRecipientsAndAttachments()
        {
            // To is given as a lower-case name, Cc as an address from the book, and Bcc as a
            // prefixed number that is not in the book.
            string id = SendToInbox(new string[] { "anna smith" }, new string[] { "bob@example.org" }, new string[] { "fax:12" }, "");

            SERedemptionMailItem mail = _controller.GetFirstMailFromDefaultFolder();
            Assert.Equal(id, mail.ItemId);
            Assert.Equal("Dictation", mail.Subject);
            Assert.Equal("Please type.", mail.BodyText.Trim());
            // Resolved recipients are written back as Name <address>; an unresolved prefixed
            // number serves as both its name and its address, as in fax:12 <fax:12>.
            Assert.Equal(new string[] { "Anna Smith <anna@example.org>" }, mail.To);
            Assert.Equal(new string[] { "Bob Jones <bob@example.org>" }, mail.Cc);
            Assert.Equal(new string[] { "fax:12 <fax:12>" }, mail.Bcc);
            Assert.Equal(new string[] { "a.wav" }, mail.Attachments);
        }

        [Fact]
        public void AddressPrefixReplacesAnExistingOne()
        {
            // The prefix sms, given without a colon, replaces fax in fax:12, giving sms:12.
            SendToInbox(new string[] { "fax:12" }, new string[0], new string[0], "sms");

            Assert.Equal(new string[] { "sms:12 <sms:12>" }, _controller.GetFirstMailFromDefaultFolder().To);
        }

        [Fact]
        public void UnresolvableRecipientStopsSendMail()
        {
            Assert.ThrowsAny<Exception>(() => SendToInbox(new string[] { "Anna Smith", "nobody" }, new string[0], new string[0], ""));
            // One unresolvable name stops the whole send before the Sent Items folder is created.
            Assert.False(Directory.Exists(Path.Combine(_profile, "Sent Items")));
        }

        [Fact]
        public void CountsAndListsTheInboxInOrder()
        {
            WriteInboxMail("m1", "From: Carl <carl@example.org>\r\nSubject: One\r\n\r\nFirst\r\n");
            WriteInboxMail("m2", "Subject: Two\r\n\r\nSecond\r\n");

            Assert.Equal(2, _controller.GetMessagesCount());
            SERedemptionMailItem first = _controller.GetFirstMailFromDefaultFolder();
            Assert.Equal("Carl <carl@example.org>", first.Sender);
            Assert.Equal("One", first.Subject);
            SERedemptionMailItem second = _controller.GetNextMailFromDefaultFolder();
            // m2 has no From header, so its sender comes back empty rather than null.
            Assert.Equal("", second.Sender);
            Assert.Equal("m2", second.ItemId);
            Assert.Null(_controller.GetNextMailFromDefaultFolder());
        }

        [Fact]
        public void DeleteMailRemovesOnlyAKnownMessage()
        {
            WriteInboxMail("m1", "Subject: One\r\n\r\nFirst\r\n");

            // An id with no Inbox file throws.
            Assert.ThrowsAny<Exception>(() => _controller.DeleteMail("m2"));
            _controller.DeleteMail("m1");
            Assert.Equal(0, _controller.GetMessagesCount());
        }

        [Fact]
        public void SaveAttachmentsWritesTheFilesAndNeedsAnId()
        {
            string id = SendToInbox(new string[] { "Anna Smith" }, new string[0], new string[0], "");
            string target = Directory.CreateDirectory(Path.Combine(_profile, "saved")).FullName;

            _controller.SaveAttachments(id, target);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "a.wav")));
            // Assert.Throws checks the exact type, so the empty id must raise ArgumentException
            // itself, not a subclass.
            Assert.Throws<ArgumentException>(() => _controller.SaveAttachments("", target));
        }

        [Fact]
        public void ConvertsBookNamesAndPrefixesTheRest()
        {
            RecipientList converted = _controller.ConvertToOutlookAddresses(new string[] { "Anna Smith", "0123" }, new string[] { "bob@example.org" }, new string[0], "fax:");

            // Unlike SendMail, conversion turns book names into bare addresses; a number not in
            // the book gets the prefix in front, so 0123 becomes fax:0123.
            Assert.Equal(new string[] { "anna@example.org", "fax:0123" }, converted.ToList);
            Assert.Equal(new string[] { "bob@example.org" }, converted.CcList);
            Assert.Empty(converted.BccList);
        }

        [Fact]
        public void AddressBookKeepsResolvablePreselectedRecipients()
        {
            RecipientList picked = _controller.DisplayAddressBook(0, new RecipientList(new string[] { "Anna Smith", "nobody" }, new string[0], new string[] { "x@example.org" }), "Pick");

            Assert.Equal(new string[] { "anna@example.org" }, picked.ToList);
            Assert.Empty(picked.CcList);
            Assert.Equal(new string[] { "x@example.org" }, picked.BccList);
            // Unresolvable preselected names are dropped, while an address outside the book is
            // kept; GetFiles needs the Outbox folder to exist, and it must still be empty after
            // picking.
            Assert.Empty(Directory.GetFiles(Path.Combine(_profile, "Outbox")));
        }

        /// <summary>
        /// Sends a mail with one attachment and moves it from Sent Items into the Inbox.
        /// </summary>
        string SendToInbox(string[] to, string[] cc, string[] bcc, string prefix)
        {
            string attachment = Path.Combine(_profile, "a.wav");
            File.WriteAllBytes(attachment, new byte[] { 1, 2, 3 });
            SERedemptionSendMailItem mail = new SERedemptionSendMailItem();
            mail.To = to;
            mail.Cc = cc;
            mail.Bcc = bcc;
            mail.Attachments = new string[] { attachment };
            mail.Subject = "Dictation";
            mail.BodyText = "Please type.";
            _controller.SendMail(mail, prefix);

            // Single needs exactly one file in Sent Items; moving it into the Inbox makes it
            // readable, and its name without extension is the item id.
            string sent = Directory.GetFiles(Path.Combine(_profile, "Sent Items")).Single();
            File.Move(sent, Path.Combine(_profile, "Inbox", Path.GetFileName(sent)));
            return Path.GetFileNameWithoutExtension(sent);
        }

        void WriteInboxMail(string id, string text)
        {
            File.WriteAllText(Path.Combine(_profile, "Inbox", id + ".eml"), text);
        }
    }
}
