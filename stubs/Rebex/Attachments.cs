// Stand-in for the Rebex.Mail attachment types (Rebex mail library): content held in memory, MIME parts built by MimeKit.
using System;
using System.IO;
using System.Text;
using Rebex.Mime;
using Rebex.Mime.Headers;

namespace Rebex.Mail
{
    public abstract class AttachmentBase
    {
        internal byte[] mabContent = new byte[0];
        public ContentType ContentType { get; private set; } = new ContentType("application/octet-stream");
        public ContentDisposition ContentDisposition { get; } = new ContentDisposition();
        public TransferEncoding TransferEncoding { get; set; } = TransferEncoding.Base64;
        public MessageId ContentId { get; set; }
        public string MediaType => ContentType.MediaType;
        public Encoding Charset { get { try { return ContentType.CharSet == null ? null : Encoding.GetEncoding(ContentType.CharSet); } catch (ArgumentException) { return null; } } }
        /// <summary>Textinhalt (nur bei text/*).</summary>
        public string ContentString => MediaType != null && MediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ? (Charset ?? Encoding.UTF8).GetString(mabContent) : null;
        public Stream GetContentStream() => new MemoryStream(mabContent, false);

        public void SetContent(Stream oStream, string sMediaType)
        {
            var oMem = new MemoryStream();
            oStream.CopyTo(oMem);
            mabContent = oMem.ToArray();
            ContentType = new ContentType(sMediaType);
        }

        internal MimeKit.MimePart ToMime(string sFileName)
        {
            var oPart = new MimeKit.MimePart(MimeKit.ContentType.Parse(MediaType));
            foreach (var kv in ContentType.Parameters) oPart.ContentType.Parameters[kv.Key] = kv.Value;
            oPart.Content = new MimeKit.MimeContent(new MemoryStream(mabContent));
            oPart.ContentTransferEncoding = (MimeKit.ContentEncoding)Enum.Parse(typeof(MimeKit.ContentEncoding), TransferEncoding.ToString());
            if (ContentId != null) oPart.ContentId = ContentId.Id;
            if (sFileName != null || ContentDisposition.FileName != null)
                oPart.ContentDisposition = new MimeKit.ContentDisposition(ContentDisposition.Disposition) { FileName = ContentDisposition.FileName ?? sFileName };
            return oPart;
        }

        internal void FromMime(MimeKit.MimePart oPart)
        {
            var oMem = new MemoryStream();
            oPart.Content?.DecodeTo(oMem);
            mabContent = oMem.ToArray();
            ContentType = new ContentType(oPart.ContentType.MimeType.ToLowerInvariant());
            foreach (var p in oPart.ContentType.Parameters) ContentType.Parameters[p.Name] = p.Value;
            if (oPart.ContentDisposition != null) { ContentDisposition.Disposition = oPart.ContentDisposition.Disposition; ContentDisposition.FileName = oPart.ContentDisposition.FileName; }
            TransferEncoding = oPart.ContentTransferEncoding == MimeKit.ContentEncoding.Default ? TransferEncoding.SevenBit : (TransferEncoding)Enum.Parse(typeof(TransferEncoding), oPart.ContentTransferEncoding.ToString());
            if (!string.IsNullOrEmpty(oPart.ContentId)) ContentId = (MessageId)oPart.ContentId;
        }
    }

    public class Attachment : AttachmentBase
    {
        internal Attachment() { }
        public Attachment(Stream oStream, string sFileName) : this(oStream, sFileName, MimeKit.MimeTypes.GetMimeType(sFileName)) { }
        public Attachment(Stream oStream, string sFileName, string sMediaType)
        {
            SetContent(oStream, sMediaType);
            FileName = sFileName;
            ContentDisposition.FileName = sFileName;
        }
        public string FileName { get; internal set; }
    }

    public class AlternateView : AttachmentBase
    {
        public AlternateView() { TransferEncoding = TransferEncoding.QuotedPrintable; }
    }

    public class LinkedResource : AttachmentBase
    {
        public string FileName { get; internal set; }
    }
}
