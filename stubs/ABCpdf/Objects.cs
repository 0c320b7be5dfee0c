// Stand-in for ABCpdf12 (paid, can't be had): the numbered objects of a PDF and their store.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using WebSupergoo.ABCpdf12.Atoms;

namespace WebSupergoo.ABCpdf12.Objects
{
    public class IndirectObject
    {
        public int ID { get; internal set; }
        public Atom Atom { get; set; }
        public bool Alive => Atom != null;
        /// <summary>PDF minor version written in the header (catalog only).</summary>
        public int Version { get; set; }
        internal ObjectSoup Soup;
        public IndirectObject ResolveObj(Atom o) => o is RefAtom r ? Soup[r.ID] : null;
    }

    public class Catalog : IndirectObject { }

    public class StreamObject : IndirectObject
    {
        private byte[] mData = new byte[0];
        public StreamObject(ObjectSoup oSoup) { Atom = new DictAtom(); oSoup.Add(this); }
        internal StreamObject() { }
        private DictAtom Dict => (DictAtom)Atom;
        /// <summary>
        /// Only a Filter that is the single name FlateDecode counts as compressed here. A stream
        /// with a Filter array or with another filter reads as uncompressed, so Decompress returns
        /// true and leaves its data unchanged. ABCpdf also decodes the other standard PDF filters.
        /// </summary>
        public bool Compressed => Dict.GetItem("Filter") is NameAtom n && n.Text == "FlateDecode";
        public byte[] GetData() => mData;
        public void SetData(byte[] b) { mData = b; Dict.Remove("Filter"); }
        public string GetText() => Encoding.UTF8.GetString(mData);
        public void SetText(string s) => SetData(Encoding.UTF8.GetBytes(s));
        internal void SetRaw(byte[] b) => mData = b;

        /// <summary>Flate (zlib) compression of the data.</summary>
        public bool Compress()
        {
            if (Compressed) return true;
            var ms = new MemoryStream(); ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true)) z.Write(mData, 0, mData.Length);
            uint a = 1, b = 0; foreach (byte x in mData) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint lAdler = (b << 16) | a; for (int i = 3; i >= 0; i--) ms.WriteByte((byte)(lAdler >> (8 * i)));
            mData = ms.ToArray(); Dict.Add("Filter", new NameAtom("FlateDecode")); return true;
        }

        public bool Decompress()
        {
            if (!Compressed) return true;
            try
            {
                var ms = new MemoryStream();
                using (var z = new DeflateStream(new MemoryStream(mData, 2, mData.Length - 2), CompressionMode.Decompress)) z.CopyTo(ms);
                mData = ms.ToArray(); Dict.Remove("Filter"); return true;
            }
            catch (InvalidDataException) { return false; }
        }
    }

    /// <summary>All objects of a document by ID (index 0 is unused).</summary>
    public class ObjectSoup
    {
        private readonly List<IndirectObject> mList = new List<IndirectObject> { null };
        internal int RootID;
        public int Count => mList.Count;
        public IndirectObject this[int lID] => lID > 0 && lID < mList.Count ? mList[lID] : null;
        public Catalog Catalog => this[RootID] as Catalog;
        internal int Add(IndirectObject o) { o.ID = mList.Count; o.Soup = this; mList.Add(o); return o.ID; }
        internal void Set(int lID, IndirectObject o) { while (mList.Count <= lID) mList.Add(null); o.ID = lID; o.Soup = this; mList[lID] = o; }
    }
}
