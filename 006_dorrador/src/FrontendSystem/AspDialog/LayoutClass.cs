/*
 * Holds the CSS class names and default widths used to render a dialog and its fields.
 * gbInitDialogLayout must run first: it sets built-in defaults and overrides them from the
 * wfLayout children of the dialog root. gbInitFieldLayout then starts each field from those
 * dialog-level defaults and overrides them from the field node. Every override is optional,
 * because a failed node lookup is swallowed and the previous value is kept.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Xml;

namespace dorrador.FrontendSystem.AspDialog
{
    public class LayoutClass
    {
	    string msDefaultEntryField;
	    string msDefaultDlgField;
	    string msDefaultTxtLabelField;

	    public string sDialogTable;
	    public string sBorderTable;
	    public string sEntryField;
	    public string sDlgField;
	    public string sTxtLabelField;
	    public string sDefaultFieldWidth;
	    public string sDefaultLabelWidth;

	    public bool gbInitDialogLayout(ClientInfo oClientInfo, XmlNode oRoot)
	    {

		    return gbInitDialogLayout(oClientInfo, oRoot, false);
	    }

	    public bool gbInitDialogLayout(ClientInfo oClientInfo, XmlNode oRoot, bool bToolbarMode)
	    {

		    msDefaultEntryField = "entryField";
		    msDefaultDlgField = "dlgField";
		    msDefaultTxtLabelField = "txtLabelField";

		    // Toolbar dialogs get a different default table class, and either default can still be
		    // overridden from wfLayout.
		    if (bToolbarMode)
		    {
			    sDialogTable = "toolbarTable";
		    }
		    else
		    {
			    sDialogTable = "dialogTable";
		    }
		    sBorderTable = "borderTable";

		    try
		    {
			    sDialogTable = oRoot.selectSingleNode("wfLayout/CLASSDIALOGTABLE").text;
		    }
		    catch
		    {
		    }

		    try
		    {
			    sBorderTable = oRoot.selectSingleNode("wfLayout/CLASSBORDERTABLE").text;
		    }
		    catch	{	}

		    try
		    {
			    msDefaultEntryField = oRoot.selectSingleNode("wfLayout/CLASSENTRYFIELD").text;
		    }
		    catch	{	}

		    try
		    {
			    msDefaultDlgField = oRoot.selectSingleNode("wfLayout/CLASSDLGFIELD").text;
		    }
		    catch	{	}

		    try
		    {
			    msDefaultTxtLabelField = oRoot.selectSingleNode("wfLayout/CLASSLABELFIELD").text;
		    }
		    catch	{	}

		    try
		    {
			    // The width fields have no built-in default and keep their previous value when
			    // wfLayout lacks them.
			    sDefaultFieldWidth = oRoot.selectSingleNode("wfLayout/DefaultFieldWidth").text;
		    }
		    catch {}

		    try
		    {
			    sDefaultLabelWidth = oRoot.selectSingleNode("wfLayout/DefaultLabelWidth").text;
		    }
		    catch {}


		    return true;
	    }

	    public bool gbInitFieldLayout(ClientInfo oClientInfo, XmlNode oRoot)
	    {

		    // Each call restarts from the dialog defaults, so one field's overrides never carry
		    // over to the next field.
		    sEntryField = msDefaultEntryField;
		    sDlgField = msDefaultDlgField;
		    sTxtLabelField = msDefaultTxtLabelField;

		    try
		    {
			    sEntryField = oRoot.selectSingleNode("CLASSENTRYFIELD").text;
		    }
		    catch {	}

		    try
		    {
			    sDlgField = oRoot.selectSingleNode("CLASSDLGFIELD").text;
		    }
		    catch {	}

		    try
		    {
			    sTxtLabelField = oRoot.selectSingleNode("CLASSLABELFIELD").text;
		    }
		    catch {	}


		    return true;
	    }


	    public LayoutClass()
        {
        }

        /// <summary>
        /// Copies the dialog defaults and the current class names from a parent layout; the two
        /// width fields are not copied.
        /// </summary>
        public LayoutClass(LayoutClass oParent)
        {
            msDefaultDlgField = oParent.msDefaultDlgField;
            msDefaultEntryField = oParent.msDefaultEntryField;
            msDefaultTxtLabelField = oParent.msDefaultTxtLabelField;

            sBorderTable = oParent.sBorderTable;
            sDialogTable = oParent.sDialogTable;
            sDlgField = oParent.sDlgField;
            sEntryField = oParent.sEntryField;
            sTxtLabelField = oParent.sTxtLabelField;
        }
    }
}
