/*
 * Loads a dialog template through DialogTools and turns it into rows of fields plus a list of
 * scripts. It then applies any dialog-designer overrides stored for the current user, the user's
 * groups or everyone, and renders the dialog as nested HTML tables. bInit must run before sHTML,
 * because it stores the client context and dialog path that sHTML, oValues and the design lookup
 * depend on. Record values come from the sValues XML string, which oValues parses lazily and
 * caches until sValues changes. Two static helpers resolve a design ID and append designer default
 * values to SQL field and value lists for inserts.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

using dorrador.Sys.Permissions;

using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;

using static dorrador.Sys.Data.Extensions;

namespace dorrador
{
    namespace FrontendSystem
    {
        namespace AspDialog
        {
            /// <summary>
            /// Holds one parsed dialog. Flags such as bToolbarMode and bDesignMode must be set
            /// before bInit to affect parsing, while the remaining flags are read during sHTML.
            /// </summary>
            public class XmlDialog
            {
                private XmlDialogRows moRows;
                /// <summary>
                /// Created on first access. Rows keep the order of the wfDialogRow nodes, and sHTML
                /// reads the first row's switch before it opens the first table.
                /// </summary>
                public XmlDialogRows Rows
                {
                    get
                    {
                        if (moRows == null) moRows = new XmlDialogRows();
                        return moRows;
                    }
                }
                private XmlDialogScripts moScripts;
                /// <summary>
                /// Created on first access and filled from wfScript nodes in bInit. sHTML writes
                /// every script's markup before any table.
                /// </summary>
                public XmlDialogScripts Scripts
                {
                    get
                    {
                        if (moScripts == null) moScripts = new XmlDialogScripts();
                        return moScripts;
                    }
                }

                /// <summary>
                /// Set in bInit from the DataBound attribute: any value other than "FALSE",
                /// compared after UCase, counts as bound. It gates the wfDataSrc attribute in
                /// sHTML.
                /// </summary>
                public bool bDataBound = false;
                /// <summary>
                /// True only when the MultiRow attribute reads "TRUE" after UCase. It is passed
                /// through to each field's sHTML.
                /// </summary>
                public bool bMultiRowFlag = false;
                /// <summary>
                /// Passed to every field's non-print renderer together with bNewRecord.
                /// </summary>
                public bool bReadOnly = false;
                public bool bNewRecord = false;
                public string sDataSource;
                /// <summary>
                /// When non-zero, mlGetDesignID returns this ID directly and skips the designer
                /// table lookups.
                /// </summary>
                public int lFixedDesignID = 0;

                /// <summary>
                /// Marks every field with a DesignMode property during bInit, so it must be set
                /// before bInit. During sHTML it also records an active design mode in the session
                /// cache.
                /// </summary>
                public bool bDesignMode = false;
                /// <summary>
                /// Makes sHTML use each field's print renderer, adds table borders and suppresses
                /// the layout box.
                /// </summary>
                public bool bPrintMode = false;

                /// <summary>
                /// Translated in sHTML only when sTranslatedHeaderText is empty. The result is
                /// stored back, so later renders reuse it.
                /// </summary>
                public string sHeaderText;
                public string sTranslatedHeaderText;
                public bool bLayoutBox = false;
                public bool bLayoutBoxRight = false;
                /// <summary>
                /// Read by bInit when it initialises the layout, so changing it after bInit has no
                /// effect on the layout.
                /// </summary>
                public bool bToolbarMode = false;

                private LayoutClass moLayout;
                /// <summary>
                /// bInit replaces this object with a freshly initialised layout. The lazy instance
                /// only serves code that reads it before bInit.
                /// </summary>
                public LayoutClass oLayout
                {
                    get
                    {
                        if (moLayout == null) moLayout = new LayoutClass();
                        return moLayout;
                    }
                }

                /// <summary>
                /// Assigned only in bInit. oValues and sHTML call through it, so both need bInit
                /// first.
                /// </summary>
                private ClientInfo moClientInfo;
                private string msXmlDialog;

                /// <summary>
                /// Cached parse of msValues. It stays null until oValues is read, and the sValues
                /// setter clears it again.
                /// </summary>
                private XmlDocument moValues;
                public XmlNode oValues
                {
                    get
                    {
                        // Parses on first access. Empty or null values become "<A></A>", giving an
                        // empty root element rather than null.
                        if (moValues == null)
                        {
                            string sXml;
                            if (msValues.bIsNullOrEmpty())
                                sXml = "<A></A>";
                            else
                                sXml = msValues;

                            XmlDocument oXml = new XmlDocument();
                            // On a parse failure the error is logged and null is returned. Nothing
                            // is cached, so every later access parses and logs again until sValues
                            // changes.
                            if (!oXml.loadXML(sXml))
                            {
                                // The log entry carries the dialog path, the parser's reason and
                                // the offending XML, separated by line breaks.
                                moClientInfo.LogSysEvent("Error loading XmlDialogValues " + StringFunctions.vbCrLf() + msXmlDialog + StringFunctions.vbCrLf() + oXml.parseError.reason + StringFunctions.vbCrLf() + sXml);
                                oXml = null;
                                return null;
                            }

                            moValues = oXml;
                        }
                        // Callers get the root element, not the document. Field renderers receive
                        // this node in sHTML.
                        return moValues.documentElement;
                    }
                }
                private string msValues;
                public string sValues
                {
                    get { return msValues; }
                    // Storing a new string drops the parsed cache so the next oValues read
                    // reflects it.
                    set
                    {
                        msValues = value;
                        moValues = null;
                    }
                }
                private string msValueSearchPrefix;
                /// <summary>
                /// Passed unchanged to every field renderer in sHTML.
                /// </summary>
                public string sValueSearchPrefix
                {
                    get
                    {
                        return msValueSearchPrefix;
                    }
                    set
                    {
                        msValueSearchPrefix = value;
                    }
                }


                /// <summary>
                /// Searches every row's fields in order for a Name property equal to sName. It
                /// returns the first match, so a duplicate name later in the dialog is never found,
                /// and it returns null when nothing matches.
                /// </summary>
                public XmlDialogField oField(string sName)
                {
                    foreach (XmlDialogRow oRow in Rows)
                    {
                        foreach (XmlDialogField oField in oRow.Fields)
                        {
                            if (oField.oMember.get_sProp("Name", "") == sName)
                                return oField;
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Fills the client context, layout, scripts, flags and rows from the template. The
                /// order matters: the layout is built before the fields because each field is
                /// initialised with oLayout. Design overrides run after all fields exist because
                /// they look fields up by name.
                /// </summary>
                public bool bInit(ClientInfo oClientInfo, string sXmlDialog)
                {
                    moClientInfo = oClientInfo;
                    msXmlDialog = sXmlDialog;

                    // A missing template or a document without a root returns false. The client
                    // context and dialog path are already stored at that point, but no rows or
                    // scripts have been added.
                    XmlDocument oDoc = DialogTools.moGetDialogTemplate(oClientInfo, msXmlDialog);
                    if (oDoc == null) return false;

                    XmlNode oRoot = oDoc.documentElement;
                    if (oRoot == null) return false;

                    // A new layout is assigned here, so any instance created earlier by the
                    // oLayout getter is discarded.
                    moLayout = new LayoutClass();
                    moLayout.gbInitDialogLayout(oClientInfo, oRoot, bToolbarMode);

                    // The result of bInitFromXmlNode is not checked; every wfScript node is added
                    // to Scripts.
                    foreach (XmlNode oNode in oRoot.selectNodes("wfScript"))
                    {
                        XmlDialogScript oScript = new XmlDialogScript();
                        oScript.bInitFromXmlNode(oClientInfo, oNode);
                        Scripts.bAdd(oScript);
                    }


                    // DataBound defaults to bound and MultiRow defaults to single row, because
                    // only an explicit "FALSE" or "TRUE" changes them.
                    bDataBound = UCase(oRoot.getAttribute("DataBound")) != "FALSE";
                    bMultiRowFlag = UCase(oRoot.getAttribute("MultiRow")) == "TRUE";

                    /* Fields */
                    foreach (XmlNode oNode in oRoot.selectNodes("wfDialogRow"))
                    {
                        // Each wfDialogRow becomes one row. The optional SWITCH, SWITCHOPTIONAL
                        // and SWITCHDESC attributes feed bDrawSwitch when the row starts a
                        // section.
                        XmlDialogRow oRow = new XmlDialogRow();

                        /* Setting the switch */
                        XmlNode oSwitch = oNode.attributes().get_getNamedItem("SWITCH");
                        if (oSwitch != null)
                            oRow.sSwitchID = oSwitch.nodeValue;
                        // SWITCHOPTIONAL goes through gbCBool, while the ID and description are
                        // copied as raw attribute text.
                        oSwitch = oNode.attributes().get_getNamedItem("SWITCHOPTIONAL");
                        if (oSwitch != null)
                            oRow.bSwitchOptional = gbCBool(oSwitch.nodeValue);
                        oSwitch = oNode.attributes().get_getNamedItem("SWITCHDESC");
                        if (oSwitch != null)
                            oRow.sSwitchDesc = oSwitch.nodeValue;

                        // The row is added before its fields, so a wfDialogRow with no children
                        // stays in Rows with zero fields. sHTML treats such a row as a section
                        // break.
                        Rows.bAdd(oRow);

                        // Every child node of the row becomes a field, in document order, and each
                        // field gets the same layout and dialog path.
                        foreach (XmlNode oF in oNode.childNodes())
                        {
                            XmlDialogField oField = new XmlDialogField();
                            oField.bInitFromXmlNode(oClientInfo, oF, oLayout, msXmlDialog);
                            if (bDesignMode)
                                oField.oMember.set_Prop("DesignMode", true);

                            oRow.Fields.bAdd(oField);
                        }
                    };

                    // Design overrides are applied only when sXmlDialog does not begin with "<".
                    // mlGetDesignID matches the dialog against the DialogPath column after
                    // stripping the application path.
                    if (StringFunctions.Left(sXmlDialog, 1) != "<")
                        mSetDialogDesign();

                    // The after-init event receives this dialog, its scripts, the dialog path and
                    // both value forms. moValues is passed as cached, so it is null unless oValues
                    // was read before bInit finished.
                    DynamicObject oPass = new DynamicObject();
                    oPass.set_Prop("XmlDialog", this);
                    oPass.set_Prop("Scripts", moScripts);
                    oPass.set_Prop("sDialog", msXmlDialog);
                    oPass.set_Prop("oValues", moValues);
                    oPass.set_Prop("sValues", msValues);

                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "XmlDialog", "Init", "", oPass);


                    return true;
                }

                /// <summary>
                /// Returns false in print mode and for UI versions below 60. Otherwise it returns
                /// true when either layout-box flag is set or either header text is non-empty.
                /// </summary>
                private bool mbDrawLayoutBox(int lUIVersion)
                {
                    if (bPrintMode) return false;
                    if (lUIVersion < 60) return false;

                    if (bLayoutBox || bLayoutBoxRight) return true;
                    if (sHeaderText.bIsNotNullOrEmpty()) return true;
                    if (sTranslatedHeaderText.bIsNotNullOrEmpty()) return true;

                    return false;
                }

                /// <summary>
                /// Builds the markup in this order: scripts, optional first switch, optional
                /// layout-box wrapper, then one or more dialog tables. Every row with no fields
                /// closes the current table and opens a new one. Returns an empty string when bInit
                /// has not stored a dialog path.
                /// </summary>
                public string sHTML()
                {
                    FastString oString = new FastString();
                    string sDataSrc = "";
                    string sEdition;
                    string sDBEdition;
                    string sCountry;

                    string sSwitchID = "";
                    string sSwitchDesc = "";
                    bool bSwitchOptional = false;

                    int lUIVersion = Sys.Main.Tools.glGetUIVersion(moClientInfo);

                    if (msXmlDialog.bIsNullOrEmpty()) return "";

                    // The value is written on every render while design mode is on. It is never
                    // cleared here.
                    if (bDesignMode)
                        moClientInfo.oSessionCache.gbSetValue("Developer", "DesignMode", "Active", "True");

                    foreach (XmlDialogScript oScript in Scripts)
                    {
                        oString.bAppend(oScript.sHTML());
                    }

                    // The same wfDataSrc attribute is repeated on every dialog table opened below,
                    // including tables started at section breaks.
                    if (sDataSource.bIsNotNullOrEmpty() && bDataBound)
                        sDataSrc = "wfDataSrc=\"" + sDataSource + "\" ";

                    // Only the first row's switch is drawn before the opening table. Switches on
                    // later rows are drawn when those rows act as section breaks.
                    if (Rows.lCount() > 0)
                    {
                        sSwitchID = Rows[0].sSwitchID;
                        bSwitchOptional = Rows[0].bSwitchOptional;
                        sSwitchDesc = Rows[0].sSwitchDesc;
                    }

                    if (sSwitchID.bIsNotNullOrEmpty())
                        bDrawSwitch(oString, sSwitchID, bSwitchOptional, sSwitchDesc);

                    bool bDrawDiv = false;
                    // The layout box adds two levels of table nesting around the dialog. They are
                    // closed at the end only when bDrawDiv is set, so both branches must stay in
                    // step.
                    if (mbDrawLayoutBox(lUIVersion))
                    {
                        bDrawDiv = true;
                        if (sTranslatedHeaderText.bIsNullOrEmpty())
                        {
                            if (sHeaderText.bIsNotNullOrEmpty())
                                sTranslatedHeaderText = Sys.Main.Dictionary.gsTranslate(moClientInfo,sHeaderText);
                        }

                        // bLayoutBoxRight selects the right-aligned class; otherwise the left one
                        // is used, even when only header text triggered the box.
                        if (bLayoutBoxRight)
                            oString.bAppend("<table class=\"clsLayoutBoxRight60\">" + vbCrLf());
                        else
                            oString.bAppend("<table class=\"clsLayoutBox60\">" + vbCrLf());
                        
                        oString.bAppend("<tr><td class=\"clsLayoutBoxTD60\" ><table class=\"clsLayoutBoxTable60\">" + vbCrLf());

                        // The caption row is emitted only if a header exists after translation.
                        // With only a layout flag set, the box has a body row and no caption.
                        if (sTranslatedHeaderText.bIsNotNullOrEmpty())
                        {
                            oString.bAppend("    <tr class=\"clsLayoutBoxCaptionTR60\">" + vbCrLf());
                            oString.bAppend("        <td class=\"clsLayoutBoxCaptionTD60\">");
                            oString.bAppend(sTranslatedHeaderText);
                            oString.bAppend("</td>" + vbCrLf());
                            oString.bAppend("    </tr>" + vbCrLf());
                        }
                        oString.bAppend("    <tr class=\"clsLayoutBoxBodyTR60\">" + vbCrLf());
                        oString.bAppend("        <td class=\"clsLayoutBoxBodyTD60\">" + vbCrLf());

                    }

                  

                    // In print mode the table gets borders. Otherwise it gets a top margin, but
                    // only when a switch was drawn above it.
                    oString.bAppend("<TABLE class=\"" + oLayout.sDialogTable + "\" ");

                    if (bPrintMode)
                        oString.bAppend(" border=1 style=\"border-collapse:collapse;border:1 silver solid\" ");
                    else if (sSwitchID.bIsNotNullOrEmpty())
                        oString.bAppend(" style='margin-top:4px;' ");

                    oString.bAppend(sDataSrc + " cellPadding=1 cellSpacing=1 width=\"100%\">" + vbCrLf());
                    foreach (XmlDialogRow oRow in Rows)
                    {
                        // A row with no fields ends the current table and, when a switch is
                        // current, the element that follows it. It then draws this row's switch,
                        // if any, and opens a new table. Example: rows [A], [empty, SWITCH=S2],
                        // [B] produce table 1 with A, then switch S2, then table 2 with B.
                        if (oRow.Fields.lCount() == 0)
                        {
                            oString.bAppend("</TABLE>" + vbCrLf());
                            // "</div>" is written only when a switch ID is current, the same
                            // condition under which bDrawSwitch was called for it.
                            if (sSwitchID.bIsNotNullOrEmpty())
                                oString.bAppend("</div>");

                            // The current switch is replaced by this row's switch even when that
                            // is empty. An empty switch means the next table gets no "</div>" when
                            // it closes.
                            sSwitchID = oRow.sSwitchID;
                            if (sSwitchID.bIsNotNullOrEmpty())
                                bDrawSwitch(oString, sSwitchID, oRow.bSwitchOptional, oRow.sSwitchDesc);

                            oString.bAppend("<TABLE class=\"" + oLayout.sDialogTable + "\" ");

                            if (bPrintMode)
                                oString.bAppend(" border=1 style=\"border-collapse:collapse;border:1 silver solid\" ");
                            oString.bAppend(sDataSrc + " cellPadding=1 cellSpacing=1 width=\"100%\" style='margin-top:4px;'>" + vbCrLf());


                        }
                        else
                        {
                            // The row is visible when at least one field passes every check. A
                            // field with no edition rules, or one whose edition rules pass, breaks
                            // out of the loop with false. Every other path sets true and moves on,
                            // so if no field breaks, the row ends hidden.
                            bool bNotAllowed;

                            bNotAllowed = false;
                            /* First check if there is a HIDDEN field */
                            foreach (XmlDialogField oField in oRow.Fields)
                            {
                                sEdition = oField.oMember.get_sProp("Edition", "");
                                sDBEdition = oField.oMember.get_sProp("DBEdition", "");
                                sCountry = oField.oMember.get_sProp("COUNTRY", "");
                                // Forbidden, HIDDEN and EMPTY fields, and fields failing the
                                // country check, never make a row visible on their own. The
                                // remaining fields in the row are still examined.
                                if (oField.oMember.get_bProp("Forbidden", false))
                                    bNotAllowed = true;
                                else if (oField.oMember.get_sProp("Type", "") == "HIDDEN")
                                    bNotAllowed = true;
                                else if (oField.oMember.get_sProp("Type", "") == "EMPTY")
                                    bNotAllowed = true;
                                else if (!Editions.gbCheckCountry(moClientInfo, sCountry))
                                    bNotAllowed = true;
                                else
                                {
                                    // A field without Edition and DBEdition needs no edition
                                    // check, so it makes the whole row visible at once.
                                    if (sEdition.bIsNullOrEmpty() && sDBEdition.bIsNullOrEmpty())
                                    {
                                        bNotAllowed = false;
                                        break;
                                    }
                                    // With both values set, both the user-edition and the
                                    // DB-edition conditions must pass. A leading "-" turns a
                                    // condition into "must not have". Example: Edition "-X" with
                                    // DBEdition "Y" passes when gbCheckUserEditions is false for
                                    // "X" and gbCheckDBEditions is true for "Y".
                                    if (sEdition.bIsNotNullOrEmpty() && sDBEdition.bIsNotNullOrEmpty())
                                    {
                                        if (Left(sEdition,1) == "-")
                                        {
                                            if (!Editions.gbCheckUserEditions(moClientInfo, Mid(sEdition, 2)))
                                            {
                                                if (Left(sDBEdition, 1) == "-")
                                                {
                                                    if (!Editions.gbCheckDBEditions(moClientInfo, Mid(sDBEdition, 2)))
                                                    {
                                                        bNotAllowed = false;
                                                        break;
                                                    }
                                                    bNotAllowed = true;
                                                }
                                                else 
                                                {
                                                    if (Editions.gbCheckDBEditions(moClientInfo, sDBEdition))
                                                    {
                                                        bNotAllowed = false;
                                                        break;
                                                    }
                                                    bNotAllowed = true;
                                                }
                                            }
                                            else
                                                bNotAllowed = true;
                                        }
                                        else if (Editions.gbCheckUserEditions(moClientInfo, sEdition))
                                        {
                                            if (Editions.gbCheckDBEditions(moClientInfo, sDBEdition))
                                            {
                                                bNotAllowed = false;
                                                break;
                                            }
                                            bNotAllowed = true;
                                        }
                                        else
                                            bNotAllowed = true;

                                    }
                                    else if (sEdition.bIsNotNullOrEmpty())
                                    {
                                        if (Left(sEdition, 1) == "-")
                                        {
                                            if (!Editions.gbCheckUserEditions(moClientInfo, Mid(sEdition, 2)))
                                            {
                                                bNotAllowed = false;
                                                break;
                                            }
                                            bNotAllowed = true;
                                        }
                                        else
                                        {
                                            if (Editions.gbCheckUserEditions(moClientInfo, sEdition))
                                            {
                                                bNotAllowed = false;
                                                break;
                                            }
                                            bNotAllowed = true;
                                        }
                                    }
                                    else if (sDBEdition.bIsNotNullOrEmpty())
                                    {
                                        if (Left(sDBEdition, 1) == "-")
                                        {
                                            if (!Editions.gbCheckDBEditions(moClientInfo, Mid(sDBEdition, 2)))
                                            {
                                                bNotAllowed = false;
                                                break;
                                            }
                                            bNotAllowed = true;
                                        }
                                        else
                                        {
                                            if (Editions.gbCheckDBEditions(moClientInfo, sDBEdition))
                                            {
                                                bNotAllowed = false;
                                                break;
                                            }
                                            bNotAllowed = true;
                                        }
                                    }
                                    else
                                        bNotAllowed = true;
                                }
                            } /* End for each Field*/
 

                            // A hidden row is still written, but inside a single hidden cell. Its
                            // fields stay in the markup while none are displayed.
                            if (bNotAllowed)
                                oString.bAppend("<TR style=\"display:none\" ><TD style=\"display:none\" >");
                            else
                                oString.bAppend("<TR>" + vbCrLf());

                            foreach (XmlDialogField oField in oRow.Fields)
                            {

                                // Each field is told whether its row is hidden. The data-source
                                // flag passed here only tests whether sDataSource is set, unlike
                                // the wfDataSrc attribute, which also requires bDataBound.
                                if (bPrintMode)
                                    oString.bAppend(oField.sPrintHTML(moClientInfo, oValues, bNotAllowed, oLayout, sValueSearchPrefix, true));
                                else
                                    oString.bAppend(oField.sHTML(moClientInfo, oValues, this.bNewRecord, this.bReadOnly, -1, sDataSource.bIsNotNullOrEmpty(), bMultiRowFlag, bNotAllowed, oLayout, sValueSearchPrefix));
                            }
                            if (bNotAllowed)
                                oString.bAppend("</TD></TR>" + vbCrLf());
                            else
                                oString.bAppend("</TR>" + vbCrLf());


                        } /*End if fields found*/
                    } /*End for each Row*/


                    // Closes the last table opened, plus the switch's element when the last
                    // section had a switch.
                    oString.bAppend("</TABLE>" + vbCrLf());
                    if (sSwitchID.bIsNotNullOrEmpty())
                        oString.bAppend("</div>");

                    // Closes, in reverse order, the body cell, body row, inner table and outer
                    // wrapper opened for the layout box.
                    if (bDrawDiv)
                    {
                        oString.bAppend("        </td>" + vbCrLf());
                        oString.bAppend("    </tr>" + vbCrLf());
                        oString.bAppend("</table>" + vbCrLf());
                        oString.bAppend("</td></tr></table>" + vbCrLf());
                    }

                    return oString.sString;
                }

                /// <summary>
                /// Applies the stored design to fields already built by bInit. Each
                /// tsDialogDesignFields record for the design ID is matched by FieldName against
                /// the fields' Name property, and its settings are copied onto that field. Returns
                /// at once when no design applies.
                /// </summary>
                private void mSetDialogDesign()
                {
                    int lDesignID = mlGetDesignID();
                    if (lDesignID == 0)
                        return;

                    Recordset rs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(moClientInfo, "*", "tsDialogDesignFields", "DesignID=" + lDesignID.ToString());
                    // Records whose FieldName matches no field are skipped. The recordset is
                    // advanced on every pass, whether or not a field was found.
                    while (!rs.EOF)
                    {
                        XmlDialogField oDesignField = oField(rs.get_Item("FieldName").sValue);
                        if (oDesignField != null)
                        {
                            // Flags are only ever set, never cleared. A design can hide, lock or
                            // highlight a field but cannot undo those settings from the template.
                            if (rs.get_Item("HideField").bValue)
                                oDesignField.oMember.set_Prop("Forbidden", -1);

                            // Text settings replace the template's description, tooltip and value
                            // only when the stored text is non-empty.
                            if (rs.get_Item("FieldDesc").sValue.bIsNotNullOrEmpty())
                                oDesignField.oMember.set_Prop("Desc", rs.get_Item("FieldDesc").sValue);

                            if (rs.get_Item("ReadOnly").bValue)
                                oDesignField.oMember.set_Prop("ReadOnly", -1);

                            if (rs.get_Item("HighLight").bValue)
                                oDesignField.oMember.set_Prop("HighLight", -1);

                            if (rs.get_Item("FieldToolTip").sValue.bIsNotNullOrEmpty())
                                oDesignField.oMember.set_Prop("ToolTip", rs.get_Item("FieldToolTip").sValue);

                            if (rs.get_Item("DefaultValue").sValue.bIsNotNullOrEmpty())
                                oDesignField.oMember.set_Prop("Value", rs.get_Item("DefaultValue").sValue);

                            // The TextAreaHeight column becomes the field's MaxLength property,
                            // but only for fields of type textarea (in any letter case) and only
                            // when positive.
                            if (oDesignField.oMember.get_sProp("Type", "").ToLower() == "textarea")
                            {
                                int lMaxLength = rs.get_Item("TextAreaHeight").lValue;
                                if (lMaxLength > 0)
                                    oDesignField.oMember.set_Prop("MaxLength", lMaxLength);
                            }
                        }
                        rs.MoveNext();
                    }

                }

                /// <summary>
                /// A fixed ID wins. Otherwise the dialog path is made relative to the application
                /// path and its backslashes are turned into slashes. Example: app path "C:\App\"
                /// and dialog "C:\App\Dlg\Order.xml" give "Dlg/Order.xml", which is looked up in
                /// tsDialogDesigner.
                /// </summary>
                private int mlGetDesignID()
                {
                    if (lFixedDesignID != 0)
                        return lFixedDesignID;

                    string sDialog = msXmlDialog;
                    sDialog = Replace(sDialog, moClientInfo.sAppPath, "",false);
                    sDialog = Replace(sDialog, "\\", "/", true);

                    string sWhere = "DialogPath=" + DataTools.gsStr2Sql(sDialog);

                    string sDesignName;
                    sDesignName = DataMethods.gsGetDBValue(moClientInfo, "DialogName", "tsDialogDesigner", sWhere);
                    
                    // A dialog without a designer entry yields 0, which makes mSetDialogDesign do
                    // nothing.
                    if (sDesignName.bIsNullOrEmpty()) 
                        return 0;

                    return glGetDesignID(moClientInfo, sDesignName);
                }

                /// <summary>
                /// Resolves the design for a dialog name, most specific first: event handler, user,
                /// the user's groups, then the entry for everyone. Returns 0 when none matches.
                /// </summary>
                public static int glGetDesignID(ClientInfo oClientInfo, string sDialogName)
                {
                    int lDesignID;
                    string sGroups;

                    DynamicObject oPass = new DynamicObject();
                    oPass.set_Prop("DialogName", sDialogName);
                    // A before-event handler can supply DesignID and stop the lookup by setting
                    // ReturnDesignID. Without that flag, the supplied ID is overwritten by the
                    // queries below.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "XmlDialog", "GetDesignID" , "", oPass);
                    lDesignID = oPass.get_lProp("DesignID", 0);
                    if (oPass.get_bProp("ReturnDesignID", false))
                        return lDesignID;

                    // A simulated user, when one is set, replaces the signed-in user for every
                    // query below.
                    string sUser = oClientInfo.oClientProperties.sCurrentUser;
                    string simUser = Sys.Permissions.Permissions.gsGetSimUser(oClientInfo);
                    if (simUser.bIsNotNullOrEmpty())
                        sUser = simUser;

                    // * USER SPECIFIC
                    lDesignID = DataMethods.glGetDBValue(oClientInfo, "DesignID", "tsDialogDesigns", "UserType=0 " +
                                                         " AND UserName=" + DataTools.gsStr2Sql(sUser) +
                                                         " AND DialogName=" + DataTools.gsStr2Sql(sDialogName));
                    if (lDesignID != 0)
                        return lDesignID;

                    // * GROUP SPECIFIC
                    sGroups = PermissionInfos.gsGetUserGroups(oClientInfo, sUser, false, true);
                    if (sGroups.bIsNotNullOrEmpty())
                    {
                        // * FIRST GROUP SPECIFIC
                        lDesignID = DataMethods.glGetDBValue(oClientInfo, "DesignID", "tsDialogDesigns", "UserType=1 " +
                                                             " AND UserName IN (" + sGroups + ")" +
                                                             " AND DialogName=" + DataTools.gsStr2Sql(sDialogName));
                        if (lDesignID != 0)
                            return lDesignID;
                    }

                    // * FOR ALL
                    lDesignID = DataMethods.glGetDBValue(oClientInfo, "DesignID", "tsDialogDesigns", " UserName='*' " +
                                                         " AND DialogName=" + DataTools.gsStr2Sql(sDialogName));
                    return lDesignID;
                }

                /// <summary>
                /// Appends the markup from DialogTools.gsDrawSwitch to the builder.
                /// </summary>
                private void bDrawSwitch(FastString oString, string sSwitchID, bool bSwitchOptional, string sSwitchDesc)
                {
                    oString.bAppend(DialogTools.gsDrawSwitch(moClientInfo, sSwitchID, bSwitchOptional, sSwitchDesc));
                }
                /*--
                 Set the DEFAULT values assigned in the DialogDesigner
                -*/
                public static bool gbGetDialogDesignerFields(ClientInfo oClientInfo, string sDialogName, string sTable, ref string sFields, ref string sValues)
                {
                    bool bReturnValue = false;
                    FastRecordset oMetaRs;
                    Recordset oNewRs;
                    int lDesignID;
                    string sFieldName, sValue;

                    lDesignID = XmlDialog.glGetDesignID(oClientInfo, sDialogName);

                    if (lDesignID == 0)
                        return bReturnValue;

                    // Only fields with a non-null stored default are read.
                    oMetaRs = DataMethods.gfrsGetFastRecordset(oClientInfo, "FieldName,DefaultValue", "tsDialogDesignFields", "DefaultValue IS NOT NULL AND DesignID=" + System.Convert.ToString(lDesignID));
                    if (!oMetaRs.EOF)
                    {
                        // The always-false condition returns no rows; the recordset is used only
                        // to check column existence and types.
                        oNewRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, "1=2");

                        while (!oMetaRs.EOF)
                        {
                            // Index 0 is FieldName and index 1 is DefaultValue, following the
                            // column list in the query above.
                            sFieldName = oMetaRs[0].sValue;

                            // Wrapping both strings in commas matches whole names only, so "Qty"
                            // is not found inside "QtyMax". Entries in sFields therefore must not
                            // carry spaces around the commas.
                            if (InStr(-1, "," + sFields + ",", "," + sFieldName + ",", false) == 0)
                            {
                                if (oNewRs.Fields.get_bItemExists(sFieldName))
                                {

                                    sValue = oMetaRs[1].sValue;

                                    // Integers and currency are written as converted numbers,
                                    // dates through gsDate2Sql, and all other types as quoted
                                    // strings.
                                    switch (oNewRs.get_Item(sFieldName).Type)
                                    {
                                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
                                            sValue = System.Convert.ToString(glCInt(sValue));
                                            break;
                                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
                                            sValue = System.Convert.ToString(gcCCur(sValue));
                                            break;
                                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
                                        case DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
                                            sValue = DataTools.gsDate2Sql(gdtCDate(sValue));
                                            break;
                                        default:
                                            sValue = DataTools.gsStr2Sql(sValue);
                                            break;
                                    }

                                    // A separator is added to each list only when it already has
                                    // content, so empty lists start without a leading comma.
                                    if (sFields != "")
                                        sFields = sFields + ",";
                                    if (sValues != "")
                                        sValues = sValues + ",";

                                    sFields = sFields + sFieldName;
                                    sValues = sValues + sValue;
                                    bReturnValue = true;
                                }
                            }

                            oMetaRs.MoveNext();
                        }
                    }

                    return bReturnValue;
                }


            }
        }
    }
}
