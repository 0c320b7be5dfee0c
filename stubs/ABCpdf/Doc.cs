// Stand-in for ABCpdf12 (paid, can't be had): a small PDF writer/reader; HTML is laid out as wrapped plain text in Helvetica.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using WebSupergoo.ABCpdf12.Atoms;
using WebSupergoo.ABCpdf12.Objects;

namespace WebSupergoo.ABCpdf12
{
    public class Doc : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private ObjectSoup mSoup;
        private DictAtom mTrailer;
        private int mlPages, mlFont, mlLayer;
        private readonly Dictionary<string, string> mSettings = new Dictionary<string, string>();
        private readonly Dictionary<int, List<string>> mChains = new Dictionary<int, List<string>>();

        public XRect Rect { get; } = new XRect();
        public XRect MediaBox { get; } = new XRect();
        public XHtmlOptions HtmlOptions { get; } = new XHtmlOptions();
        public XRendering Rendering { get; } = new XRendering();
        public XSaveOptions SaveOptions { get; } = new XSaveOptions();
        public XEncryption Encryption { get; } = new XEncryption();
        public ObjectSoup ObjectSoup => mSoup;
        public int Root => mSoup.RootID;
        public int Page { get; set; }
        public int Layer { get => mlLayer; set => mlLayer = value; }

        public Doc() { Clear(); MediaBox.String = "0 0 612 792"; Rect.String = MediaBox.String; }

        public void Clear()
        {
            mSoup = new ObjectSoup(); mTrailer = new DictAtom(); mChains.Clear(); Page = 0;
            mlPages = AddObject("<</Type /Pages /Kids [] /Count 0>>");
            var oCat = new Catalog { Atom = Atom.FromString("<</Type /Catalog /Pages " + mlPages + " 0 R>>") };
            mSoup.RootID = mSoup.Add(oCat);
            mlFont = 0;
        }

        /// <summary>
        /// Empty in this stub, while ABCpdf's Doc.Dispose releases the resources the document
        /// holds.
        /// </summary>
        public void Dispose() { }

        private ArrayAtom Kids => (ArrayAtom)mSoup[mlPages].Atom.GetItem("Kids");
        public int PageCount => Kids.Items.Count;
        public int PageNumber
        {
            get { return Kids.Items.FindIndex(x => ((RefAtom)x).ID == Page) + 1; }
            set { Page = ((RefAtom)Kids.Items[value - 1]).ID; }
        }

        public int AddPage()
        {
            int lID = AddObject("<</Type /Page /Parent " + mlPages + " 0 R /MediaBox [" + MediaBox.String + "] /Contents [] /Resources <</Font <<>> /XObject <<>>>>>>");
            Kids.Add(new RefAtom(lID)); ((DictAtom)mSoup[mlPages].Atom).Add("Count", new NumAtom(PageCount));
            Page = lID; return lID;
        }

        private DictAtom PageDict { get { if (Page == 0) AddPage(); return (DictAtom)mSoup[Page].Atom; } }
        private ArrayAtom Contents => (ArrayAtom)PageDict.GetItem("Contents");
        public int LayerCount => Page == 0 ? 0 : Contents.Items.Count;

        /// <summary>Adds a content stream to the current page; a Layer past LayerCount puts it beneath the others.</summary>
        private int mlAddContent(string sOps)
        {
            var o = new StreamObject(mSoup); o.SetData(Latin1.GetBytes(sOps));
            if (mlLayer > LayerCount) Contents.Items.Insert(0, new RefAtom(o.ID)); else Contents.Add(new RefAtom(o.ID));
            mlLayer = 0; return o.ID;
        }

        public int AddObject(string s)
        {
            int l = 0; Atom o = Atom.Parse(s, ref l);
            Atom.SkipWhite(s, ref l);
            if (s.Length >= l + 6 && s.Substring(l, 6) == "stream")
            {
                var so = new StreamObject(mSoup) { Atom = o };
                int lStart = s.IndexOf('\n', l) + 1, lEnd = s.LastIndexOf("endstream", StringComparison.Ordinal);
                so.SetRaw(Latin1.GetBytes(lEnd > lStart ? s.Substring(lStart, lEnd - lStart).TrimEnd('\r', '\n') : ""));
                return so.ID;
            }
            return mSoup.Add(new IndirectObject { Atom = o });
        }

