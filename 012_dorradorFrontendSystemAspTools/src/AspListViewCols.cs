using System;
using System.Collections;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.FrontendSystem.AspTools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// One list-view column; every setting is a public field read directly by the list view and by
    /// AspListViewFilter, so changing a default here changes rendering and filtering together.
    /// </summary>
    public class AspListViewCol
    {
        /// <summary>
        /// Key under which AspListViewCols stores the column, and the ID an AspListViewFilter uses
        /// to find its column; sClause also falls back to it as the SQL field name.
        /// </summary>
        public string sID;
        public string sText;
        public string sTranslatedText;
        public string sSettingText;
        public string sSettingID;
        public string sWidth;
        public string sCtlWidth;
        public string sCtlHeight;
        public wfEnumAligns lAlign;
        public string sVerticalAlign;
        public string sPaddingTop;
        public string sPaddingBottom;
        public string sPaddingLeft;
        public string sPaddingRight;
        /// <summary>
        /// Kind of cell; bHasEntityInput scans for wfColTypeEntityInput, and SetDefaultButton
        /// switches it to wfColTypeButton.
        /// </summary>
        public wfEnumAspListViewColTypes lType;
        public DataTypeFunctions.wfEnumDataTypes lDataType;
        /// <summary>
        /// In filters, a memo column skips the "= ''" empty test, uses Like for equality and wraps
        /// ordered comparisons in CONVERT(nvarchar(max), ...).
        /// </summary>
        public bool bMemoText;
        public string sFormat;
        public bool bOrder;
        public bool bFilter;
        public bool bHidden;
        public bool bTabStop;
        public bool bStopClickEvent;
        public string sContextMenuName;
        public bool bEntityContextMenu;
        public string sEntity;
        public string sLinkCol;
        public string sAddClause;
        public string sUserFilter;
        public int lEntityDescType;
        public string sComboSrc;
        public string sComboData;
        public int lLine;
        public int lColSpan;
        public int lMaxLength;
        public bool bClip;
        public bool bNoNull;
        public bool bNoNullBut0;
        public bool bOptional;
        public bool bFillEmptyText;
        public bool bNoPrint;
        public bool bHtml;
        public bool bDisabled;
        public bool bSpellcheck;
        public bool bNoBr;
        public bool bSmallButton;
        public bool bInputButtons;
        public string sButtonImage;
        public string sToolTip;
        public string sTranslatedToolTip;
        /// <summary>
        /// SQL field name used by AspListViewFilter.sClause instead of sID when the caller passes
        /// no field name.
        /// </summary>
        public string sFilterFieldName;
        public string sUserData;
        public string sFilterEntity;
        /// <summary>
        /// Read by the select and multi-select filter builders as an int: 0 compares the raw value,
        /// 1 uses the index description of sFilterEntity, and any other value uses the record
        /// description.
        /// </summary>
        public wfEnumFilterFieldSelectTypes lFilterFieldSelectType;
        public bool bIgnoreAddClauseOnEntityDesc;
        public bool bCreateInputExt;
        public string sAddStyle;
        public string sAddTDStyle;
        internal int lRowIndex;
        internal int lRowIndexEntity;

        public AspListViewCol()
        {
            bSpellcheck = false;
            bInputButtons = false;
            lAlign = wfEnumAligns.wfAlignLeft;
            lType = wfEnumAspListViewColTypes.wfColTypeText;
            lDataType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeString;
            bTabStop = true;
            lRowIndex = 0;
        }

        /// <summary>
        /// The parameter shadows the lType field, which is why the field is written through
        /// this.lType; the column becomes a 20px, centered, non-printing button with no caption.
        /// </summary>
        public void SetDefaultButton(wfEnumAspListViewButtonTypes lType)
        {
            this.lType = wfEnumAspListViewColTypes.wfColTypeButton;
            sText = "";
            sTranslatedText = "";
            lAlign = wfEnumAligns.wfAlignCenter;
            sWidth = "20px";
            bNoPrint = true;
            // Each case sets the settings text, the button image (a short symbol or an image file
            // name) and the tooltip; wfButtonEntity sets only the image, and an unlisted type
            // keeps the generic button settings from above.
            switch (lType)
            {
                case wfEnumAspListViewButtonTypes.wfButtonDelete:
                    this.sSettingText = "Löschen";
                    sButtonImage = "x";
                    sToolTip = "Löschen";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonDetails:
                    this.sSettingText = "Details";
                    sButtonImage = "...";
                    sToolTip = "Details";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonAppointment:
                    this.sSettingText = "Termin";
                    sButtonImage = "image_AppointmentNew.gif";
                    sToolTip = "Termin";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonEMail:
                    this.sSettingText = "E-Mail";
                    sButtonImage = "image_MailNew.gif";
                    sToolTip = "E-Mail";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonSalesContact:
                    this.sSettingText = "Kontakt";
                    sButtonImage = "image_SalesContactNew.gif";
                    sToolTip = "Kontakt";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonTask:
                    this.sSettingText = "Aufgabe";
                    sButtonImage = "image_TaskNew.gif";
                    sToolTip = "Aufgabe";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonClipboard:
                    this.sSettingText = "Zwischenablage";
                    sButtonImage = "image_Clipboard.gif";
                    sToolTip = "Zwischenablage";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonSearch:
                    this.sSettingText = "Suche";
                    sButtonImage = "image_Search.gif";
                    sToolTip = "Suche";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonNew:
                    this.sSettingText = "Neu";
                    sButtonImage = "image_New.gif";
                    sToolTip = "Neu";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonInfo:
                    this.sSettingText = "Info";
                    sButtonImage = "image_Info.gif";
                    sToolTip = "Info";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonChoose:
                    this.sSettingText = "Auswahl";
                    sButtonImage = "image_Choose.gif";
                    sToolTip = "Auswahl";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonEntity:
                    sButtonImage = "!";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonUp:
                    this.sSettingText = "Nach oben";
                    sButtonImage = "up";
                    sToolTip = "Nach oben";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonDown:
                    this.sSettingText = "Nach unten";
                    sButtonImage = "down";
                    sToolTip = "Nach unten";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonSalesOrder:
                    this.sSettingText = "Beleg";
                    sButtonImage = "image_CreatePurchaseOrder.png";
                    sToolTip = "Beleg";
                    break;
                case wfEnumAspListViewButtonTypes.wfButtonForbidden:
                    this.sSettingText = "Inaktiv setzen";
                    sButtonImage = "image_forbidden.gif";
                    sToolTip = "Inaktiv setzen";
                    break;
            }
        }
    }

    /// <summary>
    /// Ordered, keyed set of columns belonging to one AspListView; it can be enumerated with
    /// foreach.
    /// </summary>
    public class AspListViewCols : IEnumerable
    {
        private AspListView moListView;
        /// <summary>
        /// Created on demand by most members; the key of each entry is the column's sID.
        /// </summary>
        private Sys.Tools.Collection mcolCols;

        public int lCount
        {
            get
            {
                if (mcolCols == null)
                    mcolCols = new Sys.Tools.Collection();
                return mcolCols.Count();
            }
        }

        public int lCountVisible
        {
            get
            {
                if (mcolCols == null)
                    mcolCols = new Sys.Tools.Collection();
                int i;
                int j = 0;
                for (i = 0; i < mcolCols.Count(); i++)
                    if (this[i].lLine == 0 && !this[i].bHidden)
                        j = j + 1;
                return j;
            }
        }

        /// <summary>
        /// IndexerName exposes both indexers under the name oCol to other .NET languages; this one
        /// returns the column at a position in insertion order.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("oCol")]
        public AspListViewCol this[int lCol]
        {
            get
            {
                if (mcolCols == null)
                    mcolCols = new Sys.Tools.Collection();
                return (AspListViewCol)mcolCols[lCol];
            }
        }

        /// <summary>
        /// Lookup by sID through the collection key; AspListViewFilter.sClause wraps this lookup in
        /// try/catch and treats any failure as a missing column.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("oCol")]
        public AspListViewCol this[string sColID]
        {
            get
            {
                if (mcolCols == null)
                    mcolCols = new Sys.Tools.Collection();
                return (AspListViewCol)mcolCols[sColID];
            }
        }

        /// <summary>
        /// Linear scan with a binary, case-sensitive comparison of sID; the result is the position
        /// usable with the int indexer, or -1 when no column matches.
        /// </summary>
        public int lCol(string sColID)
        {
            int i;

            for (i = 0; i < mcolCols.Count(); i++)
                if (Operators.CompareString(this[i].sID, sColID, false) == 0)
                    return i;
            return -1;
        }

        public AspListViewCol oAddCol(AspListViewCol oCol)
        {
            if (mcolCols == null)
                mcolCols = new Sys.Tools.Collection();
            // Passes -1 for both position arguments, unlike oAddColBefore and oAddColAfter, which
            // pass their index in one of them.
            mcolCols.Add(oCol, oCol.sID, -1, -1);
            return oCol;
        }

        public AspListViewCol oAddColBefore(AspListViewCol oCol, int lBefore)
        {
            if (mcolCols == null)
                mcolCols = new Sys.Tools.Collection();
            mcolCols.Add(oCol, oCol.sID, lBefore, -1);
            return oCol;
        }

        public AspListViewCol oAddColAfter(AspListViewCol oCol, int lAfter)
        {
            if (mcolCols == null)
                mcolCols = new Sys.Tools.Collection();
            mcolCols.Add(oCol, oCol.sID, -1, lAfter);
            return oCol;
        }

        /// <summary>
        /// Convenience overload that builds a column from the common settings; sWidth defaults to
        /// "*" and all other fields keep the AspListViewCol constructor defaults.
        /// </summary>
        public AspListViewCol oAddCol(string sID, string sText, string sWidth = "*", DataTypeFunctions.wfEnumDataTypes lDataType = DataTypeFunctions.wfEnumDataTypes.wfDataTypeString, wfEnumAligns lAlign = wfEnumAligns.wfAlignLeft, bool bOrder = false, bool bFilter = false)
        {
            var oCol = new AspListViewCol();

            oCol.sID = sID;
            oCol.sText = sText;
            oCol.sWidth = sWidth;
            oCol.lAlign = lAlign;
            oCol.lDataType = lDataType;
            oCol.bOrder = bOrder;
            oCol.bFilter = bFilter;

            if (mcolCols == null)
                mcolCols = new Sys.Tools.Collection();
            mcolCols.Add(oCol, oCol.sID, -1, -1);
            return oCol;
        }

        /// <summary>
        /// Returns null when the list view has no sort column or no columns have been added;
        /// otherwise the column is found by the list view's sOrderCol key.
        /// </summary>
        public AspListViewCol oOrderCol
        {
            get
            {
                if (Operators.CompareString(moListView.sOrderCol, "", false) == 0)
                    return null;
                else if (mcolCols == null)
                    return null;
                else
                    return (AspListViewCol)mcolCols[moListView.sOrderCol];
            }
        }

        public IEnumerator GetEnumerator()
        {
            if (mcolCols == null)
                mcolCols = new Sys.Tools.Collection();
            return mcolCols.GetEnumerator();
        }

        public int lLineCount()
        {
            int i = 0;

            foreach (AspListViewCol col in this)
            {
                if (col.lLine > i) i = col.lLine;
            }

            return i + 1;
        }

        /// <summary>
        /// True as soon as one column of type wfColTypeEntityInput is found.
        /// </summary>
        public bool bHasEntityInput
        {
            get
            {
                int i;

                int cnt = lCount;
                for (i = 0; i < cnt; i++)
                    if (this[i].lType == wfEnumAspListViewColTypes.wfColTypeEntityInput)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// The list view reference is stored for oOrderCol, which reads its sOrderCol.
        /// </summary>
        public AspListViewCols(AspListView oAspListView)
        {
            moListView = oAspListView;
        }
    }
}
