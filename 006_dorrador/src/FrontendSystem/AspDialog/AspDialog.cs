/*
 * Builds the HTML for dialogs that are described by XML templates. gsWriteDialogPage hands a
 * single record to XmlDialog. gsWriteMultiRowDialog loads the template and its layout, then parses
 * the values XML and picks a window of record indexes from the paging arguments. It writes the
 * wfScript blocks once, and then writes every template row once for each record, passing each
 * field to mbWriteField. mbWriteField reads the field's settings from child elements, applies
 * permission, edition and read-only rules, writes a label cell and an entry cell for the field
 * type, and then raises an after-event so other code can add to the output. All markup is gathered
 * in one FastString that is passed down through these calls, and msWriteDialogScript returns
 * script text with $TRA$…$TRE$ sections translated.
 */
namespace dorrador.FrontendSystem.AspDialog
{
    /// <summary>
    /// Has only static methods and no fields, so nothing is shared between calls except what the
    /// caller passes in.
    /// </summary>
    public class AspDialog
    {

        /// <summary>
        /// Renders a one-record dialog. It initialises an XmlDialog from the template file first
        /// and then sets the values XML, the new-record and read-only flags and the data source on
        /// it. The markup comes entirely from XmlDialog.sHTML.
        /// </summary>
        public static string gsWriteDialogPage(dorrador.Sys.Data.ClientInfo  oClientInfo, string sFileName, string sXmlValues, bool bNewRecord, bool bReadOnly=false, string sDataSource="") 
        {
            XmlDialog oDialog=new XmlDialog();
            oDialog.bInit(oClientInfo,sFileName);
            oDialog.sValues=sXmlValues;
            oDialog.bNewRecord=bNewRecord;
            oDialog.bReadOnly=bReadOnly;
            oDialog.sDataSource=sDataSource;

            return oDialog.sHTML();
        }

        /// <summary>
        /// Returns an empty string if the template, its root element or the values XML cannot be
        /// loaded. Each child of the values root is one record, and a negative lPageSize or lPage
        /// shows every record. Example: 3 records, lPageSize 10, lPage 1 gives indexes 10..19.
        /// Without bNewRecords the end is clamped to 2, so the loop does not run and only the outer
        /// table is written. With bNewRecords, indexes 10..19 are all written as blank new records.
        /// When bSingleTable is set, only bare &lt;TR&gt; rows are produced, for a caller that
        /// provides the enclosing table.
        /// </summary>
        public static string gsWriteMultiRowDialog(dorrador.Sys.Data.ClientInfo  oClientInfo, string sFileName, string sXmlValues, int lPageSize, int lPage, bool bNewRecords, bool bReadOnly=false, bool bSingleTable=false)
        {
            dorrador.Sys.Xml.XmlDocument oXmlDocument;
            dorrador.Sys.Xml.XmlNode oRoot;
            dorrador.Sys.Xml.XmlDocument oValueDocument;
            dorrador.Sys.Xml.XmlNode oValueRow;
            dorrador.Sys.Tools.FastString oString=new dorrador.Sys.Tools.FastString();
            LayoutClass oLayout;
            int lMaxIndex;
            int lStartIndex;
            int lMyLastIndex;
            int lIndex;
            
            // get standard attributes from dialog template
            oXmlDocument =  DialogTools.moGetDialogTemplate(oClientInfo,sFileName);
            if (oXmlDocument == null){return "";}
            oRoot=oXmlDocument.documentElement;
            if (oRoot == null) {return "";}

            //loads layout, (inlcuding alias), from file or cache
            oLayout=new LayoutClass();
            // The layout supplies the CSS class names, such as sBorderTable and sDialogTable, that
            // the table markup below uses.
            oLayout.gbInitDialogLayout(oClientInfo,oRoot,false);

            //read values
            if (Sys.Data.Extensions.bIsNullOrEmpty(sXmlValues)) {
                // An empty values string becomes a root with no children. That makes lMaxIndex -1,
                // so the only rows produced are new-record rows, and those only when bNewRecords
                // is set.
                sXmlValues="<A></A>";
            }

            oValueDocument=new dorrador.Sys.Xml.XmlDocument();
            // A parse failure is logged with the parser's reason and produces no markup at all.
            if (!oValueDocument.loadXML(sXmlValues)) {
                oClientInfo.LogSysEvent(Sys.Tools.StringFunctions.vbCrLf()+oValueDocument.parseError.reason);
                oValueDocument=null;
                return "";
            }
            
            oValueRow=oValueDocument.documentElement;
            if (oValueRow==null) {return "";}
            
            // Get # of existing records
            lMaxIndex = oValueRow.childNodes().length-1;          
            
            // if no paging info passed show all records
            if (lPageSize<0 || lPage<0) {
                lStartIndex=0;
                if (bNewRecords) lMyLastIndex=lMaxIndex+1;
				else lMyLastIndex=lMaxIndex;
            } 
            else {
                // Example: lPage 2 and lPageSize 5 give indexes 10..14. The end is clamped to the
                // last record only when new records are not wanted. Otherwise, indexes past the
                // data fill the page as blank new rows.
                lStartIndex=lPage * lPageSize;
                lMyLastIndex=(lPage + 1) * lPageSize - 1;

                if (!bNewRecords && lMyLastIndex>lMaxIndex) {
                    lMyLastIndex = lMaxIndex;
                }
            }

            //scripts in wfScript@ node - written only once
			foreach (dorrador.Sys.Xml.XmlNode oNode in oRoot.selectNodes("wfScript")) {
                oString.bAppend(msWriteDialogScript(oClientInfo,oNode));
			}
            // The outer table holds one nested inner table per record.
            if (!bSingleTable) oString.bAppend("<TABLE class=\""+oLayout.sBorderTable+"\" cellPadding=0 cellSpacing=0 width=\"100%\">"+Sys.Tools.StringFunctions.vbCrLf());

            for (lIndex=lStartIndex;lIndex<=lMyLastIndex;lIndex++) {
                if (!bSingleTable) oString.bAppend("<TR><TD>");
                if (!bSingleTable) oString.bAppend("<TABLE class=\""+oLayout.sDialogTable+"\" cellPadding=1 cellSpacing=1 width=\"100%\">"+Sys.Tools.StringFunctions.vbCrLf());
                // Rows past the data get no value node. mbWriteField then falls back to template
                // defaults and treats the row as a new record.
                if (lIndex>lMaxIndex) {
                    oValueRow=null;
                } else {
                    oValueRow=oValueDocument.documentElement.childNodes().get_item(lIndex);
                }
				// The whole list of template rows is walked again for each record, so the same
				// layout repeats for every row.
				foreach (dorrador.Sys.Xml.XmlNode oDialogRow in oRoot.selectNodes("wfDialogRow")) {
                    //Row Break - only if no fields in row
                    if (oDialogRow.childNodes().length==0) {
                        if (!bSingleTable) oString.bAppend("</TABLE>"+Sys.Tools.StringFunctions.vbCrLf());
                        if (!bSingleTable) oString.bAppend("<TABLE class=\""+oLayout.sDialogTable+"\" cellPadding=1 cellSpacing=1 width=\"100%\" style='margin-top:4px;'>"+Sys.Tools.StringFunctions.vbCrLf());
                    } else {
                        oString.bAppend("<TR>"+Sys.Tools.StringFunctions.vbCrLf());

                        // check existing records - one extra (lMaxIndex+1) for (default) new record
					   foreach (dorrador.Sys.Xml.XmlNode oFld in oDialogRow.childNodes()) {
                            // lIndex is passed as the row number, so every element id gets an
                            // _R<index> suffix and ids stay unique across records. Data binding,
                            // the multi-row flag and row hiding are all passed as false, so no
                            // wfDataFld or wfMultiRow attributes are written and no cells are
                            // suppressed.
                            mbWriteField(oClientInfo,oFld,oString,oValueRow,(lIndex>lMaxIndex),bReadOnly,lIndex,false,false,false,oLayout);
					   }
                        oString.bAppend("</TR>"+Sys.Tools.StringFunctions.vbCrLf());
                    }
                }
                
                if (!bSingleTable) oString.bAppend("</TABLE>");
                if (!bSingleTable) oString.bAppend("</TD></TR>"+Sys.Tools.StringFunctions.vbCrLf());
            }
            
            if (!bSingleTable) oString.bAppend("</TABLE>"+Sys.Tools.StringFunctions.vbCrLf());

            // LeakTest
            oXmlDocument=null;oRoot=null;

            return oString.sString;
        }

