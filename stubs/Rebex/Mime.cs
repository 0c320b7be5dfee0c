// Stand-in for Rebex.Mime / Rebex.Mime.Headers (Rebex mail library): headers, addresses, IDs, content types; parsing by MimeKit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rebex.Mime
{
    public enum TransferEncoding { SevenBit, EightBit, Binary, QuotedPrintable, Base64, UUEncode }

    /// <summary>Ein Kopfeintrag; Raw ist der Text wie im Mail, Value der dekodierte Wert.</summary>
    public class MimeHeader
    {
        /// <summary>
        /// Without oValue, Value is just the raw header text, whereas Rebex gives a decoded, typed
        /// value there.
        /// </summary>
        public MimeHeader(string sName, string sRaw, object oValue = null) { Name = sName; Raw = sRaw; Value = oValue ?? sRaw; }
        public string Name { get; }
        public string Raw { get; }
        public object Value { get; }
        public override string ToString() => Name + ": " + Raw;
    }

    public class MimeHeaderCollection : IEnumerable<MimeHeader>
    {
        private readonly List<MimeHeader> moList = new List<MimeHeader>();
        public MimeHeader this[string sName] => moList.FirstOrDefault(o => string.Equals(o.Name, sName, StringComparison.OrdinalIgnoreCase));
        public void Add(string sName, string sValue) => moList.Add(new MimeHeader(sName, sValue));
        internal void Add(MimeHeader oHeader) => moList.Add(oHeader);
        public IEnumerator<MimeHeader> GetEnumerator() => moList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => moList.GetEnumerator();
    }
}

namespace Rebex.Mime.Headers
{
    public class MessageId
    {
        /// <summary>Neue, weltweit eindeutige ID.</summary>
        public MessageId() { Id = MimeKit.Utils.MimeUtils.GenerateMessageId(); }
        private MessageId(string sId) { Id = sId; }
        public string Id { get; }
        public static explicit operator MessageId(string sId) => sId == null ? null : new MessageId(sId.Trim().TrimStart('<').TrimEnd('>'));
    }

    public class MailDateTime
    {
        public MailDateTime(DateTime dt) { Value = dt.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Local)) : new DateTimeOffset(dt); }
        internal MailDateTime(DateTimeOffset dt) { Value = dt; }
        internal DateTimeOffset Value { get; }
        public DateTime LocalTime => Value.LocalDateTime;
    }

    public class MailAddress
    {
        /// <summary>Liest "Name &lt;adresse&gt;" oder eine reine Adresse; wirft bei ungültiger Adresse.</summary>
        public MailAddress(string sAddress)
        {
            var o = MimeKit.MailboxAddress.Parse(sAddress);
            Address = o.Address; DisplayName = o.Name ?? "";
        }
        public MailAddress(string sAddress, string sDisplayName)
        {
            Address = MimeKit.MailboxAddress.Parse(sAddress).Address;
            DisplayName = sDisplayName ?? "";
        }
        public string Address { get; }
        public string DisplayName { get; }
        internal MimeKit.MailboxAddress ToMime() => new MimeKit.MailboxAddress(DisplayName, Address);
        public override string ToString() => ToMime().ToString(true);
    }

    public class MailAddressCollection : IEnumerable
    {
        private readonly List<MailAddress> moList = new List<MailAddress>();
        public int Count => moList.Count;
        public MailAddress this[int i] => moList[i];
        public void Add(MailAddress oAddress) => moList.Add(oAddress);
        internal IEnumerable<MailAddress> Items => moList;
        public IEnumerator GetEnumerator() => moList.GetEnumerator();
        public override string ToString() => string.Join(", ", moList);
    }

    public class ContentType
    {
        public ContentType(string sMediaType) { MediaType = sMediaType; }
        public string MediaType { get; }
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string CharSet { get => Parameters.TryGetValue("charset", out var s) ? s : null; set => Parameters["charset"] = value; }
        public string Boundary => Parameters.TryGetValue("boundary", out var s) ? s : null;
    }

    public class ContentDisposition
    {
        public string Disposition { get; set; } = "attachment";
        public string FileName { get; set; }
        public bool Inline { get => Disposition == "inline"; set => Disposition = value ? "inline" : "attachment"; }
    }
}
