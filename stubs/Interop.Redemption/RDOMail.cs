// Stand-in for the Interop.Redemption COM library (MAPI and Outlook), which these machines lack.
// A message is an .eml file read and written with MimeKit; its EntryID is its file name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using MimeKit;

namespace Interop.Redemption
{
    public enum rdoAttachmentType
    {
        olByValue = 1
    }

    public class RDOMail
    {
        internal const string SentItems = "Sent Items";

        private readonly string _profile;
        private string _path;

        /// <param name="path">the message's file, or null for a new message</param>
        internal RDOMail(string profile, string path)
        {
            _profile = profile;
            _path = path;
            Recipients = new RDORecipients(profile);
            Attachments = new RDOAttachments();

            if (path == null)
            {
                return;
            }

            MimeMessage message = MimeMessage.Load(path);
            Subject = message.Subject;
            Body = message.TextBody;
            ReceivedTime = message.Date.LocalDateTime;
            MailboxAddress from = message.From.Mailboxes.FirstOrDefault();
            Sender = from == null ? null : RDOAddressEntry.FromMailbox(from);

            int type = 1;
            foreach (InternetAddressList list in new InternetAddressList[] { message.To, message.Cc, message.Bcc })
            {
                foreach (MailboxAddress mailbox in list.Mailboxes)
                {
                    RDOAddressEntry entry = RDOAddressEntry.FromMailbox(mailbox);
                    Recipients.Items.Add(new RDORecipient(Recipients, entry.Name, entry.Address, type));
                }

                ++type;
            }

            foreach (MimePart part in message.Attachments.OfType<MimePart>())
            {
                MemoryStream content = new MemoryStream();
                part.Content.DecodeTo(content);
                Attachments.Items.Add(new RDOAttachment(part.FileName, null, content.ToArray()));
            }
        }

        public string EntryID
        {
            get { return _path == null ? null : Path.GetFileNameWithoutExtension(_path); }
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime ReceivedTime { get; private set; }
        public RDOAddressEntry Sender { get; private set; }
        public RDORecipients Recipients { get; private set; }
        public RDOAttachments Attachments { get; private set; }

        /// <summary>
        /// Writes the message to Sent Items under a new EntryID; it no longer stands in its folder.
        /// </summary>
        public void Send()
        {
            MimeMessage message = new MimeMessage();
            message.Date = DateTimeOffset.Now;
            message.Subject = Subject ?? "";

            foreach (RDORecipient recipient in Recipients.Items)
            {
                if (recipient.EntryID == null)
                {
                    throw new COMException("Send(): Recipient is not resolved: " + recipient.Name);
                }

                // Addresses such as fax:0123 are not RFC 5322 addresses, so they are written quoted.
                string address = RDORecipient.TypedAddress.IsMatch(recipient.Address) ? "\"" + recipient.Address + "\"" : recipient.Address;
                (recipient.Type == 2 ? message.Cc : recipient.Type == 3 ? message.Bcc : message.To).Add(new MailboxAddress(recipient.Name, address));
            }

            BodyBuilder body = new BodyBuilder();
            body.TextBody = Body ?? "";
            foreach (RDOAttachment attachment in Attachments.Items)
            {
                body.Attachments.Add(attachment.FileName, attachment.Content);
            }

            message.Body = body.ToMessageBody();
            message.WriteTo(Path.Combine(Directory.CreateDirectory(Path.Combine(_profile, SentItems)).FullName, Guid.NewGuid().ToString("N") + ".eml"));
            Delete(null);
        }

        /// <summary>
        /// Removes the message's file, if it has one.
        /// </summary>
        public void Delete(object DeleteFlags)
        {
            if (_path != null)
            {
                File.Delete(_path);
                _path = null;
            }
        }
    }

    /// <summary>
    /// A one-based list, as the COM collections are.
    /// </summary>
    public class RDOCollection<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count
        {
            get { return Items.Count; }
        }

        public T Item(int Index)
        {
            return Items[Index - 1];
        }
    }

    public class RDORecipients : RDOCollection<RDORecipient>
    {
        internal readonly string Profile;

        internal RDORecipients(string profile)
        {
            Profile = profile;
        }

        public RDORecipient Add(string Name)
        {
            RDORecipient recipient = new RDORecipient(this, Name, null, 1);
            Items.Add(recipient);
            return recipient;
        }
    }

    public class RDORecipient
    {
        /// <summary>
        /// An address of the form type:address, such as fax:0123.
        /// </summary>
        internal static readonly Regex TypedAddress = new Regex("^[A-Za-z]+:.");

        private readonly RDORecipients _owner;

        internal RDORecipient(RDORecipients owner, string name, string address, int type)
        {
            _owner = owner;
            Name = name;
            Address = address;
            Type = type;
        }

        public string Name { get; set; }

        /// <summary>
        /// 1 To, 2 Cc, 3 Bcc
        /// </summary>
        public int Type { get; set; }
        public string Address { get; private set; }

        /// <summary>
        /// null until the recipient is resolved
        /// </summary>
        public string EntryID
        {
            get { return Address; }
        }

        public RDOAddressEntry AddressEntry
        {
            get
            {
                if (Address == null)
                {
                    throw new COMException("The recipient is not resolved: " + Name);
                }

                return new RDOAddressEntry(Name, Address);
            }
        }

        /// <summary>
        /// Resolves the name against the address book's names and addresses, ignoring case, or
        /// takes it as an address when it holds '@' or has the form type:address.
        /// </summary>
        public bool Resolve(object ShowDialog, object ParentWndHandle)
        {
            RDOAddressEntry entry = new RDOAddressBook(_owner.Profile).Entries.FirstOrDefault(e =>
                String.Equals(e.Name, Name, StringComparison.OrdinalIgnoreCase) || String.Equals(e.Address, Name, StringComparison.OrdinalIgnoreCase));
            if (entry != null)
            {
                Name = entry.Name;
                Address = entry.Address;
            }
            else
            {
                Address = Name.Contains("@") || TypedAddress.IsMatch(Name) ? Name : null;
            }

            return Address != null;
        }

        /// <summary>
        /// Takes the recipient out of its collection.
        /// </summary>
        public void Delete()
        {
            _owner.Items.Remove(this);
        }
    }

    public class RDOAttachments : RDOCollection<RDOAttachment>
    {
        /// <summary>
        /// Copies the file's bytes into the message under DisplayName.
        /// </summary>
        public RDOAttachment Add(string Source, rdoAttachmentType Type, int Position, string DisplayName)
        {
            RDOAttachment attachment = new RDOAttachment(DisplayName, Source, File.ReadAllBytes(Source));
            Items.Add(attachment);
            return attachment;
        }
    }

    public class RDOAttachment
    {
        internal readonly byte[] Content;

        internal RDOAttachment(string fileName, string pathName, byte[] content)
        {
            FileName = fileName;
            PathName = pathName;
            Content = content;
        }

        public rdoAttachmentType Type
        {
            get { return rdoAttachmentType.olByValue; }
        }

        public string FileName { get; private set; }
        public string PathName { get; private set; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, Content);
        }
    }
}
