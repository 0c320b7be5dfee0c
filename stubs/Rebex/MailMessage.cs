// Stand-in for Rebex.Mail.MailMessage (Rebex mail library): loads and builds mails with MimeKit, S/MIME by MimeKit's BouncyCastle context.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using Rebex.Mime;
using Rebex.Mime.Headers;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;
using MailAddress = Rebex.Mime.Headers.MailAddress;
using MailAddressCollection = Rebex.Mime.Headers.MailAddressCollection;

namespace Rebex.Mail
{
    public enum MailPriority { Low, Normal, High }

    public class MailSettings
    {
        /// <summary>MimeKit liest Kopfzeilen immer tolerant.</summary>
        public bool IgnoreUnparsableHeaders { get; set; }
        public bool IgnoreUnparsableSignatures { get; set; }
    }

    public class MailSignatureValidity
    {
        internal MailSignatureValidity(bool b) { Valid = b; }
        public bool Valid { get; }
    }

    public class SubjectInfo
    {
        internal SubjectInfo(Certificate o) { Certificate = o; }
        public Certificate Certificate { get; }
    }

    public class SubjectInfoCollection : List<SubjectInfo> { }

    public class MailMessage
    {
        private static readonly string[] masStdHeaders = { "From", "To", "Cc", "Bcc", "Reply-To", "Sender", "Subject", "Date", "Message-Id", "MIME-Version", "Content-Type", "Content-Transfer-Encoding", "Content-Disposition", "X-Priority", "Importance" };
        private MimeEntity moBody;
        private List<X509Certificate2> moSignCerts = new List<X509Certificate2>();
        private List<X509Certificate2> moEncryptCerts = new List<X509Certificate2>();

        public MailSettings Settings { get; } = new MailSettings();
        public MimeHeaderCollection Headers { get; private set; } = new MimeHeaderCollection();
        public MailAddressCollection From { get; private set; } = new MailAddressCollection();
        public MailAddressCollection To { get; private set; } = new MailAddressCollection();
        public MailAddressCollection CC { get; private set; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; private set; } = new MailAddressCollection();
        public MailAddressCollection ReplyTo { get; private set; } = new MailAddressCollection();
        public MailAddress Sender { get; set; }
        public string Subject { get; set; }
        public string BodyText { get; set; }
        public string BodyHtml { get; set; }
        public bool HasBodyText => !string.IsNullOrEmpty(BodyText);
        public bool HasBodyHtml => !string.IsNullOrEmpty(BodyHtml);
        public MailPriority Priority { get; set; } = MailPriority.Normal;
        public MessageId MessageId { get; set; }
        public MailDateTime Date { get; set; }
        public MailDateTime ReceivedDate { get; private set; }
        public Encoding DefaultCharset { get; private set; }
        public List<Attachment> Attachments { get; private set; } = new List<Attachment>();
        public List<AlternateView> AlternateViews { get; private set; } = new List<AlternateView>();
        public List<LinkedResource> Resources { get; private set; } = new List<LinkedResource>();
        public CertificateFinder CertificateFinder { get; set; }
        public SubjectInfoCollection Signers { get; private set; }

        public void Load(string sPath) { using (var o = File.OpenRead(sPath)) Load(o); }
        public void Load(byte[] abMail) => Load(new MemoryStream(abMail));

        public void Load(Stream oStream)
        {
            var m = MimeMessage.Load(oStream);
            Headers = new MimeHeaderCollection();
            foreach (var h in m.Headers) Headers.Add(new MimeHeader(h.Field, Encoding.UTF8.GetString(h.RawValue).Trim(), h.Value));
            From = mAddresses(m.From); To = mAddresses(m.To); CC = mAddresses(m.Cc); Bcc = mAddresses(m.Bcc); ReplyTo = mAddresses(m.ReplyTo);
            Sender = m.Sender == null ? null : new MailAddress(m.Sender.Address, m.Sender.Name);
            Subject = m.Subject;
            MessageId = (MessageId)m.MessageId;
            Date = m.Headers.Contains(HeaderId.Date) ? new MailDateTime(m.Date) : null;
            string sReceived = m.Headers[HeaderId.Received];
            ReceivedDate = sReceived != null && sReceived.Contains(";") && MimeKit.Utils.DateUtils.TryParse(sReceived.Substring(sReceived.LastIndexOf(';') + 1).Trim(), out var dt) ? new MailDateTime(dt) : null;
            Priority = m.XPriority < XMessagePriority.Normal || m.Importance == MessageImportance.High || m.Priority == MessagePriority.Urgent ? MailPriority.High
                : m.XPriority > XMessagePriority.Normal || m.Importance == MessageImportance.Low || m.Priority == MessagePriority.NonUrgent ? MailPriority.Low : MailPriority.Normal;
            moSignCerts.Clear(); moEncryptCerts.Clear();
            moBody = m.Body;
            mParseBody(moBody);
        }