        // ---- HTML as text ----
        public int AddImageHtml(string sHtml, bool bPaged, int lBrowserWidth, bool bDisableCache)
        {
            // bPaged, lBrowserWidth and bDisableCache are ignored here. ABCpdf renders the HTML in
            // a browser engine at the given width.
            string s = Regex.Replace(sHtml ?? "", "(?is)<(script|style|head)\\b.*?</\\1>", "");
            s = Regex.Replace(s, "(?i)<br\\s*/?>|</(p|div|tr|h[1-6]|li|table)>", "\n");
            s = Regex.Replace(s, "(?i)</t[dh]>", "  ");
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            var oLines = new List<string>();
            int lMax = Math.Max(10, (int)(Rect.Width / 5.0));
            foreach (string sRaw in s.Replace("\r", "").Split('\n'))
            {
                string sLine = Regex.Replace(sRaw, "[ \\t]+", " ").Trim();
                if (sLine.Length == 0) continue;
                while (sLine.Length > lMax)
                {
                    int lCut = sLine.LastIndexOf(' ', lMax); if (lCut <= 0) lCut = lMax;
                    oLines.Add(sLine.Substring(0, lCut)); sLine = sLine.Substring(lCut).TrimStart();
                }
                oLines.Add(sLine);
            }
            return AddTextChain(oLines);
        }

        public int AddImageUrl(string sUrl, bool bPaged, int lBrowserWidth, bool bDisableCache)
        {
            string sPath = sUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? sUrl.Substring(7) : sUrl;
            return AddImageHtml(File.ReadAllText(sPath), bPaged, lBrowserWidth, bDisableCache);
        }

        private int AddTextChain(List<string> oLines)
        {
            if (mlFont == 0) mlFont = AddObject("<</Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding>>");
            ((DictAtom)PageDict.GetItem("Resources").GetItem("Font")).Add("F1", new RefAtom(mlFont));
            int lFit = Math.Max(1, (int)(Rect.Height / 12.0)), lCount = Math.Min(lFit, oLines.Count);
            var sb = new StringBuilder("BT /F1 10 Tf 12 TL ");
            sb.Append(Num(Rect.Left)).Append(' ').Append(Num(Rect.Top - 10)).Append(" Td ");
            for (int i = 0; i < lCount; i++) { new StringAtom(oLines[i]).Write(sb); sb.Append(" Tj T* "); }
            sb.Append("ET");
            int lID = mlAddContent(sb.ToString());
            mChains[lID] = oLines.GetRange(lCount, oLines.Count - lCount);
            return lID;
        }

        /// <summary>True while text of the chain did not fit yet.</summary>
        public bool Chainable(int lID) => mChains.TryGetValue(lID, out var o) && o.Count > 0;
        public int AddImageToChain(int lID) => AddTextChain(mChains[lID]);

        /// <summary>Joins the layers of the current page into one content stream.</summary>
        public void Flatten()
        {
            if (Page == 0 || LayerCount < 2) return;
            var sb = new StringBuilder();
            foreach (RefAtom r in Contents.Items) sb.Append(Latin1.GetString(Data((StreamObject)mSoup[r.ID]))).Append('\n');
            Contents.Items.Clear(); mlAddContent(sb.ToString());
        }

        private static byte[] Data(StreamObject o) { o.Decompress(); return o.GetData(); }

        public int FrameRect() => mlAddContent(Num(Rect.Left) + " " + Num(Rect.Bottom) + " " + Num(Rect.Width) + " " + Num(Rect.Height) + " re S");

