/*
 * Navigates an import wizard defined by a per-import Menu.xml. It finds the current step, walks to
 * the next or previous step whose conditions match values the client stored earlier, and returns
 * that step's ID with its page parameters. Stored values are XML documents kept as client values
 * under the key import name plus menu ID. gsGetStoredValue reads one field from them and
 * gDeleteStoredValues removes them by prefix. mbCheckNode decides whether a candidate step applies
 * by testing its master condition and its menu condition against those stored values.
 */
using System.Web;

using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.FrontendApp.ASPImport
{
    public class GetParameter
	{
		public static string gsGetParameter( ClientInfo oClientInfo, string sMenuID,  bool bBack, string sCurrentMenu)
		{
			XmlDocument oXmlDoc;
			string sPath;
			XmlNode oNodeAssistent;
			XmlNode oNodeActual = null;
			XmlNode oNode;
			bool bFound;
			string sMaster = "";
			string sParam2 = "";

			oXmlDoc = new XmlDocument();
			sPath = "/IE50/Import/" + sMenuID + "/Menu.xml";
			oXmlDoc.load(oClientInfo.sAppPath + sPath);

            DynamicObject obj = new DynamicObject();
            obj.set_Prop("Import", sMenuID);
            obj.set_Prop("MenuID", sCurrentMenu);
            obj.set_Prop("XmlMenu", oXmlDoc);
            // The loaded document is passed to the LoadMenu after-event before the search, so any
            // change a handler makes to it affects which steps are found.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "AspImport", "LoadMenu", "", obj);

            oNodeAssistent = oXmlDoc.selectSingleNode("//wfAssistant");

			// Finds the wfAssistant child whose wfMenuID equals the current menu; if none matches,
			// oNodeActual stays null.
			foreach (XmlNode oNode1 in oNodeAssistent.childNodes())
			{
				if (oNode1.selectSingleNode("wfMenuID").text == sCurrentMenu)
				{
					oNodeActual = oNode1;
					break;
				}
			}
			bFound = false;
			oNode = oNodeActual;
			// Moves one sibling at a time in the chosen direction until mbCheckNode accepts a
			// step. sMaster is cleared on each pass, so only the accepted step's value is kept.
			while ( !(bFound) )
			{
				sMaster = "";
				if (bBack) oNode = oNode.previousSibling(); else oNode = oNode.nextSibling();
				bFound = mbCheckNode( oClientInfo, oNode,sMenuID,ref sMaster);
			}
			sMenuID = oNode.selectSingleNode("wfMenuID").text;

			sParam2 = oNode.selectSingleNode("wfMenuDetailPageParameter").text;

			// Result format: "menuID", or "menuID&param" when the page has detail parameters, plus
			// ";value;menuID" when a condition supplied a value.
			sPath = sMenuID;
			// sMaster already begins with ";". For menu M3, parameter X=1 and master ";42", the
			// result is "M3&X=1;42;M3". Without detail parameters, the master value is dropped.
			if (sParam2.bIsNotNullOrEmpty())
			{
				sPath = sPath + "&" + sParam2;
				if (sMaster.bIsNotNullOrEmpty())
				{
					sPath = sPath + sMaster;
					sPath = sPath + ";" + sMenuID;
				}
			}

			return sPath;
		}

		/// <summary>
		/// Returns "" when the stored value for sImport+sMenuID does not parse as XML. Otherwise
		/// returns the text of the first element named sDataKey below the root level.
		/// </summary>
		public static string gsGetStoredValue(  ClientInfo oClientInfo, string sImport, string sMenuID, string sDataKey)
		{
			string functionReturnValue;
			XmlDocument oXmlDoc = new XmlDocument();

			string sClientValue = ClientValues.gsGetClientValue( oClientInfo, sImport + sMenuID, "");
			if ( !(oXmlDoc.loadXML(sClientValue)) )
				return "";
			else
			{
				XmlNode oNode = oXmlDoc.selectSingleNode("//*/" + sDataKey);
				functionReturnValue = oNode.text;

				return functionReturnValue;
			}
		}

		/// <summary>
		/// Deletes every client value of this client whose name starts with sImport plus sMenuID
		/// from the system data source. For "Adr" and no menu, the pattern is "Adr%".
		/// </summary>
		public static void gDeleteStoredValues( ClientInfo oClientInfo, string sImport,  string sMenuID = "")
		{
			string sKey = sImport + BasicFunctions.IIf(!DataTypeFunctions.IsDBNull(sMenuID), sMenuID, "") + "%";
			string sWhere = "ClientID = " + oClientInfo.sClientID.gs2Sql() + " AND ValueName LIKE " + sKey.gs2Sql();
			DataMethods2.glDBDelete( oClientInfo,"tsClientValues", sWhere, PublicEnums.wfEnumDataSources.wfDataSourceSystem );
		}

		/// <summary>
		/// Returns true when the step should be shown. On acceptance it may write ";storedValue"
		/// into sParam2, which the caller keeps as sMaster.
		/// </summary>
		private static bool mbCheckNode(  ClientInfo oClientInfo, XmlNode oNodeTest, string sMenuID, ref string sParam2)
		{
			string sStored;
			XmlDocument oXmlDoc;
			XmlNode oNodeStored;
			XmlNode oCondition;
			XmlNode oValue;
			XmlNode oValueNot;
			bool bReturn = false;

			// Master condition: whichever of Entry or EntryNot is present is compared for equality
			// with the stored field, and a mismatch rejects the step at once. A missing stored
			// field does not reject the step.
			oCondition = oNodeTest.selectSingleNode("wfMenuMasterCondition");
			if (oCondition!= null)
			{
				oXmlDoc = new XmlDocument();
				sStored = ClientValues.gsGetClientValue( oClientInfo, sMenuID + oCondition.selectSingleNode("wfMenuMasterConditionMenu").text, "");
				oXmlDoc.loadXML(sStored);
				oNodeStored = oXmlDoc.selectSingleNode("//*/" + oCondition.selectSingleNode("wfMenuMasterConditionField").text);
				oValueNot = oCondition.selectSingleNode("wfMenuMasterConditionEntryNot");
				oValue = oCondition.selectSingleNode("wfMenuMasterConditionEntry");
				if (oNodeStored != null)
				{
					string sValue;
					if (oValue == null) 
						sValue = oValueNot.text; 
					else
						sValue = oValue.text;
					
					if (oNodeStored.text == sValue)
						bReturn = true;
					else

					{
						return false;
					}
				}
			}

			oCondition = oNodeTest.selectSingleNode("wfMenuCondition");

			// Without a menu condition the step is accepted, unless the master condition already
			// returned false.
			if (oCondition == null)
				bReturn = true;
			else
			{
				oXmlDoc = new XmlDocument();
				sStored = ClientValues.gsGetClientValue( oClientInfo, sMenuID + oCondition.selectSingleNode("wfMenuConditionMenu").text, "");
				oXmlDoc.loadXML(sStored);
				oNodeStored = oXmlDoc.selectSingleNode("//*/" + oCondition.selectSingleNode("wfMenuConditionField").text);
				oValueNot = oCondition.selectSingleNode("wfMenuConditionEntryNot");
				oValue = oCondition.selectSingleNode("wfMenuConditionEntry");
				// When the referenced field was never stored, the step is accepted.
				if (oNodeStored == null)
				{
					return true;
				}

				string sValue;
				if (oValue == null) 
					sValue = oValueNot.text; 
				else
					sValue = oValue.text;

				// Applies to imports whose ID starts with "fastchange_" (case-insensitive). With
				// Entry, the step is accepted only on equality; with EntryNot, only on inequality.
				// On acceptance the stored text is passed back.
				if (StringFunctions.LCase(StringFunctions.Left(sMenuID,11)) == "fastchange_")
				{
					if (oValue != null && oNodeStored.text != sValue || (oValue == null && oNodeStored.text == sValue))
						bReturn = false;
					else
					{
						sParam2 = ";" + oNodeStored.text;
						bReturn = true;
					}
				}
                else
                {
                    // For other imports only the literal "Null" is tested: an empty stored value
                    // rejects the step, and a filled one accepts it and is passed back. Any other
                    // value accepts.
                    switch (sValue)
                    {
                        case "Null":
                            {
                                if (oNodeStored.text.bIsNullOrEmpty())
                                {
                                    bReturn = false;
                                }

                                else
                                {
                                    sParam2 = ";" + oNodeStored.text;
                                    bReturn = true;
                                }

                                break;
                            }

                        default:
                            {
                                bReturn = true;
                                break;
                            }
                    }
                }
            }
			return bReturn;
		}

	}
}
