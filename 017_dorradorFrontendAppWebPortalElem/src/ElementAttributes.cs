using System;

namespace dorrador.FrontendApp.WebPortal.Base
{
    /// <summary>Describes a portal element class: category, name, description text, label and sort order.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ElementAttributes : Attribute
    {
        public string sCateg { get; set; }
        public string sName { get; set; }
        public string sDescTS { get; set; }
        public int lLabelID { get; set; }
        public int lSortOrder { get; set; }
    }
}
