// Stand-in for the Interop.Redemption COM library (MAPI and Outlook), which these machines lack.
// A profile is a folder that holds Inbox, Outbox and Sent Items folders of .eml files and an
// AddressBook.txt; only the members that SE64Mailer calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Interop.Redemption
{
    public enum rdoDefaultFolders
    {
        olFolderOutbox = 4,
        olFolderInbox = 6
    }

    public class RDOSession
    {
        private string _profile;

        /// <summary>
        /// Opens the profile folder that ProfileName names, relative to the working folder.
        /// </summary>
        public void Logon(object ProfileName, object Password, object ShowDialog, object NewSession, object ParentWindowHandle, object NoMailbox)
        {
            string profile = Path.GetFullPath((string)ProfileName);
            if (!Directory.Exists(profile))
            {
                throw new COMException("Logon(): Profile not found: " + ProfileName);
            }

            _profile = profile;
        }

        public void Logoff()
        {
            _profile = null;
        }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            return new RDOFolder(Profile, FolderType == rdoDefaultFolders.olFolderInbox ? "Inbox" : "Outbox");
        }

        /// <returns>null when no folder of the store holds the message</returns>
        public RDOMail GetMessageFromID(string EntryIDItem, string EntryIDStore)
        {
            string path = new string[] { "Inbox", "Outbox", RDOMail.SentItems }
                .Select(folder => Path.Combine(EntryIDStore, folder, EntryIDItem + ".eml"))
                .FirstOrDefault(File.Exists);
            return path == null ? null : new RDOMail(EntryIDStore, path);
        }

        public RDOAddressBook AddressBook
        {
            get { return new RDOAddressBook(Profile); }
        }

        private string Profile
        {
            get
            {
                if (_profile == null)
                {
                    throw new COMException("The session is not logged on.");
                }

                return _profile;
            }
        }
    }

    public class RDOSessionClass : RDOSession
    {
    }

    public class RDOFolder
    {
        internal readonly string Profile;
        internal readonly string FolderPath;

        internal RDOFolder(string profile, string name)
        {
            Profile = profile;
            FolderPath = Directory.CreateDirectory(Path.Combine(profile, name)).FullName;
        }

        /// <summary>
        /// The store of a folder is its profile.
        /// </summary>
        public string StoreID
        {
            get { return Profile; }
        }

        public RDOItems Items
        {
            get { return new RDOItems(this); }
        }
    }

    /// <summary>
    /// Live over the folder's files in name order.
    /// </summary>
    public class RDOItems
    {
        private readonly RDOFolder _folder;
        private string _current = "";

        internal RDOItems(RDOFolder folder)
        {
            _folder = folder;
        }

        public int Count
        {
            get { return Files().Count(); }
        }

        public RDOMail GetFirst()
        {
            _current = "";
            return GetNext();
        }

        /// <returns>null past the last message</returns>
        public RDOMail GetNext()
        {
            string next = Files().FirstOrDefault(file => String.CompareOrdinal(file, _current) > 0);
            if (next == null)
            {
                return null;
            }

            _current = next;
            return new RDOMail(_folder.Profile, next);
        }

        /// <summary>
        /// Makes a new message of this folder that has no file until it is sent; Type is left out
        /// or names the IPM.Note message class.
        /// </summary>
        public RDOMail Add(object Type)
        {
            if (!(Type is System.Reflection.Missing) && !"IPM.Note".Equals(Type))
            {
                throw new COMException("Add(): Type is not a message class of this store: " + Type);
            }

            return new RDOMail(_folder.Profile, null);
        }

        private IEnumerable<string> Files()
        {
            return Directory.GetFiles(_folder.FolderPath, "*.eml").OrderBy(file => file, StringComparer.Ordinal);
        }
    }
}
