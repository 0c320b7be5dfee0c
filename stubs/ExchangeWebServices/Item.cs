// Stand-in for EWS Item/Appointment/Task/Contact: items kept by the local mailbox store of ExchangeService.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class MessageBody
    {
        public string Text { get; set; }
        public BodyType BodyType { get; set; } = BodyType.HTML;
    }

    public class TextBody
    {
        public string Text { get; set; }
    }

    public class Item
    {
        public Item(ExchangeService oService) { Service = oService; }
        public ExchangeService Service { get; internal set; }
        public ItemId Id { get; internal set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        /// <summary>The plain text of a text body; an HTML body has none here (callers then convert Body).</summary>
        public TextBody TextBody => Body != null && Body.BodyType == BodyType.Text ? new TextBody { Text = Body.Text } : null;
        public DateTime DateTimeCreated { get; internal set; }
        public DateTime LastModifiedTime { get; internal set; }
        public Importance Importance { get; set; } = Importance.Normal;
        public Sensitivity Sensitivity { get; set; }
        public DateTime ReminderDueBy { get; set; }
        public bool IsReminderSet { get; set; }

        /// <summary>Reads the item again from the store.</summary>
        public void Load() => Service.mLoad(this);
        /// <summary>
        /// The property set is ignored; the whole stored item is copied back, where EWS loads only
        /// the named properties.
        /// </summary>
        public void Load(PropertySet oSet) => Service.mLoad(this);
        public void Save(FolderId oFolder) => Service.mSave(this, oFolder);
        /// <summary>
        /// The conflict mode is ignored, and the stored item is replaced whole.
        /// </summary>
        public void Update(ConflictResolutionMode nMode) => Service.mUpdate(this);
        /// <summary>
        /// Every delete mode removes the item from the store outright; nothing goes to Deleted
        /// Items.
        /// </summary>
        public void Delete(DeleteMode nMode) => Service.mDelete(this);

        public bool TryGetProperty<T>(PropertyDefinition oProp, out T oValue)
        {
            object o = oProp.mGet(this);
            if (o is T t) { oValue = t; return true; }
            oValue = default(T);
            return false;
        }

        /// <summary>A copy for the store or a caller: bodies and key lists are not shared.</summary>
        internal virtual Item oCopy()
        {
            Item o = (Item)MemberwiseClone();
            if (Body != null) o.Body = new MessageBody { Text = Body.Text, BodyType = Body.BodyType };
            return o;
        }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService oService) : base(oService) { }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
        public string ICalUid { get; set; }
        public Recurrence Recurrence { get; set; }
        /// <summary>
        /// No invitations are sent; the mode is dropped.
        /// </summary>
        public void Save(FolderId oFolder, SendInvitationsMode nMode) => Save(oFolder);
        public void Update(ConflictResolutionMode nMode, SendInvitationsOrCancellationsMode nSend) => Update(nMode);
    }

    public class Task : Item
    {
        public Task(ExchangeService oService) : base(oService) { }
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public double PercentComplete { get; set; }
        public TaskStatus Status { get; set; }
        public bool IsComplete => Status == TaskStatus.Completed;
    }

    public class CompleteName
    {
        public string Title { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string FullName { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress(string sAddress) { Address = sAddress; }
        public string Address { get; set; }
    }

    public class PhysicalAddressEntry
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string CountryOrRegion { get; set; }
    }

    /// <summary>Keyed entries of a contact (phone numbers, e-mail and postal addresses).</summary>
    public class DictionaryProperty<TKey, TEntry>
    {
        internal Dictionary<TKey, TEntry> moEntries = new Dictionary<TKey, TEntry>();
        public bool Contains(TKey oKey) => moEntries.ContainsKey(oKey);
        public TEntry this[TKey oKey] { get => moEntries[oKey]; set => moEntries[oKey] = value; }
    }

    public class Contact : Item
    {
        public Contact(ExchangeService oService) : base(oService) { }
        public string CompanyName { get; set; }
        public string DisplayName { get; set; }
        public string FileAs { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Department { get; set; }
        public string JobTitle { get; set; }
        public string BusinessHomePage { get; set; }
        public DateTime? Birthday { get; set; }
        /// <summary>
        /// Built from GivenName and Surname on each read, where EWS returns what the server holds.
        /// For example, "Ann" and a null surname give FullName "Ann".
        /// </summary>
        public CompleteName CompleteName => new CompleteName { GivenName = GivenName, Surname = Surname, FullName = ((GivenName + " " + Surname).Trim()) };
        public DictionaryProperty<PhoneNumberKey, string> PhoneNumbers { get; private set; } = new DictionaryProperty<PhoneNumberKey, string>();
        public DictionaryProperty<EmailAddressKey, EmailAddress> EmailAddresses { get; private set; } = new DictionaryProperty<EmailAddressKey, EmailAddress>();
        public DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry> PhysicalAddresses { get; private set; } = new DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry>();

        internal override Item oCopy()
        {
            Contact o = (Contact)base.oCopy();
            o.PhoneNumbers = new DictionaryProperty<PhoneNumberKey, string> { moEntries = new Dictionary<PhoneNumberKey, string>(PhoneNumbers.moEntries) };
            o.EmailAddresses = new DictionaryProperty<EmailAddressKey, EmailAddress> { moEntries = new Dictionary<EmailAddressKey, EmailAddress>(EmailAddresses.moEntries) };
            o.PhysicalAddresses = new DictionaryProperty<PhysicalAddressKey, PhysicalAddressEntry> { moEntries = new Dictionary<PhysicalAddressKey, PhysicalAddressEntry>(PhysicalAddresses.moEntries) };
            return o;
        }
    }
}