        /// <summary>
        /// Appends one field's label cell and entry cell to oString. Every path returns true. The
        /// field's settings come from child elements named TYPE, NAME, DESC and so on. Each lookup
        /// is wrapped in try/catch, so a missing element leaves its variable at the empty string it
        /// was initialised with. lRow -1 leaves element ids without a row suffix.
        /// </summary>
        private static bool mbWriteField(Sys.Data.ClientInfo oClientInfo,dorrador.Sys.Xml.XmlNode oField,dorrador.Sys.Tools.FastString oString, dorrador.Sys.Xml.XmlNode oValues, bool bNewRecord, bool bReadOnly, int lRow, bool bDataBinding, bool bMultiRowFlag,bool bRowHidden, LayoutClass oLayout)
        {

            dorrador.Sys.Xml.XmlNode oNode;
            string    sColSpan = "";
            string    sAlign="";
            string    sType="";
            string    sFieldName="";
            string    sFldName="";
            string    sDesc="";
            string    sJSCode="";
            string    sTag="";
            string    sWidth="";
            string    sCodeWidth="";
            string    sLabelWidth="";
            string    sValue="";
            string    sText="";
            string    sSrc="";
            string sData="";
            string    sStyleAttribute="";
            string    sDisabled="";
            string    sDefault="";
            string    sRowSpan = "";
            string    sChecked="";
            string    sMultiRowAttrib="";
            string    sParams="";
            string    sEntity="";
            string    sEntityNew="";
            string    sDescribingEntity="";
            string    sDescribingEntityWidth="";
            string    sScript="";
            string    sEvent="";
            string    sNewEvent="";
            string    sMaxLength="";
            string    sSize="";
            string    sDataType="";
            string    sInputType="";
            string    sClause="";
            string    sAddClause="";
            string    sClauseParams="";
            string    sAddClauseParams="";
            string    sCht="";
            string    sPermission="";
            string    sEdition="";

            bool    bShowEnterDialogButton=true;
            bool    bInvisibleField=false;
            string    sElementID="";
            bool   bPWinput=false;
            
            // A null layout is replaced by a fresh LayoutClass, so callers may omit it.
            if (oLayout==null)  oLayout = new LayoutClass();
            
            // The layout is initialised again for every field from that field's node before any
            // class names are read from it.
            oLayout.gbInitFieldLayout(oClientInfo,oField);

            //initialise attributes
            oNode=oField.attributes().get_getNamedItem("COLSPAN");
            // Without a COLSPAN attribute the entry cell defaults to a quarter of the width.
            // COLSPAN is written unquoted, and a later COLWIDTH replaces this whole string.
            if (oNode==null) sColSpan="width =\"25%\"";
            else sColSpan="COLSPAN="+oNode.nodeValue;
            
            try {
                sType=oField.selectSingleNode("TYPE").text;
            } catch  {
            };
            
            try {
                sFieldName=oField.selectSingleNode("NAME").text;
            } catch  {
            };
            
            try {
                sDesc=oField.selectSingleNode("DESC").text;
            } catch  {
            };
            // The description goes through the dictionary even when it is empty.
            sDesc=Sys.Main.Dictionary.gsTranslate(oClientInfo,sDesc);
            
            try {
                sAlign=oField.selectSingleNode("ALIGN").text;
            } catch  {
            };
            
            try {
                sDefault=oField.selectSingleNode("VALUE").text;
            } catch  {
            };

            try {
                sPermission=oField.selectSingleNode("PERMISSION").text;
            } catch  {
            };
            
            try {
                sEdition=oField.selectSingleNode("EDITION").text;
            } catch  {
            };


            try {
                sJSCode=oField.selectSingleNode("EVENT").text;
            } catch  {
            };

            //overwrite readonly setting with value from dialog
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sPermission)) {
                // PERMISSION can only tighten the mode. A failed update check makes the field
                // read-only but never clears a read-only set by the caller. A failed read check
                // hides the field's contents.
                bReadOnly=(bReadOnly || !Sys.Permissions.Permissions.gbCheckFieldPermissionUpdate(oClientInfo,sPermission,""));
                bInvisibleField=!Sys.Permissions.Permissions.gbCheckFieldPermissionRead(oClientInfo, sPermission,"");
            }
            
            try {
                // Any non-empty READONLY value other than "0" forces read-only mode. When the
                // element is missing, the exception is caught and the mode is left unchanged.
                bReadOnly = bReadOnly || (Sys.Data.Extensions.bIsNotNullOrEmpty(oField.selectSingleNode("READONLY").text) && oField.selectSingleNode("READONLY").text != "0");
            } catch  {
            };

