using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD220
{
    /// <summary>
    /// Represents a ZUGFeRD 2.2.0 document, as defined in the DIN spec. The tags are specialized towards ZUGFeRD documents and transactions and
    /// <u>must be used exactly as explained in the doc</u>. Any additional / missing tags or attributes or even changes in ordering may break the validity
    /// of the document w.r.t. the schema.
    /// </summary>
    public class Document : ZUGFeRD21.Document
    {
        #region API
        /// <summary>
        /// Constructs a new ZUGFeRD document from the XML string representation with the given encoding.
        /// </summary>
        /// <param name="sContent">XML string representation of a ZUGFeRD document.</param>
        /// <param name="textEncoding">XML Encoding of the document.</param>
        public Document(string sContent, System.Text.Encoding textEncoding)
          : base(sContent, textEncoding)
        {
        }

        /// <summary>
        /// <para>Constructs a ZUGFeRD document from an invoice instance. Depending on how the document is setup, the type code of the document will be set to either
        /// 380 (invoice) or 381 (credit note).
        /// </para>
        /// <para>
        /// <u>The structure and content may vary per user installation, i.e. the construction must be ajusted per installation and is controlled by the values stored in the database.</u>
        /// The exact structure is amongst other things determined by the following database settings.</para>
        /// <para><c>BusinessUnit</c> - Used mostly for seller / buyer information</para>
        /// </summary>
        /// <param name="oClientInfo">Work environment, i.e. database instance.</param>
        /// <param name="oOrder">Invoice from which the ZUGFeRD document is constructed.</param>
        public Document(ClientInfo oClientInfo, SalesOrder oOrder)
          : base(oClientInfo, oOrder)
        {

        }

        /// <shortDesc>Current schema</shortDesc>
        public new int Schema => 7;
        #endregion
    }
}
