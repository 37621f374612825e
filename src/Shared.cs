/*
 * Contract and data types shared by the calling program and the helper across the remoting
 * channel. The caller gets a proxy for the interface. The Serializable classes are sent by value,
 * so changes made to a returned item stay on the receiving side.
 */
using System;

namespace SpExec.Email.Mapi.Shared
{
    /// <summary>
    /// What the SE program calls on the helper across the remoting channel.
    /// </summary>
    public interface ISERedemptionSession
    {
        void LogOn(string profileName, string password, bool showDialog, int parentWindowHandle);
        void LogOff();
        void SendMail(SERedemptionSendMailItem mail, string addressPrefix);
        void DeleteMail(string itemId);
        void SaveAttachments(string itemId, string path);
        int GetMessagesCount();
        /// <summary>
        /// The first call starts a walk over the Inbox and the next call continues it, returning
        /// null after the last mail.
        /// </summary>
        SERedemptionMailItem GetFirstMailFromDefaultFolder();
        SERedemptionMailItem GetNextMailFromDefaultFolder();
        RecipientList ConvertToOutlookAddresses(string[] toList, string[] ccList, string[] bccList, string prefix);
        RecipientList DisplayAddressBook(int parentWindowHandle, RecipientList currentRecipients, string caption);
    }

    [Serializable]
    public class SERedemptionSendMailItem
    {
        /// <summary>
        /// Recipients may be names, addresses or prefixed numbers; the helper resolves them when
        /// the mail is sent.
        /// </summary>
        public string[] To { get; set; }
        public string[] Cc { get; set; }
        public string[] Bcc { get; set; }
        public string[] Attachments { get; set; }
        public string Subject { get; set; }
        public string BodyText { get; set; }
    }

    [Serializable]
    public class SERedemptionMailItem : SERedemptionSendMailItem
    {
        public SERedemptionMailItem(string itemId)
        {
            ItemId = itemId;
            // One zero-length array serves all four lists, so a fresh item never holds null
            // arrays.
            To = Cc = Bcc = Attachments = new string[0];
        }

        /// <summary>
        /// The entry ID that DeleteMail and SaveAttachments take back.
        /// </summary>
        public string ItemId { get; private set; }
        public DateTime ReceivedTime { get; set; }
        public string Sender { get; set; }
    }

    [Serializable]
    public class RecipientList
    {
        public RecipientList(string[] toList, string[] ccList, string[] bccList)
        {
            ToList = toList;
            CcList = ccList;
            BccList = bccList;
        }

        public string[] ToList { get; private set; }
        public string[] CcList { get; private set; }
        public string[] BccList { get; private set; }
    }
}