        private static MailAddressCollection mAddresses(InternetAddressList oList)
        {
            var o = new MailAddressCollection();
            foreach (var mb in oList.Mailboxes) o.Add(new MailAddress(mb.Address, mb.Name));
            return o;
        }

        private void mParseBody(MimeEntity oEntity)
        {
            BodyText = BodyHtml = null; DefaultCharset = null;
            Attachments = new List<Attachment>(); AlternateViews = new List<AlternateView>(); Resources = new List<LinkedResource>();
            if (oEntity is MultipartSigned ms) oEntity = ms[0];
            else if (oEntity is ApplicationPkcs7Mime p7)
            {
                if (p7.SecureMimeType != SecureMimeType.SignedData) return;
                using (var ctx = new TemporarySecureMimeContext()) p7.Verify(ctx, out oEntity);
            }
            mWalk(oEntity, null);
        }

        private void mWalk(MimeEntity oEntity, string sParent)
        {
            if (oEntity is Multipart mp) { foreach (var o in mp) mWalk(o, mp.ContentType.MediaSubtype.ToLowerInvariant()); return; }
            if (oEntity is MessagePart msg)
            {
                var oMem = new MemoryStream(); msg.Message?.WriteTo(oMem); oMem.Position = 0;
                var oAtt = new Attachment(oMem, msg.ContentDisposition?.FileName ?? "message.eml", "message/rfc822");
                Attachments.Add(oAtt); return;
            }
            if (!(oEntity is MimePart p)) return;
            if (p is TextPart t && !p.IsAttachment && (t.IsHtml && BodyHtml == null || t.IsPlain && BodyText == null))
            {
                if (t.IsHtml) BodyHtml = t.Text; else BodyText = t.Text;
                if (DefaultCharset == null) DefaultCharset = t.ContentType.CharsetEncoding;
                return;
            }
            AttachmentBase oBase;
            if (sParent == "alternative" && !p.IsAttachment) { var v = new AlternateView(); AlternateViews.Add(v); oBase = v; }
            else if (sParent == "related" && !p.IsAttachment && p.ContentId != null) { var r = new LinkedResource { FileName = p.FileName }; Resources.Add(r); oBase = r; }
            else { var a = new Attachment { FileName = p.FileName }; Attachments.Add(a); oBase = a; }
            oBase.FromMime(p);
        }

        public bool IsSigned => moSignCerts.Count > 0 || moBody is MultipartSigned || moBody is ApplicationPkcs7Mime p && p.SecureMimeType == SecureMimeType.SignedData;
        /// <summary>Inhalt unter einer äußeren multipart/signed-Hülle.</summary>
        private MimeEntity mInner => moBody is MultipartSigned ms ? ms[0] : moBody;
        public bool IsEncrypted => moEncryptCerts.Count > 0 || mInner is ApplicationPkcs7Mime p && p.SecureMimeType == SecureMimeType.EnvelopedData;
        public bool CanDecrypt => IsEncrypted && mDecrypted() != null;

        private static TemporarySecureMimeContext mContext(IEnumerable<X509Certificate2> oCerts)
        {
            var ctx = new TemporarySecureMimeContext();
            foreach (var c in oCerts)
                if (c.HasPrivateKey) ctx.Import(new MemoryStream(c.Export(X509ContentType.Pfx, "")), "");
                else ctx.Import(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(c));
            return ctx;
        }

        private MimeEntity mDecrypted()
        {
            try
            {
                using (var ctx = mContext((CertificateFinder ?? CertificateFinder.Default).Certificates))
                    return ((ApplicationPkcs7Mime)mInner).Decrypt(ctx);
            }
            catch (Exception) { return null; }
        }

        public void Decrypt()
        {
            moBody = mDecrypted() ?? throw new InvalidOperationException("No certificate found to decrypt the message.");
            mParseBody(moBody);
        }