        public int AddImageObject(XImage oImg, bool bTransparent)
        {
            var o = new StreamObject(mSoup);
            o.Atom = Atom.FromString("<</Type /XObject /Subtype /Image /Width " + oImg.Width + " /Height " + oImg.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode>>");
            o.SetRaw(oImg.Jpeg);
            return AddImageCopy(o.ID);
        }

        /// <summary>Draws an image object already in the document into the rect of the current page.</summary>
        public int AddImageCopy(int lImageID)
        {
            ((DictAtom)PageDict.GetItem("Resources").GetItem("XObject")).Add("Im" + lImageID, new RefAtom(lImageID));
            mlAddContent("q " + Num(Rect.Width) + " 0 0 " + Num(Rect.Height) + " " + Num(Rect.Left) + " " + Num(Rect.Bottom) + " cm /Im" + lImageID + " Do Q");
            return lImageID;
        }

        /// <summary>Adds a (not embedded) TrueType font reference and returns its ID.</summary>
        public int EmbedFont(string sName, LanguageType nLanguage, bool bVertical, bool bUnicode, bool bSubset) =>
            AddObject("<</Type /Font /Subtype /TrueType /BaseFont /" + sName.Replace(" ", "") + " /Encoding /WinAnsiEncoding>>");

        private static string Num(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

        // ---- object access by path: "/Key*[n]/Sub:Type" ----
        private Atom AtomOf(int lID) => lID == -1 ? mTrailer : mSoup[lID]?.Atom;
        private Atom Resolve(Atom o) => o is RefAtom r ? mSoup[r.ID]?.Atom : o;

        private static List<string> Tokens(string sPath, out string sType)
        {
            sType = ""; int l = sPath.LastIndexOf(':');
            if (l >= 0) { sType = sPath.Substring(l + 1); sPath = sPath.Substring(0, l); }
            var o = new List<string>();
            foreach (Match m in Regex.Matches(sPath, "/[^/\\[\\]*]+|\\[-?\\d*\\]")) o.Add(m.Value);
            return o;
        }

        public string GetInfo(int lID, string sPath)
        {
            if (!sPath.StartsWith("/"))
            {
                if (sPath == "Compress") (mSoup[lID] as StreamObject)?.Compress();
                if (sPath == "License") return XSettings.msLicense;
                return mSettings.TryGetValue(sPath, out string s) ? s : "";
            }
            Atom o = AtomOf(lID); var oToks = Tokens(sPath, out string sType);
            foreach (string sTok in oToks)
            {
                o = Resolve(o);
                if (sTok[0] == '/') o = o?.GetItem(sTok.Substring(1));
                else { var a = o as ArrayAtom; int i = sTok.Length > 2 ? int.Parse(sTok.Trim('[', ']')) : -1; if (a == null || i >= a.Items.Count || a.Items.Count + i < 0) return ""; o = a.Items[i < 0 ? a.Items.Count + i : i]; }
                if (o == null) return "";
            }
            switch (sType)
            {
                case "Count": o = Resolve(o); return (o is ArrayAtom oa ? oa.Items.Count : o is DictAtom od ? od.Items.Count : 0).ToString();
                case "Ref": return o is RefAtom r ? r.ID.ToString() : "";
                case "Text": case "Name": return o is StringAtom st ? st.Text : o is NameAtom n ? n.Text : o.ToString();
                default: return o.ToString();
            }
        }

        public int GetInfoInt(int lID, string sPath) => int.TryParse(GetInfo(lID, sPath), out int l) ? l : 0;

        public void SetInfo(int lID, string sPath, object vntValue)
        {
            string sValue = vntValue is DateTime dt ? "D:" + dt.ToString("yyyyMMddHHmmss") : Convert.ToString(vntValue, CultureInfo.InvariantCulture);
            if (!sPath.StartsWith("/")) { mSettings[sPath] = sValue; return; }
            var oToks = Tokens(sPath, out string sType);
            Atom o = AtomOf(lID);
            for (int k = 0; k < oToks.Count - 1; k++)
            {
                o = Resolve(o); string sTok = oToks[k];
                Atom oNew() => oToks[k + 1][0] == '[' ? new ArrayAtom() : (Atom)new DictAtom();
                if (sTok[0] == '/')
                {
                    var d = (DictAtom)o; var c = d.GetItem(sTok.Substring(1));
                    if (c == null) d.Add(sTok.Substring(1), c = oNew());
                    o = c;
                }
                else
                {
                    var a = (ArrayAtom)o; int i = Idx(a, sTok);
                    if (i >= a.Items.Count) a.Add(oNew());
                    o = a.Items[Math.Min(i, a.Items.Count - 1)];
                }
            }
            o = Resolve(o); string sLast = oToks[oToks.Count - 1];
            Atom oVal = sType == "Text" ? new StringAtom(sValue) : sType == "Name" ? new NameAtom(sValue) : sType == "Num" ? new NumAtom(double.Parse(sValue, CultureInfo.InvariantCulture))
                : sType == "Ref" ? new RefAtom(int.Parse(sValue)) : sType == "Del" ? null : Atom.FromString(sValue);
            if (sLast[0] == '/')
            {
                var d = (DictAtom)o;
                if (oVal == null) d.Remove(sLast.Substring(1)); else d.Add(sLast.Substring(1), oVal);
            }
            else
            {
                var a = (ArrayAtom)o; int i = Idx(a, sLast);
                if (oVal == null) { if (i < a.Items.Count) a.Items.RemoveAt(i); }
                else a.Items.Insert(Math.Min(i, a.Items.Count), oVal);
            }
        }

        private static int Idx(ArrayAtom a, string sTok)
        {
            if (sTok == "[]") return a.Items.Count;
            int i = int.Parse(sTok.Trim('[', ']')); return i < 0 ? a.Items.Count + i : i;
        }

        // ---- save and read ----
        public byte[] GetData()
        {
            var ms = new MemoryStream(); Save(ms); return ms.ToArray();
        }

        public void Save(string sPath) { using (var f = File.Create(sPath)) Save(f); }

        public void Save(Stream oStream)
        {
            // The Encryption and SaveOptions settings are never read in this stub, while ABCpdf
            // applies them when saving.
            int lVersion = mSoup.Catalog.Version > 0 ? mSoup.Catalog.Version : 4;
            var oOffsets = new long[mSoup.Count];
            var ms = new MemoryStream();
            void W(string s) { var b = Latin1.GetBytes(s); ms.Write(b, 0, b.Length); }
            W("%PDF-1." + lVersion + "\n%\u00e2\u00e3\u00cf\u00d3\n");
            for (int i = 1; i < mSoup.Count; i++)
            {
                var o = mSoup[i]; if (o == null || !o.Alive) continue;
                oOffsets[i] = ms.Position;
                if (o is StreamObject so)
                {
                    ((DictAtom)so.Atom).Add("Length", new NumAtom(so.GetData().Length));
                    W(i + " 0 obj\n" + so.Atom + "\nstream\n"); ms.Write(so.GetData(), 0, so.GetData().Length); W("\nendstream\nendobj\n");
                }
                else W(i + " 0 obj\n" + o.Atom + "\nendobj\n");
            }
            long lXref = ms.Position;
            var sb = new StringBuilder("xref\n0 " + mSoup.Count + "\n0000000000 65535 f \n");
            for (int i = 1; i < mSoup.Count; i++) sb.Append(oOffsets[i] > 0 ? oOffsets[i].ToString("0000000000") + " 00000 n \n" : "0000000000 65535 f \n");
            mTrailer.Add("Size", new NumAtom(mSoup.Count)); mTrailer.Add("Root", new RefAtom(Root));
            W(sb + "trailer\n" + mTrailer + "\nstartxref\n" + lXref + "\n%%EOF\n");
            ms.Position = 0; ms.CopyTo(oStream);
        }

        public void Read(string sPath) => Read(File.ReadAllBytes(sPath));
        public void Read(Stream oStream) { var ms = new MemoryStream(); oStream.CopyTo(ms); Read(ms.ToArray()); }

        /// <summary>Reads a PDF with a classic xref table (no object streams).</summary>
        public void Read(byte[] oData)
        {
            string s = Latin1.GetString(oData);
            mSoup = new ObjectSoup(); mChains.Clear(); Page = 0; mlFont = 0;
            foreach (Match m in Regex.Matches(s, "(?<![0-9])(\\d+)\\s+\\d+\\s+obj\\b"))
            {
                int l = m.Index + m.Length; Atom o = Atom.Parse(s, ref l); Atom.SkipWhite(s, ref l);
                IndirectObject oObj;
                if (string.CompareOrdinal(s, l, "stream", 0, 6) == 0)
                {
                    l += 6; if (s[l] == '\r') l++; if (s[l] == '\n') l++;
                    int lLen = (int)((NumAtom)o.GetItem("Length")).Real;
                    var so = new StreamObject(); so.Atom = o; so.SetRaw(Latin1.GetBytes(s.Substring(l, lLen))); oObj = so;
                }
                else oObj = o.GetItem("Type") is NameAtom n && n.Text == "Catalog" ? new Catalog { Atom = o } : new IndirectObject { Atom = o };
                mSoup.Set(int.Parse(m.Groups[1].Value), oObj);
            }
            int lTr = s.LastIndexOf("trailer", StringComparison.Ordinal) + 7;
            mTrailer = (DictAtom)Atom.Parse(s, ref lTr);
            mSoup.RootID = ((RefAtom)mTrailer.GetItem("Root")).ID;
            mlPages = ((RefAtom)mSoup.Catalog.Atom.GetItem("Pages")).ID;
            var oLeaves = new List<Atom>(); mCollectPages(mlPages, oLeaves);
            foreach (RefAtom r in oLeaves) ((DictAtom)mSoup[r.ID].Atom).Add("Parent", new RefAtom(mlPages));
            var oPages = (DictAtom)mSoup[mlPages].Atom; var oKids = new ArrayAtom(); oKids.Items.AddRange(oLeaves);
            oPages.Add("Kids", oKids); oPages.Add("Count", new NumAtom(oLeaves.Count));
            if (PageCount > 0) PageNumber = 1;
        }

        private void mCollectPages(int lID, List<Atom> oLeaves)
        {
            var d = mSoup[lID].Atom;
            if (d.GetItem("Kids") is ArrayAtom a) { foreach (RefAtom r in a.Items) mCollectPages(r.ID, oLeaves); }
            else oLeaves.Add(new RefAtom(lID));
        }

        /// <summary>Appends the pages (and all objects) of another document.</summary>
        public void Append(Doc oOther)
        {
            var oMap = new Dictionary<int, int>();
            for (int i = 1; i < oOther.mSoup.Count; i++) if (oOther.mSoup[i] != null) oMap[i] = mSoup.Count + oMap.Count;
            foreach (var kv in oMap)
            {
                var oSrc = oOther.mSoup[kv.Key];
                IndirectObject oNew;
                if (oSrc is StreamObject ss) { var so = new StreamObject(); so.SetRaw(ss.GetData()); oNew = so; } else oNew = new IndirectObject();
                oNew.Atom = Copy(oSrc.Atom, oMap);
                mSoup.Set(kv.Value, oNew);
            }
            foreach (RefAtom r in oOther.Kids.Items)
            {
                ((DictAtom)mSoup[oMap[r.ID]].Atom).Add("Parent", new RefAtom(mlPages));
                Kids.Add(new RefAtom(oMap[r.ID]));
            }
            ((DictAtom)mSoup[mlPages].Atom).Add("Count", new NumAtom(PageCount));
        }

        private static Atom Copy(Atom o, Dictionary<int, int> oMap) => Atom.FromString(Regex.Replace(o.ToString(), "(?<![0-9.])(\\d+) 0 R", m => (oMap.TryGetValue(int.Parse(m.Groups[1].Value), out int l) ? l : 0) + " 0 R"));
    }
}