            // A leading "-" inverts the edition test. "-X" hides the field for users who have
            // edition X, while "X" hides it for users who lack it.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sEdition)) {
                if (Sys.Tools.StringFunctions.Left(sEdition,1)=="-") {
                    if (Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, Sys.Tools.StringFunctions.Mid(sEdition,2))) {
                        bInvisibleField=true;
                    }
                } else {
                    if (!Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, sEdition)) {
                        bInvisibleField=true;
                    }
                }
            }

            // Alignment becomes a CSS fragment for the style attribute. Buttons keep the raw
            // value, because it goes into the cell's align attribute further down.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sAlign) && sType !="BUTTON" && sType !="BUTTOND") {
                sAlign=" text-align:"+sAlign+"; ";
            }
            
            // Password fields use the INPUT branch. bPWinput only switches the input's TYPE
            // attribute.
            if (sType=="PASSWORD") {
                sType="INPUT";
                bPWinput=true;
            }

            // INPUTFIRST is editable only when the record is new, or always when data binding is
            // on. The wfCtlType marker lets client code recognise it either way.
            if (sType=="INPUTFIRST") {
                if (bDataBinding) {
                    sType="INPUT";
                } else {
                    sType=Sys.Tools.BasicFunctions.IIf(bNewRecord,"INPUT","DISABLED");
                }
                sCht=" wfCtlType=\"INPUTFIRST\" ";
            }

            if (bMultiRowFlag) {
                sMultiRowAttrib=" wfMultiRow=\"-1\" ";
            }

            // In read-only mode INPUT is rendered through the DISABLED branch. TEXTAREA uses the
            // readonly attribute instead of DISABLED.
            if (bReadOnly) {
                sDisabled=" DISABLED ";
                if (sType=="INPUT") sType="DISABLED";
                if (sType=="TEXTAREA") sDisabled=" readonly=\"readonly\" ";
            }

            //Layout values
            try {
                sWidth=oField.selectSingleNode("WIDTH").text;
            } catch  {
            };

            // Inputs fill their cell unless WIDTH is set.
            if (Sys.Data.Extensions.bIsNullOrEmpty(sWidth)) sWidth="100%";

            try {
                sCodeWidth=oField.selectSingleNode("COLWIDTH").text;
            } catch  {
            };
            
            // COLWIDTH replaces the COLSPAN/width string entirely, so a field with both loses its
            // COLSPAN.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sCodeWidth)) {
                sColSpan=" width=\""+sCodeWidth+"\"";
            }
                
            try {
                sLabelWidth=oField.selectSingleNode("LABELWIDTH").text;
            } catch  {
            };

            // The label cell defaults to a quarter of the row.
            if (Sys.Data.Extensions.bIsNullOrEmpty(sLabelWidth)) sLabelWidth="25%";
                
            oNode=oField.attributes().get_getNamedItem("ROWSPAN");
            // ROWSPAN is applied to both the entry cell and the label cell so that they span the
            // same rows.
            if (oNode!=null) {
                sColSpan=sColSpan+" ROWSPAN=\""+oNode.nodeValue+"\" ";
                sRowSpan=" ROWSPAN=\""+oNode.nodeValue+"\" ";
            }

            // The record's value is the text of the record child whose element name equals the
            // field's NAME.
            if (oValues!=null) {
                try {
                    sValue=oValues.selectSingleNode(sFieldName).text;
                } catch  {
                };
            } 
            
            // The default applies only when the record has no value. It is computed by
            // msGetDefaultValue with the record available, and is also written as a wfDefault
            // attribute with its quotes escaped. When a value exists, no wfDefault is written.
            if (Sys.Data.Extensions.bIsNullOrEmpty(sValue) && Sys.Data.Extensions.bIsNotNullOrEmpty(sDefault)) {
                sValue=DialogTools.msGetDefaultValue(oClientInfo,sDefault,oValues);                
                sDefault=" wfDefault=\""+Sys.Tools.StringFunctions.Replace(sValue,"\"","&quot;",true)+"\" ";
            } else {
                sDefault="";
            }

            // sText keeps the raw value for HTML-encoded contexts such as label text and textarea
            // content, while sValue is quote-escaped for attributes. Example: a"b becomes a&quot;b
            // in VALUE="…".
            sText=sValue;
            sValue=Sys.Tools.StringFunctions.Replace(sValue,"\"","&quot;",true);
            
            // A LABEL that has a value shows that value, HTML-encoded, in place of its translated
            // description.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sValue) && sType=="LABEL") {
                sDesc=System.Net.WebUtility.HtmlEncode(sText);
            }
            
            // sFldName keeps the name without a suffix for the shared SINGLE button handler.
            // Example: NAME QTY in row 3 becomes QTY_R3, while row -1 leaves QTY unchanged.
            sFldName=sFieldName;
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sFieldName)  && lRow!=-1) {
                sFieldName=sFieldName+"_R"+lRow.ToString();
            }
            
            // With data binding, every control is tagged with its column name, including the row
            // suffix.
            if (bDataBinding) {
                sTag=" wfDataFld=\""+sFieldName+"\" ";
            }

            // CONST fields become hidden inputs that carry no binding tag.
            if (sType=="CONST") {
                sType="HIDDEN";
                sTag="";
            }

            // A label cell is written when there is a description or the type is LABEL, unless the
            // row is hidden. For invisible fields, the label text becomes &nbsp; and the
            // entry-field class is used, so the column structure is kept.
            if ((Sys.Data.Extensions.bIsNotNullOrEmpty(sDesc) || sType=="LABEL") && ! bRowHidden) {
                //Write EntryFieldLabel
                if (bInvisibleField) {
                    sDesc="&nbsp;";
                    sStyleAttribute=" class=\""+oLayout.sEntryField+"\" ";
                } else {
                    sStyleAttribute=" class=\""+oLayout.sDlgField+"\" ";
                }
                // A LABEL occupies the entry column span with id td<name>. Other labels use id
                // tdlab<name> and the label width.
                if (sType=="LABEL") {
                    oString.bAppend("<TD id=\"td"+sFieldName+"\" "+sStyleAttribute+sColSpan+">"+sDesc+"</TD>"+Sys.Tools.StringFunctions.vbCrLf());
                } else {
                    oString.bAppend("<TD id=\"tdlab"+sFieldName+"\" "+sStyleAttribute+" width=\""+sLabelWidth+"\" "+sRowSpan+" >"+sDesc+"</TD>"+Sys.Tools.StringFunctions.vbCrLf());
                }               
            }

            // LABEL and HIDDEN fields get no entry cell. The closing </TD> before each return
            // tests the same condition, so the two must be kept in step.
            if (sType !="LABEL" && sType!="HIDDEN" && !bRowHidden) {
                oString.bAppend("<TD id=\"td"+sFieldName+"\" class=\""+oLayout.sEntryField+"\" ");
                // Button write in center
                if (sType=="BUTTON" || sType=="BUTTOND") {
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sAlign)) {
                        oString.bAppend(" align=\""+sAlign+"\" ");
                    } else {
                        oString.bAppend(" align=\"center\" ");
                    }
                }
                
                oString.bAppend(sColSpan+" NOWRAP>"+Sys.Tools.StringFunctions.vbCrLf());
            }

            // The width and alignment style is shared by several branches. The BUTTON branch
            // replaces it with its own.
            sStyleAttribute=" STYLE=\"width:"+sWidth+";"+sAlign+"\" ";
            
            
            // An invisible field writes only a hidden input that carries its value. The id prefix
            // (chk, txt or cbo) matches the visible control's prefix, so client code finds the
            // same ids. This path returns early, so the after-event is not raised for invisible
            // fields.
            if (bInvisibleField)  {

                switch (sType) {
                    case "CHECKBOX":
                        sElementID="chk"+sFieldName;
                        break;

                    case "DISABLED":
                    case "HIDDEN":
                    case "INPUT":
                    case "DISABLEDL":
                        sElementID="txt"+sFieldName;
                        break;

                    case "DATACOMBO":
                    case "DATACOMBON":
                    case "LISTCOMBO":
                        sElementID="cbo"+sFieldName;
                        break;
                }
                
                // Types without an id mapping write a placeholder. LABEL is skipped here because
                // its cell is already complete.
                if (Sys.Data.Extensions.bIsNullOrEmpty(sElementID)) {
                    if (sType!="LABEL") oString.bAppend("&nbsp;");
                } else {
                    oString.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\""+sElementID+"\" NAME=\""+sElementID+"\" "+sTag+sMultiRowAttrib+sStyleAttribute+Sys.Tools.StringFunctions.vbCrLf()+sDefault+"VALUE=\""+sValue+"\" >"+Sys.Tools.StringFunctions.vbCrLf());
                }
                
                if (sType !="LABEL" && sType!="HIDDEN" && !bRowHidden) oString.bAppend("</TD>"+Sys.Tools.StringFunctions.vbCrLf());
                return true;
            }

            //Write EntryField Item
            switch (sType) {
                case "EMPTY":
                    oString.bAppend("&nbsp;");

                    break;

                // Without an ENTITY this writes a plain text input, optionally with a picker
                // button. With an ENTITY it writes a hidden code input, a visible description
                // input, a menu script and an entity button.
                case "INPUT":
                    sEntity="";

                    try {
                        sEntity=oField.selectSingleNode("ENTITY").text;
                    } catch  {
                    };

                    sEntityNew="";

                    try {
                        sEntityNew=oField.selectSingleNode("ENTITYNEW").text;
                    } catch  {
                    };

                    sDataType="";

                    try {
                        sDataType=oField.selectSingleNode("DATATYPE").text;
                    } catch  {
                    };

                    sMaxLength="";

                    try {
                        sMaxLength=oField.selectSingleNode("MAXLENGTH").text;
                    } catch  {
                    };

                    // Attributes are built only from non-empty settings, so absent elements add
                    // nothing to the tag.
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sMaxLength)) {
                        sMaxLength=" MAXLENGTH=\""+sMaxLength+"\" ";
                    }

                    sSize="";

                    try {
                        sSize=oField.selectSingleNode("SIZE").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sSize)) {
                        sSize=" SIZE=\""+sSize+"\" ";
                    }

                    if (Sys.Data.Extensions.bIsNullOrEmpty(sEntity)) {
                        // DATE and TIME get a wrapper table and a picker button except in tablet
                        // mode, and TRANSLATE always gets both. The wrapper is closed by the
                        // matching blocks below, so these conditions must stay identical.
                        if ((sDataType=="DATE" && !oClientInfo.bTabletMode) || (sDataType=="TIME" && !oClientInfo.bTabletMode) || sDataType=="TRANSLATE") {
                            oString.bAppend("<TABLE BORDER=0 WIDTH=\""+sWidth+"\" "+sJSCode+" CELLSPACING=0 CELLPADDING=0><TR>");
                            oString.bAppend("<TD width=\"*\">");
                        }
                        
                        if (bPWinput) {
                            oString.bAppend("<INPUT TYPE=\"PASSWORD\" ");
                        } else {
                            oString.bAppend("<INPUT ");
                        }
                        oString.bAppend(" ID=\"txt"+sFieldName+"\" NAME=\"txt"+sFieldName+"\" "+sTag+sMultiRowAttrib+sStyleAttribute+sSize+sMaxLength+Sys.Tools.StringFunctions.vbCrLf()+"VALUE=\""+sValue+"\" "+sDefault+" "+sJSCode+" onkeypress=\"SetDirty();\" ");
                        // Only one onchange is written: ENTITYNEW number formatting takes
                        // priority, then date formatting, and otherwise only the dirty flag is
                        // set.
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sEntityNew)) {
                            oString.bAppend("onchange=\"gFormatBaseNumberNew('"+sEntityNew+"','txt"+sFieldName+"'); SetDirty();\" ");
                        } else if (sDataType=="DATE") {
                            oString.bAppend("onchange=\"gFormatDate(this);SetDirty();\" ");
                        } else {
                            oString.bAppend("onchange=\"SetDirty();\" ");
                        }
                        oString.bAppend(sCht+" >"+Sys.Tools.StringFunctions.vbCrLf());
                        if (sDataType=="DATE" && !oClientInfo.bTabletMode) {
                            oString.bAppend("</TD><TD width=\"17px\">");
                            oString.bAppend("<BUTTON ID=\"txtCmd"+sFieldName+"\" ");
                            // The calendar's callback writes the chosen date back into the input
                            // and marks the form dirty.
                            oString.bAppend(" onclick=\"gOpenCalendar('GetDate',document.all.txt"+sFieldName+".value,'','','','','',function(sRes){document.all.txt"+sFieldName+".value=sRes;SetDirty();})\" ");
                            oString.bAppend(" >...</BUTTON>");

                            oString.bAppend("</TD></TR></TABLE>");
                        }
                        if (sDataType=="TIME" && !oClientInfo.bTabletMode) {
                            oString.bAppend("</TD><TD width=\"17px\">");
                            oString.bAppend("<BUTTON ID=\"txtCmd"+sFieldName+"\" ");
                            oString.bAppend(" onclick=\"document.all.txt"+sFieldName+".value=gsGetTimeInput(document.all.txt"+sFieldName+".value);SetDirty();\" ");
                            oString.bAppend(" >...</BUTTON>");

                            oString.bAppend("</TD></TR></TABLE>");
                        }
                        if (sDataType=="TRANSLATE") {
                            oString.bAppend("</TD><TD width=\"17px\">");
                            oString.bAppend("<BUTTON ID=\"txtCmd"+sFieldName+"\" ");
                            oString.bAppend(" onclick=\"var sCategory = '*'; try {sCategory = msGetCategory();}catch(e){}; gShowTranslateDialog(gsEncodeStringURL(document.all.txt"+sFieldName+".value),sCategory);\" ");
                            oString.bAppend(" ><img src=\""+oClientInfo.sWebPageRoot+"/images/Translate.gif\" style=\"width:16px;height:16px;\"></BUTTON>");

                            oString.bAppend("</TD></TR></TABLE>");
                        }
                    } else {
                        // Entity fields store the code in a hidden txt<name> input and show the
                        // first-level description in txt<name>Ext.
                        sDescribingEntity="";

                        try {
                            sDescribingEntity=oField.selectSingleNode("ENTITYDESC").text;
                        } catch  {
                        };

                        sDescribingEntityWidth="";

                        try {
                            sDescribingEntityWidth=oField.selectSingleNode("ENTITYDESCWIDTH").text;
                        } catch  {
                        };

                        sClause="";

                        try {
                            sClause=oField.selectSingleNode("CLAUSE").text;
                        } catch  {
                        };

                        sAddClause="";

                        try {
                            sAddClause=oField.selectSingleNode("USERCLAUSE").text;
                        } catch  {
                        };

                        sClauseParams="";

                        try {
                            sClauseParams=oField.selectSingleNode("CLAUSEPARAMS").text;
                        } catch  {
                        };

                        sAddClauseParams="";

                        try {
                            sAddClauseParams=oField.selectSingleNode("USERCLAUSEPARAMS").text;
                        } catch  {
                        };

                        // Clause placeholders are resolved against the current record before being
                        // written into wfAddClause and wfUserFilter.
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sClauseParams)) {
                            sClause=DialogTools.msGetClauseParams(oClientInfo,sClause,sClauseParams,oValues);
                        }

                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sAddClauseParams)) {
                            sAddClause=DialogTools.msGetClauseParams(oClientInfo,sAddClause,sAddClauseParams,oValues);
                        }
                        bShowEnterDialogButton=true;

                        // The mere presence of a SEARCHONLY element, even an empty one, hides the
                        // enter-dialog button.
                        if (oField.selectSingleNode("SEARCHONLY")!=null) bShowEnterDialogButton=false;

                        oString.bAppend("<TABLE BORDER=0 WIDTH=\""+sWidth+"\" "+sJSCode+" CELLSPACING=0 CELLPADDING=0><TR>");
                        oString.bAppend("<TD width=\"*\">");
                        oString.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"txt"+sFieldName+"\" NAME=\"txt"+sFieldName+"\""+"VALUE=\""+sValue+"\" "+sDefault);

                        // With data binding, a property change on the hidden code refreshes the
                        // entity display. The binding tag is appended here, only in that case.
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sTag)) oString.bAppend("onpropertychange=\"gbSysShowDlgEntityIndex('"+sEntity+"', 'txt"+sFieldName+"')\" "+sTag);
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sClause)) oString.bAppend(" wfAddClause=\""+sClause+"\" ");
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sAddClause)) oString.bAppend(" wfUserFilter=\""+sAddClause+"\" ");

                        oString.bAppend(">"+Sys.Tools.StringFunctions.vbCrLf());
                        // Description level 1 fills the visible input. Level 2 is used for the
                        // separate description cell below.
                        sScript=Sys.Main.Entities.gsGetEntityDesc(oClientInfo,sEntity,sValue,1);
                        oString.bAppend("<INPUT ID=\"txt"+sFieldName+"Ext\" NAME=\"txt"+sFieldName+"Ext\" "+sStyleAttribute+Sys.Tools.StringFunctions.vbCrLf()+"VALUE=\""+sScript+"\" onkeypress=\"SetDirty();\" "+sCht);

                        // Editing the visible text starts an entity search that targets the hidden
                        // code input.
                        oString.bAppend("onchange=\"SetDirty();gbSysSearchDlgControlInt('"+sEntity+"', 'txt"+sFieldName+"',false)\" >"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("<SCRIPT Language=\"JavaScript\">"+Sys.Tools.StringFunctions.vbCrLf());
                        // The handler name mnutxt<name>Click and the button id cmdtxt<name> passed
                        // to gsWriteEntityButton must match for the menu to route its clicks.
                        oString.bAppend("function mnutxt"+sFieldName+"Click(lMethodIndex)"+Sys.Tools.StringFunctions.vbCrLf()+"{"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("   gEntityMenuClickInt('cmdtxt"+sFieldName+"','"+sEntity+"',lMethodIndex,'txt"+sFieldName+"')"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("}"+Sys.Tools.StringFunctions.vbCrLf()+"</SCRIPT>"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("</TD><TD width=\"17px\">");

                        oString.bAppend(AspTools.AspCombo.gsWriteEntityButton(oClientInfo, "cmdtxt"+sFieldName,sEntity,true,true,false,"",bShowEnterDialogButton,"","txt",true,""));

                        oString.bAppend("</TD></TR></TABLE>");

                        //for code/label drop down: write label field
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntity)) {
                            
                            oString.bAppend("<TD class=\""+oLayout.sEntryField+"\" COLSPAN=\""+sDescribingEntity+"\"");
                            if  (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntityWidth))  {
                                oString.bAppend(" width=\""+sDescribingEntityWidth+"\" ");
                            }
                            oString.bAppend(">"+Sys.Tools.StringFunctions.vbCrLf());
                            oString.bAppend("<DIV id=\"txt"+sFieldName+"ExtDesc\" style=\"overflow-x:hidden;");
                            
                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntityWidth)) {
                                oString.bAppend("width:"+sDescribingEntityWidth+";");
                            }
                            oString.bAppend("\"><NOBR>"+Sys.Main.Entities.gsGetEntityDesc(oClientInfo,sEntity,sValue,2)+"</NOBR></DIV>"+Sys.Tools.StringFunctions.vbCrLf());
                        }

                    }
                    break;
                // DISABLEDL uses readonly with TABINDEX -1 and the label class, where DISABLED
                // uses the disabled attribute. Browsers do not submit disabled form controls but
                // do submit readonly ones.
                case "DISABLED":
                case "DISABLEDL":
                    sInputType="DISABLED";
                    sEntity="";

                    try {
                        sEntity=oField.selectSingleNode("ENTITY").text;
                    } catch  {
                    };

                    sMaxLength="";
                    try {
                        sMaxLength=oField.selectSingleNode("MAXLENGTH").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sMaxLength)) {
                        sMaxLength=" MAXLENGTH=\""+sMaxLength+"\" ";
                    }
                    
                    if (sType=="DISABLEDL") {
                        sStyleAttribute=sStyleAttribute+" class=\""+ oLayout.sTxtLabelField+"\" ";
                        sInputType="readonly=\"readonly\" TABINDEX=\"-1\"";
                    }

                    
                    if (Sys.Data.Extensions.bIsNullOrEmpty(sEntity)) {
                        oString.bAppend("<INPUT ID=\"txt"+sFieldName+"\" NAME=\"txt"+sFieldName+"\" "+sTag+sMultiRowAttrib+sStyleAttribute+sCht+sMaxLength+Sys.Tools.StringFunctions.vbCrLf()+"VALUE=\""+sValue+"\" "+sInputType+sDefault+" "+sJSCode+"  >"+Sys.Tools.StringFunctions.vbCrLf());
                        
                    } else {
                        sDescribingEntity="";
                        
                        try {
                            sDescribingEntity=oField.selectSingleNode("ENTITYDESC").text;
                        } catch  {
                        };

                        sDescribingEntityWidth="";

                        try {
                            sDescribingEntityWidth=oField.selectSingleNode("ENTITYDESCWIDTH").text;
                        } catch  {
                        };

                        bShowEnterDialogButton=true;

                        // As in the INPUT branch, a SEARCHONLY element hides the enter-dialog
                        // button.
                        if (oField.selectSingleNode("SEARCHONLY")!=null) bShowEnterDialogButton=false;

                        oString.bAppend("<TABLE BORDER=0 WIDTH=\""+sWidth+"\" "+sJSCode+"CELLSPACING=0 CELLPADDING=0><TR>");
                        oString.bAppend("<TD width=\"*\">");
                        oString.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"txt"+sFieldName+"\" NAME=\"txt"+sFieldName+"\""+"VALUE=\""+sValue+"\" "+sTag+sMultiRowAttrib+sDefault+sCht+sMaxLength);

                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sTag)) oString.bAppend("onpropertychange=\"gbSysShowDlgEntityIndex('"+sEntity+"', 'txt"+sFieldName+"')\" "+sTag);

                        oString.bAppend(">"+Sys.Tools.StringFunctions.vbCrLf());
                        sScript=Sys.Main.Entities.gsGetEntityDesc(oClientInfo,sEntity,sValue,1);

                        oString.bAppend("<INPUT ID=\"txt"+sFieldName+"Ext\" NAME=\"txt"+sFieldName+"Ext\" "+sStyleAttribute+Sys.Tools.StringFunctions.vbCrLf()+"VALUE=\""+sScript+"\" "+sInputType+" >"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("<SCRIPT Language=\"JavaScript\">"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("function mnutxt"+sFieldName+"Click(lMethodIndex)"+Sys.Tools.StringFunctions.vbCrLf()+"{"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("   gEntityMenuClickInt('cmdtxt"+sFieldName+"','"+sEntity+"',lMethodIndex,'txt"+sFieldName+"')"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("}"+Sys.Tools.StringFunctions.vbCrLf()+"</SCRIPT>"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("</TD><TD width=\"17px\">");

                        // The entity button uses the same cmdtxt<name> id that the menu script
                        // above refers to.
                        oString.bAppend(AspTools.AspCombo.gsWriteEntityButton(oClientInfo, "cmdtxt"+sFieldName,sEntity,false,true,false,"",bShowEnterDialogButton));

                        oString.bAppend("</TD></TR></TABLE>");

                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntity)) {
                            oString.bAppend("<TD class=\""+oLayout.sEntryField+"\" COLSPAN=\""+sDescribingEntity+"\"");
                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntityWidth)) {
                                oString.bAppend(" width=\""+sDescribingEntityWidth+"\" ");
                            }
                            oString.bAppend(">"+Sys.Tools.StringFunctions.vbCrLf());
                            oString.bAppend("<DIV id=\"txt"+sFieldName+"ExtDesc\" style=\"overflow-x:hidden;");
                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntityWidth)) {
                                oString.bAppend("width:"+sDescribingEntityWidth+";");
                            }
                            oString.bAppend("\"><NOBR>"+Sys.Main.Entities.gsGetEntityDesc(oClientInfo,sEntity,sValue,2)+"</NOBR></DIV>"+Sys.Tools.StringFunctions.vbCrLf());
                        }
                    }

                    break;

                // Hidden fields have no enclosing cell, because none was opened for them above.
                case "HIDDEN":
                    oString.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"txt"+sFieldName+"\" NAME=\"txt"+sFieldName+"\" "+sTag+sMultiRowAttrib+sStyleAttribute+Sys.Tools.StringFunctions.vbCrLf()+sDefault+"VALUE=\""+sValue+"\" >"+Sys.Tools.StringFunctions.vbCrLf());
                    break;

                case "TEXTAREA":
                    sMaxLength="";

                    try {
                        sMaxLength=oField.selectSingleNode("MAXLENGTH").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sMaxLength)) {
                        // For text areas, MAXLENGTH is written as ROWS and SIZE as COLS. Example:
                        // MAXLENGTH 5 gives ROWS="5".
                        sMaxLength=" ROWS=\""+sMaxLength+"\" ";
                    }

                    sSize="";

                    try {
                        sSize=oField.selectSingleNode("SIZE").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sSize)) {
                        sSize=" COLS=\""+sSize+"\" ";
                    }

                    // The content is the raw value HTML-encoded, not the quote-escaped attribute
                    // form.
                    oString.bAppend("<TEXTAREA ID=\"txt"+sFieldName+"\" NAME=\"txt"+sFieldName+"\" "+sTag+sStyleAttribute+sSize+sMaxLength+sDisabled+Sys.Tools.StringFunctions.vbCrLf()+" "+sJSCode+" onkeypress=\"SetDirty();\" onchange=\"SetDirty();\" >"+System.Net.WebUtility.HtmlEncode(sText)+"</TEXTAREA>");
                    break;

                case "CHECKBOX":
                    // The box is checked for a nonzero number or the text TRUE in any case.
                    // Example: 1 and -1 check it, while 0 leaves it unchecked.
                    if (Sys.Tools.DataTypeFunctions.Val(sValue)!=0) {
                        sChecked="CHECKED";
                    } else {
                        if (Sys.Tools.StringFunctions.UCase(sValue)=="TRUE") {
                            sChecked="CHECKED";
                        } else {
                            sChecked="";
                        }
                    }
                    
                    oString.bAppend("<INPUT TYPE=CHECKBOX "+sChecked+" ID=\"chk"+sFieldName+"\" NAME=\"chk"+sFieldName+"\"  onclick=\"SetDirty();\" "+sTag+sMultiRowAttrib+sDisabled+sDefault+">"+Sys.Tools.StringFunctions.vbCrLf());
                    break;

                // DATACOMBON differs only in the flag passed to gsWriteDataCombo. A NULLVALUE text
                // is translated and passed along with it.
                case "DATACOMBO":
                case "DATACOMBON":
                    sEntity="";
                    
                    try {
                        sEntity=oField.selectSingleNode("ENTITY").text;
                    } catch  {
                    };

                    sParams="";

                    try {
                        sParams=oField.selectSingleNode("PARAMS").text;
                    } catch  {
                    };

                    // Combo parameters are resolved against the current record.
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sParams)) {
                        sParams=DialogTools.msGetComboParams(oClientInfo,sParams,oValues);
                    }

                    sSize="";

                    try {
                        sSize=oField.selectSingleNode("SIZE").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sSize)) {
                        sSize=" SIZE=\""+sSize+"\" ";
                    }

                    sNewEvent="";

                    try {
                        sNewEvent=oField.selectSingleNode("NULLVALUE").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sNewEvent)) {
                        sNewEvent=Sys.Main.Dictionary.gsTranslate(oClientInfo,sNewEvent);
                    }

                    // Without an ENTITY this writes a plain data combo. With one, it adds a menu
                    // script, an entity button and an optional description cell.
                    if (Sys.Data.Extensions.bIsNullOrEmpty(sEntity)) {
                        sSrc="";
                        try {
                            sSrc=oField.selectSingleNode("SRC").text;
                        } catch  {
                        };

                        oString.bAppend(AspTools.AspCombo.gsWriteDataCombo(oClientInfo, "cbo"+sFieldName,sSrc,"style=\"width:"+sWidth+";\" onchange=\"SetDirty();\""+sSize+sTag+sMultiRowAttrib+sDisabled+sDefault,sParams,sValue,sType=="DATACOMBON",sNewEvent));

                        
                    } else {
                        sDescribingEntity="";

                        try {
                            sDescribingEntity=oField.selectSingleNode("ENTITYDESC").text;
                        } catch  {
                        };

                        sDescribingEntityWidth="";

                        try {
                            sDescribingEntityWidth=oField.selectSingleNode("ENTITYDESCWIDTH").text;
                        } catch  {
                        };

                        oString.bAppend("<TABLE BORDER=0 WIDTH=\""+sWidth+"\" CELLSPACING=0 CELLPADDING=0 style=\"padding-right:2px\"><TR>");
                        oString.bAppend("<TD width=\"100%\">");
                        sSrc="";

                        try {
                            sSrc=oField.selectSingleNode("SRC").text;
                        } catch  {
                        };

                        // With data binding, the combo gets an onpropertychange refresh and empty
                        // parameters. Without binding, it gets the resolved parameters.
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sTag)) oString.bAppend(AspTools.AspCombo.gsWriteDataCombo(oClientInfo, "cbo"+sFieldName,sSrc,"style=\"width:"+sWidth+";\" onchange=\"SetDirty();\"  onpropertychange=\"gbSysShowDlgEntityIndex('"+sEntity+"', 'cbo"+sFieldName+"')\" "+sSize+sTag+sMultiRowAttrib+sDisabled+sDefault,"",sValue,sType=="DATACOMBON",sNewEvent));
                        else oString.bAppend(AspTools.AspCombo.gsWriteDataCombo(oClientInfo, "cbo"+sFieldName,sSrc,"style=\"width:"+sWidth+";\" onchange=\"SetDirty();\" "+sSize+sTag+sMultiRowAttrib+sDisabled+sDefault,sParams,sValue,sType=="DATACOMBON",sNewEvent));
                        oString.bAppend("</TD><TD width=\"17px\">");
                        oString.bAppend("<SCRIPT Language=\"JavaScript\">"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("function mnucbo"+sFieldName+"Click(lMethodIndex)"+Sys.Tools.StringFunctions.vbCrLf()+"{"+Sys.Tools.StringFunctions.vbCrLf());
                        // The handler mnucbo<name>Click must match the cmdcbo<name> button id
                        // written next.
                        oString.bAppend("   gEntityMenuClickInt('cmdcbo"+sFieldName+"','"+sEntity+"',lMethodIndex,'cbo"+sFieldName+"')"+Sys.Tools.StringFunctions.vbCrLf());
                        oString.bAppend("}"+Sys.Tools.StringFunctions.vbCrLf()+"</SCRIPT>"+Sys.Tools.StringFunctions.vbCrLf());

                        oString.bAppend(AspTools.AspCombo.gsWriteEntityButton(oClientInfo, "cmdcbo"+sFieldName,sEntity,false,true,false,"",true));
                        oString.bAppend("</TD></TR></TABLE>");

                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntity)) {
                            oString.bAppend("<TD class=\""+oLayout.sEntryField+"\" COLSPAN=\""+sDescribingEntity+"\"");
                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntityWidth)) {
                                oString.bAppend(" width=\""+sDescribingEntityWidth+"\" ");
                            }
                            oString.bAppend(">"+Sys.Tools.StringFunctions.vbCrLf());
                            oString.bAppend("<DIV id=\"cbo"+sFieldName+"ExtDesc\" style=\"overflow-x:hidden;");
                            
                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sDescribingEntityWidth)) {
                                oString.bAppend("width:"+sDescribingEntityWidth+";");
                            }
                            oString.bAppend("\"><NOBR>"+Sys.Main.Entities.gsGetEntityDesc(oClientInfo,sEntity,sValue,2)+"</NOBR></DIV>"+Sys.Tools.StringFunctions.vbCrLf());
                        }
                    }
                    break;

                // The fixed list comes from DATA and SRC, with ";" passed as the list separator.
                case "LISTCOMBO":
                    sSrc="";

                    try {
                        sSrc=oField.selectSingleNode("SRC").text;
                    } catch  {
                    };
                    sData="";

                    try {
                        sData=oField.selectSingleNode("DATA").text;
                    } catch  {
                    };

                    sSize="";

                    try {
                        sSize=oField.selectSingleNode("SIZE").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sSize)) {
                        sSize=" SIZE=\""+sSize+"\" ";
                    }

                    oString.bAppend(AspTools.AspCombo.gsWriteListCombo(oClientInfo, "cbo"+sFieldName,sData,sSrc, "style=\"width:"+sWidth+";\" onchange=\"SetDirty();\""+sSize+sTag+sMultiRowAttrib+sDisabled+sDefault, sValue,";"));
                    break;

                case "USERCOMBO":
                    sSrc="";

                    try {
                        sSrc=oField.selectSingleNode("SRC").text;
                    } catch  {
                    };

                    sData="";

                    try {
                        sData=oField.selectSingleNode("DATA").text;
                    } catch  {
                    };

                    // DATA is resolved against the record. gbGetUserComboValues then replaces sSrc
                    // and sData by reference, and when it returns false no combo is written.
                    sData=DialogTools.msGetComboParams(oClientInfo,sData,oValues);

                    sSize="";

                    try {
                        sSize=oField.selectSingleNode("SIZE").text;
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sSize)) {
                        sSize=" SIZE=\""+sSize+"\" ";
                    }

                    if (AspTools.AspCombo.gbGetUserComboValues(oClientInfo,sSrc,sData,ref sSrc,ref sData)) {
                        oString.bAppend(AspTools.AspCombo.gsWriteListCombo(oClientInfo, "cbo"+sFieldName,sData,sSrc, "style=\"width:"+sWidth+";\" onchange=\"SetDirty();\""+sSize+sTag+sMultiRowAttrib+sDisabled+sDefault, sValue,";"));
                    }

                    break;

                // Button captions are the translated field value. WIDTH becomes the button's
                // width, and sAlign is reused to hold that style plus DISABLED for BUTTOND.
                case "BUTTON":
                case "BUTTOND":
                    sSrc="";

                    try {
                        sSrc=oField.selectSingleNode("SRC").text;
                    } catch  {
                    };

                    sData="";

                    try {
                        sData=oField.selectSingleNode("DATA").text;
                    } catch  {
                    };

                    sStyleAttribute="";

                    try {
                        sStyleAttribute=oField.selectSingleNode("WIDTH").text;
                    } catch  {
                    };

                    sEvent="";
                    
                    try {
                        sEvent=Sys.Tools.StringFunctions.UCase(oField.selectSingleNode("EVENTTYPE").text);
                    } catch  {
                    };

                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sStyleAttribute)) {
                        sAlign=" style=\"width:"+sStyleAttribute+";\" ";
                    } else {
                        sAlign="";
                    }

                    if (sType=="BUTTOND") sAlign=sAlign+" DISABLED ";
                    // With DATA an option button is written. Otherwise, EVENTTYPE SINGLE makes
                    // every row call one handler, cmd<NAME>_OnClick, with the row number, and any
                    // other event type calls a handler named after the row-suffixed id.
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sData)) {
                        oString.bAppend(AspTools.AspCombo.gsWriteOptionButton(oClientInfo, "cmd"+sFieldName,Sys.Main.Dictionary.gsTranslate(oClientInfo, sValue),sData,sSrc,sAlign,115, false));
                    } else {
                        if (sEvent=="SINGLE") {
                            oString.bAppend("<BUTTON ID=\"cmd"+sFieldName+"\" NAME=\"cmd"+sFieldName+"\" "+sAlign+" onclick=\"return cmd"+sFldName+"_OnClick("+lRow.ToString()+")\" >"+Sys.Main.Dictionary.gsTranslate(oClientInfo, sValue)+"</BUTTON>");
                        } else {
                            oString.bAppend("<BUTTON ID=\"cmd"+sFieldName+"\" NAME=\"cmd"+sFieldName+"\" "+sAlign+" onclick=\"return cmd"+sFieldName+"_OnClick()\" >"+Sys.Main.Dictionary.gsTranslate(oClientInfo, sValue)+"</BUTTON>");
                        }
                        
                    }
                    break;
            }

            // The after-event receives the shared FastString and all of this call's inputs,
            // including the final type. Handlers can therefore append markup before the entry cell
            // is closed.
            Sys.Tools.DynamicObject oEventData=new Sys.Tools.DynamicObject();
            oEventData.set_Prop("Field",oField);
            oEventData.set_Prop("String",oString);
            oEventData.set_Prop("Values",oValues);
            oEventData.set_Prop("NewRecord",bNewRecord);
            oEventData.set_Prop("ReadOnly",bReadOnly);
            oEventData.set_Prop("Row",lRow);
            oEventData.set_Prop("DataBinding",bDataBinding);
            oEventData.set_Prop("MultiRowFlag",bMultiRowFlag);
            oEventData.set_Prop("RowHidden",bRowHidden);
            oEventData.set_Prop("Layout",oLayout);
            oEventData.set_Prop("Type",sType);
            Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo,"AspDialog","WriteField","",oEventData);
            if (sType !="LABEL" && sType!="HIDDEN" && !bRowHidden) oString.bAppend("</TD>"+Sys.Tools.StringFunctions.vbCrLf());
            return true;        
        }
        
        /// <summary>
        /// Returns a template script node as script markup. It uses the first child named script,
        /// in any case, and writes that child's XML as is, with &amp;amp; turned back into &amp;.
        /// Without such a child, it wraps the node's own text in a script element.
        /// </summary>
        private static string msWriteDialogScript(Sys.Data.ClientInfo oClientInfo,dorrador.Sys.Xml.XmlNode oField)
        {
         string     sResult="";
         string    lsScript;
            
         int i;
         int lLast;
         string     lsTempTranslate;
         dorrador.Sys.Xml.XmlNode oNode = null;

            lLast=oField.childNodes().length-1;
            for (i=0; i<=lLast; i++)
            {
                if (dorrador.Sys.Tools.StringFunctions.LCase(oField.childNodes().get_item(i).nodeName)=="script")
                {
                    oNode=oField.childNodes().get_item(i);
                    break;
                }
            }
            if (oNode==null)
            {
                lsScript = oField.text;
            }
            else 
            {
                lsScript = oNode.xml;
                lsScript = dorrador.Sys.Tools.StringFunctions.Replace(lsScript, "&amp;", "&", true);
            }
            
            // translate script
            i=dorrador.Sys.Tools.StringFunctions.InStr(1, lsScript, "$TRA$", true);
            while (i > 0)
            {
                lsTempTranslate = "";
                lLast = dorrador.Sys.Tools.StringFunctions.InStr(1, lsScript, "$TRE$", true);
                if (lLast > 0)
                {
                    lsTempTranslate = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo,dorrador.Sys.Tools.StringFunctions.Mid(lsScript, i + 5, lLast - (i + 5)));
                    lsScript = dorrador.Sys.Tools.StringFunctions.Left(lsScript, i - 1) + lsTempTranslate + dorrador.Sys.Tools.StringFunctions.Mid(lsScript, lLast + 5);
                }
                else
                {
                    // Without an end marker, the text keeps the first character of $TRA$ and drops
                    // the next four.
                    lsScript = dorrador.Sys.Tools.StringFunctions.Left(lsScript, i) + dorrador.Sys.Tools.StringFunctions.Mid(lsScript, i + 5);
                }
                i = dorrador.Sys.Tools.StringFunctions.InStr(1, lsScript, "$TRA$", true);
            }
            
            // A script child already carries its own tags in its XML, so only plain text is
            // wrapped.
            if (oNode==null) {
                sResult = sResult + dorrador.Sys.Tools.StringFunctions.vbCrLf()+"<SCRIPT Language=\"JavaScript\">";
                sResult = sResult +dorrador.Sys.Tools.StringFunctions.vbCrLf()+lsScript;
                sResult = sResult +dorrador.Sys.Tools.StringFunctions.vbCrLf()+"</SCRIPT>"+dorrador.Sys.Tools.StringFunctions.vbCrLf();
            } else {
                sResult = sResult +dorrador.Sys.Tools.StringFunctions.vbCrLf()+lsScript;
            }
            
            return sResult;
        }
    }
}