        /// <summary>Prüft Signatur und Zertifikatskette aller Unterzeichner; füllt Signers.</summary>
        public MailSignatureValidity ValidateSignature()
        {
            Signers = new SubjectInfoCollection();
            try
            {
                using (var ctx = new TemporarySecureMimeContext())
                {
                    DigitalSignatureCollection oSigs;
                    if (moBody is MultipartSigned ms) oSigs = ms.Verify(ctx);
                    else oSigs = ((ApplicationPkcs7Mime)moBody).Verify(ctx, out _);
                    bool bValid = oSigs.Count > 0;
                    foreach (var s in oSigs)
                    {
                        if (s.SignerCertificate is SecureMimeDigitalCertificate c) Signers.Add(new SubjectInfo(new Certificate(new X509Certificate2(c.Certificate.GetEncoded()))));
                        try { bValid &= s.Verify(); } catch (DigitalSignatureVerifyException) { bValid = false; }
                    }
                    return new MailSignatureValidity(bValid);
                }
            }
            catch (Exception) when (Settings.IgnoreUnparsableSignatures) { return new MailSignatureValidity(false); }
        }

        public void Sign(Certificate[] aoSigners) => moSignCerts = aoSigners.Select(c => c.Cert).ToList();
        public void Encrypt(IEnumerable<Certificate> oRecipients) => moEncryptCerts = oRecipients.Select(c => c.Cert).ToList();

        /// <summary>Baut die MIME-Nachricht zum Senden (signiert/verschlüsselt, wenn verlangt).</summary>
        internal MimeMessage ToMimeMessage()
        {
            var m = new MimeMessage();
            foreach (var h in Headers)
                if (!masStdHeaders.Contains(h.Name, StringComparer.OrdinalIgnoreCase)) m.Headers.Add(h.Name, h.Raw);
            foreach (var a in From.Items) m.From.Add(a.ToMime());
            foreach (var a in To.Items) m.To.Add(a.ToMime());
            foreach (var a in CC.Items) m.Cc.Add(a.ToMime());
            foreach (var a in Bcc.Items) m.Bcc.Add(a.ToMime());
            foreach (var a in ReplyTo.Items) m.ReplyTo.Add(a.ToMime());
            if (Sender != null) m.Sender = Sender.ToMime();
            m.Subject = Subject ?? "";
            if (MessageId != null) m.MessageId = MessageId.Id;
            if (Date != null) m.Date = Date.Value;
            if (Priority != MailPriority.Normal)
            {
                m.XPriority = Priority == MailPriority.High ? XMessagePriority.High : XMessagePriority.Low;
                m.Importance = Priority == MailPriority.High ? MessageImportance.High : MessageImportance.Low;
            }
            MimeEntity oBody = moBody is ApplicationPkcs7Mime || moBody is MultipartSigned ? moBody : mBuildBody();
            if (moSignCerts.Count > 0 || moEncryptCerts.Count > 0)
                using (var ctx = mContext(moSignCerts.Concat(moEncryptCerts)))
                {
                    // Only the first certificate given to Sign becomes a signer, and the others
                    // are only imported into the context, whereas the Rebex Sign method signs with
                    // each certificate passed.
                    if (moSignCerts.Count > 0) oBody = MultipartSigned.Create(ctx, new CmsSigner(moSignCerts[0]), oBody);
                    if (moEncryptCerts.Count > 0)
                    {
                        var oRecipients = new CmsRecipientCollection();
                        foreach (var c in moEncryptCerts) oRecipients.Add(new CmsRecipient(c));
                        oBody = ApplicationPkcs7Mime.Encrypt(ctx, oRecipients, oBody);
                    }
                }
            m.Body = oBody;
            return m;
        }

        private MimeEntity mBuildBody()
        {
            var lViews = new List<MimeEntity>();
            if (BodyText != null) { var t = new TextPart("plain"); t.SetText(Encoding.UTF8, BodyText); lViews.Add(t); }
            if (BodyHtml != null)
            {
                var t = new TextPart("html"); t.SetText(Encoding.UTF8, BodyHtml);
                if (Resources.Count == 0) lViews.Add(t);
                else { var r = new MultipartRelated { t }; foreach (var o in Resources) r.Add(o.ToMime(o.FileName)); lViews.Add(r); }
            }
            foreach (var v in AlternateViews) lViews.Add(v.ToMime(null));
            if (lViews.Count == 0) { var t = new TextPart("plain"); t.SetText(Encoding.UTF8, ""); lViews.Add(t); }
            MimeEntity oMain = lViews.Count == 1 ? lViews[0] : new MultipartAlternative(lViews.ToArray());
            if (Attachments.Count == 0) return oMain;
            var oMixed = new Multipart("mixed") { oMain };
            foreach (var a in Attachments) oMixed.Add(a.ToMime(a.FileName));
            return oMixed;
        }
    }
}
