// Stand-in for ABCpdf12 (paid, can't be had): size reduction and PDF/A marking.
using System.Collections.Generic;
using System.IO;
using WebSupergoo.ABCpdf12.Atoms;
using WebSupergoo.ABCpdf12.Objects;

namespace WebSupergoo.ABCpdf12.Operations
{
    public enum PdfConformance { PdfA1A = 1, PdfA1B = 2, PdfA2A = 3, PdfA2B = 4, PdfA2U = 5, PdfA3A = 6, PdfA3B = 7, PdfA3U = 8 }

    public class ReduceSizeOperation
    {
        private readonly Doc moDoc;
        public ReduceSizeOperation(Doc oDoc) { moDoc = oDoc; }
        /// <summary>
        /// ColorImageQuality and GrayImageQuality are only stored, and Compact ignores its
        /// argument: this stub only Flate-compresses unfiltered streams, while in ABCpdf these
        /// qualities drive JPEG recompression of images during size reduction.
        /// </summary>
        public int ColorImageQuality { get; set; }
        public int GrayImageQuality { get; set; }
        /// <summary>Flate-compresses every stream not yet filtered.</summary>
        public void Compact(bool bRemoveUnused)
        {
            for (int i = 1; i < moDoc.ObjectSoup.Count; i++)
                if (moDoc.ObjectSoup[i] is StreamObject o && o.Atom.GetItem("Filter") == null) o.Compress();
        }
    }

    /// <summary>Marks the document as PDF/A of the given level in its XMP metadata (no conversion of content).</summary>
    public class PdfConformityOperation
    {
        public PdfConformance Conformance { get; set; }
        public List<string> Errors { get; } = new List<string>();

        public byte[] GetData(Doc oDoc) { mMark(oDoc); return oDoc.GetData(); }
        public void Save(Doc oDoc, string sPath) => File.WriteAllBytes(sPath, GetData(oDoc));

        private void mMark(Doc oDoc)
        {
            string s = Conformance.ToString();
            string sXmp = "<?xpacket begin='' id='W5M0MpCehiHzreSzNTczkc9d'?><x:xmpmeta xmlns:x='adobe:ns:meta/'><rdf:RDF xmlns:rdf='http://www.w3.org/1999/02/22-rdf-syntax-ns#'>" +
                "<rdf:Description rdf:about='' xmlns:pdfaid='http://www.aiim.org/pdfa/ns/id/' pdfaid:part=\"" + s[4] + "\" pdfaid:conformance=\"" + s[5] + "\"/></rdf:RDF></x:xmpmeta><?xpacket end='w'?>";
            var oCat = oDoc.ObjectSoup.Catalog;
            var oMeta = oCat.ResolveObj(oCat.Atom.GetItem("Metadata")) as StreamObject;
            if (oMeta == null)
            {
                oMeta = new StreamObject(oDoc.ObjectSoup);
                ((DictAtom)oMeta.Atom).Add("Type", new NameAtom("Metadata")); ((DictAtom)oMeta.Atom).Add("Subtype", new NameAtom("XML"));
                ((DictAtom)oCat.Atom).Add("Metadata", new RefAtom(oMeta));
            }
            oMeta.SetText(sXmp);
        }
    }
}
