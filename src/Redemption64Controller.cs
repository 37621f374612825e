/*
 * Wraps one Redemption RDOSession, created in the constructor, behind ISERedemptionSession so that
 * a remoting client can log on, send mail, read, delete and unpack Inbox messages, and pick or
 * convert recipients. Each public method fetches the COM objects it needs and copies their data
 * into plain strings, arrays and items. It releases those objects in finally blocks through
 * ReleaseComObject. Besides the session, the only COM object kept between calls is the Inbox item
 * collection. GetMessagesCount or GetFirstMailFromDefaultFolder open that collection, and
 * GetNextMailFromDefaultFolder walks it and drops it at the end. LogOff ends the session, releases
 * both objects and raises SessionClosed on thread-pool threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpExec.Email.Mapi.Shared;
using Zentevik.PSP.SpeechExec;
using System.Runtime.InteropServices;

using Rdo = Interop.Redemption;

namespace SpExec.SE64Mailer
{
    /// <summary>
    /// Derives from MarshalByRefObject, so remote callers hold a proxy and each call runs on this
    /// instance, which owns the session.
    /// </summary>
    public class Redemption64Controller : MarshalByRefObject, ISERedemptionSession
    {
        /// <summary>
        /// Backing delegate for SessionClosed; LogOff reads its invocation list to start each
        /// handler separately.
        /// </summary>
        Action sessionClosed;

        /// <summary>
        /// Created once in the constructor and shared by every method; LogOff is where it is logged
        /// off and released.
        /// </summary>
        private Rdo.RDOSession _session = null;
        /// <summary>
        /// Cursor over the Inbox items, shared by the enumeration methods: null means no walk is
        /// open. GetMessagesCount or GetFirstMailFromDefaultFolder fill it,
        /// GetNextMailFromDefaultFolder releases and clears it after the last item, and LogOff
        /// releases it.
        /// </summary>
        private Rdo.RDOItems _itemsInDefaultInboxFolder = null;

        public event Action SessionClosed
        {
            add { sessionClosed += value; }
            remove { sessionClosed -= value; }
        }

        /// <summary>
        /// The controller is published for as long as the helper runs, so its remoting lease never
        /// expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region public methods

        public Redemption64Controller()
        {
            Trace.LogEnter("RedemptionController", "RedemptionController");

            // Creating the session does not log on; the folder and address-book methods below rely
            // on LogOn having been called first.
            _session = new Rdo.RDOSessionClass();
        }

        public void LogOn(string profileName, string password, bool showDialog, int parentWindowHandle)
        {
            Trace.LogEnter("RedemptionController", "LogOn");

            // The parent window handle is passed on as the owner of the dialog, if shown.
            _session.Logon(profileName, password, showDialog, System.Reflection.Missing.Value, parentWindowHandle, System.Reflection.Missing.Value);
        }

        public void LogOff()
        {
            Trace.LogEnter("RedemptionController", "LogOff");

            // Logoff runs before the release, while the session wrapper is still usable; the
            // cached Inbox items are released in the same call.
            _session.Logoff();

            ReleaseComObjects(_itemsInDefaultInboxFolder, _session);

            // Handlers run on thread-pool threads through BeginInvoke, so LogOff returns without
            // waiting for them and their exceptions do not reach the caller.
            if (sessionClosed != null)
            {
                // BeginInvoke only works on a delegate with a single target, so each handler is
                // started on its own.
                foreach (Action handler in sessionClosed.GetInvocationList())
                {
                    handler.BeginInvoke(null, null);
                }
            }
        }

        /// <summary>
        /// SendMail
        /// </summary>
        /// <param name="mail"></param>
        /// <param name="addressPrefix"></param>
        public void SendMail(SERedemptionSendMailItem mail, string addressPrefix)
        {
            // Builds the new message directly in the Outbox, adds the To, Cc and Bcc recipients
            // and then every attachment, and sends it last. Any null COM object or unresolved
            // recipient throws before Send is reached. The finally block releases the folder, item
            // collection, message and collections obtained so far.
            Trace.LogEnter("RedemptionController", "SendMail");

            Rdo.RDOFolder outboxFolder = null;
            Rdo.RDOItems messagesInOutboxFolder = null;
            Rdo.RDOMail newMessage = null;
            Rdo.RDORecipients messageRecipients = null;
            Rdo.RDOAttachments messageAttachments = null;

            try
            {
                // Each object in the chain is checked for null and named in its own exception
                // text, so the message shows which step failed.
                outboxFolder = _session.GetDefaultFolder(Rdo.rdoDefaultFolders.olFolderOutbox);
                if (outboxFolder == null)
                {
                    throw new Exception("SendMail(): Could not access Outbox folder.");
                }

                messagesInOutboxFolder = outboxFolder.Items;
                if (messagesInOutboxFolder == null)
                {
                    throw new Exception("SendMail(): Could not access messages of Outbox.");
                }

                // Add without an item type makes a plain mail message.
                newMessage = messagesInOutboxFolder.Add(System.Reflection.Missing.Value);
                if (newMessage == null)
                {
                    throw new Exception("SendMail(): Could not create message.");
                }

                messageRecipients = newMessage.Recipients;
                if (messageRecipients == null)
                {
                    throw new Exception("SendMail(): Could not access recipients.");
                }

                // Tracks which of the three arrays is being walked. It advances once per array,
                // after all its recipients, so an empty Cc array still moves on to index 2 for
                // Bcc.
                int recipientType = 0;

                // A null To, Cc or Bcc array makes the inner foreach throw NullReferenceException
                // before anything is sent.
                foreach (string[] recipients in new string[][] { mail.To, mail.Cc, mail.Bcc })
                {
                    foreach (string recipient in recipients)
                    {
                        // With prefix "SMTP" and recipient "fax:123", eMailAddress becomes
                        // "SMTP:123"; an empty prefix leaves the recipient unchanged.
                        string eMailAddress = AddAddressPrefix(recipient, addressPrefix);
                        Rdo.RDORecipient messageRecipient = messageRecipients.Add(recipient);
                        messageRecipient.Name = eMailAddress;
                        // recipientType: 0 - TO, 1 - CC, 2 - BCC; recipient Type: 1 - TO, 2 - CC, 3 - BCC
                        messageRecipient.Type = recipientType == 0 ? 1 : recipientType == 1 ? 2 : 3;
                        string type = recipientType == 0 ? "TO" : recipientType == 1 ? "CC" : "BCC";
                        bool createFailed = messageRecipient == null;

                        // Resolve is checked per recipient, so the first address that cannot be
                        // resolved aborts the whole send with an exception naming its list.
                        if (createFailed || !messageRecipient.Resolve(null, null))
                        {
                            throw new Exception("SendMail(): Could not " + (createFailed ? "create " : "resolve ") + type + "-recipient.");
                        }
                        
                        // Released inside the loop because the finally block only knows the
                        // collections, not the per-recipient wrappers.
                        ReleaseComObject(messageRecipient);
                    }

                    ++recipientType;
                }

                // Attachments are added by value from file paths. Each is named after the
                // file-name part of its path, so C:\a\b.pdf appears as b.pdf. The attachment
                // collection is only fetched when there is something to add.
                if (mail.Attachments.Length > 0)
                {
                    messageAttachments = newMessage.Attachments;
                    if (messageAttachments == null)
                    {
                        throw new Exception("SendMail(): Could not access attachments.");
                    }

                    foreach (string attachment in mail.Attachments)
                    {
                        Rdo.RDOAttachment messageAttachment = messageAttachments.Add(attachment, Rdo.rdoAttachmentType.olByValue, 0, System.IO.Path.GetFileName(attachment));
                        if (messageAttachment == null)
                        {
                            throw new Exception("Adding attachment has failed for file: " + attachment);
                        }

                        ReleaseComObject(messageAttachment);
                    }
                }

                // Body and subject are set after recipients and attachments; Send is the final
                // step, so no mail leaves if any earlier check throws.
                newMessage.Body = mail.BodyText;
                newMessage.Subject = mail.Subject;
                newMessage.Send();
            }
            finally
            {
                ReleaseComObjects(outboxFolder, messagesInOutboxFolder, newMessage, messageRecipients, messageAttachments);

            }
        }

        /// <summary>
        /// DeleteMail
        /// </summary>
        /// <param name="itemId"></param>
        public void DeleteMail(string itemId)
        {
            // Looks the message up by entry id in the store that holds the default Inbox. That id
            // matches the EntryID that CreateInboxItem copies into each item it returns.
            Trace.LogEnter("RedemptionController", "DeleteMail", "{0}", itemId);

            Rdo.RDOFolder inboxFolder = null;
            Rdo.RDOMail message = null;

            try
            {
                inboxFolder = _session.GetDefaultFolder(Rdo.rdoDefaultFolders.olFolderInbox);

                if (inboxFolder == null)
                {
                    throw new Exception("DeleteMail(): Folder containing message not found. ID: " + itemId);
                }

                // GetMessageFromID needs a store id; taking it from the default Inbox limits the
                // lookup to that store.
                message = _session.GetMessageFromID(itemId, inboxFolder.StoreID);

                if (message == null)
                {
                    throw new Exception("DeleteMail(): Message not found. ID: " + itemId);
                }

                message.Delete(false);
            }
            finally
            {
                ReleaseComObjects(message, inboxFolder);
            }
        }

        public void SaveAttachments(string itemId, string path)
        {
            Trace.LogEnter("RedemptionController", "SaveAttachements", "{0}, {1}", itemId, path);

            // Checked before any COM call, so an empty or null id fails with ArgumentException
            // rather than a store error.
            if (String.IsNullOrEmpty(itemId))
            {
                throw new ArgumentException("SaveAttachments(...): itemId must not be empty.");
            }

            Rdo.RDOFolder inboxFolder = null;
            Rdo.RDOMail message = null;
            Rdo.RDOAttachments attachments = null;

            try
            {
                // Get Inbox
                inboxFolder = _session.GetDefaultFolder(Rdo.rdoDefaultFolders.olFolderInbox);

                if (inboxFolder == null)
                {
                    throw new Exception("SaveAttachments(): Folder containing message not found. ID: " + itemId);
                }

                // Get specified message
                message = _session.GetMessageFromID(itemId, inboxFolder.StoreID);

                if (message == null)
                {
                    throw new Exception("SaveAttachments(): Message not found. ID: " + itemId);
                }

                // Get message's attachments
                attachments = message.Attachments;

                if (attachments != null)
                {
                    // Redemption collections are one-based, so i runs from 1 to Count; Count is
                    // read again on each pass.
                    for (int i = 1; i <= attachments.Count; ++i)
                    {
                        Rdo.RDOAttachment attachment = attachments.Item(i);

                        // A null item is skipped without a log entry and without a release call.
                        if (attachment == null)
                        {
                            // Attachment item is already corrupted, ignore
                            continue;
                        }

                        try
                        {
                            if (attachment.Type == Rdo.rdoAttachmentType.olByValue)
                            {
                                string attachmentPath = null;

                                // FileName is preferred; PathName is the fallback when FileName is
                                // empty or null.
                                if (!String.IsNullOrEmpty(attachment.FileName))
                                {
                                    // GetFileName drops any directory in the stored name so the
                                    // file lands directly in path; for example, "docs\a.txt" with
                                    // path C:\out gives C:\out\a.txt.
                                    attachmentPath = System.IO.Path.Combine(path, System.IO.Path.GetFileName(attachment.FileName));
                                }
                                else if (!String.IsNullOrEmpty(attachment.PathName))
                                {
                                    attachmentPath = System.IO.Path.Combine(path, System.IO.Path.GetFileName(attachment.PathName));
                                }

                                if (!String.IsNullOrEmpty(attachmentPath))
                                {
                                    attachment.SaveAsFile(attachmentPath);
                                }
                                else
                                {
                                    Trace.LogWarning("ReceiveMail: Could not determine attachment name.");
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception on one attachment, including one from SaveAsFile, is
                            // logged and the loop moves on to the next attachment.
                            Trace.LogWarning("ReceiveMail: Could not determine attachment name.");
                        }
                        finally
                        {
                            ReleaseComObject(attachment);
                        }
                    }
                }
            }
            finally
            {
                ReleaseComObjects(attachments, message, inboxFolder);
            }
        }

        /// <summary>
        /// GetMessagesCount()
        /// </summary>
        public int GetMessagesCount()
        {
            // Opens the shared Inbox items collection if no walk is open and returns its count.
            // The folder is released, but the items stay cached for the enumeration methods.
            Trace.LogEnter("RedemptionController", "GetMessagesCount");

            Rdo.RDOFolder inboxFolder = null;

            try
            {
                // re-prepare
                if (_itemsInDefaultInboxFolder == null)
                {
                    inboxFolder = _session.GetDefaultFolder(Rdo.rdoDefaultFolders.olFolderInbox);
                    if (inboxFolder == null)
                    {
                        throw new Exception("GetFirstMailFromDefaultFolder(): Could not access Inbox.");
                    }

                    _itemsInDefaultInboxFolder = inboxFolder.Items;
                    if (_itemsInDefaultInboxFolder == null)
                    {
                        throw new Exception("PrepareReceiveItems(): Could not access messages in Inbox.");
                    }
                }

                return _itemsInDefaultInboxFolder.Count;
            }
            finally
            {
                // ReleaseComObject ignores null, so this does nothing when the cached collection
                // was reused and inboxFolder was never set.
                ReleaseComObject(inboxFolder);
            }
        }

        /// <returns>returns null if no message found</returns>
        public SERedemptionMailItem GetFirstMailFromDefaultFolder()
        {
            // Starts a walk over the Inbox. GetFirst positions the shared collection at its first
            // item, so calling this again restarts from the beginning;
            // GetNextMailFromDefaultFolder continues from here.
            Trace.LogEnter("RedemptionController", "GetFirstMailFromDefaultFolder");

            Rdo.RDOFolder inboxFolder = null;
            Rdo.RDOMail mail = null;

            try
            {
                // re-prepare
                if (_itemsInDefaultInboxFolder == null)
                {
                    inboxFolder = _session.GetDefaultFolder(Rdo.rdoDefaultFolders.olFolderInbox);
                    if (inboxFolder == null)
                    {
                        throw new Exception("GetFirstMailFromDefaultFolder(): Could not access Inbox.");
                    }

                    _itemsInDefaultInboxFolder = inboxFolder.Items;
                    if (_itemsInDefaultInboxFolder == null)
                    {
                        throw new Exception("PrepareReceiveItems(): Could not access messages in Inbox.");
                    }
                }

                // An empty Inbox returns null but keeps the collection cached, unlike the end of a
                // walk in GetNextMailFromDefaultFolder.
                mail = _itemsInDefaultInboxFolder.GetFirst();
                if (mail == null)
                {
                    return null;
                }

                return CreateInboxItem(mail);
            }
            finally
            {
                // The RDOMail wrapper is released once CreateInboxItem has copied its data into
                // the plain item being returned.
                ReleaseComObjects(inboxFolder, mail);
            }
        }

        public SERedemptionMailItem GetNextMailFromDefaultFolder()
        {
            // Continues the walk begun by GetFirstMailFromDefaultFolder; it returns null at once
            // when no collection is cached.
            Trace.LogEnter("RedemptionController", "GetNextMailFromDefaultFolder");

            if (_itemsInDefaultInboxFolder == null)
            {
                return null;
            }

            Rdo.RDOMail mail = null;

            try
            {
                // At the end, the collection is released and cleared, so the next call here
                // returns null immediately. The next GetFirst or GetMessagesCount then opens the
                // Inbox again.
                mail = _itemsInDefaultInboxFolder.GetNext();
                if (mail == null)
                {
                    // release items member after last entry
                    ReleaseComObject(_itemsInDefaultInboxFolder);
                    _itemsInDefaultInboxFolder = null;

                    return null;
                }

                return CreateInboxItem(mail);
            }
            finally
            {
                ReleaseComObject(mail);
            }
        }

        /// <summary>
        /// ConvertToOutlookAddresses
        /// </summary>
        /// <param name="toList"></param>
        /// <param name="ccList"></param>
        /// <param name="bccList"></param>
        /// <returns></returns>
        public RecipientList ConvertToOutlookAddresses(string[] toList, string[] ccList, string[] bccList, string prefix)
        {
            // ConvertToOutlookAddresses(...)

            Trace.LogEnter("RedemptionController", "ConvertToOutlookAddresses");

            // simple EMail recipient lists
            List<string> toAddresses = new List<string>();
            // Each input that equals an entry's display name or address in the default address
            // list is replaced by that entry's address. The rest get the prefix prepended as
            // given: with prefix "SMTP:", an unmatched "bob" becomes "SMTP:bob". Unlike
            // AddAddressPrefix, no colon is added and no old prefix is removed.
            List<string> ccAddresses = new List<string>();
            List<string> bccAddresses = new List<string>();
            // Records every input that matched some entry. An input matching several entries adds
            // each of their addresses and is recorded once per match.
            List<string> recipientProcessed = new List<string>();

            Rdo.RDOAddressBook addressBook = null;
            Rdo.RDOAddressList defaultAddressList = null;
            Rdo.RDOAddressEntries defaultAddressEntries = null;
            
            try
            {
                addressBook = _session.AddressBook;
                defaultAddressList = addressBook.DefaultAddressList;
                defaultAddressEntries = defaultAddressList.AddressEntries;

                int entryCount = defaultAddressEntries.Count;
                // Walks the whole default address list once and compares each entry with all three
                // input lists; comparisons are exact and case-sensitive.
                for (int i = 1; i <= entryCount; ++i)
                {
                    Rdo.RDOAddressEntry entry = defaultAddressEntries.Item(i);

                    try
                    {
                        string rdoEmailAddress = entry.Address;
                        string rdoName = entry.Name;

                        foreach (string to in toList)
                        {
                            if ((to == rdoName) || (to == rdoEmailAddress))
                            {
                                toAddresses.Add(rdoEmailAddress);
                                recipientProcessed.Add(to);
                            }
                        }

                        foreach (string cc in ccList)
                        {
                            if ((cc == rdoName) || (cc == rdoEmailAddress))
                            {
                                ccAddresses.Add(rdoEmailAddress);
                                recipientProcessed.Add(cc);
                            }
                        }

                        foreach (string bcc in bccList)
                        {
                            if ((bcc == rdoName) || (bcc == rdoEmailAddress))
                            {
                                bccAddresses.Add(rdoEmailAddress);
                                recipientProcessed.Add(bcc);
                            }
                        }
                    }
                    finally
                    {
                        // Each entry wrapper is released in its own finally, so only one entry is
                        // held at a time while the list is walked.
                        ReleaseComObject(entry);
                    }
                }
            }
            catch
            {
                // no action, Outlook could not be accessed.
            }
            finally
            {
                // Any exception while reading the address book is swallowed by the catch above.
                // Matches found before it stay recorded, and every other input falls through to
                // the prefixed copies below.
                ReleaseComObjects(defaultAddressEntries, defaultAddressList, addressBook);
            }


            // A null prefix is treated as empty, so unmatched inputs then pass through unchanged.
            string insertPrefix = ((prefix == null) ? "" : prefix);

            foreach (string to in toList)
            {
                // Contains compares whole strings, so a matched input is skipped in this pass; its
                // address was already added during the match loop.
                if (recipientProcessed.Contains(to)) continue;
                toAddresses.Add(insertPrefix + to);
            }

            foreach (string cc in ccList)
            {
                if (recipientProcessed.Contains(cc)) continue;
                ccAddresses.Add(insertPrefix + cc);
            }

            foreach (string bcc in bccList)
            {
                if (recipientProcessed.Contains(bcc)) continue;
                bccAddresses.Add(insertPrefix + bcc);
            }

            return new RecipientList(toAddresses.ToArray(), ccAddresses.ToArray(), bccAddresses.ToArray());
        }

        /// <summary>
        /// DisplayMAPIAddressBook(...)
        /// </summary>
        public RecipientList DisplayAddressBook(int parentWindowHandle, RecipientList currentRecipients, string caption)
        {
            // Shows the address-book dialog with the current recipients preselected and returns
            // the selection split into To, Cc and Bcc. A temporary Outbox message supplies the
            // recipient collection the dialog works on, and it is deleted in finally. The method
            // returns null when no selection comes back.
            Trace.LogEnter("RedemptionController", "DisplayAddressBook");

            Rdo.RDOFolder outboxFolder = null;
            Rdo.RDOItems outboxItems = null;
            Rdo.RDOMail tempMessage = null;
            Rdo.RDORecipients messageRecipients = null;
            Rdo.RDORecipients pickedRecipients = null;

            Rdo.RDOAddressBook addressBook = null;

            try
            {
                outboxFolder = _session.GetDefaultFolder(Rdo.rdoDefaultFolders.olFolderOutbox);
                if (outboxFolder == null)
                {
                    throw new Exception("DisplayMAPIAddressBook(): Could not access Outbox.");
                }

                outboxItems = outboxFolder.Items;
                if (outboxItems == null)
                {
                    throw new Exception("DisplayMAPIAddressBook(): Could not access messages in Outbox.");
                }

                tempMessage = outboxItems.Add(System.Reflection.Missing.Value);
                if (tempMessage == null)
                {
                    throw new Exception("DisplayMAPIAddressBook(): Could not create message in Outbox.");
                }

                messageRecipients = tempMessage.Recipients;

                // Create message recipients from given recipients
                // Invalid recipients are ignored silently...
                // (These are used as preselected for the Address Book in Pick Recipient mode)
                try
                {
                    // Each recipient is added with Type 1, 2 or 3 for To, Cc or Bcc, then
                    // resolved. One that has no EntryID after Resolve is deleted again, so only
                    // resolvable names are preselected.
                    foreach (string recipient in currentRecipients.ToList)
                    {
                        Rdo.RDORecipient rdoRecipient = null;

                        try
                        {
                            rdoRecipient = messageRecipients.Add(recipient);

                            if (rdoRecipient != null)
                            {
                                rdoRecipient.Type = 1;
                                rdoRecipient.Resolve(System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                                if (rdoRecipient.EntryID == null)
                                {
                                    // Could not resolve the recipient.
                                    rdoRecipient.Delete();
                                }
                            }
                        }
                        finally
                        {
                            ReleaseComObject(rdoRecipient);
                        }

                    }

                    // An exception in any of these loops skips the rest of the preselection,
                    // including later lists, but the dialog is still opened below.
                    foreach (string recipient in currentRecipients.CcList)
                    {
                        Rdo.RDORecipient rdoRecipient = null;

                        try
                        {
                            rdoRecipient = messageRecipients.Add(recipient);

                            if (rdoRecipient != null)
                            {
                                rdoRecipient.Type = 2;
                                rdoRecipient.Resolve(System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                                if (rdoRecipient.EntryID == null)
                                {
                                    // Could not resolve the recipient.
                                    rdoRecipient.Delete();
                                }
                            }
                        }
                        finally
                        {
                            ReleaseComObject(rdoRecipient);
                        }

                    }

                    foreach (string recipient in currentRecipients.BccList)
                    {
                        Rdo.RDORecipient rdoRecipient = null;

                        try
                        {
                            rdoRecipient = messageRecipients.Add(recipient);

                            if (rdoRecipient != null)
                            {
                                rdoRecipient.Type = 3;
                                rdoRecipient.Resolve(System.Reflection.Missing.Value, System.Reflection.Missing.Value);

                                if (rdoRecipient.EntryID == null)
                                {
                                    // Could not resolve the recipient.
                                    rdoRecipient.Delete();
                                }
                            }
                        }
                        finally
                        {
                            ReleaseComObject(rdoRecipient);
                        }
                    }
                }
                catch
                {
                    // no action, Outlook could not be accessed.
                }


                // open address book
                try
                {
                    addressBook = _session.AddressBook;
                    pickedRecipients = addressBook.ShowAddressBook(messageRecipients, caption, System.Reflection.Missing.Value, System.Reflection.Missing.Value, 3, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, 0);
                }
                catch
                {
                    // no action, Outlook could not be accessed.
                }

                // A dialog call that throws also leaves pickedRecipients null, so a failure and an
                // empty result both come back as null.
                if (pickedRecipients == null)
                {
                    return null;
                }

                // simple EMail recipient lists
                List<string> toAddresses = new List<string>();
                List<string> ccAddresses = new List<string>();
                List<string> bccAddresses = new List<string>();

                int recipientCount = pickedRecipients.Count;
                // Redemption uses one-based arrays.
                for (int i = 1; i <= recipientCount; ++i)
                {
                    Rdo.RDORecipient rdoRecipient = null;

                    try
                    {
                        // An UnauthorizedAccessException on any picked recipient discards the
                        // whole selection and returns null; finally still deletes the temp
                        // message.
                        rdoRecipient = pickedRecipients.Item(i);

                        string mailAddress;

                        try
                        {
                            // Prefers the entry's SMTP address; if reading the entry or that
                            // property throws, the recipient's own Address is used instead.
                            Rdo.RDOAddressEntry entry = rdoRecipient.AddressEntry;
                            mailAddress = entry.SMTPAddress;

                            ReleaseComObject(entry);
                        }
                        catch
                        {
                            mailAddress = rdoRecipient.Address;
                        }

                        // 1: To, 2: Cc, 3: Bcc
                        switch (rdoRecipient.Type)
                        {
                            case 1:
                                toAddresses.Add(mailAddress);
                                break;
                            case 2:
                                ccAddresses.Add(mailAddress);
                                break;
                            case 3:
                                bccAddresses.Add(mailAddress);
                                break;
                            default:
                                Trace.LogWarning("DisplayMAPIAddressBook(): Unknown recipient type selected.");
                                break;
                        }
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                        // No needed rights on message...
                        return null;
                    }
                }

                return new RecipientList(toAddresses.ToArray(), ccAddresses.ToArray(), bccAddresses.ToArray());
            }
            finally
            {
                // Delete temp. message.
                try
                {
                    // Runs on every exit, including exceptions and early null returns, so the
                    // temporary message is removed from the Outbox; a failed delete is only
                    // logged.
                    if (tempMessage != null)
                    {
                        tempMessage.Delete(System.Reflection.Missing.Value);
                    }
                }
                catch
                {
                    Trace.LogWarning("DisplayMAPIAddressBook(): Could not delete temp. message.");
                }

                // Release comes after the delete because Delete needs the message wrapper still
                // live.
                ReleaseComObjects(messageRecipients, tempMessage, outboxItems, outboxFolder, pickedRecipients, addressBook);
            }
        }

        #endregion

        #region private helpers

        private void ReleaseComObjects(params object[] comObjects)
        {
            // Lets callers release several wrappers in one finally; null entries are allowed and
            // skipped.
            Array.ForEach(comObjects, delegate(object comObject) { ReleaseComObject(comObject); });
        }

        private void ReleaseComObject(object comObject)
        {
            if (comObject != null)
            {
                try
                {
                    // Marshal.ReleaseComObject lowers the wrapper's reference count. Errors are
                    // swallowed so cleanup in a finally block never replaces the exception that
                    // led there.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
                }
                catch
                {
                    // Do not break in case of Release error.
                    // Could happen (and might have been happended already) because of closing Outlook,
                    // loosing Outlook and simalr situations.
                }
            }
        }

        /// <summary>
        /// Creates an SERedemptionMailItem from given RDOMail object.
        /// </summary>
        /// <param name="mail">
        /// A <see cref="Rdo.RDOMail"/>
        /// </param>
        /// <returns>
        /// A <see cref="SERedemptionMailItem"/>
        /// </returns>
        private SERedemptionMailItem CreateInboxItem(Rdo.RDOMail mail)
        {
            // Copies an RDOMail into a plain SERedemptionMailItem: entry id, received time,
            // subject, body, sender, recipients split by type, and attachment names. The recipient
            // and attachment arrays are only set when their collections are non-null.
            Rdo.RDOAddressEntry sender = null;
            Rdo.RDORecipients mailRecipients = null;
            Rdo.RDOAttachments mailAttachments = null;

            try
            {
                SERedemptionMailItem item = new SERedemptionMailItem(mail.EntryID);
                item.ReceivedTime = mail.ReceivedTime;
                item.Subject = mail.Subject;
                item.BodyText = mail.Body;
                try
                {
                    sender = mail.Sender;

                    // A sender whose Name is N and whose SMTP address is S becomes "N <S>"; a null
                    // sender, or any exception while reading it, gives an empty string.
                    item.Sender = (sender == null ? "" : sender.Name + " <" + sender.SMTPAddress + ">");
                    ReleaseComObject(sender);
                }
                catch
                {
                    Trace.LogWarning("Sender property was not available for an email message.");
                    item.Sender = "";
                }

                // simple EMail recipient lists
                List<string> toAddresses = new List<string>();
                List<string> ccAddresses = new List<string>();
                List<string> bccAddresses = new List<string>();

                mailRecipients = mail.Recipients;
                if (mailRecipients != null)
                {
                    for (int i = 1; i <= mailRecipients.Count; ++i)
                    {
                        Rdo.RDORecipient recipient = mailRecipients.Item(i);

                        if (recipient == null)
                        {
                            // Recipient item is already corrupted, ignore
                            continue;
                        }

                        // Rdo doesn't always give an email address. If not, we have to get
                        // it from the address entry.

                        string outlookAddress;

                        // The same "Name <smtp>" form as the sender; if the address entry cannot
                        // be read, only the recipient's name is kept, without angle brackets.
                        try
                        {
                            Rdo.RDOAddressEntry address = recipient.AddressEntry;
                            outlookAddress = recipient.Name + " <" + address.SMTPAddress + ">";
                            ReleaseComObject(address);
                        }
                        catch
                        {
                            outlookAddress = recipient.Name;
                        }

                        // 1: To, 2: Cc, 3: Bcc
                        switch (recipient.Type)
                        {
                            case 1:
                                toAddresses.Add(outlookAddress);
                                break;
                            case 2:
                                ccAddresses.Add(outlookAddress);
                                break;
                            case 3:
                                bccAddresses.Add(outlookAddress);
                                break;
                            default:
                                Trace.LogWarning("GetFirstMailFromDefaultFolder(): Unknown Recipient type has been found.");
                                break;
                        }

                        ReleaseComObject(recipient);
                    }

                    item.To = toAddresses.ToArray();
                    item.Cc = ccAddresses.ToArray();
                    item.Bcc = bccAddresses.ToArray();
                }

                List<string> attachments = new List<string>();

                mailAttachments = mail.Attachments;
                if (mailAttachments != null)
                {
                    for (int i = 1; i <= mailAttachments.Count; ++i)
                    {                        
                        Rdo.RDOAttachment attachment = mailAttachments.Item(i);

                        if (attachment == null)
                        {
                            // Attachment item is already corrupted, ignore
                            Trace.LogWarning("ReceiveMail: Could not determine attachment name.");
                            continue;
                        }
                        try
                        {
                            // Names come from FileName, or else from the file-name part of
                            // PathName. An attachment with neither is logged and left out, so the
                            // array can be shorter than Count.
                            if (attachment.FileName != null && attachment.FileName != "")
                            {
                                attachments.Add(attachment.FileName);
                            }
                            else if (attachment.PathName != null && attachment.PathName != "")
                            {
                                attachments.Add(System.IO.Path.GetFileName(attachment.PathName));
                            }
                            else
                            {
                                Trace.LogWarning("ReceiveMail: Could not determine attachment name.");
                            }
                        }
                        catch (Exception)
                        {
                            Trace.LogWarning("ReceiveMail: Could not determine attachment name.");
                        }
                        finally
                        {
                            ReleaseComObject(attachment);
                        }
                    }

                    item.Attachments = attachments.ToArray();
                }
                return item;
            }
            finally
            {
                ReleaseComObjects(sender, mailRecipients, mailAttachments);
            }
        }

        private string RemoveAddressPrefix(string sEMailAddress)
        {
            // Drops everything up to and including the first colon: "fax:123" gives "123", "a:b:c"
            // gives "b:c", and text without a colon comes back as is.
            Trace.LogEnter("Redemption64Controller", "RemoveAddressPrefix", "{0}", sEMailAddress);

            // An empty string returns here; otherwise IndexOf gives -1, the check below becomes 0
            // >= 0, and it would throw.
            if (sEMailAddress.Length <= 0) return sEMailAddress;

            string sRet = "";
            int iPos = sEMailAddress.IndexOf(":", 0);

            // A colon as the last character leaves nothing after it and throws, as with "fax:".
            // With no colon, iPos is -1 and this check fails for any non-empty string.
            if ((iPos + 1) >= sEMailAddress.Length)
            {
                throw new ArgumentException("RemoveAddressPrefix(): Invalid email address: " + sEMailAddress);
            }

            if ((iPos >= 0) && (iPos < sEMailAddress.Length))
            {
                sRet = sEMailAddress.Substring(iPos + 1);
            }
            else
            {
                sRet = sEMailAddress;
            }

            return sRet;
        }

        private string AddAddressPrefix(string sEMailAddress, string sAddressPrefix)
        {
            // Replaces any existing prefix with the given one and adds a colon when needed, so
            // ("fax:123", "SMTP") and ("123", "SMTP:") both give "SMTP:123". An empty prefix
            // returns the address untouched, even if it carries its own prefix.
            Trace.LogEnter("Redemption64Controller", "AddAddressPrefix", "{0}, {1}", sEMailAddress, sAddressPrefix);

            if (sAddressPrefix.Length <= 0) return sEMailAddress;

            string sReturn = "";
            string sPrefix = "";

            // Remove existing prefix
            sReturn = RemoveAddressPrefix(sEMailAddress);

            // Append colon at the end of sPrefix if not existing
            sPrefix = sAddressPrefix;

            if (!sAddressPrefix.EndsWith(":"))
            {
                sPrefix = sPrefix + ":";
            }           

            // Insert sPrefix
            return sPrefix + sReturn;
        }

        #endregion
    }
}
