/*
 * Describes a webshop product document. The scalar values are kept under string keys through the
 * inherited mS, mB, mL and mSet helpers, and the Attributes list is an ordinary auto-property that
 * starts empty. Each property uses its own name as its key, so changing a key string changes what
 * is read and written, even if the property name stays the same.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class WebshopProductDocument : DataObject
    {
        /// <summary>
        /// Not stored through mSet, so this list is held apart from the keyed scalar values.
        /// </summary>
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public string BinaryData { get => mS("BinaryData"); set => mSet("BinaryData", value); }
        public bool Detail { get => mB("Detail"); set => mSet("Detail", value); }
        public string DirectDocumentURL { get => mS("DirectDocumentURL"); set => mSet("DirectDocumentURL", value); }
        public string DocumentDesc { get => mS("DocumentDesc"); set => mSet("DocumentDesc", value); }
        public int DocumentID { get => mL("DocumentID"); set => mSet("DocumentID", value); }
        public string DocumentTypeDesc { get => mS("DocumentTypeDesc"); set => mSet("DocumentTypeDesc", value); }
        public int ImageHeight { get => mL("ImageHeight"); set => mSet("ImageHeight", value); }
        public int ImageWidth { get => mL("ImageWidth"); set => mSet("ImageWidth", value); }
        public bool Master { get => mB("Master"); set => mSet("Master", value); }
        public int PosID { get => mL("PosID"); set => mSet("PosID", value); }
    }
}
