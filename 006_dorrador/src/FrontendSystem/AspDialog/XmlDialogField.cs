/*
 * Turns one dialog field, described by an XML node, into HTML table cells for a server-rendered
 * form. bInitFromXmlNode copies the node's COLSPAN/ROWSPAN attributes and every child element into
 * the property bag oMember and prepares a LayoutClass. bInit prepares only the layout. sHTML reads
 * those properties back and emits a label cell plus an editable control cell. sPrintHTML emits a
 * read-only print variant. Both render methods return an empty string until one of the init
 * methods has created moLayout. Both keep oMember and moLayout across calls, and some render
 * branches write back into them, so later renders of the same field can see those changes.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.FrontendSystem.AspTools;
using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.FrontendSystem.Calendar;
using dorrador.Sys.Document;

namespace dorrador.FrontendSystem.AspDialog {
	/// <summary>
	/// One instance holds one field definition and can be rendered many times, for example once per
	/// row of a multi-row dialog, since sHTML takes the row number and derives element names from
	/// it on each call.
	/// </summary>
	public class XmlDialogField
	{
		/// <summary>
		/// The XML node from the last bInitFromXmlNode call, passed to the WriteField after-event
		/// as "Field". It stays null when only bInit was used.
		/// </summary>
		XmlNode moNode = null;

		/// <summary>
		/// Backing store for oMember, created on first read so callers never see null.
		/// </summary>
		private DynamicObject moDyn = null;
		/// <summary>
		/// Holds every field setting read from XML or set by callers. The render methods look
		/// settings up by key with get_sProp, get_bProp or get_lProp, each with a fallback value.
		/// </summary>
		public DynamicObject oMember{
			get {
				if (moDyn == null)
					moDyn = new DynamicObject();
				return moDyn;
			}
		}

		/// <summary>
		/// Layout for this field, created once from the parent layout by either init method. While
		/// it is null, both render methods return "" without touching oMember.
		/// </summary>
		private LayoutClass moLayout = null;

		/// <summary>
		/// Same as the four-argument overload with an empty dialog name stored under XmlDialog.
		/// </summary>
		public bool bInitFromXmlNode( ClientInfo oClientInfo , XmlNode oNode, LayoutClass oParentLayout) {
			return this.bInitFromXmlNode(oClientInfo, oNode, oParentLayout, "");
		}

		/// <summary>
		/// Copies the field definition into oMember and initialises the layout from the node. It
		/// always returns true. Child elements are stored under their own element names, so a
		/// repeated child name leaves the last one's text. A second call reuses the existing
		/// LayoutClass but reinitialises it with the new node. Properties from the first call stay
		/// unless the new node overwrites them.
		/// </summary>
		public bool bInitFromXmlNode(ClientInfo oClientInfo, XmlNode oNode, LayoutClass oParentLayout, string sXmlDialog) {

			moNode = oNode;
			XmlNode oAttr = oNode.attributes().get_getNamedItem("COLSPAN");
			if ( oAttr != null )
				oMember.set_Prop("Colspan", oAttr.nodeValue);

			oAttr = oNode.attributes().get_getNamedItem("ROWSPAN");
			if ( oAttr != null )
				oMember.set_Prop("Rowspan", oAttr.nodeValue);

			oMember.set_Prop("XmlDialog", sXmlDialog);
			// The element's text is stored first, so the SEARCHONLY and DESC checks below see the
			// property already set.
			foreach( XmlNode oSubNode in oNode.childNodes()) {
				oMember.set_Prop(oSubNode.nodeName, oSubNode.text);
				// Any SEARCHONLY child, whatever its text, also sets SearchOnly to -1.
				if (oSubNode.nodeName == "SEARCHONLY")
					oMember.set_Prop("SearchOnly", -1);

				// Right after a DESC child is stored, keeps the value read back under "Desc" as
				// OrigDesc. sHTML translates the description into a local variable on each render
				// and never changes this property.
				if (oSubNode.nodeName == "DESC")
					oMember.set_Prop("OrigDesc",  oMember.get_sProp("Desc", ""));
			}
			// Keeps the first layout object on repeated initialisation; only the first call's
			// oParentLayout is used to construct it.
			if ( moLayout == null) 
				moLayout = new LayoutClass( oParentLayout );
			
			 moLayout.gbInitFieldLayout(oClientInfo, oNode);
			return true ;
		}

		/// <summary>
		/// Initialises the layout without a node: gbInitFieldLayout receives null and moNode is
		/// left as it is. oMember is not filled here, so its properties must be set through oMember
		/// before rendering.
		/// </summary>
		public bool bInit(ClientInfo oClientInfo, LayoutClass oParentLayout) {
			if ( moLayout == null) 
				moLayout = new LayoutClass( oParentLayout );
			
			moLayout.gbInitFieldLayout(oClientInfo, null);

			return true ;
		}

		/// <summary>
		/// Same as the full overload with an empty value prefix, so values are read as direct
		/// children of oValues named after the field.
		/// </summary>
		public string sHTML(ClientInfo oClientInfo, XmlNode oValues, bool bNewRecord, bool bReadOnly, int lRow, bool bDataBinding, bool bMultiRowFlag, bool bRowHidden, LayoutClass oParentLayout) {
			return this.sHTML(oClientInfo, oValues, bNewRecord, bReadOnly, lRow, bDataBinding, bMultiRowFlag, bRowHidden, oParentLayout, "");
		}

		/// <summary>
		/// Builds the editable markup in a fixed order. It resolves permissions, editions and
		/// country into read-only and forbidden flags, rewrites the field type, then emits the
		/// label cell. Next it opens the control cell, appends the type-specific control, raises
		/// the WriteField after-event, and finally closes the cell. lRow of -1 means a single-row
		/// field; any other value suffixes element names with "_R" and the row. bRowHidden
		/// suppresses the label and the control cell wrapper but still emits the control itself.
		/// </summary>
		public string sHTML(ClientInfo oClientInfo, XmlNode oValues, bool bNewRecord, bool bReadOnly, int lRow, bool bDataBinding, bool bMultiRowFlag, bool bRowHidden, LayoutClass oParentLayout, string sValueSearchPrefix) {
			FastString osHTML = new FastString();

			bool bVirtualPassword = false; // should be displayed as password, but as text
			bool bForbidden = false;
			string sColspan = "",
				sHTML = "",
				sTemp = "",
				sType = "",
				sName = "",
				sSourceName = "",
				sDialogStyle = "",
				sMultiRowStyle = "",
				sControlStyle = "",
				sControlName = "",
				sValue = "",
				sDefault = "",
				sEntity = "",
				sSize = "",
				sAlign = "",
				sRequired = "",
				sRequiredMsg = "",
				sEntityDesc = "",
				sEntityDescWidth = "",
				sExtControl = "",
				sHeight = "",
				sWidth = "",
				sColWidth = "",
				sParams = "",
				sMaxLength = "",
				sMaxTextLength = "",
				sNullValue = "",
				sNullData = "",
				sClause = "",
				sExtDescClause = "",
				sUserClause = "",
				sClauseParams = "",
				sUserClauseParams = "",
				sLabelWidth = "",
				sRowspan = "",
				sPermission = "",
				sEdition = "",
				sDBEdition = "",
				sEvents = "",
				sEventType = "",
				sEntityNew = "",
				sIsReadOnly = "",
				sReadOnlyAttr = "",
				sCountry = "",
				sDatatype = "",
				sPlaceholder = "",
				sCategory = "",
				sDesc = "",
				sTemp1 = "",
				sStyle = "",
				sAccessKey = "",
				sInfo = "",
				sVCard = "",
				sDetailButtonID = "",
				sDetailButtonClick = "",
				sSrc = "",
				sData = "",
				sResultSource = "",
				sResultData = "",
				sOnChange = "",
				sIconSrc = "",
				sCmdClickEvent = "",
				sImageGroup = "",
				sCustomStyle = "",
				sCalendarParams = "",
				sDataComboRefresh = "",
				sReqMsg = "";
			string[] aOptEntities;
			int lIdx;

			bool bDesignMode = false;
			bool bEntityEdit = true;
			bool bEntityNew = true;
			bool bRefresh = true;
			bool bShowImage = false;

			string sLabelAccessKey = "";
			// Read once per call; several style branches below compare nUIVersion against 60, and
			// button heights also against 80.
			bool bIsFirefox = Tools.gbIsFireFox(oClientInfo);
			int nUIVersion = Tools.glGetUIVersion(oClientInfo);

			// Without a layout there is no class name for the cells, so nothing is rendered.
			if ( moLayout == null) 
				return "";

			// Width of the control cell. An explicit Colspan wins. Otherwise the parent's default
			// field width applies: empty gives 25%, "-" gives no attribute, and a value such as
			// "30%" gives width ="30%". COLWIDTH further down replaces whatever this produced.
			if ( oMember.get_sProp("Colspan", "").bIsNullOrEmpty() ) {
				if ( oParentLayout.sDefaultFieldWidth.bIsNullOrEmpty())
					sColspan = " width =\"25%\" ";
				else if ( oParentLayout.sDefaultFieldWidth == "-")
					sColspan = "";
				else
					sColspan = " width =\"" + oParentLayout.sDefaultFieldWidth + "\" ";
			}
			else
				sColspan = "COLSPAN=" + oMember.get_sProp("Colspan", "");

			sType = oMember.get_sProp("TYPE", ""); 
			sName = oMember.get_sProp("NAME", ""); 
			sCategory = oMember.get_sProp("CATEGORY", ""); 
			// A missing category falls back to "*", which is passed to the description translation
			// on the next lines.
			if (sCategory.bIsNullOrEmpty())
				sCategory = "*";
			sDesc = oMember.get_sProp("DESC", ""); 
			sDesc = Dictionary.gsTranslate(oClientInfo, sDesc, "", sCategory);
			sAlign = oMember.get_sProp("ALIGN", ""); 
			sDefault = oMember.get_sProp("VALUE", ""); 
			sPermission = oMember.get_sProp("PERMISSION", ""); 
			sEdition = oMember.get_sProp("EDITION", ""); 
			sDBEdition = oMember.get_sProp("DBEDITION", ""); 
			sCountry = oMember.get_sProp("COUNTRY", "");
			sEvents = oMember.get_sProp("EVENT", ""); 
			sEntity = oMember.get_sProp("ENTITY", ""); 
			sDatatype = oMember.get_sProp("DATATYPE", ""); 
			sPlaceholder = Dictionary.gsTranslate(oClientInfo, oMember.get_sProp("PLACEHOLDER", "")); 

			// Only the exact text "0" turns off editing through the entity button; any other
			// value, or none, keeps it on.
			if (oMember.get_sProp("ENTITYEDIT", "") == "0" )
				bEntityEdit = false;

			// The update check can only add read-only state to the caller's bReadOnly, never clear
			// it. A failed read check marks the field forbidden, which later hides its value
			// behind a hidden input.
			if ( oMember.get_sProp("Permission", "").bIsNotNullOrEmpty() )  {
				bReadOnly =  bReadOnly  ||  ! Permissions.gbCheckFieldPermissionUpdate(oClientInfo, sPermission, "", oMember.get_sProp("PermissionDesc", "")); 
				bForbidden =   ! Permissions.gbCheckFieldPermissionRead(oClientInfo, sPermission, "", oMember.get_sProp("PermissionDesc", "")); 

			}
			// ReadOnly set in the definition is ORed in, so either the caller or the definition
			// can lock the field.
			bReadOnly = bReadOnly || oMember.get_bProp("ReadOnly", false);

			if ( oMember.get_bProp("Forbidden", false) )  {
				bForbidden = true;
			}
			bDesignMode = oMember.get_bProp("DesignMode", false);
			// A leading "-" inverts the edition rule. "-X" forbids the field when the user has
			// edition X; plain "X" forbids it when the user lacks X. Mid(sEdition,2) drops the
			// first character, so "-Lite" is checked as "Lite".
			if ( sEdition.bIsNotNullOrEmpty() )  {
				if (StringFunctions.Left(sEdition, 1) == "-")  {
					if (Editions.gbCheckUserEditions(oClientInfo, StringFunctions.Mid(sEdition,2)))  {
						bForbidden = true;
					}
				}
				else if ( ! Editions.gbCheckUserEditions(oClientInfo, sEdition))  {
					bForbidden = true;
				}
			}
			// Same inverted or plain rule as user editions, checked against the database editions.
			if ( sDBEdition.bIsNotNullOrEmpty() )  {
				if (StringFunctions.Left(sDBEdition, 1) == "-")  {
					if (Editions.gbCheckDBEditions(oClientInfo, StringFunctions.Mid(sDBEdition,2)))  {
						bForbidden = true;
					}
				}
				else if ( ! Editions.gbCheckDBEditions(oClientInfo, sDBEdition))  {
					bForbidden = true;
				}
			}
			// A country restriction forbids the field whenever the client's country check fails.
			if ( sCountry.bIsNotNullOrEmpty() ) {
				if ( ! Editions.gbCheckCountry(oClientInfo, sCountry) ) {
					bForbidden = true;
				}
			}
			// Turns the alignment into a CSS fragment, so "right" becomes " text-align:right; ".
			// Buttons keep the bare value because it goes into an align attribute instead.
			if ( sAlign.bIsNotNullOrEmpty() && sType != "BUTTON" && sType != "BUTTOND")
				sAlign = " text-align:" + sAlign + "; ";

			// A password field is rendered through the INPUT branch. The flag makes that branch
			// emit TYPE="PASSWORD" with autocomplete="new-password".
			if (sType == "PASSWORD")
			{
				sType = "INPUT";
				bVirtualPassword = true;
			}

			// INPUTFIRST is editable when data-bound or for a new record, otherwise shown
			// disabled. The wfCtlType marker is added in both cases so client code can still
			// recognise the field.
			if ( sType == "INPUTFIRST" )
			{
				if ( bDataBinding )
					sType = "INPUT";
				else
					sType = BasicFunctions.IIf(bNewRecord, "INPUT", "DISABLED");
				
				sExtControl = " wfCtlType=\"INPUTFIRST\" ";
			}

			if ( bMultiRowFlag )
				sMultiRowStyle = " wfMultiRow=\"-1\" ";

			// Read-only INPUT is switched to the DISABLED branch. TEXTAREA gets a readonly
			// attribute instead of DISABLED. Checkbox, combo and textarea branches append
			// sIsReadOnly themselves; the DISABLED branch builds its own attribute.
			if ( bReadOnly ) {
				sIsReadOnly = " DISABLED " ;
				if ( sType ==  "INPUT" )  sType = "DISABLED";
				if (sType == "TEXTAREA")
					sIsReadOnly = " readonly=\"readonly\" ";
			}


			sWidth = oMember.get_sProp("WIDTH", "");
			if ( sWidth.bIsNullOrEmpty() ) {
				sWidth = "100%" ;
			}
			// COLWIDTH replaces sColspan entirely, so a field with both COLSPAN and COLWIDTH loses
			// the COLSPAN attribute.
			sColWidth = oMember.get_sProp("COLWIDTH", "");
			if ( sColWidth.bIsNotNullOrEmpty() )
				sColspan = " width=\"" + sColWidth + "\"";

			// Label width follows the same rules as the field width: an explicit value, else the
			// parent default, where empty gives 25% and "-" gives nothing.
			sLabelWidth = oMember.get_sProp("LABELWIDTH", "");
			if ( sLabelWidth.bIsNullOrEmpty() ) {
				 if ( oParentLayout.sDefaultLabelWidth.bIsNullOrEmpty())
					sLabelWidth = " width =\"25%\" ";
				else if ( oParentLayout.sDefaultLabelWidth == "-")
					sLabelWidth = "";
				else
					sLabelWidth = " width =\"" + oParentLayout.sDefaultLabelWidth + "\" ";
			 }
			else
				sLabelWidth = " width=\"" + sLabelWidth + "\" ";


			// Rowspan is applied to both the control cell (through sColspan) and the label cell
			// (through sRowspan) so both span the same rows.
			if ( oMember.get_sProp("Rowspan", "").bIsNotNullOrEmpty() ) {
				sColspan = sColspan + " ROWSPAN=\"" +  oMember.get_sProp("Rowspan", "")  + "\" ";
				sRowspan = " ROWSPAN=\"" + oMember.get_sProp("Rowspan", "") + "\" ";
			}

			// Without a prefix the value is the text of the child node named after the field. With
			// one, prefix and name form an XPath, for example "Row[2]/" plus "Qty" gives
			// "Row[2]/Qty". A missing node leaves the value empty.
			if ( oValues != null &&  sName.bIsNotNullOrEmpty() ) {
				if ( sValueSearchPrefix.bIsNullOrEmpty() )
					sValue = XmlFunctions.gsGetXMLSubNodeText(oValues, sName);
				else {
					XmlNode oValueNode = oValues.selectSingleNode(sValueSearchPrefix + sName);
					if ( oValueNode != null )
						sValue = oValueNode.text;
				}
			}


			// The default is used only when no value was found, so a stored empty value also takes
			// the default. The resolved default is also written into wfDefault with quotes
			// escaped; with no default the attribute is omitted.
			if ( sValue.bIsNullOrEmpty() && sDefault.bIsNotNullOrEmpty() )  {
				sValue = DialogTools.msGetDefaultValue(oClientInfo, sDefault, oValues, oMember.get_sProp("INPUTTYPE", ""));
				sDefault = " wfDefault=\"" + StringFunctions.Replace(sValue, "\"", "&quot;", true) + "\" ";
			}
			else
				sDefault = "";

			// Quotes are escaped before the $RealQuot$ placeholder is turned back into a real
			// quote, so placeholders survive as quotes. For example a"b$RealQuot$ becomes
			// a&quot;b". No other characters are escaped here.
			sValue = StringFunctions.Replace(sValue, "\"", "&quot;", true);
			sValue = StringFunctions.Replace(sValue, "$RealQuot$", "\"", true);


			// With a NumberValueFormat the value is converted by gcCCur and reformatted. This
			// happens after quote escaping, so it assumes a plain numeric value.
			if ( sValue.bIsNotNullOrEmpty() && oMember.get_sProp("NumberValueFormat", "").bIsNotNullOrEmpty() ) {

				sValue = StringFunctions.Format(DataTypeFunctions.gcCCur(sValue), oMember.get_sProp("NumberValueFormat", ""));

			}


			// A LABEL shows its record value in place of the description whenever a value exists.
			if ( sValue.bIsNotNullOrEmpty() &&  sType == "LABEL" )
				sDesc = sValue;


			// sSourceName keeps the name without a row suffix; the SINGLE button handler uses it
			// with the row as an argument. With row 3, "Qty" becomes "Qty_R3", and element IDs
			// become txtQty_R3, cboQty_R3 and so on.
			sSourceName = sName;
			if ( sName.bIsNotNullOrEmpty() &&   lRow != -1 )
				sName = sName + "_R" + lRow.ToString();


			// The data-binding attribute names the row-suffixed field.
			if (bDataBinding)
				sDialogStyle = " wfDataFld=\"" + sName + "\" ";

			// CONST renders as a hidden input and drops the data-binding attribute, so the value
			// is never bound.
			if ( sType == "CONST" )  {
				sType = "HIDDEN";
				sDialogStyle = "";
			}

			// Translated tooltip with its double quotes removed, held in sTemp as a title
			// attribute. It is appended to the control later, unless an entity tooltip overwrites
			// sTemp. Forbidden fields keep the raw tooltip text in sTemp.
			sTemp = oMember.get_sProp("TOOLTIP", ""); 
			if ( sTemp.bIsNotNullOrEmpty() &&  ! bForbidden)  sTemp = " title=\"" + StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, sTemp), "\"", "", true) + "\" ";

			// The label cell appears only for fields with a description, or of type LABEL, in
			// visible rows. A forbidden field shows a blank label with the entry-field class
			// instead of the dialog-field class.
			if ( ( sDesc.bIsNotNullOrEmpty() || sType == "LABEL" )   && ! bRowHidden)   {

				if ( bForbidden )  {
					sDesc = "&nbsp;";
					sTemp1 = " class=\"" +  moLayout.sEntryField  + "\" ";
				}
				else

					sTemp1 = " class=\"" +  moLayout.sDlgField  + "\" ";



				// A LABEL is a single cell spanning the field's columns, so it takes sColspan
				// rather than the label width. Its optional padding goes into an inline style.
				if ( sType == "LABEL" )  {
					sStyle = sAlign;
					if ( oMember.get_sProp("PaddingLeft", "").bIsNotNullOrEmpty() )
						sStyle = sStyle + "padding-left:" + oMember.get_sProp("PaddingLeft", "")  + ";";
					if ( oMember.get_sProp("PaddingRight", "").bIsNotNullOrEmpty() )
						sStyle = sStyle + "padding-right:" + oMember.get_sProp("PaddingRight", "")  + ";";

					osHTML.bAppend("<TD id=\"td" + sName + "\" " +  sTemp1 + sColspan + "");
					if ( sStyle.bIsNotNullOrEmpty() )
						osHTML.bAppend(" style=\"" + sStyle + "\" ");
					osHTML.bAppend("" + sTemp + ">" + sDesc + "</TD>"+  StringFunctions.vbCrLf() + "");
				}
				else   {
					// Underlines the first occurrence of the access key in the label, trying the
					// upper-case letter first and the lower-case one only if no <U> is present
					// yet. A description that already contains <U> is left unchanged. InStr
					// returns 0 when the text is absent.
					sAccessKey = oMember.get_sProp("ACCESSKEY", ""); 
					if ( sAccessKey.bIsNotNullOrEmpty() )  {
						if (StringFunctions.InStr(-1, sDesc, "<U>", false) == 0)  {
							sAccessKey = StringFunctions.UCase(sAccessKey);
							sDesc = StringFunctions.ReplaceFirst(sDesc, sAccessKey, "<U>" + sAccessKey + "</U>", true);
						}
						if (StringFunctions.InStr(-1, sDesc, "<U>", false) == 0)  {
							sAccessKey = StringFunctions.LCase(sAccessKey);
							sDesc = StringFunctions.ReplaceFirst(sDesc, sAccessKey, "<U>" + sAccessKey + "</U>", true);
						}
					}
					osHTML.bAppend("<TD id=\"tdlab" + sName + "\" " +  sTemp1 + sLabelWidth + sTemp + sRowspan + " >"+ sDesc +"</TD>"+  StringFunctions.vbCrLf() + "");
				}


			}


			// Speech input is offered only in Chrome and only when the general property allows it.
			// The resulting flag also changes padding and wrapping below.
			bool bSpeechRecognition = oMember.get_bProp("SpeechRecognition", false);
			if ( bSpeechRecognition && ! Tools.gbIsChrome(oClientInfo) )  {
				bSpeechRecognition = false;
			}
			if ( bSpeechRecognition && ! GeneralProperties.gbGetGeneralProperty(oClientInfo, "SpeechRecognitionAllowed", false) ) {
				bSpeechRecognition = false;
			}

			// Opens the control cell, which stays open until the end of the method, after the
			// WriteField event. LABEL, HIDDEN and hidden rows get no wrapper, and the same
			// condition guards every closing tag.
			if ( sType !=  "LABEL"  && sType !=  "HIDDEN" && ! bRowHidden)   {
				sStyle = "";

				osHTML.bAppend("<TD id=\"td" + sName + "\" class=\"" +  moLayout.sEntryField  + "\" "  );


				// Buttons use the raw alignment as an align attribute and default to centred.
				if (sType ==  "BUTTON" || sType ==  "BUTTOND" ) {
					if ( sAlign.bIsNotNullOrEmpty() )
						osHTML.bAppend(" align=\"" + sAlign + "\" ");
					else
						osHTML.bAppend(" align=\"center\" ");
				}

				// Looks up the highlight colour in the session cache, then in the general
				// property, then falls back to a UI-version default. A colour resolved from the
				// property or fallback is stored in the session cache, so later fields in the
				// session skip those lookups.
				if ( oMember.get_bProp("HighLight", false) ) {
					string sHighlightColor = oClientInfo.oSessionCache.gsGetValue("XmlDialog","Highlight","Color"); 
					if ( sHighlightColor.bIsNullOrEmpty() ) {
						sHighlightColor = GeneralProperties.gsGetGeneralProperty (oClientInfo, "XmlDialogHighlightColor"); 
						if ( sHighlightColor.bIsNullOrEmpty() ) {
							if (  nUIVersion >= 60 )
								sHighlightColor = "#de655d";
							else
								sHighlightColor = "red";
						}
						oClientInfo.oSessionCache.gbSetValue("XmlDialog","Highlight","Color", sHighlightColor);
					}

					// UI version 60 and later, and Internet Explorer, get a rounded background;
					// other browsers get a matching 2px border.
					if ( nUIVersion >= 60 || ToolFunctions.gbIsIE(oClientInfo))
						sStyle = sStyle + "background-color: " +  sHighlightColor  + ";border-radius:8px;";
					else   
						sStyle = sStyle + "background-color: " +  sHighlightColor  + ";border:2px solid " + sHighlightColor + ";";
				}

				// From UI version 60, explicit padding wins; otherwise at most one rule of each
				// else-if chain applies. The 26px right padding goes to combos, plain inputs and
				// textareas that have no entity, detail button or speech button next to them.
				// INFOLINE inputs get 21px.
				if ( !(nUIVersion < 60)) {
					if ( oMember.get_sProp("PaddingLeft", "").bIsNotNullOrEmpty() )
						sStyle = sStyle + "padding-left:" + oMember.get_sProp("PaddingLeft", "")  + ";";
					else if ( StringFunctions.UCase(oMember.get_sProp("STYLE", "")) == "TOOLBAR" && (sType == "BUTTON" || sType == "BUTTOND" ) )
						sStyle = sStyle + "padding-left:4px;";


					if (  oMember.get_sProp("PaddingRight", "").bIsNotNullOrEmpty() )
						sStyle = sStyle + "padding-right:" + oMember.get_sProp("PaddingRight", "")  + ";";
					else if (  sEntity.bIsNullOrEmpty()  && !  oMember.get_bProp("DetailButton", false)    && ( sType ==  "DATACOMBO"  || sType ==  "DATACOMBON"  || sType ==  "LISTCOMBO"  || sType ==  "USERCOMBO" ) )
						sStyle = sStyle + "padding-right:26px;";
					else if ( (( sType == "INPUT" || sType == "DISABLED" || sType == "DISABLEDL" ) && sEntity.bIsNullOrEmpty()  && ( sDatatype.bIsNullOrEmpty() || oClientInfo.bTabletMode)  && ! oMember.get_bProp("DetailButton", false)  && ! bSpeechRecognition) )
						sStyle = sStyle + "padding-right:26px;";
					else if ((sType == "INPUT" || sType == "DISABLED" || sType == "DISABLEDL") && sDatatype == "INFOLINE")
						sStyle = sStyle + "padding-right:21px;";
					else if ( sType == "TEXTAREA"  && ! oMember.get_bProp("DetailButton", false) && ! bSpeechRecognition)
						sStyle = sStyle + "padding-right:26px;";


				}
				if ( sStyle.bIsNotNullOrEmpty() )
					osHTML.bAppend(" style=\"" + sStyle + "\" ");

				// Tooltip title attribute on the cell itself, in addition to any copy on the
				// control.
				osHTML.bAppend(sTemp);

				osHTML.bAppend("" + sColspan + " NOWRAP>"+  StringFunctions.vbCrLf() + "");
			}

			// Base inline style for most controls, for example ' style="width:100%;" ' when there
			// is no alignment. Buttons and images replace it with their own.
			sControlStyle = " style=\"width:" + sWidth + ";";
			if ( sAlign.bIsNotNullOrEmpty() )
				sControlStyle = sControlStyle + sAlign + ";";

			sControlStyle = sControlStyle + "\" ";

			// A forbidden field still emits a hidden input under its usual ID prefix and current
			// value, but no visible control. Types outside this list get only &nbsp;, and LABEL
			// gets nothing. It returns here, before the type switch and the WriteField event.
			if ( bForbidden ) {
				switch (sType)  {
					case   "CHECKBOX" :   sControlName= "chk" + sName;			break;

					case   "DISABLED" :   
					case   "DISABLEDL" :  
					case   "INPUT" :   
					case   "TEXTAREA" : 
					case   "HIDDEN"  :    sControlName = "txt" + sName;    		break;

					case   "DATACOMBO" :   
					case   "DATACOMBON" :   
					case   "LISTCOMBO" :    sControlName = "cbo" + sName;    		break;
				}

				if ( sControlName.bIsNullOrEmpty() ) {
					if ( sType != "LABEL" )
						osHTML.bAppend("&nbsp;");
				}
				else
					osHTML.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"" + sControlName + "\" NAME=\"" + sControlName + "\" " +  sDialogStyle + sMultiRowStyle + sControlStyle  + StringFunctions.vbCrLf() + ""
 +  sDefault  + "VALUE=\"" +  sValue  + "\" >"+  StringFunctions.vbCrLf() + "");

				if ( sType != "LABEL" &&  sType != "HIDDEN" && ! bRowHidden)   osHTML.bAppend("</TD>"+  StringFunctions.vbCrLf() + "");

				return osHTML.sString;
			}	

			// Mobile mode adds a data-native-menu attribute, appended to list, user and data
			// combos below.
			string sAutoComplete = "";
			if ( oMember.get_bProp("Mobile", false) == true )
				sAutoComplete = " data-native-menu='false' ";

			switch (sType)  {

				case   "EMPTY" :  
					if ( ! bRowHidden)   osHTML.bAppend("&nbsp;");
					break;

				// Plain text input, or an entity picker when an ENTITY is set. ENTITYNEW names a
				// number format the client applies on change.
				case   "INPUT" : 
					sEntityNew = oMember.get_sProp("ENTITYNEW", "");

					// MAXLENGTH falls back to MaxTextLength, so either setting limits the input
					// length.
					sMaxLength = oMember.get_sProp("MAXLENGTH", ""); 
					if (sMaxLength.bIsNullOrEmpty())
						sMaxLength = oMember.get_sProp("MaxTextLength", "");

					sParams = oMember.get_sProp("Params", ""); 
					if ( sMaxLength.bIsNotNullOrEmpty() )
						sMaxLength = " MAXLENGTH=\"" + sMaxLength + "\" ";

					sSize = oMember.get_sProp("SIZE", ""); 
					if ( sSize.bIsNotNullOrEmpty() )
						sSize = " SIZE=\"" + sSize + "\" ";


					sLabelAccessKey = oMember.get_sProp("ACCESSKEY", "");
					if ( sLabelAccessKey.bIsNotNullOrEmpty() )
						sLabelAccessKey = " ACCESSKEY=\"" + sLabelAccessKey + "\" ";

					// Without an entity the input may be wrapped in a one-row table when a side
					// button follows. INFOLINE instead builds a two-row table with an information
					// line above the input.
					if ( sEntity.bIsNullOrEmpty() )  {
						if ( sDatatype ==  "INFOLINE" )  {

							// The information text comes from a node named after the row-suffixed
							// field plus "_Info", for example "Qty_R3_Info", escaped the same way
							// as the value.
							if ( oValues != null )  {
								sInfo = XmlFunctions.gsGetXMLSubNodeText(oValues, sName + "_Info");
								sInfo = StringFunctions.Replace(sInfo, "\"", "&quot;", true);
								sInfo = StringFunctions.Replace(sInfo, "$RealQuot$", "\"", true);
							}
							else
								sInfo = "";


							osHTML.bAppend("<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" " +  sEvents + " CELLSPACING=0 CELLPADDING=0><TR>");
							osHTML.bAppend("<TD width=\"*\">" );

							osHTML.bAppend("<DIV NAME=\"txt" + sName + "_Info\" ID=\"txt" + sName + "_Info\" >" );
							if ( oValues != null )  

								osHTML.bAppend(sInfo );
							osHTML.bAppend("</DIV>" );

							osHTML.bAppend("</TD>" );
							osHTML.bAppend("</TR><TR>" );
							osHTML.bAppend("<TD width=\"*\" " );

							if ( ! (nUIVersion < 60) )
								osHTML.bAppend(" style=\"padding-right:5px;\" ");

							osHTML.bAppend(">" );
						}
						else if ( ((sDatatype == "DATE" && ! oClientInfo.bTabletMode) || (sDatatype == "TIME" && ! oClientInfo.bTabletMode) || sDatatype == "TRANSLATE"  || sDatatype == "INFO" || (sDatatype ==  "PHONE" && ! oClientInfo.bTabletMode)) || oMember.get_bProp("DetailButton", false)   || bSpeechRecognition)  {	
							osHTML.bAppend("<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" " +  sEvents + " CELLSPACING=0 CELLPADDING=0><TR>");
							osHTML.bAppend("<TD width=\"*\" " );

							if ( ! (nUIVersion < 60) )
								osHTML.bAppend(" style=\"padding-right:5px;\" ");

							osHTML.bAppend(">" );
						}

						if ( bVirtualPassword )
							osHTML.bAppend("<INPUT TYPE=\"PASSWORD\"  autocomplete=\"new-password\" ");
						else
							osHTML.bAppend("<INPUT ");

						if ( sPlaceholder != "" )
							osHTML.bAppend("PLACEHOLDER=\"" + sPlaceholder + "\"");

						// Required inputs carry wfRequired="-1" and a message. Without
						// REQUIREDMSG, the translated default template has $1 replaced by the
						// quoted description, so a field described as Name yields 'Name' followed
						// by the rest of the message.
						if ( oMember.get_bProp("REQUIRED", false) == true )  {
							sRequired = " wfRequired=\"-1\" ";
							sRequiredMsg = oMember.get_sProp("REQUIREDMSG", "");
							if ( string.IsNullOrWhiteSpace( sRequiredMsg ) ) {
								sRequiredMsg = Dictionary.gsTranslate( oClientInfo, "$1 ist ein Pflichtfeld." );
								sRequiredMsg = sRequiredMsg.Replace("$1", "'" + sDesc + "' " );
							}
							sRequired = sRequired + " wfRequiredMsg=\"" + sRequiredMsg + "\" ";
							osHTML.bAppend(" " + sRequired + " ");
						}

						// A VCARD value of "email", in any case, is mapped to vCard.Email; any
						// other value is passed through as VCARD_NAME.
						sVCard = oMember.get_sProp("VCARD", "");
						if (sVCard.bIsNotNullOrEmpty())
						{
							if (StringFunctions.LCase(sVCard) == "email")
								sVCard = "vCard.Email";
							sVCard = " VCARD_NAME=\"" + sVCard + "\" ";

						}
						if (oMember.get_sProp("inputtype", "").bIsNotNullOrEmpty())
							osHTML.bAppend(" type=\"" + oMember.get_sProp("inputtype", "") + "\" ");

						// Core attributes of the text input: IDs and names use the "txt" prefix
						// plus the row-suffixed name, and every keystroke calls SetDirty.
						osHTML.bAppend("" + " ID=\"txt" + sName + "\" NAME=\"txt" + sName + "\" " +  sDialogStyle + sMultiRowStyle +  sControlStyle + sSize +
							sMaxLength + sVCard + sTemp + sLabelAccessKey +  StringFunctions.vbCrLf() + "" +
							"value=\"" +  sValue + "\" " + sDefault + " " +  sEvents + " " +
							"onkeypress=\"SetDirty();\" ");

						if ( oClientInfo.bTabletMode ) {
							osHTML.bAppend("autocorrect=\"off\" ");
							osHTML.bAppend("autocomplete=\"off\" ");
						}

						// The change handler builds up in order. Firefox first stores the event.
						// Then an ENTITYNEW field formats its number, with nothing added in design
						// mode, or DATE and TIME fields format the value and call optional page
						// hooks wrapped in try so missing hooks are ignored.
						osHTML.bAppend("onchange=\"");
						if ( bIsFirefox)
							osHTML.bAppend("gSetEventVariable(event);");

						if ( sEntityNew.bIsNotNullOrEmpty() )  {
							if ( ! bDesignMode)
								osHTML.bAppend("gFormatBaseNumberNew('" +  sEntityNew  +  "','txt" + sName + "'); " + 
									"SetDirty(); ");
						}
						else if ( sDatatype == "DATE" )
							osHTML.bAppend("gFormatDate(this);" + 
								"SetDirty();" + 
								"try { mOnSetDateDialogField('txt" + sName + "')} catch(e) {}; ");
						else if ( sDatatype == "TIME" )
							osHTML.bAppend("gFormatTime(this);" +
								"SetDirty();" +
								"try { mOnSetTimeDialogField('txt" + sName + "')} catch(e) {}; ");
						else
							osHTML.bAppend("SetDirty(); ");

						osHTML.bAppend("\"");

	                    if ( oMember.get_bProp("CLEARBUTTON", false) == true )  {
		                    osHTML.bAppend(" data-clear-btn=\"true\" ");
		                }

						osHTML.bAppend(sExtControl + " >" +  StringFunctions.vbCrLf() + "");

						// Calendar button: the popup writes the chosen date into txt<name>, marks
						// the form dirty and calls the optional calendar and dialog-field hooks.
						if ( sDatatype ==  "DATE"  && ! oClientInfo.bTabletMode)  {
							osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");


							osHTML.bAppend("<BUTTON type=\"button\" ID=\"txtCmd" + sName + "\" style=\"width:15px;padding:0px;border:0px;\" ");	

							if ( ! bDesignMode)  osHTML.bAppend(" onclick=\"gOpenCalendar('GetDate',document.all.txt" + sName + ".value,'','','','','',function(sRes){document.all.txt" + sName + ".value=sRes;try { mOnSetDateCalendar('txt" + sName + "')} catch(e) {};SetDirty('txt" + sName + "');"    +  "try { mOnSetDateDialogField('txt" + sName + "')} catch(e) {};})\" " );  	
							osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/button/details-square.svg\" style=\"width:16px;height:16px;\" ></BUTTON>");
							osHTML.bAppend("</TD></TR></TABLE>");

						}

						// Time picker button: the callback writes the result into txt<name>, marks
						// dirty and calls the optional time hook.
						if ( sDatatype ==  "TIME" && ! oClientInfo.bTabletMode )  {
							osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");
							osHTML.bAppend("<BUTTON type=\"button\" ID=\"txtCmd" + sName + "\" style=\"width:15px;padding:0px;border:0px;\" ");	
							if ( ! bDesignMode)  osHTML.bAppend(" onclick=\"gGetTimeInput(document.all.txt" + sName + ".value, function(sRes){document.all.txt" + sName + ".value=sRes;SetDirty('txt" + sName + "');try { mOnSetTimeDialogField('txt" + sName + "')} catch(e) {};} )\" " );  	
							osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/button/details-square.svg\" style=\"width:16px;height:16px;\" ></BUTTON>");
							osHTML.bAppend("</TD></TR></TABLE>");
						}


						// Translate button: the category comes from the page's msGetCategory when
						// present, defaulting to '*'. A result of '$Error$' cancels the dialog.
						// Params are passed through unchanged.
						if ( sDatatype ==  "TRANSLATE" )  {


							osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");
							osHTML.bAppend("<BUTTON type=\"button\" ID=\"txtCmd" + sName + "\" style=\"width:15px;height:17px;");
							if (!(nUIVersion < 60))
								osHTML.bAppend("padding-left:3px;padding-top:3px;");
							osHTML.bAppend("\" ");
							osHTML.bAppend(" onclick=\"var sCategory = '*'; try {sCategory = msGetCategory();}catch(e){}; if (sCategory == '$Error$') return; gShowTranslateDialog(document.all.txt" + sName + ".value,sCategory,'" +  sParams  + "');\" " );  	
							osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/Translate.gif\" ></BUTTON>");
							osHTML.bAppend("</TD></TR></TABLE>");
						}

						// A "ShowPhoneButton" before-event receives this field and may return
						// replacement markup in ButtonHTML. Otherwise the default wizard button
						// writes the result back only when it differs, so unchanged values do not
						// mark the form dirty.
						if ( sDatatype ==  "PHONE"  && ! oClientInfo.bTabletMode )  {
							osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");

							var oArgs = new DynamicObject();
							oArgs.set_Prop("XMLDialogField", this);

							SysEvents.gbRaiseBeforeEventObject(oClientInfo, "XMLDialog", "ShowPhoneButton", "", oArgs);
							string sHTMLPhoneButton = oArgs.get_sProp("ButtonHTML", "");
							if (sHTMLPhoneButton.bIsNotNullOrEmpty()) 
								osHTML.bAppend(sHTMLPhoneButton);
							else {

								osHTML.bAppend("<BUTTON type=\"button\" ID=\"txtCmd" + sName + "\" style=\"width:15px;padding:0px;border:0px;\" ");
								if (!bDesignMode) osHTML.bAppend(" onclick=\"gDialogPhoneWizard(document.all.txt" + sName + ".value, function(sRes) { if(document.all.txt" + sName + ".value!=sRes) {document.all.txt" + sName + ".value=sRes;SetDirty('txt" + sName + "');} })\" ");
								osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/button/details-square.svg\" style=\"width:16px;height:16px;\" ></BUTTON>");
							}
							osHTML.bAppend("</TD></TR></TABLE>");
						}
						// Detail button naming: without DetailButtonID the button is
						// txtCmdDetail<name> and calls cmdDetail<name>_OnClick(). With an ID such
						// as X it is X calling X_OnClick().
						if ( oMember.get_bProp("DetailButton", false) ) {
							osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");

							sDetailButtonID = oMember.get_sProp("DetailButtonID", "");
							if ( sDetailButtonID.bIsNullOrEmpty() ) {
								sDetailButtonID = "txtCmdDetail" + sName;
								sDetailButtonClick = "cmdDetail" + sName + "_OnClick();";
							}               
							else
								sDetailButtonClick = sDetailButtonID + "_OnClick();";

							osHTML.bAppend("<BUTTON type=\"button\" ID=\"" + sDetailButtonID + "\" style=\"width:15px;padding:0px;border:0px;\" " );
							if ( ! bDesignMode) osHTML.bAppend(" onclick=\"" + sDetailButtonClick + "\" ");
							osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/button/details-square.svg\" style=\"width:16px;height:16px;\" ></BUTTON>");
							osHTML.bAppend("</TD></TR></TABLE>");
						}

                        // Microphone button that toggles speech input for txt<name>, using the
                        // button's own ID as the second argument.
                        if ( bSpeechRecognition ) {
                        	osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");
                        	osHTML.bAppend("<BUTTON type=\"button\" ID=\"txtCmd" + sName + "\" style=\"width:15px;padding:0px\" ");	
							if ( ! bDesignMode)  osHTML.bAppend(" onclick=\"gbToggleSpeechRecognition('txt" + sName + "','txtCmd" + sName + "');\" " );  	
							osHTML.bAppend(">");
							osHTML.bAppend("<img src=\"" + oClientInfo.sWebPageRoot + "/images/button/microphone10.png\"></img>" );
							osHTML.bAppend("</BUTTON>");
                        	osHTML.bAppend("</TD></TR></TABLE>");
                        }


						// INFOLINE closes the outer two-row table opened above.
						if ( sDatatype ==  "INFOLINE" )
							osHTML.bAppend("</TD></TR></TABLE>" );


					}



					else  {

						// Entity picker: a hidden input holds the key, a visible "Ext" input shows
						// its description, and a side cell holds the entity menu buttons. Clause
						// parameters are filled in from the record values before use.
						sEntityDesc = oMember.get_sProp("ENTITYDESC", ""); 
						sEntityDescWidth = oMember.get_sProp("ENTITYDESCWIDTH", ""); 
						sClause = oMember.get_sProp("CLAUSE", ""); 
						sUserClause = oMember.get_sProp("USERCLAUSE", ""); 
						sClauseParams = oMember.get_sProp("CLAUSEPARAMS", ""); 
						sUserClauseParams = oMember.get_sProp("USERCLAUSEPARAMS", ""); 

						if ( sClauseParams.bIsNotNullOrEmpty() )
							sClause = DialogTools.msGetClauseParams(oClientInfo, sClause, sClauseParams, oValues);

						if ( sUserClauseParams.bIsNotNullOrEmpty() )
							sUserClause = DialogTools.msGetClauseParams(oClientInfo, sUserClause, sUserClauseParams, oValues);

						sExtDescClause = oMember.get_sProp("EXTDESCCLAUSE", ""); 

						bRefresh = true;
						// OPTENTITY lists optional entities separated by ";". Each gets its own
						// menu script and a hidden menu button in the loops below.
						aOptEntities = StringFunctions.Split(oMember.get_sProp("OPTENTITY", ""), ";");
						// SEARCHONLY turns off the refresh option of the entity buttons.
						if ( oMember.get_bProp("SEARCHONLY", false) )
							bRefresh = false;


						osHTML.bAppend("" + "<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" " +  sEvents + " CELLSPACING=0 CELLPADDING=0><TR>");

						osHTML.bAppend("<TD width=\"*\" " );

						if ( ! (nUIVersion < 60) )
							osHTML.bAppend(" style=\"overflow:initial;\" ");

						osHTML.bAppend(">" );


						sTemp1 = "";
						if ( oMember.get_bProp("REQUIRED", false) == true )  {
							sTemp1 = " wfRequired=\"-1\" ";
							sRequiredMsg = oMember.get_sProp("REQUIREDMSG", "");
							if ( string.IsNullOrWhiteSpace( sRequiredMsg ) ) {
								sRequiredMsg = Dictionary.gsTranslate( oClientInfo, "$1 ist ein Pflichtfeld." );
								sRequiredMsg = sRequiredMsg.Replace("$1", "'" + sDesc + "' " );
							}
							sTemp1 = sTemp1 + " wfRequiredMsg=\"" + sRequiredMsg + "\" ";
						}						
						osHTML.bAppend("" + "<INPUT TYPE=\"HIDDEN\" " +  sTemp1 + " ID =\"txt" + sName + "\" NAME=\"txt" + sName + "\" VALUE=\"" + sValue + "\" " +  sDefault );

						// The onpropertychange hook that updates the description is added only for
						// data-bound fields outside design mode.
						if ( sDialogStyle.bIsNotNullOrEmpty() )  {
							if ( ! bDesignMode)
								osHTML.bAppend("onpropertychange=\"gbSysShowDlgEntityIndex('" + sEntity + "', 'txt" + sName + "')\" " +  sDialogStyle );
						}

						if ( sClause.bIsNotNullOrEmpty() )
							osHTML.bAppend(" wfAddClause=\"" + sClause + "\" ");

						if ( sUserClause.bIsNotNullOrEmpty() )
							osHTML.bAppend(" wfUserFilter=\"" + sUserClause + "\" ");

						if ( sExtDescClause.bIsNotNullOrEmpty() )
							osHTML.bAppend(" wfExtDescClause=\"" + sExtDescClause + "\" ");

						osHTML.bAppend(">" +  StringFunctions.vbCrLf() + "");

						// With ENTITYTOOLTIP, sTemp is replaced by the entity's long description,
						// so any TOOLTIP text is not used for this input.
						if ( oMember.get_bProp("ENTITYTOOLTIP", false) )
							sTemp = " wfEntityTooltip=\"-1\" title=\"" + Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,2,0,sExtDescClause) + "\" ";

						// Mode 1 gives the short description shown in the visible input; mode 2,
						// used for tooltip and extra column, gives the longer one.
						sHTML = Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,1,0,sExtDescClause);
						sHTML = StringFunctions.Replace(sHTML, "\"", "&quot;", true);

						osHTML.bAppend("<INPUT ID=\"txt" + sName + "Ext\" NAME=\"txt" + sName + "Ext\" " +  sControlStyle +  sTemp +  sLabelAccessKey +  StringFunctions.vbCrLf() + " VALUE=\"" + sHTML + "\" onkeypress=\"SetDirty();\" " + sExtControl );

						// In TABLET mode a change opens the entity search. Otherwise it runs the
						// inline search and, outside design mode, writes menu functions. Each
						// function forwards the chosen menu index to gEntityMenuClickInt for
						// button cmdtxt<name>.
						if ( oMember.get_bProp("TABLET", false) == true ) {
							osHTML.bAppend("onchange=\"SetDirty();mShowEntitySearch('" + sEntity + "', 'txt" + sName + "',true)\" >" +  StringFunctions.vbCrLf() + "");
						}
						else {

							if ( ! bDesignMode)  
								osHTML.bAppend ("onchange=\"SetDirty();gbSysSearchDlgControlInt('" + sEntity + "', 'txt" + sName + "',false)\" >" +  StringFunctions.vbCrLf() + "");

							if ( ! bDesignMode)  {
								osHTML.bAppend("" + "<SCRIPT Language=\"JavaScript\">" +  StringFunctions.vbCrLf() + 
									"function mnutxt" + sName + "Click(lMethodIndex)" +  StringFunctions.vbCrLf() + 
									"{" +  StringFunctions.vbCrLf() + 
									"   gEntityMenuClickInt('cmdtxt" + sName + "','" + sEntity + "',lMethodIndex,'txt" + sName + "')" +  StringFunctions.vbCrLf() + "" +
									"}" +  StringFunctions.vbCrLf() + 
									"</SCRIPT>" +  StringFunctions.vbCrLf() + "" );


								// One menu function per optional entity, named
								// mnutxt<name><entity>Click, tied to the same target input.
								for (lIdx = 0; lIdx <= BasicFunctions.UBound(aOptEntities); lIdx++) {
									osHTML.bAppend("" + "<SCRIPT Language=\"JavaScript\">" +  StringFunctions.vbCrLf() + 
										"function mnutxt" + sName + aOptEntities[lIdx] + "Click(lMethodIndex)" +  StringFunctions.vbCrLf() + 
										"{" +  StringFunctions.vbCrLf() + 
										"   gEntityMenuClickInt('cmdtxt" + sName + "','" + aOptEntities[lIdx] + "',lMethodIndex,'txt" + sName + "')" +  StringFunctions.vbCrLf() + "" +
										"}" +  StringFunctions.vbCrLf() + 
										"</SCRIPT>" +  StringFunctions.vbCrLf() + "");
								}
							}
						}

						osHTML.bAppend("</TD><TD width=\"17px\" style=\"");

						if ( ! (nUIVersion < 60) )
							osHTML.bAppend("padding-left:8px;");
						else
							osHTML.bAppend("padding-left:2px;");
							
						osHTML.bAppend("\">");

						// The main entity button is visible and each optional entity gets a hidden
						// one with ID cmdtxt<name><entity>. Mobile suppresses these; TABLET adds
						// the main button on its own.
						if ( oMember.get_bProp("Mobile", false) == false ) {
							osHTML.bAppend(AspCombo.gsWriteEntityButton(oClientInfo, "cmdtxt" + sName , sEntity, true, bEntityEdit, false, "", bRefresh, "", "txt", true, ""));

							for (lIdx = 0; lIdx <= BasicFunctions.UBound(aOptEntities); lIdx++) 
								osHTML.bAppend(AspCombo.gsWriteEntityButton(oClientInfo, "cmdtxt" + sName , aOptEntities[lIdx], true, bEntityEdit, false, "style=display:none", bRefresh, "", "txt", true, "cmdtxt" + sName + aOptEntities[lIdx]));
						}
						if ( oMember.get_bProp("TABLET", false) == true ) {
							osHTML.bAppend(AspCombo.gsWriteEntityButton(oClientInfo, "cmdtxt" + sName , sEntity, true, bEntityEdit, false, "", bRefresh, "", "txt", true, ""));
						}

						osHTML.bAppend("</TD></TR></TABLE>");

						// EntityDesc gives the column span of an extra cell showing the long
						// description. A width is copied into the div style only when it does not
						// end in "%".
						if ( sEntityDesc.bIsNotNullOrEmpty() )  {

							osHTML.bAppend("<TD class=\"" +  moLayout.sEntryField  + "\" COLSPAN=\"" + sEntityDesc  + "\"");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )
								osHTML.bAppend(" width=\"" + sEntityDescWidth + "\" ");

							osHTML.bAppend(">" +  StringFunctions.vbCrLf() + "");

							osHTML.bAppend("" + "<DIV id=\"txt" + sName + "ExtDesc\" style=\"overflow-x:hidden;");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )     {
								if (StringFunctions.Right(sEntityDescWidth, 1) != "%")
									osHTML.bAppend("width:" + sEntityDescWidth + ";");
							}
							
							if ( !(nUIVersion < 60) )
								osHTML.bAppend("font-style:italic;color:#888;");

							sHTML = Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,2,0,sExtDescClause);
							osHTML.bAppend("" + "\"><NOBR>" + sHTML + "</NOBR></DIV>" +  StringFunctions.vbCrLf() + "");
						}

					}

					break;

				// Shown but not editable. DISABLED uses the DISABLED attribute; DISABLEDL uses
				// readonly with TABINDEX -1 and the layout's label class, so it is skipped by
				// tabbing and looks like a label.
				case   "DISABLED" : 
				case   "DISABLEDL" : 
					sReadOnlyAttr = "DISABLED";

					sMaxLength = oMember.get_sProp("MAXLENGTH", ""); 
					if (sMaxLength.bIsNullOrEmpty())
						sMaxLength = oMember.get_sProp("MaxTextLength", "");
					if ( sMaxLength.bIsNotNullOrEmpty() )
						sMaxLength = " MAXLENGTH=\"" + sMaxLength + "\" ";

					if ( sType == "DISABLEDL" )  {
						sControlStyle = sControlStyle + " class=\"" + moLayout.sTxtLabelField + "\" ";
						sReadOnlyAttr = "readonly=\"readonly\" TABINDEX=\"-1\"";
					}

					// Without an entity this is a single input, optionally wrapped in a table with
					// a detail button that follows the INPUT branch's naming rules.
					if ( sEntity.bIsNullOrEmpty() )  {
						if ( oMember.get_bProp("DetailButton", false) ) {
							osHTML.bAppend("<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" " +  sEvents + " CELLSPACING=0 CELLPADDING=0><TR>");
							osHTML.bAppend("<TD width=\"*\" " );
							if ( ! (nUIVersion < 60) )
								osHTML.bAppend(" style=\"padding-right:5px;\" ");
							osHTML.bAppend(">" );
						}

						osHTML.bAppend("<INPUT ID=\"txt" + sName + "\" NAME=\"txt" + sName + "\" " + sDialogStyle + sMultiRowStyle + sControlStyle + sExtControl + sMaxLength + sTemp + StringFunctions.vbCrLf() +
							"VALUE=\"" + sValue + "\" " + sReadOnlyAttr + sDefault + " " + sEvents + " onchange=\"SetDirty();\"  >" + StringFunctions.vbCrLf());

						if ( oMember.get_bProp("DetailButton", false) ) {
							osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");

							sDetailButtonID = oMember.get_sProp("DetailButtonID", "");
							if ( sDetailButtonID.bIsNullOrEmpty() ) {
								sDetailButtonID = "txtCmdDetail" + sName;
								sDetailButtonClick = "cmdDetail" + sName + "_OnClick();";
							}
							else
								sDetailButtonClick = sDetailButtonID + "_OnClick();";

							osHTML.bAppend("<BUTTON type=\"button\" ID=\"" + sDetailButtonID + "\" style=\"width:15px;padding:0px;border:0px;\" " );
							if ( ! bDesignMode) osHTML.bAppend(" onclick=\"" + sDetailButtonClick + "\" ");
							osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/button/details-square.svg\" style=\"width:16px;height:16px;\" ></BUTTON>");
							osHTML.bAppend("</TD></TR></TABLE>");
						}
					}
					else  {
						// Entity variant of the disabled field: key in a hidden input, description
						// in a read-only or disabled Ext input. Buttons are written with the flags
						// that differ from the editable branch.
						sEntityDesc = oMember.get_sProp("EntityDesc", ""); 
						sEntityDescWidth = oMember.get_sProp("EntityDescWidth", ""); 

						bRefresh = true;
						if ( oMember.get_bProp("SEARCHONLY", false) )
							bRefresh = false;
						aOptEntities = StringFunctions.Split(oMember.get_sProp("OPTENTITY", ""), ";");

						osHTML.bAppend("<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" " +  sEvents + "CELLSPACING=0 CELLPADDING=0><TR>");

						osHTML.bAppend("<TD width=\"*\" " );
						if ( ! (nUIVersion < 60) )
							osHTML.bAppend(" style=\"overflow:initial;\" ");
						osHTML.bAppend(">" );

						osHTML.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"txt" + sName + "\" NAME=\"txt" + sName + "\"VALUE=\"" + sValue + "\" " + sDialogStyle + sMultiRowStyle + sDefault + sExtControl + sMaxLength + sTemp);

						if ( sDialogStyle.bIsNotNullOrEmpty() )  {
							if ( ! bDesignMode)
								osHTML.bAppend("onpropertychange=\"gbSysShowDlgEntityIndex('" + sEntity + "', 'txt" + sName + "')\" " +  sDialogStyle );
						}

						osHTML.bAppend(">" +  StringFunctions.vbCrLf());

						if ( oMember.get_bProp("ENTITYTOOLTIP", false) )
							sTemp = " wfEntityTooltip=\"-1\" title=\"" + Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,2) + "\" ";

						sHTML = Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,1);
						sHTML = StringFunctions.Replace(sHTML, "\"", "&quot;", true);

						osHTML.bAppend("<INPUT ID=\"txt" + sName + "Ext\" NAME=\"txt" + sName + "Ext\" " + sControlStyle + sTemp + StringFunctions.vbCrLf() + "VALUE=\"" + sHTML + "\" " + sReadOnlyAttr + " >" + StringFunctions.vbCrLf());

						if ( ! bDesignMode)  {
							osHTML.bAppend("<SCRIPT Language=\"JavaScript\">" +  StringFunctions.vbCrLf() + 
								"function mnutxt" + sName + "Click(lMethodIndex)" +  StringFunctions.vbCrLf() + 
								"{" +  StringFunctions.vbCrLf() + 
								"   gEntityMenuClickInt('cmdtxt" + sName + "','" + sEntity + "',lMethodIndex,'txt" + sName + "')" +  StringFunctions.vbCrLf() +
								"}" +  StringFunctions.vbCrLf() + 
								"</SCRIPT>" +  StringFunctions.vbCrLf());

							for (lIdx = 0; lIdx <= BasicFunctions.UBound(aOptEntities); lIdx++) {
								osHTML.bAppend("<SCRIPT Language=\"JavaScript\">" +  StringFunctions.vbCrLf() + 
									"function mnutxt" + sName + aOptEntities[lIdx] + "Click(lMethodIndex)" +  StringFunctions.vbCrLf() + 
									"{" +  StringFunctions.vbCrLf() + 
									"   gEntityMenuClickInt('cmdtxt" + sName + "','" + aOptEntities[lIdx] + "',lMethodIndex,'txt" + sName + "')" +  StringFunctions.vbCrLf() +
									"}" +  StringFunctions.vbCrLf() + 
									"</SCRIPT>" +  StringFunctions.vbCrLf());
							}
						}

						osHTML.bAppend("</TD><TD width=\"17px\" style=\"");

						if ( ! (nUIVersion < 60) )
							osHTML.bAppend("padding-left:8px;");
						else
							osHTML.bAppend("padding-left:2px;");

						osHTML.bAppend("\">");

						if ( oMember.get_bProp("Mobile", false) == false ) {
							osHTML.bAppend(AspCombo.gsWriteEntityButton(oClientInfo, "cmdtxt" + sName , sEntity, false, bEntityEdit, false, "", bRefresh, "", "txt", false, ""));

							for (lIdx = 0; lIdx <= BasicFunctions.UBound(aOptEntities); lIdx++) 
								osHTML.bAppend(AspCombo.gsWriteEntityButton(oClientInfo, "cmdtxt" + sName , aOptEntities[lIdx], false, bEntityEdit, false, "style=display:none", bRefresh, "", "txt", false, "cmdtxt" + sName + aOptEntities[lIdx]));
						}

						osHTML.bAppend("</TD></TR></TABLE>");

						if ( sEntityDesc.bIsNotNullOrEmpty() )  {

							osHTML.bAppend("<TD class=\"" +  moLayout.sEntryField  + "\" COLSPAN=\"" + sEntityDesc  + "\"");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )
								osHTML.bAppend(" width=\"" + sEntityDescWidth + "\" ");

							osHTML.bAppend(">" +  StringFunctions.vbCrLf());

							osHTML.bAppend("<DIV id=\"txt" + sName + "ExtDesc\" style=\"overflow-x:hidden;");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )
								osHTML.bAppend("width:" + sEntityDescWidth + ";");

							if ( !(nUIVersion < 60) )
								osHTML.bAppend("font-style:italic;color:#888;");

							osHTML.bAppend("\"><NOBR>" + Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,2) + "</NOBR></DIV>" +  StringFunctions.vbCrLf());
						}
					}

					break;

				// Text area, wrapped in a table when a detail or speech button follows. MaxLength
				// sets ROWS, SIZE sets COLS, and MaxTextLength sets the maxlength attribute.
				case   "TEXTAREA" : 

					if ( bSpeechRecognition || oMember.get_bProp("DetailButton", false) ) {
						osHTML.bAppend("<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" " +  sEvents + " CELLSPACING=0 CELLPADDING=0><TR>");
						osHTML.bAppend("<TD width=\"*\" " );
						if ( ! (nUIVersion < 60) )
							osHTML.bAppend(" style=\"padding-right:5px;\" ");
						osHTML.bAppend(">" );
					}

					sMaxLength = oMember.get_sProp("MaxLength", "");
					if ( sMaxLength.bIsNotNullOrEmpty() )
						sMaxLength = " ROWS=\"" + sMaxLength + "\" ";

					sSize = oMember.get_sProp("SIZE", "");
					if ( sSize.bIsNotNullOrEmpty() )
						sSize = " COLS=\"" + sSize + "\" ";

					sMaxTextLength = oMember.get_sProp("MaxTextLength", "");
					if ( sMaxTextLength.bIsNotNullOrEmpty() )
						sMaxLength = sMaxLength + " maxlength=\"" + sMaxTextLength + "\"";

					// Only "<" is escaped inside the text area body; quotes were already escaped
					// along with the value earlier.
					osHTML.bAppend("<TEXTAREA ID=\"txt" + sName + "\" NAME=\"txt" + sName + "\" " + sDialogStyle + sControlStyle + sSize + sMaxLength + sIsReadOnly + sTemp + sDefault + StringFunctions.vbCrLf() +
						" " + sEvents + " onkeypress=\"SetDirty();\" onchange=\"SetDirty();\" >" + StringFunctions.Replace(sValue, "<", "&lt;", true) + "</TEXTAREA>");

					if ( oMember.get_bProp("DetailButton", false) ) {
						osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");

						sDetailButtonID = oMember.get_sProp("DetailButtonID", "");
						if ( sDetailButtonID.bIsNullOrEmpty() ) {
							sDetailButtonID = "txtCmdDetail" + sName;
							sDetailButtonClick = "cmdDetail" + sName + "_OnClick();";
						}
						else
							sDetailButtonClick = sDetailButtonID + "_OnClick();";

						osHTML.bAppend("<BUTTON type=\"button\" ID=\"" + sDetailButtonID + "\" style=\"width:15px;padding:0px;border:0px;\" " );
						if ( ! bDesignMode) osHTML.bAppend(" onclick=\"" + sDetailButtonClick + "\" ");
						osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/button/details-square.svg\" style=\"width:16px;height:16px;\" ></BUTTON>");
						osHTML.bAppend("</TD></TR></TABLE>");
					}

					if ( bSpeechRecognition ) {
						osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");
						osHTML.bAppend("<BUTTON type=\"button\" ID=\"txtCmd" + sName + "\" style=\"width:15px;padding:0px\" ");
						if ( ! bDesignMode)  osHTML.bAppend(" onclick=\"gbToggleSpeechRecognition('txt" + sName + "','txtCmd" + sName + "');\" " );
						osHTML.bAppend(">");
						osHTML.bAppend("<img src=\"" + oClientInfo.sWebPageRoot + "/images/button/microphone10.png\"></img>" );
						osHTML.bAppend("</BUTTON>");
						osHTML.bAppend("</TD></TR></TABLE>");
					}

					break;

				// Small month calendar. An unparseable value falls back to the client's booking
				// date. Missing display settings are written into oMember as defaults, so they
				// persist for later renders of this field.
				case   "CALENDAR" : 

					var oCal = new Month();
					DateTime dtDate = DataTypeFunctions.gdtCDate(sValue);
					if (dtDate == DataTypeFunctions.dtNull)
						dtDate = oClientInfo.oClientProperties.dtBookingDate;

					sSize = oMember.get_sProp("SIZE", "");
					if ( sSize.bIsNullOrEmpty() )
						sSize = "100%";

					if ( oMember.get_lProp("FONTSIZE", 0) == 0)
						oMember.set_Prop(  "FONTSIZE", 8);

					if ( oMember.get_sProp("SATDAYCOLOR", "").bIsNullOrEmpty() )
						oMember.set_Prop(  "SATDAYCOLOR", "#E5EFF0");

					if ( oMember.get_sProp("SUNDAYCOLOR", "").bIsNullOrEmpty() )
						oMember.set_Prop(  "SUNDAYCOLOR", "#ABC0DD");

					if ( oMember.get_sProp("NAVIGATION", "").bIsNullOrEmpty() )
						oMember.set_Prop(  "NAVIGATION", "-1");

					if ( oMember.get_lProp("CELLHEIGHT", 0) == 0)
						oMember.set_Prop(  "CELLHEIGHT", 17);

					if ( oMember.get_lProp("CELLWIDTH", 0) == 0)
						oMember.set_Prop(  "CELLWIDTH", 17);


					sCustomStyle = oMember.get_sProp("CUSTOMSTYLE", ""); 

					// A date is marked only when the value is a valid date different from the
					// booking date. Any exception from the check is ignored and leaves the
					// calendar unmarked.
					try {

						if (DataTypeFunctions.IsDate(sValue))
						{
							if ( dtDate != oClientInfo.oClientProperties.dtBookingDate )
								oCal.mdtMarkDate = dtDate;
						}
					} catch (Exception) {
					}

					// Semicolon list of calendar settings stored for the client. With defaults it
					// starts "8;#E5EFF0;#ABC0DD;", followed by navigation, cell height 17, cell
					// width 17 and MARKDATE, each ended by ";".
					sCalendarParams = "";
					sCalendarParams = sCalendarParams + oMember.get_lProp("FONTSIZE", 0) + ";";
					sCalendarParams = sCalendarParams + oMember.get_sProp("SATDAYCOLOR", "") + ";";
					sCalendarParams = sCalendarParams + oMember.get_sProp("SUNDAYCOLOR", "") + ";";
					sCalendarParams = sCalendarParams + oMember.get_lProp("NAVIGATION", 0) + ";";
					sCalendarParams = sCalendarParams + oMember.get_lProp("CELLHEIGHT", 0) + ";";
					sCalendarParams = sCalendarParams + oMember.get_lProp("CELLWIDTH", 0) + ";";
					sCalendarParams = sCalendarParams + oMember.get_lProp("MARKDATE", 0) + ";";

					osHTML.bAppend("<SCRIPT src=\"" + oClientInfo.sWebPageRoot + "/ie50/js/wfAspCalendar.js\"></SCRIPT>");
					// When FROMDATECONTROL is set, day, week and month clicks write the chosen
					// start date into that control. With TODATECONTROL they also write the end
					// date, and each click marks the form dirty and calls the optional
					// mOnCalendarClick.
					if (oMember.get_sProp("FROMDATECONTROL", "").bIsNotNullOrEmpty()) {

						osHTML.bAppend("<SCRIPT>");
						osHTML.bAppend("function mOnCalendarDayClick(sCalendar,sDate){ document.all.item('" + oMember.get_sProp("FROMDATECONTROL", "")  + "').value=sDate; " +  BasicFunctions.IIf(oMember.get_sProp("TODATECONTROL", "").bIsNotNullOrEmpty(), " document.all.item('" + oMember.get_sProp("TODATECONTROL", "")  + "').value=sDate; ", "") + "try{SetDirty();mOnCalendarClick(sCalendar,sDate);}catch(e){};};");
						osHTML.bAppend("function mOnCalendarWeekClick(sCalendar,sDateWeekStart,sDateWeekEnd,lWeek){ document.all.item('" + oMember.get_sProp("FROMDATECONTROL", "")  + "').value=sDateWeekStart; " +  BasicFunctions.IIf(oMember.get_sProp("TODATECONTROL", "").bIsNotNullOrEmpty(), " document.all.item('" + oMember.get_sProp("TODATECONTROL", "")  + "').value=sDateWeekEnd; ", "") + "try{SetDirty();mOnCalendarClick(sCalendar,sDateWeekStart,sDateWeekEnd);}catch(e){};};");
						osHTML.bAppend("function mOnCalendarMonthClick(sCalendar,sDateMonthStart,sDateMonthEnd){ document.all.item('" + oMember.get_sProp("FROMDATECONTROL", "")  + "').value=sDateMonthStart; " +  BasicFunctions.IIf(oMember.get_sProp("TODATECONTROL", "").bIsNotNullOrEmpty(), " document.all.item('" + oMember.get_sProp("TODATECONTROL", "")  + "').value=sDateMonthEnd; ", "") + "try{SetDirty();mOnCalendarClick(sCalendar,sDateMonthStart,sDateMonthEnd);}catch(e){};};");
						osHTML.bAppend("</SCRIPT>");



					}   

					osHTML.bAppend("<DIV " + sControlStyle);

					osHTML.bAppend(" id=\"divCalendar_" + oMember.get_sProp("Name", "Main") + "\" ");
					osHTML.bAppend("style='" + sCustomStyle + ";width:145px;height:155px" + sSize + "px'>");
					osHTML.bAppend(oCal.get_sHTMLSmall(oClientInfo, dtDate.Month, dtDate.Year, new DateTime(), true,"","-1",false,oMember.get_bProp("NAVIGATION", false), oMember.get_lProp("FONTSIZE", 0), oMember.get_lProp("CELLHEIGHT", 0), oMember.get_lProp("CELLWIDTH", 0),oMember.get_sProp("Name", "Main")));
					osHTML.bAppend("<INPUT id=\"txtCalendarParams_" + oMember.get_sProp("Name", "Main") + "\" type='Hidden' value=\"" + sCalendarParams + " \" >");
					osHTML.bAppend("</DIV> ");

					oCal = null;
					break;



				// List view sized by SIZE, default 100px, with data page, print option and setting
				// name taken from the field.
				case   "LISTVIEW" : 

					sSize = oMember.get_sProp("SIZE", "");
					if ( sSize.bIsNullOrEmpty() )
						sSize = "100px";

					osHTML.bAppend("" + "<TABLE height=\"" + sSize + "\" width=\"100%\"><TR><TD>");
					var oListView = new AspListView(oClientInfo, "lst" + oMember.get_sProp("Name", "Main"));
					oListView.sListViewDataPage = oMember.get_sProp("Src", "");
					oListView.bEnablePrint = oMember.get_bProp("EnablePrint", false);
					oListView.sSettingName = oMember.get_sProp("SettingName", "");

					osHTML.bAppend(oListView.sGetHTML());
					osHTML.bAppend("</TD></TR></TABLE>");

					break;

				// Any nonzero number or "TRUE" in any case checks the box. An onclick in EVENT
				// replaces the built-in dirty marking.
				case   "CHECKBOX" : 

					sOnChange = " onclick=\"SetDirty();\" ";
					if (bIsFirefox)
						sOnChange = " onclick=\"gSetEventVariable(event);SetDirty();\" ";

					if ( DataTypeFunctions.Val(sValue) != 0 || StringFunctions.UCase(sValue) == "TRUE" )
						sValue = "CHECKED";
					else
						sValue = "";

					if (StringFunctions.InStr(-1, sEvents, "onclick=", false) > 0) 
						sOnChange = "";

					osHTML.bAppend("" + "<INPUT TYPE=CHECKBOX " + sValue + " ID=\"chk" + sName + "\" NAME=\"chk" + sName + "\" " +  sOnChange +  sDialogStyle + sMultiRowStyle +  sIsReadOnly +  sDefault +  sTemp +  sEvents + ">" +  StringFunctions.vbCrLf() + "");

					break;


				// Option list from Data and Src separated by ";". An onchange in EVENT replaces
				// the built-in handler. The required message follows the same default rule as text
				// inputs.
				case   "LISTCOMBO" : 

					sOnChange = " onchange=\"SetDirty();\" ";
					if (bIsFirefox)
						sOnChange = " onchange=\"gSetEventVariable(event);SetDirty();\" ";

					if (StringFunctions.InStr(-1, sEvents, "onchange=", false) > 0) 
						sOnChange = "";

					sSize = oMember.get_sProp("Size", ""); 
					if ( sSize.bIsNotNullOrEmpty() )
						sSize = " SIZE=\"" + sSize + "\" ";

					sReqMsg = string.Empty;
					if ( oMember.get_bProp("REQUIRED", false) == true )  {
						sReqMsg = oMember.get_sProp("REQUIREDMSG", "");
						if ( string.IsNullOrWhiteSpace( sReqMsg ) ) {
							sReqMsg = Dictionary.gsTranslate( oClientInfo, "$1 ist ein Pflichtfeld." );
							sReqMsg = sReqMsg.Replace("$1", "'" + sDesc + "' " );
						}
					}


					osHTML.bAppend(AspCombo.gsWriteListCombo(oClientInfo, "cbo" + sName, oMember.get_sProp("Data", ""), oMember.get_sProp("Src", ""), "style=\"width:" + sWidth + ";\" " +  sOnChange +  sSize +  sDialogStyle + sMultiRowStyle +  sIsReadOnly +  sDefault +  sTemp +  sEvents + sAutoComplete, sValue, ";", "", "", "", false, oMember.get_sProp("EntryEditions", ""), oMember.get_bProp("REQUIRED", false), sReqMsg));
		
					break;


				// Values come from gbGetUserComboValues after DATA is filled from the record. When
				// that call fails, nothing is written inside the cell.
				case   "USERCOMBO" : 

					sOnChange = " onchange=\"SetDirty();\" ";
					if (StringFunctions.InStr(-1, sEvents, "onchange=", false) > 0) 
						sOnChange = "";

					sSrc = oMember.get_sProp("SRC", ""); 
					sData = oMember.get_sProp("DATA", ""); 
					sData = DialogTools.msGetComboParams(oClientInfo, sData, oValues);

					sSize = oMember.get_sProp("SIZE", ""); 
					if ( sSize.bIsNotNullOrEmpty() )
						sSize = " SIZE=\"" + sSize + "\" ";

					if ( AspCombo.gbGetUserComboValues(oClientInfo, sSrc, sData, ref sResultSource, ref sResultData) )
						osHTML.bAppend(AspCombo.gsWriteListCombo(oClientInfo, "cbo" + sName, sResultData, sResultSource, "style=\"width:" + sWidth + ";\" " +  sOnChange +  sSize +  sDialogStyle + sMultiRowStyle +  sIsReadOnly +  sDefault +  sTemp + sEvents + sAutoComplete, sValue, "", "", "", "", true));

					break;


				// Database-driven combo; DATACOMBON adds a null entry. In Mobile mode, empty null
				// text and data become a single space. NONEW removes the new-record option from
				// the entity button.
				case   "DATACOMBO" : 
				case   "DATACOMBON" : 

					sNullData = oMember.get_sProp("NULLDATA", ""); 
					sParams = oMember.get_sProp("Params", ""); 
					if ( sParams.bIsNotNullOrEmpty() )  
						sParams = DialogTools.msGetComboParams(oClientInfo, sParams, oValues);

					sSize = oMember.get_sProp("Size", ""); 
					if ( sSize.bIsNotNullOrEmpty() )
						sSize = " SIZE=\"" + sSize + "\" ";

					sNullValue = oMember.get_sProp("NULLVALUE", "");
					if ( sNullValue.bIsNotNullOrEmpty() )
						sNullValue = Dictionary.gsTranslate(oClientInfo, sNullValue);

					if ( sNullValue.bIsNullOrEmpty() && oMember.get_bProp("Mobile", false) == true  )
						sNullValue = " ";

					if ( sNullData.bIsNullOrEmpty() && oMember.get_bProp("Mobile", false) == true  )
						sNullData = " ";

					bEntityNew = ! oMember.get_bProp("NONEW", false);

					sClause = oMember.get_sProp("CLAUSE", ""); 


					sOnChange = " onchange=\"SetDirty();\" ";
					if ( bIsFirefox)
						sOnChange = " onchange=\"gSetEventVariable(event);SetDirty();\" ";

					if (StringFunctions.InStr(-1, sEvents, "onchange=", false) > 0) 
						sOnChange = "";


					// Without an entity this is just the combo, optionally followed by a detail
					// button named cboCmdDetail<name> by default.
					if ( sEntity.bIsNullOrEmpty()  )  {
						if ( oMember.get_bProp("DetailButton", false) ) {
							osHTML.bAppend("" + "<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" CELLSPACING=0 CELLPADDING=0 style=\"padding-right:2px\"><TR>");
							osHTML.bAppend("<TD width=\"100%\" " );
							if ( ! (nUIVersion < 60) )
								osHTML.bAppend(" style=\"padding-right:5px;\" ");	
							osHTML.bAppend(">" );
						}

						sReqMsg = string.Empty;
						if ( oMember.get_bProp("REQUIRED", false) == true )  {
							sReqMsg = oMember.get_sProp("REQUIREDMSG", "");
							if ( string.IsNullOrWhiteSpace( sReqMsg ) ) {
								sReqMsg = Dictionary.gsTranslate( oClientInfo, "$1 ist ein Pflichtfeld." );
								sReqMsg = sReqMsg.Replace("$1", "'" + sDesc + "' " );
							}
						}

						osHTML.bAppend(AspCombo.gsWriteDataCombo(oClientInfo, "cbo" + sName, oMember.get_sProp("Src", ""), "style=\"width:" + sWidth + ";\" " +  sOnChange +  sSize +  sDialogStyle + sMultiRowStyle +  sIsReadOnly +  sDefault +  sTemp +  sEvents + sAutoComplete, sParams, sValue, sType == "DATACOMBON", sNullValue, "", "", "", sNullData, sClause, oMember.get_bProp("REQUIRED", false), sReqMsg));

						if ( oMember.get_bProp("DetailButton", false) ) {
							osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");
							sDetailButtonID = oMember.get_sProp("DetailButtonID", "");
							if ( sDetailButtonID.bIsNullOrEmpty() ) {
								sDetailButtonID = "cboCmdDetail" + sName;
								sDetailButtonClick = "cmdDetail" + sName + "_OnClick();";
							}               
							else
								sDetailButtonClick = sDetailButtonID + "_OnClick();";

							osHTML.bAppend("<BUTTON type=\"button\" ID=\"" + sDetailButtonID + "\" style=\"width:15px;padding:0px;border:0px;\" " );
							if ( ! bDesignMode) osHTML.bAppend(" onclick=\"" + sDetailButtonClick + "\" ");
							osHTML.bAppend(" ><img src=\"" + oClientInfo.sWebPageRoot + "/images/button/details-square.svg\" style=\"width:16px;height:16px;\" ></BUTTON>");
							osHTML.bAppend("</TD></TR></TABLE>");
						}
					}
					else  {
						// wfRefresh stores a client call that reloads this combo with the same
						// source, parameters, null flag (True or False) and null text.
						sDataComboRefresh = "wfRefresh=\"gRefreshDataCombo('cbo" + sName + "','" + oMember.get_sProp("Src", "") + "','" + sParams + "','" + (sType == "DATACOMBON").ToString() + "','" + sNullValue + "')\" ";

						sEntityDesc = oMember.get_sProp("EntityDesc", ""); 
						sEntityDescWidth = oMember.get_sProp("EntityDescWidth", ""); 

						osHTML.bAppend("" + "<TABLE BORDER=0 WIDTH=\"" + sWidth + "\" CELLSPACING=0 CELLPADDING=0 style=\"padding-right:2px\"><TR>");

						osHTML.bAppend("<TD width=\"100%\" " );

						if ( ! (nUIVersion < 60) )
							osHTML.bAppend(" style=\"padding-right:5px;\" ");

						osHTML.bAppend(">" );

						if ( oMember.get_bProp("ENTITYTOOLTIP", false) )
							sTemp = " wfEntityTooltip=\"-1\" title=\"" + Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,2) + "\" ";


						// Data-bound entity combos also get the onpropertychange hook that updates
						// the description for cbo<name>.
						if ( sDialogStyle.bIsNotNullOrEmpty() )
							osHTML.bAppend(AspCombo.gsWriteDataCombo(oClientInfo, "cbo" + sName, oMember.get_sProp("Src", ""), "style=\"width:" + sWidth + ";\" " +  sOnChange + " onpropertychange=\"gbSysShowDlgEntityIndex('" + sEntity + "', 'cbo" + sName + "')\" " +  sSize +  sDialogStyle + sMultiRowStyle +  sIsReadOnly +  sDefault +  sTemp + sDataComboRefresh + sEvents + sAutoComplete, sParams, sValue, sType == "DATACOMBON", sNullValue, "", "", "", oMember.get_sProp("NULLDATA", ""), sClause));
						else			
							osHTML.bAppend(AspCombo.gsWriteDataCombo(oClientInfo, "cbo" + sName, oMember.get_sProp("Src", ""), "style=\"width:" + sWidth + ";\" " +  sOnChange +  sSize +  sDialogStyle + sMultiRowStyle +  sIsReadOnly +  sDefault +  sTemp + sDataComboRefresh + sEvents + sAutoComplete, sParams, sValue, sType == "DATACOMBON", sNullValue, "", "", "", oMember.get_sProp("NULLDATA", ""), sClause));

						osHTML.bAppend("</TD><TD width=\"17px\" style=\"padding-left:2px\" >");
						// Outside Mobile mode, writes the menu function mnucbo<name>Click (skipped
						// in design mode) and the entity button cmdcbo<name>.
						if ( oMember.get_bProp("Mobile", false) == false ) {
							if ( ! bDesignMode)   
								osHTML.bAppend("" + "<SCRIPT Language=\"JavaScript\">" +  StringFunctions.vbCrLf() + 
									"function mnucbo" + sName + "Click(lMethodIndex)" +  StringFunctions.vbCrLf() + 
									"{" +  StringFunctions.vbCrLf() + 
									"   gEntityMenuClickInt('cmdcbo" + sName + "','" + sEntity + "',lMethodIndex,'cbo" + sName + "')" +  StringFunctions.vbCrLf() + "" +
									"}" +  StringFunctions.vbCrLf() + 
									"</SCRIPT>" +  StringFunctions.vbCrLf() + "" );
							osHTML.bAppend(AspCombo.gsWriteEntityButton(oClientInfo, "cmdcbo" + sName , sEntity, false, bEntityEdit, false, "", true, "", "cbo", bEntityNew, ""));
						}
						osHTML.bAppend("</TD></TR></TABLE>");


						if ( sEntityDesc.bIsNotNullOrEmpty() )  {

							osHTML.bAppend("<TD class=\"" +  moLayout.sEntryField  + "\" COLSPAN=\"" + sEntityDesc  + "\"");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )
								osHTML.bAppend(" width=\"" + sEntityDescWidth + "\" ");

							osHTML.bAppend(">" +  StringFunctions.vbCrLf() + "");


							osHTML.bAppend("" + "<DIV id=\"cbo" + sName + "ExtDesc\" style=\"overflow-x:hidden;");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )
								osHTML.bAppend("width:" + sEntityDescWidth + ";");

							osHTML.bAppend("\"><NOBR>" + Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue,2) + "</NOBR></DIV>" +  StringFunctions.vbCrLf() + "");


						}
					}

					break;


				// Push button whose caption is the field value, falling back to the VALUE default.
				// STYLE "TOOLBAR" is not copied into the inline style.
				case   "BUTTON" : 
				case   "BUTTOND" : 

					sSrc = oMember.get_sProp("SRC", ""); 
					sData = oMember.get_sProp("DATA", ""); 


					sWidth = oMember.get_sProp("WIDTH", ""); 
					sHeight = oMember.get_sProp("HEIGHT", ""); 
					sEventType = StringFunctions.UCase(oMember.get_sProp("EVENTTYPE", "")); 
					sIconSrc = oMember.get_sProp("ICON", ""); 
					sAlign = oMember.get_sProp("ALIGN", ""); 
					sAccessKey = oMember.get_sProp("ACCESSKEY", ""); 
					bShowImage = oMember.get_bProp("SHOWIMAGE", false); 
					sStyle = oMember.get_sProp("STYLE", ""); 
					if (StringFunctions.UCase(sStyle) == "TOOLBAR") 
						sStyle = "";

					if ( sAccessKey.bIsNotNullOrEmpty() ) 
						sAccessKey = " ACCESSKEY=\"" + sAccessKey + "\" ";


					sControlStyle = "";
					// An inline style is built only when width, height or style is given. From UI
					// version 60, icon buttons get a default height of 32px (version 80 and later)
					// or 28px. Short glyph captions "...", "!" and "x" get compact padding and a
					// 20px default height.
					if ( ( sWidth.bIsNotNullOrEmpty() || sHeight.bIsNotNullOrEmpty() ) || sStyle.bIsNotNullOrEmpty() ) {
						sControlStyle = " style=\"" + sStyle;


						if ( sWidth.bIsNotNullOrEmpty() )
							sControlStyle = sControlStyle + "width:" + sWidth + ";";

						if ( sHeight.bIsNotNullOrEmpty() )
							sControlStyle = sControlStyle + "height:" + sHeight + ";";


						if ( ! (nUIVersion < 60) )  {

							if ( sIconSrc.bIsNotNullOrEmpty() )						{
								sControlStyle = sControlStyle + "padding-top:0px;padding-bottom:0px;";
								if ( sHeight.bIsNullOrEmpty() )  {
									if ( nUIVersion >= 80 )
										sControlStyle = sControlStyle + "height:32px;";
									else
										sControlStyle = sControlStyle + "height:28px;";
								}

							}
								else if ( (sValue == "...") || (sValue == "!") || sValue == "x")  {
								sControlStyle = sControlStyle + "padding:2px;";
								if ( sHeight.bIsNullOrEmpty() )
									sControlStyle = sControlStyle + "height:20px;";
							}
						}
						sControlStyle = sControlStyle + "\" ";
					}

					sControlStyle = sControlStyle + sTemp + sAccessKey;

					// BUTTOND is always rendered disabled.
					if ( sType == "BUTTOND" )  sControlStyle = sControlStyle + " DISABLED ";

					string sClass = oMember.get_sProp("Class", ""); 


					// From UI version 60, a TOOLBAR style is cleared in oMember and the class
					// defaults to cmdButton. Because oMember keeps the change, later renders of
					// this field no longer see TOOLBAR. Legacy gif icon names are mapped to svg
					// files, compared in lower case.
					if ( ! (nUIVersion < 60) )  {

						if ( StringFunctions.UCase(oMember.get_sProp("STYLE", "")) == "TOOLBAR" )  {
							oMember.set_Prop("STYLE", "");

							if ( sClass.bIsNullOrEmpty() )  {
								sClass = "cmdButton";		
							}								 
						}							

						if ( StringFunctions.LCase(sIconSrc) == "../print.gif" )   {
							sIconSrc = "print.svg";		
						}
						else if ( StringFunctions.LCase(sIconSrc) == "print.gif" )   {
							sIconSrc = "print.svg";		
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailnew.gif" )   {
							sIconSrc = "newmail.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailreply.gif" )   {
							sIconSrc = "answer.svg";				
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailreplyall.gif" )   {
							sIconSrc = "answerall.svg";		
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailforward.gif" )   {
							sIconSrc = "forward.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "maildelete.gif" )   {
							sIconSrc = "trash.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailprocess.gif" )   {
							sIconSrc = "refresh.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailspam.gif" )   {
							sIconSrc = "delete.svg";				
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailsearch.gif" )   {
							sIconSrc = "search.svg";				
						}
						else if ( StringFunctions.LCase(sIconSrc) == "maildraft.gif" )   {
							sIconSrc = "save.svg";				
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailcheck.gif" )   {
							sIconSrc = "refresh.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "mailsend.gif" )   {
							sIconSrc = "send.svg";				
						}
						else if ( StringFunctions.LCase(sIconSrc) == "template.gif" )  {
							sIconSrc = "search.svg";				
						}
						else if ( StringFunctions.LCase(sIconSrc) == "new.gif" )   {
							sIconSrc = "plus-circle.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "../task_new.gif" )  {
							sIconSrc = "check-circle.svg";		
						}
						else if ( StringFunctions.LCase(sIconSrc) == "../save.gif" )  {
							sIconSrc = "save.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "../menu_copy.gif" )   {
							sIconSrc = "copy.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "delete.gif" )   {
							sIconSrc = "delete.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "settings.gif" ) {
							sIconSrc = "settings.svg";			
						}
						else if ( StringFunctions.LCase(sIconSrc) == "addressbookemail.gif" ) {
							sIconSrc = "search.svg";			
						}
					}

					// The toolbar class with hover swapping can only be reached before UI version
					// 60, since the block above clears STYLE from then on. Text captions without
					// their own Class get cmdInlineButton; otherwise the Class value is used.
					if ( StringFunctions.UCase(oMember.get_sProp("STYLE", "")) == "TOOLBAR" )
						sControlStyle = sControlStyle + "class=clsToolbarButton onmouseover=\"this.className='clsToolbarButtonSel';\" onmouseout=\"this.className='clsToolbarButton';\" ";
					else if ( !(nUIVersion < 60)  && StringFunctions.Left(sValue, 1) != "/" && sValue != "..." && sValue.bIsNotNullOrEmpty() && sValue != "x" && sValue != "!" && sClass.bIsNullOrEmpty())
						sControlStyle = sControlStyle + "class=\"cmdInlineButton\" ";
					else
						sControlStyle = sControlStyle + " class=\"" + sClass + "\" ";


					// A caption starting with "/" is an image path and is neither translated nor
					// underlined; other captions get the same access-key underlining as labels.
					if (StringFunctions.Left(sValue, 1) != "/")  {
						sValue = Dictionary.gsTranslate(oClientInfo, sValue);
						sAccessKey = oMember.get_sProp("ACCESSKEY", ""); 
						if ( sAccessKey.bIsNotNullOrEmpty() )  {
							if (StringFunctions.InStr(-1, sValue, "<U>", false) == 0)  {
								sAccessKey = StringFunctions.UCase(sAccessKey);
								sValue = StringFunctions.ReplaceFirst(sValue, sAccessKey, "<U>" + sAccessKey + "</U>", true);
							}
							if (StringFunctions.InStr(-1, sValue, "<U>", false) == 0)  {
								sAccessKey = StringFunctions.LCase(sAccessKey);
								sValue = StringFunctions.ReplaceFirst(sValue, sAccessKey, "<U>" + sAccessKey + "</U>", true);
							}
						}
					}

					// With DATA the button becomes an option button with a fixed width of 115.
					if ( sData.bIsNotNullOrEmpty() )
						osHTML.bAppend(AspCombo.gsWriteOptionButton(oClientInfo, "cmd" + sName, sValue, sData, sSrc, sControlStyle, 115, bShowImage, "", false, sIconSrc));

					else if ( sEventType == "SINGLE" )  {
						osHTML.bAppend("<BUTTON type=\"button\" ID=\"cmd" + sName + "\" NAME=\"cmd" + sName + "\" " +  sControlStyle );
						if ( ! bDesignMode) osHTML.bAppend(" onclick=\"cmd" + sSourceName + "_OnClick(" + lRow.ToString() + ")\" ");
						osHTML.bAppend(">" + sValue + "</BUTTON>");
					}

					else  {

						// The default handler is cmd<name>_OnClick(). It is dropped when EVENT
						// already has an onclick, and in design mode no events are written at all.
						sCmdClickEvent = " onclick=\"cmd" + sName + "_OnClick()\" ";

						if (StringFunctions.InStr(-1, sEvents, "onclick=", false) > 0) 
							sCmdClickEvent = "";

						osHTML.bAppend("<BUTTON type=\"button\" ID=\"cmd" + sName + "\" NAME=\"cmd" + sName + "\" " + sControlStyle );

						if ( ! bDesignMode)  osHTML.bAppend( sEvents + " " +  sCmdClickEvent );  

						// A caption path shows as a 16px image. With an icon, a relative name is
						// prefixed with /images/button/ and shown in an inline table beside the
						// caption. Left alignment stretches that table with a filler cell.
						if (StringFunctions.Left(sValue, 1) == "/")
							osHTML.bAppend("><img src=\"" +  oClientInfo.sWebPageRoot + sValue  + "\" style=\"width:16px;height:16px;\"></BUTTON>" );
						else if ( sIconSrc.bIsNotNullOrEmpty() )  {
							if ( sValue.bIsNotNullOrEmpty() )
								sValue = "&nbsp;" + sValue;

							if (StringFunctions.Left(sIconSrc, 1) != "/")
								sIconSrc = "/images/button/" + sIconSrc;
							
							sValue = "<td style=\"text-align:center\" ><img ID=\"cmdIconImg" + sName + "\" " + " src=\"" + oClientInfo.sWebPageRoot + sIconSrc + "\"></td>" + 
								"<td style=\"cursor:default\"><nobr>" + sValue  + "</nobr></td>";


							sControlStyle = "";
							if ( StringFunctions.LCase(sAlign) == "left" ) {
								sControlStyle = " width=100%";
								sValue = sValue + "<td width=80%>&nbsp;</td>";
							}

							osHTML.bAppend("><table style=\"display:inline\" cellpadding=0 cellspacing=0 "  + sControlStyle + "><tr>" + sValue + "</tr></table></BUTTON>" );
						}
						else
							osHTML.bAppend(">" + sValue + "</BUTTON>");
					}

					break;


				// Image picker: a hidden input holds a document number, and a nonzero number is
				// turned into a document link while zero shows a transparent placeholder. The
				// "..." button opens the chooser for the configured image group.
				case   "IMAGE" : 

					sImageGroup = oMember.get_sProp("ImageGroup", ""); 
					sHeight = oMember.get_sProp("HEIGHT", ""); 

					sControlStyle = "";
					if ( sHeight.bIsNotNullOrEmpty() )
						sControlStyle = "style=\"Height:" + sHeight + "\" ";


					osHTML.bAppend("<TABLE bgcolor=white BORDER=0 WIDTH=\"" + sWidth + "\" " +  sEvents + "CELLSPACING=0 CELLPADDING=0><TR>");

					osHTML.bAppend("<TD width=\"*\" >" );
					osHTML.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"txt" + sName + "\" NAME=\"txt" + sName + "\"VALUE=\"" + sValue + "\" " +  sDialogStyle + sMultiRowStyle +  sDefault + sExtControl +  sTemp );

					if ( sDialogStyle.bIsNotNullOrEmpty() )  {
						if ( ! bDesignMode)
							osHTML.bAppend("onpropertychange=\"gbShowDlgImageInt('img" + sName + "', 'txt" + sName + "')\" " +  sDialogStyle );
					}

					osHTML.bAppend(">" +  StringFunctions.vbCrLf() + "");


					if ( DataTypeFunctions.glCInt(sValue) != 0 )  {
						string s = "";
						sHTML =  DocDocumentsT.gsGetDocumentLink(oClientInfo, false, DataTypeFunctions.glCInt(sValue), false, "", ref s, "", true); 

					}
					else 

						sHTML = oClientInfo.sWebPageRoot + "/images/transparent.gif";

					sHTML = " src=\"" + sHTML + "\" ";
					osHTML.bAppend("<IMG ID=\"img" + sName + "\" NAME=\"img" + sName + "\" " +  sControlStyle +  sHTML + "></IMG>" +  StringFunctions.vbCrLf() + "");



					osHTML.bAppend("</TD><TD width=\"17px\">");


					osHTML.bAppend("" + "<BUTTON type=\"button\" ID=\"txtCmd" + sName + "\" ");	
					if ( ! bDesignMode)  osHTML.bAppend(" onclick=\"gbShowDlgImageClick('img" + sName + "', 'txt" + sName + "','" +  sImageGroup  + "');\" " );  	
					osHTML.bAppend(" >...</BUTTON>");

					osHTML.bAppend("</TD></TR></TABLE>");
					break;
				// Rich text editor. SIZE sets the editor width, defaulting to 100px, and HEIGHT
				// its height; its script is included before the editor markup.
				case   "TEXTEDITOR" : 

					sHeight =  oMember.get_sProp("SIZE", ""); 
					if (sHeight.bIsNullOrEmpty())
					   sHeight = "100px";

					osHTML.bAppend("<SCRIPT src=\"" + oClientInfo.sWebPageRoot + "/ie50/js/wfAspTextEdit.js\"></SCRIPT>");

					var oTextEdit= new ASPTextEdit(oClientInfo, "ted" + oMember.get_sProp("Name", "Main"));
					oTextEdit.sWidth =  sHeight;
					oTextEdit.sTemplateName = oMember.get_sProp("TEMPLATENAME", "");
					oTextEdit.sTemplateXML = oMember.get_sProp("TEMPLATEXML", "");
					oTextEdit.sWidth = sHeight;
					oTextEdit.sHeight = oMember.get_sProp("HEIGHT", "");
					oTextEdit.bNoClipboards = oMember.get_bProp("NOCLIPBOARDS", false);
					if ( oMember.get_sProp("CUSTOMBUTTONSTYLE", "").bIsNotNullOrEmpty() )
						oTextEdit.sCustomButtonStyle = oMember.get_sProp("CUSTOMBUTTONSTYLE", "");
					if ( oMember.get_sProp("CUSTOMFRAMESTYLE", "").bIsNotNullOrEmpty() )
						oTextEdit.sCustomFrameStyle = oMember.get_sProp("CUSTOMFRAMESTYLE", "");
					if ( oMember.get_sProp("CUSTOMTABLESTYLE", "").bIsNotNullOrEmpty() )
						oTextEdit.sCustomTableStyle = oMember.get_sProp("CUSTOMTABLESTYLE", "");

					oTextEdit.sHTMLText = oMember.get_sProp("HTMLTEXT", "");
					oTextEdit.bIsReadOnly = oMember.get_bProp("READONLY", false);
					osHTML.bAppend(oTextEdit.sGetHTML());
					oTextEdit = null;
					break;

				// Labels were fully written in the label section above.
				case   "LABEL" : 
					break;
				// Hidden fields had no cell opened earlier, so they bring their own invisible
				// cell.
				case   "HIDDEN" : 
					osHTML.bAppend("<TD style=display:none>" +  StringFunctions.vbCrLf() + "");
					osHTML.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"txt" + sName + "\" NAME=\"txt" + sName + "\" " +  sDialogStyle + sMultiRowStyle + sControlStyle + StringFunctions.vbCrLf() + ""
 + sDefault + "VALUE=\"" +  sValue + "\" >" +  StringFunctions.vbCrLf() + "");
					osHTML.bAppend("</TD>" +  StringFunctions.vbCrLf() + "");
					break;
				case   "DIV" : 
					// The description is HTML-encoded here because it goes into an attribute.
					osHTML.bAppend("" + "<DIV ID=\"div" + sName + "\" VALUE=\"" + sValue + "\" DESC=\"" + StringFunctions.gsEncodeStringHTML(sDesc) + "\"></DIV>");  
					break;
				default : 
					 break;
			}	

			// The WriteField after-event gets the live builder under "String", so handlers can
			// append markup before the control cell is closed. Type is the rewritten type, so a
			// PASSWORD field arrives as INPUT or DISABLED.
			var oDyn = new DynamicObject();
			oDyn.set_Prop("Field", moNode);
			oDyn.set_Prop("String", osHTML);
			oDyn.set_Prop("Values", oValues);
			oDyn.set_Prop("NewRecord", bNewRecord);
			oDyn.set_Prop("ReadOnly", bReadOnly);
			oDyn.set_Prop("Row", lRow);
			oDyn.set_Prop("DataBinding", bDataBinding);
			oDyn.set_Prop("MultiRowFlag", bMultiRowFlag);
			oDyn.set_Prop("RowHidden", bRowHidden);
			oDyn.set_Prop("Layout", moLayout);
			oDyn.set_Prop("Type", sType);
			oDyn.set_Prop("Member", oMember);

			SysEvents.gbRaiseAfterEventObject( oClientInfo,"AspDialog","WriteField","",oDyn );

			// Closes the control cell opened before the switch; the condition matches the one that
			// opened it.
			if ( sType !=  "LABEL"  && sType !=  "HIDDEN" && ! bRowHidden)   osHTML.bAppend("</TD>" +  StringFunctions.vbCrLf() + "");

			return osHTML.sString;
		}

		/// <summary>
		/// Print rendering of the same field. Permission checks only read access; all inputs are
		/// shown as plain text in the class dlgFieldPrint. EMPTY, disabled, checkbox, combo and
		/// image types produce content. Other types, such as TEXTAREA or BUTTON, give an empty
		/// cell, and HIDDEN or CONST give nothing. With bNoDefaults, empty values stay empty
		/// instead of taking the VALUE default.
		/// </summary>
		public string sPrintHTML(ClientInfo oClientInfo, XmlNode oValues, bool bRowHidden, LayoutClass oParentLayout, string sValueSearchPrefix, bool bNoDefaults) {
			FastString osHTML = new FastString();

			bool bForbidden = false;
			string sColspan = "",
				sHTML = "",
				sTemp = "",
				sTemp1 = "",
				sType = "",
				sName = "",
				sValue = "",
				sDefault = "",
				sEntity = "",
				sAlign = "",
				sEntityDesc = "",
				sEntityDescWidth = "",
				sWidth = "",
				sColWidth = "",
				sParams = "",
				sNullValue = "",
				sLabelWidth = "",
				sRowspan = "",
				sPermission = "",
				sEdition = "",
				sDBEdition = "",
				sCategory = "",
				sDesc = "",
				sSrc = "",
				sData = "",
				sHeight = "",
				sResultSource = "",
				sResultData = "";

			if ( moLayout == null) 
				return "";

			if ( oMember.get_sProp("Colspan", "").bIsNullOrEmpty() ) {
				if ( oParentLayout.sDefaultFieldWidth.bIsNullOrEmpty())
					sColspan = " width =\"25%\" ";
				else if ( oParentLayout.sDefaultFieldWidth == "-")
					sColspan = "";
				else
					sColspan = " width =\"" + oParentLayout.sDefaultFieldWidth + "\" ";
			}
			else
				sColspan = "COLSPAN=" + oMember.get_sProp("Colspan", "");

			sType = oMember.get_sProp("TYPE", ""); 
			sName = oMember.get_sProp("NAME", ""); 
			sCategory = oMember.get_sProp("CATEGORY", ""); 
			if (sCategory.bIsNullOrEmpty())
				sCategory = "*";
			sDesc = oMember.get_sProp("DESC", ""); 
			sDesc = Dictionary.gsTranslate(oClientInfo, sDesc, "", sCategory);
			sAlign = oMember.get_sProp("ALIGN", ""); 
			sDefault = oMember.get_sProp("VALUE", ""); 
			sPermission = oMember.get_sProp("PERMISSION", ""); 
			sEdition = oMember.get_sProp("EDITION", ""); 
			sDBEdition = oMember.get_sProp("DBEDITION", ""); 

			// Unlike sHTML there is no read-only handling and no country check; the flag only
			// decides whether the field shows anything.
			if ( oMember.get_sProp("Permission", "").bIsNotNullOrEmpty() )  {
				bForbidden =   ! Permissions.gbCheckFieldPermissionRead(oClientInfo, sPermission, "", oMember.get_sProp("PermissionDesc", "")); 

			}
			if ( oMember.get_bProp("Forbidden", false) )  {
				bForbidden = true;
			}
			if ( sEdition.bIsNotNullOrEmpty() )  {
				if (StringFunctions.Left(sEdition, 1) == "-")  {
					if (Editions.gbCheckUserEditions(oClientInfo, StringFunctions.Mid(sEdition,2)))  {
						bForbidden = true;
					}
				}
				else if ( ! Editions.gbCheckUserEditions(oClientInfo, sEdition))  {
					bForbidden = true;
				}
			}
			if ( sDBEdition.bIsNotNullOrEmpty() )  {
				if (StringFunctions.Left(sDBEdition, 1) == "-")  {
					if (Editions.gbCheckDBEditions(oClientInfo, StringFunctions.Mid(sDBEdition,2)))  {
						bForbidden = true;
					}
				}
				else if ( ! Editions.gbCheckDBEditions(oClientInfo, sDBEdition))  {
					bForbidden = true;
				}
			}
			if ( sAlign.bIsNotNullOrEmpty() && sType != "BUTTON" && sType != "BUTTOND")
				sAlign = " text-align:" + sAlign + "; ";

			// Every text-style input, including PASSWORD and INPUTFIRST, ends up in the DISABLED
			// branch, which prints the value as text.
			if (sType == "PASSWORD")
				sType = "INPUT";

			if ( sType == "INPUTFIRST" )
				sType = "INPUT";

			if ( sType ==  "INPUT" )  sType = "DISABLED";


			sWidth = oMember.get_sProp("WIDTH", "");
			if ( sWidth.bIsNullOrEmpty() ) {
				sWidth = "100%" ;
			}
			sColWidth = oMember.get_sProp("COLWIDTH", "");
			if ( sColWidth.bIsNotNullOrEmpty() )
				sColspan = " width=\"" + sColWidth + "\"";

			sLabelWidth = oMember.get_sProp("LABELWIDTH", "");
			if ( sLabelWidth.bIsNullOrEmpty() ) {
				 if ( oParentLayout.sDefaultLabelWidth.bIsNullOrEmpty())
					sLabelWidth = " width =\"25%\" ";
				else if ( oParentLayout.sDefaultLabelWidth == "-")
					sLabelWidth = "";
				else
					sLabelWidth = " width =\"" + oParentLayout.sDefaultLabelWidth + "\" ";
			 }
			else
				sLabelWidth = " width=\"" + sLabelWidth + "\" ";


			if ( oMember.get_sProp("Rowspan", "").bIsNotNullOrEmpty() ) {
				sColspan = sColspan + " ROWSPAN=\"" +  oMember.get_sProp("Rowspan", "")  + "\" ";
				sRowspan = " ROWSPAN=\"" + oMember.get_sProp("Rowspan", "") + "\" ";
			}



			if ( oValues != null &&  sName.bIsNotNullOrEmpty() ) {
				if ( sValueSearchPrefix.bIsNullOrEmpty() )
					sValue = XmlFunctions.gsGetXMLSubNodeText(oValues, sName);
				else {
					XmlNode oValueNode = oValues.selectSingleNode(sValueSearchPrefix + sName);
					if ( oValueNode != null )
						sValue = oValueNode.text;
				}
			}


			// In the print version the wfDefault attribute also has CR, LF and CRLF removed, so
			// the value stays on one line.
			if ( sValue.bIsNullOrEmpty() && sDefault.bIsNotNullOrEmpty()  && ! bNoDefaults)  {
				sValue = DialogTools.msGetDefaultValue(oClientInfo, sDefault, oValues);
				sDefault = StringFunctions.Replace(sValue, "\"", "&quot;", true);
				sDefault = StringFunctions.Replace(sDefault, StringFunctions.vbCrLf(), "", true);
				sDefault = StringFunctions.Replace(sDefault, StringFunctions.vbCr(), "", true);
				sDefault = StringFunctions.Replace(sDefault, StringFunctions.vbLf(), "", true);

				sDefault = " wfDefault=\"" + sDefault + "\" ";
			}
			else
				sDefault = "";

			sValue = StringFunctions.Replace(sValue, "\"", "&quot;", true);
			sValue = StringFunctions.Replace(sValue, "$RealQuot$", "\"", true);



			if ( sValue.bIsNotNullOrEmpty()  && sType ==  "LABEL" )
				sDesc = sValue;


			if ( sType == "CONST" )  {
				sType = "HIDDEN";
			}


			if ( (sDesc.bIsNotNullOrEmpty() || sType == "LABEL" )  && ! bRowHidden)   {

				if ( bForbidden ) 
					sDesc = "&nbsp;";

				sTemp1 = " class=\"dlgFieldPrint\" ";

				// LABELNOBR keeps the label text on one line.
				if (oMember.get_bProp("LABELNOBR", false)) 
					sDesc = "<NOBR>" + sDesc + "</NOBR>";


				// For a LABEL the cell tag is left open here so the alignment style can be added
				// just below before ">" closes it.
				if ( sType == "LABEL" )  
					osHTML.bAppend("<TD id=\"td" + sName + "\" " +  sTemp1 + sColspan + "");
				else   
					osHTML.bAppend("<TD id=\"tdlab" + sName + "\" " +  sTemp1 + sLabelWidth + sRowspan + " >"+ sDesc +"</TD>"+  StringFunctions.vbCrLf() + "");

				if ( sType == "LABEL" )  {

					if ( sAlign.bIsNotNullOrEmpty() )
						osHTML.bAppend(" style=\"" + sAlign + "\" ");
					osHTML.bAppend(">" + sDesc + "</TD>"+  StringFunctions.vbCrLf() + "");

				}
			}

			if ( sType !=  "LABEL"  && sType !=  "HIDDEN" && ! bRowHidden)   {
				osHTML.bAppend("<TD id=\"td" + sName + "\" class=\"dlgFieldPrint\" "  );


				if (sType ==  "BUTTON" || sType ==  "BUTTOND" ) {
					if ( sAlign.bIsNotNullOrEmpty() )
						osHTML.bAppend(" align=\"" + sAlign + "\" ");
					else
						osHTML.bAppend(" align=\"center\" ");
				}

				osHTML.bAppend("" + sColspan + " NOWRAP>"+  StringFunctions.vbCrLf() + "");
			}

			// A forbidden field prints an empty, closed cell and nothing else.
			if ( bForbidden ) {
				if ( sType != "LABEL" && sType != "HIDDEN" && ! bRowHidden)   osHTML.bAppend("</TD>"+  StringFunctions.vbCrLf() + "");
				return osHTML.sString;
			}	

			switch (sType)  {

				case   "EMPTY" : 
					osHTML.bAppend("&nbsp;");
					break;

				case   "DISABLED" : 
				case   "DISABLEDL" : 
					sEntity = oMember.get_sProp("ENTITY", "");

					// Empty values print as &nbsp;, and an entity's missing description as well,
					// so the cell always has content.
					if ( sValue.bIsNullOrEmpty() )
						sValue = "&nbsp;";

					if ( sEntity.bIsNullOrEmpty() )  {
						osHTML.bAppend("<DIV style=\"overflow-x:hidden;\" >");
						osHTML.bAppend("<NOBR>" + StringFunctions.Replace(sValue, "<", "&lt;", true) + "</NOBR></DIV>" +  StringFunctions.vbCrLf());
					}
					else  {
						sEntityDesc = oMember.get_sProp("EntityDesc", "");
						sEntityDescWidth = oMember.get_sProp("EntityDescWidth", "");

						sHTML = Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue, 1);
						if ( sHTML.bIsNullOrEmpty() )
							sHTML = "&nbsp;";

						osHTML.bAppend("<DIV style=\"overflow-x:hidden;\" >");
						osHTML.bAppend("<NOBR>" + sHTML + "</NOBR></DIV>" +  StringFunctions.vbCrLf());

						if ( sEntityDesc.bIsNotNullOrEmpty() )  {
							osHTML.bAppend("<TD class=\"" +  moLayout.sEntryField  + "\" COLSPAN=\"" + sEntityDesc  + "\"");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )
								osHTML.bAppend(" width=\"" + sEntityDescWidth + "\" ");

							osHTML.bAppend(">" +  StringFunctions.vbCrLf());

							osHTML.bAppend("<DIV id=\"txt" + sName + "ExtDesc\" style=\"overflow-x:hidden;");

							if ( sEntityDescWidth.bIsNotNullOrEmpty() )
								osHTML.bAppend("width:" + sEntityDescWidth + ";");

							osHTML.bAppend("\"><NOBR>" + Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue, 2) + "</NOBR></DIV>" +  StringFunctions.vbCrLf());
						}
					}
					break;

				case   "CHECKBOX" : 

					if ( DataTypeFunctions.Val(sValue) != 0 ||  StringFunctions.UCase(sValue) == "TRUE" )
						sValue = "CHECKED";
					else
						sValue = "";

					// This changes the shared layout's label class, so it stays changed for any
					// later rendering through this layout.
					if ( moLayout.sTxtLabelField == "txtLabelField" )
						moLayout.sTxtLabelField = "txtLabelFieldBI";

					// Checked prints as a bold italic "v", unchecked as a blank.
					if ( sValue == "CHECKED" )
						sValue = "v";
					if ( sValue.bIsNullOrEmpty() )
						sValue = "&nbsp;";

					osHTML.bAppend("<DIV style=\"overflow-x:hidden;\" >");
					osHTML.bAppend("<NOBR><B><I>" + sValue + "</I></B></NOBR></DIV>" +  StringFunctions.vbCrLf());

					break;


				case   "LISTCOMBO" : 

					// Finds and translates the entry text for the stored value in the list's Src
					// and Data.
					string sCombis = DialogTools.msGetComboEntryDesc(oClientInfo, oMember.get_sProp("Src", ""), oMember.get_sProp("Data", ""), sValue);
					sCombis = Dictionary.gsTranslate(oClientInfo,sCombis);

					if ( sCombis.bIsNullOrEmpty() )
						sCombis = "&nbsp;";

					osHTML.bAppend("<DIV style=\"overflow-x:hidden;\" >");
					osHTML.bAppend("<NOBR>" + sCombis + "</NOBR></DIV>" +  StringFunctions.vbCrLf() + "");


					break;

				case   "USERCOMBO" : 

					sSrc = oMember.get_sProp("SRC", ""); 
					sData = oMember.get_sProp("DATA", ""); 
					sData = DialogTools.msGetComboParams(oClientInfo, sData, oValues);

					// Prints the user combo entry text only when the values could be loaded;
					// otherwise the cell stays empty.
					if ( AspCombo.gbGetUserComboValues(oClientInfo, sSrc, sData, ref sResultSource, ref sResultData) )  {
						sValue =  DialogTools.msGetComboEntryDesc(oClientInfo, sResultSource, sResultData, sValue);
						if ( sValue.bIsNullOrEmpty() )
							sValue = "&nbsp;";

						osHTML.bAppend("<DIV style=\"overflow-x:hidden;\" >");
						osHTML.bAppend("" + "<NOBR>" + sValue + "</NOBR></DIV>" +  StringFunctions.vbCrLf() + "");
					}

					break;

				case   "DATACOMBO" : 
				case   "DATACOMBON" : 
					sEntity = oMember.get_sProp("Entity", "");
					sParams = oMember.get_sProp("Params", "");
					if ( sParams.bIsNotNullOrEmpty() )
						sParams = DialogTools.msGetComboParams(oClientInfo, sParams, oValues);

					sNullValue = oMember.get_sProp("NULLVALUE", "");
					if ( sNullValue.bIsNotNullOrEmpty() )
						sNullValue = Dictionary.gsTranslate(oClientInfo, sNullValue);

					sEntityDesc = oMember.get_sProp("EntityDesc", "");
					sEntityDescWidth = oMember.get_sProp("EntityDescWidth", "");

					// Loads the combo's display texts and values. For DATACOMBON the null entry is
					// prepended, so a value equal to NULLDATA prints the null text.
					AspCombo.gbGetDataComboValues(oClientInfo, oMember.get_sProp("Src", ""), sType == "DATACOMBON", ref sResultData, ref sResultSource, sParams, true);
					if ( sType == "DATACOMBON" )  {
						sResultSource = sNullValue + sResultSource;
						sResultData = oMember.get_sProp("NULLDATA", "") + sResultData;
					}

					string sComboDesc = DialogTools.msGetComboEntryDesc(oClientInfo, sResultSource, sResultData, sValue);
					if ( sComboDesc.bIsNullOrEmpty() )
						sComboDesc = "&nbsp;";

					osHTML.bAppend("<DIV style=\"overflow-x:hidden;\" >");
					osHTML.bAppend("<NOBR>" + sComboDesc + "</NOBR></DIV>" +  StringFunctions.vbCrLf());

					if ( sEntityDesc.bIsNotNullOrEmpty() )  {
						osHTML.bAppend("<TD class=\"" +  moLayout.sEntryField  + "\" COLSPAN=\"" + sEntityDesc  + "\"");

						if ( sEntityDescWidth.bIsNotNullOrEmpty() )
							osHTML.bAppend(" width=\"" + sEntityDescWidth + "\" ");

						osHTML.bAppend(">" +  StringFunctions.vbCrLf());

						osHTML.bAppend("<DIV id=\"cbo" + sName + "ExtDesc\" style=\"overflow-x:hidden;");

						if ( sEntityDescWidth.bIsNotNullOrEmpty() )
							osHTML.bAppend("width:" + sEntityDescWidth + ";");

						osHTML.bAppend("\"><NOBR>" + Entities.gsGetEntityDesc(oClientInfo, sEntity, sValue, 2) + "</NOBR></DIV>" +  StringFunctions.vbCrLf());
					}
					break;

				// Prints the stored image, or a transparent placeholder when the number is zero,
				// without the chooser button.
				case   "IMAGE" : 

					sHeight = oMember.get_sProp("HEIGHT", ""); 

					sTemp = "";
					if ( sHeight.bIsNotNullOrEmpty() )
						sTemp = "style=\"Height:" + sHeight + "\" ";


					osHTML.bAppend("<TABLE bgcolor=white BORDER=0 WIDTH=\"" + sWidth + "\" CELLSPACING=0 CELLPADDING=0><TR>");

					osHTML.bAppend("<TD width=\"*\" >" );
					osHTML.bAppend("<INPUT TYPE=\"HIDDEN\" ID=\"txt" + sName + "\" NAME=\"txt" + sName + "\"VALUE=\"" + sValue + "\" " +  sDefault );

					osHTML.bAppend(">" +  StringFunctions.vbCrLf() + "");


					if ( DataTypeFunctions.glCInt(sValue) != 0 )  {
						string s = "";
						sHTML =  DocDocumentsT.gsGetDocumentLink(oClientInfo, false, DataTypeFunctions.glCInt(sValue), false, "", ref s, "", true); 

					}
					else 

						sHTML = oClientInfo.sWebPageRoot + "/images/transparent.gif";

					sHTML = " src=\"" + sHTML + "\" ";
					osHTML.bAppend("<IMG ID=\"img" + sName + "\" NAME=\"img" + sName + "\" " +  sTemp +  sHTML + "></IMG>" +  StringFunctions.vbCrLf() + "");
					osHTML.bAppend("</TD></TR></TABLE>");
					break;

				default : 
					 break;
			}	

			// Closes the cell opened for every type except LABEL and HIDDEN in visible rows.
			if ( sType !=  "LABEL"  && sType !=  "HIDDEN" && ! bRowHidden)   osHTML.bAppend("</TD>"+  StringFunctions.vbCrLf() + "");

			return osHTML.sString;
		}
	}
}
