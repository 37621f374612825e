// Stand-in for the Interop.Redemption COM library (MAPI and Outlook), which these machines lack.
// The address book is AddressBook.txt in the profile folder, one "Display Name <address>" a line.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MimeKit;

namespace Interop.Redemption
{
    public class RDOAddressBook
    {
        internal readonly List<RDOAddressEntry> Entries = new List<RDOAddressEntry>();
        private readonly string _profile;

        internal RDOAddressBook(string profile)
        {
            _profile = profile;
            string file = Path.Combine(profile, "AddressBook.txt");
            foreach (string line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            {
                Match match = Regex.Match(line, @"^\s*(.*?)\s*<(.+)>\s*$");
                if (match.Success)
                {
                    Entries.Add(new RDOAddressEntry(match.Groups[1].Value, match.Groups[2].Value));
                }
            }
        }

        public RDOAddressList DefaultAddressList
        {
            get { return new RDOAddressList(Entries); }
        }

        /// <summary>
        /// The address book dialog: no window opens, and the answer is that of a user who accepts
        /// the preselected recipients.
        /// </summary>
        public RDORecipients ShowAddressBook(object Recipients, object Title, object OneAddress, object ForceResolution, object RecipLists, object ToLabel, object CcLabel, object BccLabel, object ParentWindow)
        {
            RDORecipients picked = new RDORecipients(_profile);
            picked.Items.AddRange(((RDORecipients)Recipients).Items);
            return picked;
        }
    }

    public class RDOAddressList
    {
        internal RDOAddressList(List<RDOAddressEntry> entries)
        {
            AddressEntries = new RDOAddressEntries();
            AddressEntries.Items.AddRange(entries);
        }

        public RDOAddressEntries AddressEntries { get; private set; }
    }

    public class RDOAddressEntries : RDOCollection<RDOAddressEntry>
    {
    }

    public class RDOAddressEntry
    {
        internal RDOAddressEntry(string name, string address)
        {
            Name = name;
            Address = address;
        }

        /// <summary>
        /// A message's mailbox; a quoted address such as "fax:0123" loses its quotes, and one with
        /// no display name shows its address as its name.
        /// </summary>
        internal static RDOAddressEntry FromMailbox(MailboxAddress mailbox)
        {
            string address = mailbox.Address.Trim('"');
            return new RDOAddressEntry(string.IsNullOrEmpty(mailbox.Name) ? address : mailbox.Name, address);
        }

        public string Name { get; private set; }
        public string Address { get; private set; }

        public string SMTPAddress
        {
            get { return Address; }
        }
    }
}
