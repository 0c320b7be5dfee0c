/*
 * Replaces $-delimited placeholders in a text with values and finds the first placeholder-shaped
 * token in a string. gsReplacePlaceholders walks every configured row of tsPlaceholders and tests
 * both its untranslated and its translated description against the text. For each match whose
 * add-in module is available, it hands the current row to msReplacePlaceholder. That method
 * resolves a value according to PlaceholderType: database lookup, possibly through a relation
 * table (1); internal parameter via msGetDefaultValue (2); entity table with fallback (3); current
 * record (4); or event handler (-1). It then optionally XML-encodes the value and substitutes it.
 * gsGetFirstPlaceholder is independent of the others, and all members are static with no shared
 * state.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.Sys.Main
{
	/// <summary>
	/// Stateless holder of static helpers; nothing here keeps data between calls.
	/// </summary>
	public class PlaceHolders
	{
		/// <summary>
		/// ersetzt Platzhalter (isolierte Platzhalter)
		/// </summary>
		public static string  gsReplacePlaceholders(ClientInfo oClientInfo, int lAddressID, int lContactID, string sText)
		{
			// Defaults bXmlEncode to false, so substituted values are inserted unencoded.
			return  gsReplacePlaceholders(oClientInfo, lAddressID, lContactID, sText, false);
		}

		/// <summary>
		/// ersetzt Platzhalter (isolierte Platzhalter)
		/// </summary>
		public static string  gsReplacePlaceholders(ClientInfo oClientInfo, int lAddressID, int lContactID, string sText, bool bXmlEncode)
		{
			// Supplies sEntity and lRecordID defaults; these two only affect type 4 and type -1
			// placeholders.
			return  gsReplacePlaceholders(oClientInfo, lAddressID, lContactID, sText, bXmlEncode, "", 0);
		}

		/// <summary>
		/// ersetzt Platzhalter (isolierte Platzhalter)
		/// </summary>
		public static string  gsReplacePlaceholders(ClientInfo oClientInfo, int lAddressID, int lContactID, string sText, bool bXmlEncode, string sEntity, int lRecordID)
		{
			Recordset rs;

			// Loads all columns of every tsPlaceholders row from the system data source with no
			// filter. Placeholders are not parsed out of sText; each configured row is tested
			// instead, so the cost grows with the table size.
			rs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsPlaceholders", "", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			while ( !rs.EOF)
			{
				//Platzhalter für Sprache Original
				string  sPlaceholder;
				bool  bAccept;
				sPlaceholder =  "$"+rs.get_Fields("PlaceholderDesc").sValue+"$";
				// InStr returns a 1-based position or 0, so > 0 means the placeholder occurs. The
				// module check runs only after a text hit, so unused placeholders cause no
				// availability lookup.
				bAccept = dorrador.Sys.Tools.StringFunctions.InStr(1, sText, sPlaceholder, true) > 0;
				if (bAccept)
					bAccept = AddInModules.gbModuleAvailable(oClientInfo, rs.get_Item("PartnerID").sValue, rs.get_Item("ModuleID").sValue);
				if (bAccept)
					sText = msReplacePlaceholder(oClientInfo, lAddressID, lContactID, sText, rs, sPlaceholder, bXmlEncode, sEntity, lRecordID);

				//Platzhalter für übersetzte Sprache
				sPlaceholder =  "$"+Dictionary.gsTranslate(oClientInfo, rs.get_Fields("PlaceholderDesc").sValue)+"$";
				// Second pass with the translated description. When the translation equals the
				// original, the first pass has already removed it and InStr finds nothing.
				bAccept = dorrador.Sys.Tools.StringFunctions.InStr(1, sText, sPlaceholder, true) > 0;
				if (bAccept)
					bAccept = AddInModules.gbModuleAvailable(oClientInfo, rs.get_Item("PartnerID").sValue, rs.get_Item("ModuleID").sValue);
				if (bAccept)
					sText = msReplacePlaceholder(oClientInfo, lAddressID, lContactID, sText, rs, sPlaceholder, bXmlEncode, sEntity, lRecordID);

				// Advancing is required here; without it the loop never reaches EOF.
				rs.MoveNext();
			}
			
			// Drops the recordset reference before returning the fully processed text.
			rs = null;
			return sText;
		}

		/// <summary>
		/// Platzhalter ersetzen
		/// </summary>
		private static string  msReplacePlaceholder(ClientInfo oClientInfo, int lAddressID, int lContactID, string sText, Recordset  rs, string sPlaceholder, bool bXmlEncode, string sEntity, int lRecordID)
		{
			// Resolves the value for one placeholder row and substitutes it into sText. The row is
			// read from rs at its current position, which the caller's loop owns and which is not
			// moved here.
			string  sName;
			int lType;
			string  sField, sTable;
			int lRelTyp;			//Beziehungstabelle-Typ
			string  sRelTable;		//Bezeihungstabelle
			string  sRelField;
			string  sRelFieldValue;	//Feld in Relationstabelle, welches neuen Suchwert enthält
			int lRelFieldValueTyp;	//Feld-Typ (Int,String)
			int lRelDestTyp;		//Zieltabelle-Typ (in aktuelle Tabelle mergen, in eigene Tabelle)
			string  sRelDestTable;	//Zieltabelle
			string  sRelDestField;	//Zielfeld (nur wenn eigene Tabelle)
			string  sValue;
			string  sClause;
			string  sRelClause;
			int lTmp;
			string  sTmp;

			// Starts empty, so a PlaceholderType other than 1, 2, 3, 4 or -1 replaces the
			// placeholder with an empty string.
			sValue = "";
			// When this general property is set, every lookup against tdCustomers in type 1 gets
			// an extra InActive=0 condition.
			bool bNoInActive = GeneralProperties.gbGetGeneralProperty(oClientInfo, "PlaceholderCustomerDataNoInActive", false);
			sName = rs.get_Fields("PlaceholderName").sValue;
			lType = rs.get_Fields("PlaceholderType").lValue;
			sField = rs.get_Fields("PlaceholderField").sValue;
			sTable = rs.get_Fields("PlaceholderTable").sValue;
			lRelTyp = rs.get_Fields("PlaceholderRelTyp").lValue;
			sRelTable = rs.get_Fields("PlaceholderRelTable").sValue;
			sRelField = rs.get_Fields("PlaceholderRelField").sValue;
			sRelFieldValue = rs.get_Fields("PlaceholderRelFieldValue").sValue;
			lRelFieldValueTyp = rs.get_Fields("PlaceholderRelFieldValueTyp").lValue;
			lRelDestTyp = rs.get_Fields("PlaceholderRelDestTyp").lValue;
			sRelDestTable = rs.get_Fields("PlaceholderRelDestTable").sValue;
			sRelDestField = rs.get_Fields("PlaceholderRelDestField").sValue;
			
			//Spezieller Filter, wenn im Clause befüllt
			string sWhereAddition = rs.get_Item("PlaceHolderTableClause").sValue;
			// Optional extra WHERE fragments for the source table and the relation table; each is
			// ANDed on only when non-empty.
			string sRelWhereAddition = rs.get_Item("PlaceHolderRelTableClause").sValue;

			//--------------------------------------------------------------
			//ersetzen je nach Typsc
			//--------------------------------------------------------------
			//Typ 1: definierte Datenbankverbindung
			//--------------------------------------------------------------
			if (lType == 1)
			{
				

				//kein Beziehung
				if (lRelTyp == -1)
				{

					// The key column is chosen by table name: tdContacts filters by ContactID,
					// every other table by AddressID. For example, lAddressID 42 gives "AddressID
					// = 42".
					if (sTable == "tdContacts")
						sClause =  "ContactID = "+lContactID.ToString();
					else
						sClause =  "AddressID = "+lAddressID.ToString();

					//Zusätzliche Filterparameter?
					if (sWhereAddition.bIsNotNullOrEmpty())
						sClause = sClause.gsClauseAnd(sWhereAddition);

					// Plain == comparison, so the inactive filter applies only when the configured
					// table name is exactly tdCustomers.
					if (bNoInActive && sTable == "tdCustomers")
						sClause = sClause.gsClauseAnd("tdCustomers.InActive=0");

					// Without a relation, the placeholder value is a single field read from the
					// client data source.
					sValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sField, sTable, sClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				}
				//über Beziehungstabelle ermitteln
				else
				{
					// Relation path: the same base clause selects the source row whose field
					// becomes the key into sRelTable.
					if (sTable == "tdContacts")
						sClause =  "ContactID = "+lContactID.ToString();
					else
						sClause =  "AddressID = "+lAddressID.ToString();

					//Zusätzliche Filterparameter?
					if (sWhereAddition.bIsNotNullOrEmpty())
						sClause = sClause.gsClauseAnd(sWhereAddition);

					if (bNoInActive && sTable == "tdCustomers")
						sClause = sClause.gsClauseAnd("tdCustomers.InActive=0");

					//Wert feststellen
					if (lRelTyp == 0)
					{
						// lRelTyp 0 treats the key as a string and quotes it via gsStr2Sql; any
						// other lRelTyp reads it as an integer with default 0. For example,
						// sRelField "CountryID" and lTmp 7 give "CountryID = 7".
						sTmp = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sField, sTable, sClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						sRelClause =  sRelField+" = "+dorrador.Sys.Data.DataTools.gsStr2Sql(sTmp);
					}
					else
					{
						lTmp = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, sField, sTable, sClause, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						sRelClause =  sRelField+" = "+lTmp.ToString();
					}
			
					//Zusätzliche Where-Bedingung auf Relationstabelle angehängt?
					if (sRelWhereAddition.bIsNotNullOrEmpty())
						sRelClause = sRelClause.gsClauseAnd(sRelWhereAddition);

					// lRelDestTyp -1 reads the result directly from sRelFieldValue in the relation
					// table. lRelFieldValueTyp 0 reads a string; anything else reads an integer
					// and converts it to text.
					if (lRelDestTyp == -1)
					{
						if (lRelFieldValueTyp == 0)
							sValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sRelFieldValue, sRelTable, sRelClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						else
							sValue = System.Convert.ToString(dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, sRelFieldValue, sRelTable, sRelClause, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
					}
					else
					{
						// Otherwise there is a second hop: the value read from the relation table
						// becomes the key into the destination table. The new clause reuses
						// sRelFieldValue as the column name, so the destination table must have a
						// column of that name.
						if (lRelFieldValueTyp == 0)
						{
							sTmp = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sRelFieldValue, sRelTable, sRelClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
							sRelClause = sRelFieldValue+" = "+dorrador.Sys.Data.DataTools.gsStr2Sql(sTmp);
						}
						else
						{
							lTmp = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, sRelFieldValue, sRelTable, sRelClause, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
							sRelClause = sRelFieldValue+" = "+lTmp.ToString();
						}
				
						// lRelDestTyp 0 reads sRelDestField as a string; any other value reads an
						// integer and converts it to text.
						if (lRelDestTyp == 0)
							sValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sRelDestField, sRelDestTable, sRelClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						else
							sValue = System.Convert.ToString(dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, sRelDestField, sRelDestTable, sRelClause, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
					}
				}
			}

			
			//--------------------------------------------------------------
			//Typ 2: interne Parameter
			//--------------------------------------------------------------
			if (lType == 2)
				sValue = msGetDefaultValue(oClientInfo, sName);

			//--------------------------------------------------------------
			//Typ 3: Eintrag aus Entity-Tabelle (Adress- oder Kontakttabelle)
			//--------------------------------------------------------------
			if (lType == 3)
			{
				// Type 3 first reads sRelField from sRelTable, choosing ContactID or AddressID by
				// that table's name.
				if (sRelTable == "tdContacts")
					sClause =  "ContactID = "+lContactID.ToString();
				else
					sClause =  "AddressID = "+lAddressID.ToString();
				
				sValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sRelField, sRelTable, sClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// If the first read is null or empty, it falls back to sField in sTable, with the
				// key column chosen again by sTable's name.
				if (sValue.bIsNullOrEmpty())
				{
					if (sTable == "tdContacts")
						sClause =  "ContactID = "+lContactID.ToString();
					else
						sClause =  "AddressID = "+lAddressID.ToString();

					sValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sField, sTable, sClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				}
			}

			//--------------------------------------------------------------
			//Typ 4: Eintrag aus dem aktuellen Datensatz
			//--------------------------------------------------------------
			if (lType == 4)
			{
				// Type 4 reads from the record identified by sEntity and lRecordID rather than by
				// address or contact.
				bool bAccept = false;

				//Tabelle zur Entity ermitteln
				string  sEntityTable = Entities.gsGetEntityTable(oClientInfo, sEntity);
				sValue = "";
				// Builds the WHERE clause for the given record from the entity definition.
				sClause = Entities.gsGetEntityClause(oClientInfo, sEntity, (object) lRecordID);

				//Eintrag auslesen, wenn die Tabelle stimmig ist
				if (dorrador.Sys.Tools.StringFunctions.LCase(sEntityTable) == dorrador.Sys.Tools.StringFunctions.LCase(sTable))
					bAccept = true;
				// The field is read only when the entity's table matches the configured table,
				// compared after LCase on both sides. Otherwise the placeholder becomes empty.
				if (bAccept)
					sValue = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, sField, sTable, sClause, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			}

			//--------------------------------------------------------------
			//Typ -1: Platzhalter von einem AddProdukt hinzufügen
			//--------------------------------------------------------------
			else if (lType == -1)
			{
				// Type -1 delegates to an event handler, passing the placeholder row, the
				// placeholder text and all identifying values as properties.
				DynamicObject oData = new DynamicObject();

				oData.set_Prop("rsPlaceholders", rs);
				oData.set_Prop("Placeholder", sPlaceholder);
				oData.set_Prop("AddressID", lAddressID);
				oData.set_Prop("ContactID", lContactID);
				oData.set_Prop("Entity", sEntity);
				oData.set_Prop("RecordID", lRecordID);
				
				string  sNewText = "";
				// sNewText receives the handler's message when the event reports failure.
				if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PlaceHolders", "SetCustomPlaceholders2", "", oData,ref  sNewText))
				{
					// On failure the error is recorded and "" is returned as the whole text. The
					// caller's loop then continues with the empty text, so no later placeholder
					// matches.
					oClientInfo.oErrors.bAdd(0, sNewText, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
					return "";
				}

				// On success the handler is expected to leave the value in the NewText property.
				sValue = oData.get_sProp("NewText");
			}

			//--------------------------------------------------------------
			//durch XML-konformen Wert austauschen
			//--------------------------------------------------------------

			//Wert als XML-konformen Wert auswerten (& oder < > );
			if (bXmlEncode)
				sValue = XmlFunctions.gsXMLEncode(sValue);

			//und in String einsetzen
			sText = StringFunctions.Replace(sText, sPlaceholder, sValue, true);

			// Only the substituted value is XML-encoded, and only when bXmlEncode is set; the
			// surrounding text is never encoded here.
			return sText;
		}

		/// <summary>
		/// Delegates with lStart -1, the same start value this method uses for its searches inside
		/// a candidate.
		/// </summary>
		public static string gsGetFirstPlaceholder(string sString)
		{
			return gsGetFirstPlaceholder(sString, -1);
		}

		/// <summary>
		/// Returns the name between the first valid pair of $ signs, without the $ signs, or ""
		/// when no valid pair exists.
		/// </summary>
		public static string gsGetFirstPlaceholder(string sString, int lStart)
		{
			string sPlaceholder;

			// Alle Platzhalter nach dem Erstgefunden werden entfernt
			int lBegin = StringFunctions.InStr(lStart, sString, "$");
			// InStr yields 0 when no $ follows lStart.
			if (lBegin == 0)
				return "";

			// Der Platzhalter wird von $ umschlossen
			int lEnd = dorrador.Sys.Tools.StringFunctions.InStr(lBegin + 1, sString, "$");
			// A lone $ with no closing partner yields "".
			if (lEnd == 0)
				return "";
			else
			{
				// Mid is 1-based. For "Dear $Name$,", lBegin is 6 and lEnd is 11, so Mid(s, 7, 4)
				// returns "Name".
				sPlaceholder = dorrador.Sys.Tools.StringFunctions.Mid(sString, lBegin + 1, lEnd - lBegin - 1);
				// Content containing a space, CRLF, < or > is rejected and the search restarts at
				// lEnd - 1. This lets the closing $ act as the next opening one: "costs 5$ or
				// $Name$" rejects " or " and then returns "Name". Each rejected pair adds one
				// recursion level.
				if (dorrador.Sys.Tools.StringFunctions.InStr(-1, sPlaceholder, " ")> 0
				    || dorrador.Sys.Tools.StringFunctions.InStr(-1, sPlaceholder, dorrador.Sys.Tools.StringFunctions.vbCrLf())> 0
				    || dorrador.Sys.Tools.StringFunctions.InStr(-1, sPlaceholder, "<") > 0
				    || dorrador.Sys.Tools.StringFunctions.InStr(-1, sPlaceholder, ">") > 0)
					// kein Platzhalter
					return gsGetFirstPlaceholder(sString, lEnd - 1);
				else
					return sPlaceholder;
			}
		}
		
		
		/// <summary>
		/// übersetzt interne Parameter
		/// </summary>
		private static string  msGetDefaultValue(ClientInfo oClientInfo, string  sDefault)
		{
			// Resolves a type 2 placeholder name to a value; the before-event gets the first
			// chance to supply it.
			string  sTmp, sValue;
			
			// Any non-empty value set by an event handler wins over the built-in names below.
			sValue = "";
			
			//Event-Auswertung
			SysEvents.gbRaiseBeforeEvent(oClientInfo, "Placeholders", "GetDefaultValue", sDefault, ref sValue);
			
			//Wert gefunden
			if (sValue.bIsNotNullOrEmpty())
				return  sValue;
			
			//Original-Platzhalter hinsetzen
			sDefault = "$"+sDefault+"$";
			
			// Built-in names are matched with ==, so their case must match exactly.
			string sCompare = sDefault;
			//-------------------------------------------------------
			//aktuelle Systembuchungsperiode
			//-------------------------------------------------------

			if (sCompare == "$Period$")
			{
				// Returns the current period number unchanged.
				sValue = System.Convert.ToString(oClientInfo.oClientProperties.lCurrentPeriod);
			}

			
			//-------------------------------------------------------
			//Jahr der aktuellen Systembuchungsperiode
			//-------------------------------------------------------
			else if (sCompare == "$Year$")
			{
				// Integer division drops the last three digits; a period of 7003 gives 7.
				sValue = System.Convert.ToString(oClientInfo.oClientProperties.lCurrentPeriod / 1000);
			}
			
			
			//-------------------------------------------------------
			//erste Periode im Jahr der aktuellen Systembuchungsperiode
			//-------------------------------------------------------
			else if (sCompare == "$YearFirstPeriod$")
			{
				// Appends "001" to the leading digits; for 7003 this gives "7001".
				sTmp = System.Convert.ToString(oClientInfo.oClientProperties.lCurrentPeriod / 1000);
				sValue = sTmp+"001";
			}
			
			
			//-------------------------------------------------------
			//letzte Periode im Jahr der aktuellen Systembuchungsperiode
			//-------------------------------------------------------
			else if (sCompare == "$YearLastPeriod$")
			{
				// Appends "012"; for 7003 this gives "7012".
				sTmp = System.Convert.ToString(oClientInfo.oClientProperties.lCurrentPeriod / 1000);
				sValue = sTmp+"012";
			}
			
			
			//-------------------------------------------------------
			//aktuelles Datum der aktuellen Buchungserfassung
			//-------------------------------------------------------
			else if (sCompare == "$Date$")
			{
				// Converts the booking date to text via gsCStr.
				sValue = DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.dtBookingDate);
			}
			//-------------------------------------------------------
			//erster Tag im Jahr der aktuellen Systembuchungsperiode
			//-------------------------------------------------------
			else if (sCompare == "$YearFirstDate$")
			{
				sTmp = System.Convert.ToString(oClientInfo.oClientProperties.lCurrentPeriod / 1000);
				// Rebuilds the first period of the year as a number (7003 becomes 7001) and
				// converts it to a date with the flag set to true.
				sValue = DataTypeFunctions.gsCStr( Period.gdtPeriod2Date(oClientInfo, DataTypeFunctions.glCInt(sTmp+"001"), true));
			}
			
			//-------------------------------------------------------
			//letzter Tag im Jahr der aktuellen Systembuchungsperiode
			//-------------------------------------------------------
			else if (sCompare == "$YearLastDate$")
			{
				sTmp = System.Convert.ToString(oClientInfo.oClientProperties.lCurrentPeriod / 1000);
				// Same as above for the "012" period, with the flag set to false.
				sValue = DataTypeFunctions.gsCStr( Period.gdtPeriod2Date(oClientInfo, DataTypeFunctions.glCInt(sTmp+"012"), false));
			}
			
			
			//-------------------------------------------------------
			//interne Währungseinheit
			//-------------------------------------------------------
			else if (sCompare == "$InternalCurrUnit$")
			{
				// The internal currency unit is looked up for the current period.
				sValue = Currencies.gsCurrUnitInternal(oClientInfo, oClientInfo.oClientProperties.lCurrentPeriod);
			}
			
			//-------------------------------------------------------
			//aktueller Benutzer
			//-------------------------------------------------------
			else if (sCompare == "$User$")
			{
				// Uses the current user value held in the client properties as is.
				sValue = oClientInfo.oClientProperties.sCurrentUser;
			}
			
			
			//-------------------------------------------------------
			//Beschreibung des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserDesc$")
			{
				sValue = User.gsGetUserDesc(oClientInfo);
			}
			
			
			//-------------------------------------------------------
			//Nachname des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserLastName$")
			{
				sValue = User.gsGetUserLastName(oClientInfo);
			}
			
			
			//-------------------------------------------------------
			//Vorname des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserFirstName$")
			{
				sValue = User.gsGetUserFirstName(oClientInfo);
			}
			
			
			//-------------------------------------------------------
			//E-Mail des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserEMail$")
			{
				// E-mail, mobile, telephone and fax lookups also pass the application name.
				sValue = User.gsGetUserEMail(oClientInfo, oClientInfo.sAppName);
			}
			
			
			//-------------------------------------------------------
			//Funktion des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserFunction$")
			{
				sValue = User.gsGetUserFunction(oClientInfo);
			}
			
			
			//-------------------------------------------------------
			//Nummer der aktuellen Division
			//-------------------------------------------------------
			else if (sCompare == "$Division$")
			{
				// Returns the current division number as text.
				sValue = System.Convert.ToString(oClientInfo.oClientProperties.lDivisionNr);
			}
			
			
			//-------------------------------------------------------
			//Handynummer des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserMobilePhone$")
			{
				sValue = User.gsGetUserMobilePhone(oClientInfo, oClientInfo.sAppName);
			}
			
			
			//-------------------------------------------------------
			//Telefonnummer des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserTelephone$")
			{
				sValue = User.gsGetUserTelephone(oClientInfo, oClientInfo.sAppName);
			}
			
			
			//-------------------------------------------------------
			//Faxnummer des aktuellen Benutzers
			//-------------------------------------------------------
			else if (sCompare == "$UserFax$")
			{
				sValue = User.gsGetUserFax(oClientInfo, oClientInfo.sAppName);
			}
			
			else
			{
				// Unknown names return "$name$" itself, so the placeholder text is replaced by
				// itself.
				sValue = sDefault;
			}
			
			// Returns the event value, a built-in value or the $-wrapped name.
			return  sValue;
		}
	}
}
