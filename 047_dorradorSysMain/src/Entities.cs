/*
 * Resolves entity definitions stored in tsEntities and uses them to describe, identify, validate
 * and search business records. The gsGetEntityDesc overloads all funnel into the six-argument
 * version. It reads the entity row, builds a WHERE clause for the record key with placeholder
 * substitution, and queries the record's external index and description fields. It then formats
 * them according to the requested result type. Name and ID lookups are memoised in the session
 * cache. The uniqueness checks look for another row holding the same value and exclude the current
 * record, and the field variant is wrapped in before/after events. The business search turns
 * configured search clauses into a permission-filtered TOP query, or searches the menu tree
 * instead.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;

using System;
using System.Collections.Generic;
using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

namespace dorrador.Sys.Main
{
	/// <summary>
	/// All members are static and keep no state of their own; per-session memoisation goes through
	/// oClientInfo.oSessionCache, and every database access uses the passed client context.
	/// </summary>
	public class Entities
	{
		/// <summary>Entity IDs of tsEntities (Addresses 1000, Products 2000; Employees is given its own ID 1200 for the info pages).</summary>
		public enum wfEnumEntities { Addresses = 1000, Employees = 1200, Products = 2000 }

		/// <summary>
		/// Returns the description data for an entity record (wfEnumEntityDescType1/2/3)
		/// </summary>
		public static string gsGetEntityDesc(dorrador.Sys.Data.ClientInfo oClientInfo, int lEntityID, object vntRecordID, int lResultType)
		{
			// Passes an empty entity name so the full overload keys the tsEntities lookup on
			// lEntityID; note the ID moves to the last position in the target signature.
			return Main.Entities.gsGetEntityDesc(oClientInfo, "", vntRecordID, lResultType, lEntityID);
		}

		/// <summary>
		/// Returns the description data for an entity record
		/// </summary>
		/// <param name="sEntity">Only use, if lEntityID is missing</param>
		public static string gsGetEntityDesc(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntRecordID) => gsGetEntityDesc(oClientInfo, sEntity, vntRecordID, (int)Main.wfEnumEntityDescType.wfEntityDescTypeAuto, 0);

		/// <summary>
		/// With lEntityID fixed at 0, an empty sEntity makes the full overload query the row
		/// EntityID=0.
		/// </summary>
		public static string gsGetEntityDesc(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntRecordID, int lResultType)
		{
			return Main.Entities.gsGetEntityDesc(oClientInfo, sEntity, vntRecordID, lResultType, 0);
		}

		/// <summary>
		/// Returns the description data for an entity record
		/// </summary>
		/// <param name="sEntity">Only use, if lEntityID is missing</param>
		public static string gsGetEntityDesc(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntRecordID, Main.wfEnumEntityDescType lResultType)
		{
			// The enum is converted to int because the full overload compares lResultType against
			// enum values cast to int.
			return Main.Entities.gsGetEntityDesc(oClientInfo, sEntity, vntRecordID, Convert.ToInt32(lResultType), 0);
		}

		/// <summary>
		/// Returns the description data for an entity record
		/// </summary>
		/// <param name="lEntityID">Only use, if sEntity is missing</param>
		public static string gsGetEntityDesc(dorrador.Sys.Data.ClientInfo oClientInfo, int lEntityID, object vntRecordID, Main.wfEnumEntityDescType lResultType)
		{
			// Empty sEntity forces the lookup by lEntityID in the full overload.
			return Main.Entities.gsGetEntityDesc(oClientInfo, "", vntRecordID, Convert.ToInt32(lResultType), lEntityID);
		}

		/// <summary>
		/// Returns the description data for an entity record
		/// </summary>
		/// <param name="sEntity">Only use, if lEntityID is missing</param>
		public static string gsGetEntityDesc(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntRecordID, int lResultType, int lEntityID)
		{
			// An empty sClauseAdd means no extra caller condition is ANDed into the record query.
			return Main.Entities.gsGetEntityDesc(oClientInfo, sEntity, vntRecordID, lResultType, lEntityID, "");
		}

		/// <summary>
		/// Returns the description data for an entity record
		/// </summary>
		/// <param name="sEntity">Only use, if lEntityID is missing</param>
		/// <param name="lEntityID">Only use, if sEntity is missing</param>
		public static string gsGetEntityDesc(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntRecordID, int lResultType, int lEntityID, string sClauseAdd)
		{
			// The column order defines the indexes used below: 0 DBIndexField, 1 DBIndexFieldType,
			// 2 ExternalIndexField, 3 DescriptionField, 4 DBTableName, 5 DescriptionTable, 6
			// DescriptionClause, 7 DataSource, 8 ItemDescription, 9 DBDefaultClause, 10
			// TranslateDesc. Reordering this list shifts every get_Fields(n) call in the method.
			const string cncFields = "DBIndexField, DBIndexFieldType, ExternalIndexField, DescriptionField, DBTableName,DescriptionTable,DescriptionClause,DataSource,ItemDescription,DBDefaultClause, TranslateDesc";
			string sReturn = "";
			dorrador.Sys.Data.FastRecordset oFRec;
			dorrador.Sys.Data.FastRecordset oFRec2;
			string sClause = "";
			// Holds the clause as it was before DBDefaultClause is added, for the retry when the
			// division-filtered query finds nothing.
			string sClauseH = "";
			// Set when the record key is blank, or is not numeric for a numeric key type; the
			// record query is then skipped and a placeholder result is returned.
			bool bEmptyID = false;
			string sDescriptionField1 = "";
			string sDescriptionField2 = "";
			string sPreText = "";
			bool bTryNoDivision = false;

			string sKeyValue;

			// A non-empty entity name wins over lEntityID; the name is quoted through gsStr2Sql
			// before it enters the key clause.
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sEntity))
			{
				sKeyValue = "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntity);
			}
			else
			{
				sKeyValue = "EntityID=" + lEntityID;
			}

			// Reads the entity definition through the global memory cache when it is enabled,
			// otherwise through the client-level cache; both calls request the same columns.
			if (oClientInfo.oGlobalMemoryCache.bUseCache())
			{
				oFRec = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordsetGlobalCache(oClientInfo, cncFields, "tsEntities", sKeyValue, "", "", wfEnumDataSources.wfDataSourceSystem);
			}
			else
			{
				oFRec = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordsetCache(oClientInfo, cncFields, "tsEntities", sKeyValue, "", "", wfEnumDataSources.wfDataSourceSystem);
			}

			// An unknown entity yields an empty string for every result type.
			if (oFRec.EOF)
			{
				oFRec.Close();
				return "";
			}

			// sField is the key column used in the WHERE clause; sTable is the FROM part, which
			// may grow when a description table is configured.
			string sField = oFRec.get_Fields(0).sValue;
			string sTable = oFRec.get_Fields(4).sValue;

			// When a DescriptionTable is set and differs from the base table, it is added to the
			// FROM part. Text containing ' JOIN ' is appended after placeholder substitution;
			// anything else becomes a comma-separated table list. For example, base 'tdT' with
			// 'LEFT JOIN tdU ON ...' gives 'tdT LEFT JOIN tdU ON ...'.
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(oFRec.get_Fields(5).sValue) && sTable != oFRec.get_Fields(5).sValue)
			{
				if (dorrador.Sys.Tools.StringFunctions.InStr(-1, oFRec.get_Fields(5).sValue, " JOIN ", false) > 0)
				{
					string sAddTable = oFRec.get_Fields(5).sValue;
					// $Database$, $User$, $Division$ and $Language$ are replaced from the current
					// client properties; the same four placeholders are resolved in
					// DescriptionClause and DBDefaultClause below.
					sAddTable = dorrador.Sys.Tools.StringFunctions.Replace(sAddTable, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
					sAddTable = dorrador.Sys.Tools.StringFunctions.Replace(sAddTable, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
					sAddTable = dorrador.Sys.Tools.StringFunctions.Replace(sAddTable, "$Division$", Convert.ToString(oClientInfo.oClientProperties.lDivisionNr), true);
					sAddTable = dorrador.Sys.Tools.StringFunctions.Replace(sAddTable, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
					sTable += " " + sAddTable;
				}
				else
				{
					sTable += "," + oFRec.get_Fields(5).sValue;
				}
				// With two tables in the FROM part, an unqualified key field is prefixed with the
				// base table name so the WHERE clause stays unambiguous, e.g. 'ID' on 'tdT'
				// becomes 'tdT.ID'.
				if (dorrador.Sys.Tools.StringFunctions.InStr(-1, sField, ".", true) < 1)
					sField = oFRec.get_Fields(4).sValue + "." + (oFRec.get_Fields(0).sValue);
			}

			// Key types 0 and 3 compare the key as a quoted string; all other types compare it as
			// a number. The string branch still builds its clause for a blank key, but flags it as
			// empty.
			if ((oFRec.get_Fields(1).lValue == 0) || (oFRec.get_Fields(1).lValue == 3))
			{
				sClause = sField + "=" + dorrador.Sys.Data.DataTools.gsStr2Sql(Convert.ToString(vntRecordID));
				if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(dorrador.Sys.Tools.StringFunctions.Trim(Convert.ToString(vntRecordID))))
					bEmptyID = true;
			}
			else
			{
				if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(dorrador.Sys.Tools.StringFunctions.Trim(Convert.ToString(vntRecordID))))
					bEmptyID = true;
				else
				{
					// Numeric keys pass through gcCCur and Str. A value that converts to 0 but is
					// not literally '0', such as 'abc', counts as empty; '0' itself is still
					// queried.
					sClause = sField + "=" + dorrador.Sys.Tools.DataTypeFunctions.Str(dorrador.Sys.Tools.DataTypeFunctions.gcCCur(vntRecordID));
					if (dorrador.Sys.Tools.DataTypeFunctions.gcCCur(vntRecordID) == 0 && Convert.ToString(vntRecordID) != "0")
						bEmptyID = true;
				}
			}

			// DescriptionClause is ANDed with both sides parenthesised, so an OR inside either
			// side keeps its meaning.
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(oFRec.get_Fields(6).sValue))
			{
				// Zusätzliche Bedingung
				string sAddClause = oFRec.get_Fields(6).sValue;
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$Division$", Convert.ToString(oClientInfo.oClientProperties.lDivisionNr), true);
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
				sClause = "(" + sClause + ") AND (" + sAddClause + ")";
			}

			// The caller's extra condition is applied after DescriptionClause and before
			// DBDefaultClause.
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sClauseAdd))
				sClause = "(" + sClause + ") AND (" + sClauseAdd + ")";

			// DBDefaultClause is ANDed last. If it contains $Division$, the clause built so far is
			// saved first. When the division-filtered query returns nothing, the query is repeated
			// without the whole default clause, not just without its division part.
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(oFRec.get_Fields(9).sValue))
			{
				// Zusätzliche Bedingung
				string sAddClause = oFRec.get_Fields(9).sValue;
				if (dorrador.Sys.Tools.StringFunctions.InStr(-1, sAddClause, "$Division$", true) != 0)
				{
					// Try without Division Clause
					sClauseH = sClause;
					bTryNoDivision = true;
				}
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$Division$", Convert.ToString(oClientInfo.oClientProperties.lDivisionNr), true);
				sAddClause = dorrador.Sys.Tools.StringFunctions.Replace(sAddClause, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
				sClause = "(" + sClause + ") AND (" + sAddClause + ")";
			}

			// The translated ItemDescription prefix is only loaded when lResultType is 4;
			// otherwise sPreText stays empty.
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(oFRec.get_Fields(8).sValue) && lResultType == 4)
				sPreText = Dictionary.gsTranslate(oClientInfo, oFRec.get_Fields(8).sValue);

			// A blank key skips the database. The placeholder keeps the separator shape of a
			// normal result (',' or '$;$') so callers that split it still get two parts.
			// IndexField1, IndexField2 and any unlisted type leave sReturn empty.
			if (bEmptyID)
			{
				switch (lResultType)
				{
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndex:
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordDesc:
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeEntityDescIndex:
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeAuto:
						{
							sReturn = "";
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc:
						{
							sReturn = ",";
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeInternalEntityDescIndex:
						{
							sReturn = "$;$";
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeIndexField1:
						{
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeIndexField2:
						{
							break;
						}
				}
			}
			else
			{
				// Selects ExternalIndexField and DescriptionField from the possibly joined source,
				// using the DataSource stored on the entity. Column 0 of the result is the
				// external index and column 1 is the description.
				oFRec2 = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, oFRec.get_Fields(2).sValue + "," + oFRec.get_Fields(3).sValue, sTable, sClause, "", "", (wfEnumDataSources)oFRec.get_Fields(7).lValue);
				// Retries with the clause saved before DBDefaultClause, but only when that clause
				// referenced $Division$ and the first query found no row.
				if (bTryNoDivision && oFRec2.EOF)
					oFRec2 = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, oFRec.get_Fields(2).sValue + "," + oFRec.get_Fields(3).sValue, sTable, sClauseH, "", "", (wfEnumDataSources)oFRec.get_Fields(7).lValue);

				// A missing record gives the same placeholders as a blank key; both recordsets are
				// closed before this early return.
				if (oFRec2.EOF)
				{
					switch (lResultType)
					{
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndex:
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordDesc:
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeEntityDescIndex:
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeAuto:
							{
								sReturn = "";
								break;
							}
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc:
							{
								sReturn = ",";
								break;
							}
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeInternalEntityDescIndex:
							{
								sReturn = "$;$";
								break;
							}
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeIndexField1:
							{
								break;
							}
						case (int)Main.wfEnumEntityDescType.wfEntityDescTypeIndexField2:
							{
								break;
							}
					}
					oFRec.Close();
					oFRec2.Close();
					return sReturn;
				}

				// Null or empty column values leave the description variables as empty strings.
				if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(oFRec2.get_Fields(0).sValue))
					sDescriptionField1 = oFRec2.get_Fields(0).sValue;
				if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(oFRec2.get_Fields(1).sValue))
					sDescriptionField2 = oFRec2.get_Fields(1).sValue;

				oFRec2.Close();

				// TranslateDesc 2 translates into the user's language, any other non-zero value
				// uses the general translation, and 0 leaves the stored texts unchanged.
				int lTranslate = oFRec.get_Fields(10).lValue;
				if (lTranslate == 2)
				{
					sDescriptionField1 = Dictionary.gsTranslateUserLanguage(oClientInfo, sDescriptionField1);
					sDescriptionField2 = Dictionary.gsTranslateUserLanguage(oClientInfo, sDescriptionField2);
				}
				else if (lTranslate != 0)
				{
					sDescriptionField1 = Dictionary.gsTranslate(oClientInfo, sDescriptionField1);
					sDescriptionField2 = Dictionary.gsTranslate(oClientInfo, sDescriptionField2);
				}

				switch (lResultType)
				{
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndex:
						{
							sReturn = sDescriptionField1;
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordDesc:
						{
							sReturn = sDescriptionField2;
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeRecordIndexDesc:
						{
							// Index '1001' with description 'Miller' gives '1001, Miller'; the
							// description part is also included when it is empty.
							sReturn = sDescriptionField1 + ", " + sDescriptionField2;
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeEntityDescIndex:
						{
							// sPreText is only filled when lResultType is 4; otherwise the result
							// starts with ': ', e.g. ': 1001'.
							sReturn = sPreText + ": " + sDescriptionField1;
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeInternalEntityDescIndex:
						{
							// The '$;$' separator lets callers split index and description without
							// clashing with commas inside either text.
							sReturn = sDescriptionField1 + "$;$" + sDescriptionField2;
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeAuto:
						{
							// Auto avoids repeating text. If both are equal ignoring case, only
							// the index is returned. If the description starts or ends with the
							// index (case-sensitive), only the description is returned. Otherwise
							// the result is 'index, description'. For example, 'A100' and 'A100
							// Pump' give 'A100 Pump', while '7' and 'Pump' give '7, Pump'. An
							// empty index matches Left(...,0) and returns the description alone.
							if (dorrador.Sys.Tools.StringFunctions.LCase(sDescriptionField1) == dorrador.Sys.Tools.StringFunctions.LCase(sDescriptionField2))
								sReturn = sDescriptionField1;
							else if (dorrador.Sys.Tools.StringFunctions.Left(sDescriptionField2, dorrador.Sys.Tools.StringFunctions.Len(sDescriptionField1)) == sDescriptionField1)
								sReturn = sDescriptionField2;
							else if (dorrador.Sys.Tools.StringFunctions.Right(sDescriptionField2, dorrador.Sys.Tools.StringFunctions.Len(sDescriptionField1)) == sDescriptionField1)
								sReturn = sDescriptionField2;
							else
								sReturn = sDescriptionField1 + ", " + sDescriptionField2;
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeIndexField1:
						{
							break;
						}
					case (int)Main.wfEnumEntityDescType.wfEntityDescTypeIndexField2:
						{
							break;
						}
				}
			}

			// Only the entity recordset is still open here; the record recordset was closed after
			// its values were read.
			oFRec.Close();

			return sReturn;

		}

		/// <summary>
		/// Returns the entity name
		/// </summary>
		public static string gsGetEntityName(dorrador.Sys.Data.ClientInfo oClientInfo, int lEntityID)
		{
			// ID 0 returns an empty name without touching the cache or the database.
			if (lEntityID == 0)
				return "";
			// Cached under Main/EntityName with the ID as text. An empty name stored for an
			// unknown ID also counts as present, so each ID is looked up at most once per session.
			if (oClientInfo.oSessionCache.gbExistsValue("Main", "EntityName", Convert.ToString(lEntityID)))
				return oClientInfo.oSessionCache.gsGetValue("Main", "EntityName", Convert.ToString(lEntityID), "");

            // Unknown IDs yield the empty default, and that result is cached too.
            string sValue = dorrador.Sys.Data.DataMethods.gsGetDBValueGlobalCache(oClientInfo, "EntityName", "tsEntities", "EntityID=" + lEntityID, "", wfEnumDataSources.wfDataSourceSystem);
            oClientInfo.oSessionCache.gbSetValue("Main", "EntityName", Convert.ToString(lEntityID), sValue);
            return sValue;
        }

		/// <summary>
		/// The reverse of gsGetEntityName, with its own session cache section keyed by the name as
		/// passed; an empty name or an unknown entity returns 0.
		/// </summary>
		public static int glGetEntityID(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntityName)
		{
			if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sEntityName))
				return 0;
			if (oClientInfo.oSessionCache.gbExistsValue("Main", "EntityID", sEntityName))
				return oClientInfo.oSessionCache.glGetValue("Main", "EntityID", sEntityName, 0);

            int lValue = dorrador.Sys.Data.DataMethods.glGetDBValueGlobalCache(oClientInfo, "EntityID", "tsEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntityName), 0, wfEnumDataSources.wfDataSourceSystem);
            oClientInfo.oSessionCache.gbSetValue("Main", "EntityID", sEntityName, lValue);
            return lValue;
        }

		public static string gsGetEntityClause(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntRecordID)
		{
			// Without the table prefix the clause uses the bare key field, e.g. 'ID=5'.
			return Main.Entities.gsGetEntityClause(oClientInfo, sEntity, vntRecordID, false);
		}

		/// <summary>
		/// Builds 'keyfield=value' for one record, choosing the literal form from DBIndexFieldType.
		/// </summary>
		public static string gsGetEntityClause(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, object vntRecordID, bool bTable)
		{
			dorrador.Sys.Data.FastRecordset oFRec;
			string sReturn;
			string sTablePrefix = "";

			// An empty entity name or an unknown entity gives an empty clause.
			if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sEntity))
				return "";
			if (oClientInfo.oGlobalMemoryCache.bUseCache())
				oFRec = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordsetGlobalCache(oClientInfo, "DBIndexField, DBIndexFieldType, DBTableName", "tsEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntity), "", "", wfEnumDataSources.wfDataSourceSystem);
			else
				oFRec = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordsetCache(oClientInfo, "DBIndexField, DBIndexFieldType, DBTableName", "tsEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntity), "", "", wfEnumDataSources.wfDataSourceSystem);

			if (oFRec.EOF)
				return "";

			// bTable qualifies the field with DBTableName, e.g. 'tdT.ID=5', for use in joined
			// queries.
			if (bTable)
				sTablePrefix = oFRec.get_Item(2).sValue + ".";
			// Type 1 formats the key as an integer via glCInt, type 2 as a number via gcCCur and
			// Str, type 3 as a date literal via gsDate2Sql, and anything else as a quoted string.
			// For example, type 1 with '42' gives 'ID=42'.
			if (oFRec.get_Fields(1).lValue == 1)
				sReturn = sTablePrefix + oFRec.get_Fields(0).sValue + "=" + dorrador.Sys.Tools.DataTypeFunctions.glCInt(vntRecordID).ToString();
			else if (oFRec.get_Fields(1).lValue == 2)
				sReturn = sTablePrefix + oFRec.get_Fields(0).sValue + "=" + dorrador.Sys.Tools.DataTypeFunctions.Str(dorrador.Sys.Tools.DataTypeFunctions.gcCCur(vntRecordID));
			else if (oFRec.get_Fields(1).lValue == 3)
				sReturn = sTablePrefix + oFRec.get_Fields(0).sValue + "=" + dorrador.Sys.Data.DataTools.gsDate2Sql(vntRecordID);
			else
				sReturn = sTablePrefix + oFRec.get_Fields(0).sValue + "=" + dorrador.Sys.Data.DataTools.gsStr2Sql(Convert.ToString(vntRecordID));
			oFRec.Close();
			return sReturn;
		}

		/// <summary>
		/// Returns true only when the XML holds a value for the entity's unique field, the value is
		/// not an auto-number request, and no other row holds it. sMsg is empty on success and
		/// holds a translated reason otherwise; sID excludes the record being edited from the
		/// comparison.
		/// </summary>
		public static bool gbCheckUnique(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, string sID, string sXML, ref string sMsg)
		{
			dorrador.Sys.Data.Recordset oRec;
			string sValue;
			string sField;
			string sClause;
			int lIDType1;

			// This preset message is what every early false exit returns.
			sMsg = Dictionary.gsTranslate(oClientInfo, "Keine gültige Nummer angegeben");

			oRec = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "DBIndexField,DBIndexFieldType,ExternalIndexField,DBTableName,Datasource,UniqueField", "tsEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntity), "", "", wfEnumDataSources.wfDataSourceSystem);

			if (oRec.EOF)
				return false;

			int lDataSource = oRec.get_Fields("DataSource").lValue;
			lIDType1 = oRec.get_Fields("DBIndexFieldType").lValue;
			// A DataSource of 0 or less falls back to 2 for the existence query.
			lDataSource = dorrador.Sys.Tools.BasicFunctions.IIf(lDataSource <= 0, 2, lDataSource);

			// UniqueField, when set, overrides ExternalIndexField as the checked column. Its value
			// is read from the XML element 'txt' plus the field name, e.g. 'Number' is read from
			// 'txtNumber'.
			if ((dorrador.Sys.Data.Extensions.bIsNullOrEmpty(oRec.get_Item("UniqueField").sValue)))
				sField = oRec.get_Fields("ExternalIndexField").sValue;
			else
				sField = oRec.get_Fields("UniqueField").sValue;

			sValue = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sXML, "txt" + sField, "");

			if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sValue))
				return false;

			// A value ending in '*' asks for a generated number. If tdBaseNumberFormats marks the
			// entity as Numeric, the check fails with the preset message.
			if (dorrador.Sys.Tools.StringFunctions.Right(sValue, 1) == "*")
			{
				bool bAutonum = dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "Numeric", "tdBaseNumberFormats", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntity), false, wfEnumDataSources.wfDataSourceClient);

				if (bAutonum)
					return false;
			}

			// With a key, the own record is excluded: type 0 keys are quoted and all others are
			// numeric, e.g. "Number='X' AND ID<>15".
			sClause = sField + "=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sValue);
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sID))
				sClause += " AND " + oRec.get_Fields("DBIndexField").sValue + "<>" + dorrador.Sys.Tools.BasicFunctions.IIf(lIDType1 == 0, dorrador.Sys.Data.DataTools.gsStr2Sql(sID), dorrador.Sys.Tools.DataTypeFunctions.Str(dorrador.Sys.Tools.DataTypeFunctions.gcCCur(sID)));

			// A match means another row already uses the value; the message names the field by its
			// database description, and the method falls through to return false.
			if (dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, sField, oRec.get_Fields("DBTableName").sValue, sClause, (wfEnumDataSources)lDataSource))
				sMsg = dorrador.Sys.Tools.StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Das Feld '$1' muss eindeutig sein, bitte wählen Sie einen anderen Wert."), "$1", Dictionary.gsGetDBFieldDescription(oClientInfo, sField, "", oRec.get_Fields("DBTableName").sValue), true);
			else
			{
				sMsg = "";
				return true;
			}
			return false;
		}

		/// <summary>
		/// A variant that checks an explicit field and value instead of reading them from XML, and
		/// lets event handlers replace or adjust the outcome.
		/// </summary>
		public static bool gbCheckUniqueField(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntity, string sID, string sField, string sValue, ref string sMsg)
		{
			dorrador.Sys.Data.Recordset oRec;
			string sClause;
			int lIDType1;
			int lDataSource;

			// One DynamicObject carries the inputs Entity, ID, Field and Value to the before event
			// and the results to the after event.
			dorrador.Sys.Tools.DynamicObject oBeforeParams = new dorrador.Sys.Tools.DynamicObject();
			oBeforeParams.set_Prop("Entity", sEntity);
			oBeforeParams.set_Prop("ID", sID);
			oBeforeParams.set_Prop("Field", sField);
			oBeforeParams.set_Prop("Value", sValue);

			Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Entities", "gbCheckUniqueField", "", (object)oBeforeParams);

			// A before handler that sets Return to true ends the check at once. Its Result
			// (default false) and Msg become the outcome, and the after event is not raised.
			if (oBeforeParams.get_bProp("Return", false))
			{
				sMsg = oBeforeParams.get_sProp("Msg", "");
				return oBeforeParams.get_bProp("Result", false);
			}

			// This default message covers the unknown-entity exit; like the empty-value exit
			// below, that path returns without raising the after event.
			sMsg = Dictionary.gsTranslate(oClientInfo, "Kein gültiger Wert angegeben");

			oRec = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "DBIndexField,DBIndexFieldType,ExternalIndexField,DBTableName,Datasource", "tsEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntity), "", "", wfEnumDataSources.wfDataSourceSystem);

			if (oRec.EOF)
				return false;
			lDataSource = oRec.get_Fields("DataSource").lValue;
			lIDType1 = oRec.get_Fields("DBIndexFieldType").lValue;
			lDataSource = dorrador.Sys.Tools.BasicFunctions.IIf(lDataSource <= 0, 2, lDataSource);

			// The empty-value message needs the table name from the entity row, which is why this
			// test comes after the lookup.
			if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sValue))
			{
				sMsg = dorrador.Sys.Tools.StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Kein gültiger Wert für Feld '$1'angegeben."), "$1", Dictionary.gsGetDBFieldDescription(oClientInfo, sField, "", oRec.get_Fields("DBTableName").sValue), true);
				return false;
			}

			sClause = sField + "=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sValue);
			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sID))
				sClause += " AND " + oRec.get_Fields("DBIndexField").sValue + "<>" + dorrador.Sys.Tools.BasicFunctions.IIf(lIDType1 == 0, dorrador.Sys.Data.DataTools.gsStr2Sql(sID), dorrador.Sys.Tools.DataTypeFunctions.Str(dorrador.Sys.Tools.DataTypeFunctions.gcCCur(sID)));

			bool bRes = true;
			if (dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, sField, oRec.get_Fields("DBTableName").sValue, sClause, (wfEnumDataSources)lDataSource))
			{
				sMsg = dorrador.Sys.Tools.StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Das Feld '$1' muss eindeutig sein, bitte wählen Sie einen anderen Wert."), "$1", Dictionary.gsGetDBFieldDescription(oClientInfo, sField, "", oRec.get_Fields("DBTableName").sValue), true);
				bRes = false;
			}
			else
			{
				sMsg = "";
			}

			// Result and Msg are stored before the after event so handlers can see them, and the
			// returned value is read back from the object after the event.
			oBeforeParams.set_Prop("Result", bRes);
			oBeforeParams.set_Prop("Msg", sMsg);

			Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "Entities", "gbCheckUniqueField", "", (object)oBeforeParams);

			return oBeforeParams.get_bProp("Result", false);
		}

		/// <summary>
		/// Prüft ob Entity in tsAddressEntities enthalten ist (Ist also eine Entity mit einer Adresse/Kunden/Projekt-Referenz)
		/// </summary>
		public static bool gbAddressEntity(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntityName)
		{
			// True when tsAddressEntities has a row for the entity name.
			return dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, "EntityName", "tsAddressEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntityName), wfEnumDataSources.wfDataSourceSystem);
		}

		/// <summary>
		/// Ermittelt die von einer Entity OBER-referenzierten AddressID anhand der Felder in tsAddressEntities
		/// </summary>
		public static int glGetAddressID(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntityName, int lRecordID)
		{
			// For the Addresses entity, compared case-insensitively, the record ID already is the
			// address ID.
			if (dorrador.Sys.Tools.StringFunctions.LCase(sEntityName) == "addresses")
				return lRecordID;

			// AddressIDField names the column that holds the referenced address; if none is
			// configured, the result is 0.
			string sCheckField = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "AddressIDField", "tsAddressEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntityName), "", wfEnumDataSources.wfDataSourceSystem);

			if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sCheckField))
			{
				return 0;
			}

			dorrador.Sys.Data.FastRecordset oFRec;

			oFRec = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "DBIndexField,DBTableName", "tsEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntityName), "", "", wfEnumDataSources.wfDataSourceSystem);

			if (oFRec.EOF)
				return 0;


			// Reads that column from the entity's own table by its key. The record ID is appended
			// as a number, and a missing row gives the default 0.
			return dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, sCheckField, oFRec.get_Item(1).sValue, oFRec.get_Item(0).sValue + " =" + lRecordID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
		}

		public static string gsGetEntityTable(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntityName)
		{
			// Returns an empty string for an unknown entity.
			return dorrador.Sys.Data.DataMethods.gsGetDBValueGlobalCache(oClientInfo, "DBTableName", "tsEntities", "EntityName=" + dorrador.Sys.Data.DataTools.gsStr2Sql(sEntityName), "", wfEnumDataSources.wfDataSourceSystem);
		}

		/// <summary>
		/// Returns a recordset with entityname,index,field1,field2
		/// </summary>
		public static dorrador.Sys.Data.Recordset grsGetBusinessSearch(dorrador.Sys.Data.ClientInfo oClientInfo, string sEntitiesSelected, string sSearchText)
		{
			dorrador.Sys.Data.Recordset oRec;
			dorrador.Sys.Data.Recordset oEntityRec;
			string sClause = "";
			string sClauseEntityList = "";
			string sOrderBy = "";
			string[] pCharValues;
			int lLimit;
			string sSearchTable;
			string sEntity;
			string sEntityTable;
			string sEntityIndex;
			string sPermClause;
			string sDefaultClause;
			string sUserName = oClientInfo.oClientProperties.sCurrentUser;
			// lLimit caps the entity query through TOP; the menu search counts its kept rows
			// separately.
			lLimit = 50;

			// The ';'-separated entity names are each quoted through gsStr2Sql and joined with
			// commas for the IN list.
			pCharValues = dorrador.Sys.Tools.StringFunctions.Split(sEntitiesSelected, ";");
			foreach (var sValue in pCharValues)
				sClauseEntityList = sClauseEntityList + (dorrador.Sys.Tools.BasicFunctions.IIf(dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sClauseEntityList), ",", "")) + dorrador.Sys.Data.DataTools.gsStr2Sql(sValue);

			// Only the first qualifying row produces a result. ChatBot rows are skipped, MENUTREE
			// returns the menu search at once, and the first other entity whose module and edition
			// are available returns its query. If no row qualifies, the method returns null.
			oEntityRec = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT * FROM tsBusinessSearch WHERE EntityName IN (" + sClauseEntityList + ")", wfEnumDataSources.wfDataSourceSystem);

			while (!oEntityRec.EOF)
			{
				sEntity = oEntityRec.get_Item("EntityName").sValue;
				if (sEntity == "ChatBot")
				{
				}
				// Do nothing

				else if (sEntity == "MENUTREE")
				{
					int lAddResults = 0;

					bool bPermission;
					string sLngNr = oClientInfo.oClientProperties.sCurrentLanguage.ToUpper();

					// '*' wildcards become SQL '%' and the text is wrapped for a contains match,
					// e.g. 'inv*ce' becomes '%inv%ce%'.
					sSearchText = dorrador.Sys.Tools.StringFunctions.Replace(sSearchText, "*", "%", true);
					sSearchText = "%" + sSearchText + "%";

					// For languages other than D and DE, the search dictionary is filled first.
					// The menu is then joined to it, falling back to the original description when
					// no translation exists.
					if (sLngNr != "D" && sLngNr != "DE")
					{
						mFillMenuSearchDictionary(oClientInfo);
						oRec = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "'MENUTREE',ItemID,ISNULL(TranslatedTerm,ItemDescription) AS TranslatedTerm,'',PartnerID,ModuleID, tsMenutree.Country", "tsMenuTree LEFT JOIN tsSearchDictionary ON ItemDescription=OriginalTerm AND LanguageID=" + dorrador.Sys.Data.Extensions.gs2Sql(sLngNr), "ItemCommand IS NOT NULL AND ISNULL(TranslatedTerm,ItemDescription) like " + dorrador.Sys.Data.Extensions.gs2Sql(sSearchText), "", "TranslatedTerm", wfEnumDataSources.wfDataSourceSystem);
					}
					else
					{
						// The German search matches the item, its parent or its grandparent by
						// description or SearchStrings, so a term found on a parent menu lists the
						// commands below it.
						string sWhere = " (m.Itemdescription like " + dorrador.Sys.Data.Extensions.gs2Sql(sSearchText) + " OR m.SearchStrings like " + dorrador.Sys.Data.Extensions.gs2Sql(sSearchText);
						sWhere += " OR p.Itemdescription like " + dorrador.Sys.Data.Extensions.gs2Sql(sSearchText) + " OR p.SearchStrings like " + dorrador.Sys.Data.Extensions.gs2Sql(sSearchText);
						sWhere += " OR p2.Itemdescription like " + dorrador.Sys.Data.Extensions.gs2Sql(sSearchText) + " OR p2.SearchStrings like " + dorrador.Sys.Data.Extensions.gs2Sql(sSearchText) + ")";

						oRec = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "'MENUTREE', m.ItemID, m.ItemDescription, '', m.PartnerID, m.ModuleID, m.Country ", "tsMenuTree m "
						+ " LEFT JOIN tsMenuTree p ON m.ItemParent=p.ItemID "
						+ " LEFT JOIN tsMenuTree p2 ON p.ItemParent=p2.ItemID ", "m.ItemCommand IS NOT NULL AND " + sWhere, "", "m.ItemDescription", wfEnumDataSources.wfDataSourceSystem);
					}
					// Rows are filtered in place: rejected rows are removed with DeletePos, and
					// only kept rows are followed by MoveNext. Once 51 rows have been kept, every
					// later row is deleted.
					while (!oRec.EOF)
					{
						if (lAddResults > 50)
						{
							oRec.DeletePos();
						}
						else
						{
							// The checks run in sequence: menu item permission, then module
							// availability, then country. Each later check runs only if the
							// earlier ones passed.
							bPermission = dorrador.Sys.Permissions.Permissions.gbCheckMenuTreeItemPermission(oClientInfo, oRec.get_Item(1).sValue, sUserName, false);
							if (bPermission)
								bPermission = dorrador.Sys.Permissions.AddInModules.gbModuleAvailable(oClientInfo, oRec.get_Item("PartnerID").sValue, oRec.get_Item("ModuleID").sValue);
							if (bPermission)
								bPermission = dorrador.Sys.Permissions.Editions.gbCheckCountry(oClientInfo, oRec.get_Item("Country").sValue);

							// Items whose ID starts with 'manufacturing', in any case, are always
							// dropped.
							if (bPermission && dorrador.Sys.Tools.StringFunctions.LCase(dorrador.Sys.Tools.StringFunctions.Left(oRec.get_Item(1).sValue, 13)) == dorrador.Sys.Tools.StringFunctions.LCase("manufacturing"))
							{
								bPermission = false;
							}

							if (bPermission == false)
							{
								oRec.DeletePos();
							}
							else
							{
								// Column 3 receives the parent path without the item's own text,
								// e.g. 'Sales/Orders' for an item below Orders below Sales.
								oRec.get_Item(3).Value = gsMenutreeItemDesc(oClientInfo, oRec.get_Item(1).sValue, "", false);
								lAddResults += 1;
								if (!oRec.EOF)
									oRec.MoveNext();
							}
						}
					}
					// Rewinds the filtered recordset so the caller reads it from the first kept
					// row.
					oRec.MoveFirst();
					return oRec;
				}
				else if (dorrador.Sys.Permissions.AddInModules.gbModuleAvailable(oClientInfo, oEntityRec.get_Item("PartnerID").sValue, oEntityRec.get_Item("ModuleID").sValue) && dorrador.Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, oEntityRec.get_Item("Edition").sValue))
				{
					dorrador.Sys.Data.Recordset oRecListAct;
					bool bPosOrders = false;
					// For purchase and sales orders, clauses mentioning OrderPos are left out
					// unless the general property BusinessSearchOrderPos is set.
					if (dorrador.Sys.Tools.StringFunctions.LCase(sEntity) == "purchaseorders" || dorrador.Sys.Tools.StringFunctions.LCase(sEntity) == "salesorders")
						bPosOrders = !GeneralProperties.gbGetGeneralProperty(oClientInfo, "BusinessSearchOrderPos", false, 0, 0);

					sClause = "";

					// All configured search clauses of the entity whose module and edition are
					// available are ORed together.
					oRecListAct = dorrador.Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT * FROM tsBusinessSearchClauses  WHERE EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity), wfEnumDataSources.wfDataSourceSystem);
					while (!oRecListAct.EOF)
					{
						bool bAvailable = dorrador.Sys.Permissions.AddInModules.gbModuleAvailable(oClientInfo, oRecListAct.get_Item("PartnerID").sValue, oRecListAct.get_Item("ModuleID").sValue);
						if (bAvailable)
							bAvailable = dorrador.Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, oRecListAct.get_Item("Edition").sValue);
						if (bAvailable && bPosOrders)
						{
							if (dorrador.Sys.Tools.StringFunctions.InStr(-1, oRecListAct.get_Item("SearchClause").sValue, "OrderPos", false) > 0)
								bAvailable = false;
						}

						if (bAvailable)
							sClause += (dorrador.Sys.Tools.BasicFunctions.IIf(dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sClause), " OR ", "")) + oRecListAct.get_Item("SearchClause").sValue;
						oRecListAct.MoveNext();
					}
					oRecListAct.Close();


					sSearchText = dorrador.Sys.Tools.StringFunctions.Replace(sSearchText, "*", "%", true);

					if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sSearchText))
					{
						// $1 receives the search text with single quotes doubled, so a configured
						// clause is expected to wrap $1 in quotes itself. $Date$ becomes the
						// booking date and $User$ the current user.
						sClause = sClause.Replace("$1", dorrador.Sys.Tools.StringFunctions.Replace(sSearchText, "'", "''", true));
						sClause = dorrador.Sys.Tools.StringFunctions.Replace(sClause, "$Date$", dorrador.Sys.Data.DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate), true);
						sClause = dorrador.Sys.Tools.StringFunctions.Replace(sClause, "$User$", sUserName, true);
					}
					else
					{
						// Without search text, the ORed clauses are replaced by InitialViewClause;
						// if none is configured, '0=1' returns no rows.
						sClause = dorrador.Sys.Tools.StringFunctions.Replace(oEntityRec.get_Item("InitialViewClause").sValue, "$User$", sUserName, true);
						sClause = dorrador.Sys.Tools.StringFunctions.Replace(sClause, "$Date$", dorrador.Sys.Data.DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate), true);
						if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sClause))
							sClause = "0=1";
					}

					// The parentheses keep the ORed clauses together when further conditions are
					// ANDed below.
					if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sClause))
						sClause = "(" + sClause + ")";

					// $ResourceID$ is resolved from tdResources through the user's initials and
					// becomes 0 when no resource matches.
					if (dorrador.Sys.Tools.StringFunctions.InStr(-1, sClause, "$ResourceID$", false) > 0)
					{
						int lRessourceID;

						lRessourceID = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ResourceID", "tdResources", "UserInitials=" + dorrador.Sys.Data.Extensions.gs2Sql(sUserName), 0, wfEnumDataSources.wfDataSourceClient);
						sClause = dorrador.Sys.Tools.StringFunctions.Replace(sClause, "$ResourceID$", lRessourceID, false);
					}

					sPermClause = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, sEntity, "");
					if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sPermClause))
						sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, sPermClause);

					sEntityIndex = dorrador.Sys.Data.DataMethods.gsGetDBValueGlobalCache(oClientInfo, "DBIndexField", "tsEntities", "EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity), "", wfEnumDataSources.wfDataSourceSystem);
					sEntityTable = dorrador.Sys.Data.DataMethods.gsGetDBValueGlobalCache(oClientInfo, "DBTableName", "tsEntities", "EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity), "", wfEnumDataSources.wfDataSourceSystem);

					// With BusinessSearchNoInActive set, DBInActiveField filters out inactive
					// rows. A leading '-' is stripped and the value -1 is then required; otherwise
					// the value 0 is required. For example, '-Active' gives 'tdT.Active=-1' and
					// 'InActive' gives 'tdT.InActive=0'.
					if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "BusinessSearchNoInActive", false, 0, 0))
					{
						string InActiveField = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "DBInActiveField", "tsEntities", "EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity), "", wfEnumDataSources.wfDataSourceSystem);
						if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(InActiveField))
						{
							int lValTyp = 0;
							if (dorrador.Sys.Tools.StringFunctions.Left(InActiveField, 1) == "-")
							{
								InActiveField = dorrador.Sys.Tools.StringFunctions.Mid(InActiveField, 2);
								lValTyp = -1;
							}
							sClause = dorrador.Sys.Data.Extensions.gsClauseAnd(sClause, sEntityTable + "." + InActiveField + "=" + lValTyp);

						}
					}

					// In DBDefaultClause only $User$ is replaced here before it is ANDed.
					sDefaultClause = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "DBDefaultClause", "tsEntities", "EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity), "", wfEnumDataSources.wfDataSourceSystem);
					if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDefaultClause))
					{
						sDefaultClause = dorrador.Sys.Tools.StringFunctions.Replace(sDefaultClause, "$User$", sUserName, true);
						sClause = dorrador.Sys.Data.Extensions.gsClauseAnd(sClause, sDefaultClause);
					}

					sOrderBy = oEntityRec.get_Item("OrderBy").sValue;

					// SearchTable from tsBusinessSearch overrides the entity's base table and may
					// contain joins.
					sSearchTable = oEntityRec.get_Item("SearchTable").sValue;
					if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sSearchTable))
						sSearchTable = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "DBTableName", "tsEntities", "EntityName=" + dorrador.Sys.Data.Extensions.gs2Sql(sEntity), "", wfEnumDataSources.wfDataSourceSystem);

					// Any search source mentioning tdAddresses also gets the Addresses permission
					// clause. With BusinessSearchNoInActive set, it also gets
					// tdAddresses.InActive=0, unless the entity itself is named tdAddresses.
					if (dorrador.Sys.Tools.StringFunctions.InStr(-1, sSearchTable, "tdAddresses", false) != 0)
					{
						// Konfigurationsbedingung für Entities mit Adressbezug
						sPermClause = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Addresses", "");
						if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sPermClause))
							sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, sPermClause);

						// Nur aktive Adressen bei der Adresssuche? 
						if ((dorrador.Sys.Tools.StringFunctions.LCase(sEntity) != "tdaddresses"))
						{
							if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "BusinessSearchNoInActive", false, 0, 0))
								sClause = dorrador.Sys.Data.Extensions.gsClauseAnd(sClause, "tdAddresses.InActive=0");
						}
					}

					// The WITH (NOLOCK) hint is only added when the source contains no JOIN.
					if (dorrador.Sys.Tools.StringFunctions.InStr(-1, sSearchTable, "JOIN", false) < 1)
						sSearchTable += " WITH (NOLOCK) ";

					// The select list is the entity name as a literal, the qualified key,
					// DescriptionField1, and DescriptionField2 or '' when none is set. These are
					// the four columns named in the summary, queried against the client data
					// source.
					oRec = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "Top " + lLimit.ToString() + " " + dorrador.Sys.Data.Extensions.gs2Sql(sEntity) + ", " + sEntityTable + "." + sEntityIndex + "," + oEntityRec.get_Item("DescriptionField1").sValue + "," + dorrador.Sys.Tools.BasicFunctions.IIf(dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(oEntityRec.get_Item("DescriptionField2").sValue), oEntityRec.get_Item("DescriptionField2").sValue, "''"), sSearchTable, sClause, "", sOrderBy, wfEnumDataSources.wfDataSourceClient);

					return oRec;
				}
				// The loop only advances for skipped rows, since every handled entity returns from
				// inside it.
				oEntityRec.MoveNext();
			}


			// Callers must expect null when no selected entity qualified.
			return null;
		}

		/// <summary>
		/// Builds the menu path of sItemID by walking ItemParent upward and prefixing each
		/// ancestor's translated description with '/'. The item's own description is added only
		/// when bAddOwnDesc is true and sDesc is empty. For item X under P under root R, the result
		/// is 'R/P' with false and 'R/P/X' with true.
		/// </summary>
		public static string gsMenutreeItemDesc(dorrador.Sys.Data.ClientInfo oClientInfo, string sItemID, string sDesc, bool bAddOwnDesc)
		{
			string sOwnDesc;
			string sLastParent;

			if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sDesc) && bAddOwnDesc)
			{
				sDesc = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ItemDescription", "tsMenuTree", "ItemID=" + dorrador.Sys.Data.Extensions.gs2Sql(sItemID), "", wfEnumDataSources.wfDataSourceSystem);
				sDesc = Dictionary.gsTranslate(oClientInfo, sDesc);
			}

			sLastParent = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ItemParent", "tsMenuTree", "ItemID=" + dorrador.Sys.Data.Extensions.gs2Sql(sItemID), "", wfEnumDataSources.wfDataSourceSystem);

			if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sLastParent))
			{
				sOwnDesc = dorrador.Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "ItemDescription", "tsMenuTree", "ItemID=" + dorrador.Sys.Data.Extensions.gs2Sql(sLastParent), "", wfEnumDataSources.wfDataSourceSystem);
				sOwnDesc = Dictionary.gsTranslate(oClientInfo, sOwnDesc);
				if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDesc))
					sOwnDesc = sOwnDesc + "/" + sDesc;
				// The recursion passes false so only the top call can add the own description, and
				// the result is cut to 255 characters at each level.
				return dorrador.Sys.Tools.StringFunctions.Left(gsMenutreeItemDesc(oClientInfo, sLastParent, sOwnDesc, false), 255);
			}
			else
				return dorrador.Sys.Tools.StringFunctions.Left(sDesc, 255);
		}

		/// <summary>
		/// Stores translations of untranslated menu descriptions for the current language in
		/// tsSearchDictionary, so the menu search can match translated text with a join.
		/// </summary>
		private static void mFillMenuSearchDictionary(dorrador.Sys.Data.ClientInfo oClientInfo)
		{
			string sLngNr = oClientInfo.oClientProperties.sCurrentLanguage.ToUpper();
			dorrador.Sys.Data.FastRecordset oFRec;
			string sTranslated;
			string sSql;

			// The stored date acts as a daily guard per language. A missing or unparseable date
			// lets the fill run, and a date of today or later skips it.
			DateTime dtLastFill = dorrador.Sys.Tools.DataTypeFunctions.gdtCDate(Settings.gsGetSetting(oClientInfo, "MenuSearchDictionaryDate" + sLngNr, ""));
			if (dorrador.Sys.Tools.DataTypeFunctions.gbDate(dtLastFill))
			{
				if (dtLastFill >= DateTime.Today)
					return;
			}

			// Only menu descriptions without a dictionary entry for this language are processed.
			oFRec = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "ItemDescription", "tsMenuTree LEFT JOIN tsSearchDictionary ON ItemDescription=OriginalTerm AND LanguageID=" + dorrador.Sys.Data.Extensions.gs2Sql(sLngNr), "TranslatedTerm IS NULL", "", "", wfEnumDataSources.wfDataSourceSystem);
			while (!oFRec.EOF)
			{
				// After translating, the session flag Dictionary/Translate/FoundTranslation is
				// read. Only a found translation is stored, so untranslated terms come up again on
				// the next fill.
				sTranslated = Dictionary.gsTranslateKeepApos(oClientInfo, oFRec.get_Item(0).sValue);
				if (dorrador.Sys.Tools.DataTypeFunctions.gbCBool(oClientInfo.oSessionCache.gvntGetValue("Dictionary", "Translate", "FoundTranslation", false)))
				{
					string sExistsClause = "LanguageID=" + dorrador.Sys.Data.Extensions.gs2Sql(sLngNr) + " AND TermCategory='*' AND OriginalTerm=" + dorrador.Sys.Data.Extensions.gs2Sql(oFRec.get_Item(0).sValue);
					// NOT EXISTS prevents a second row for the same language, category '*' and
					// original term.
					sSql = "INSERT INTO tsSearchDictionary(LanguageID, TermCategory, OriginalTerm, TranslatedTerm) SELECT " + dorrador.Sys.Data.Extensions.gs2Sql(sLngNr) + ", '*', " + dorrador.Sys.Data.Extensions.gs2Sql(oFRec.get_Item(0).sValue) + ", " + dorrador.Sys.Data.Extensions.gs2Sql(sTranslated) + "  WHERE NOT EXISTS(SELECT * FROM tsSearchDictionary WHERE " + sExistsClause + ")";
					// A failing insert is ignored so the remaining terms are still processed.
					try
					{
						dorrador.Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSql, wfEnumDataSources.wfDataSourceSystem);
					}
					catch (Exception)
					{
					}
				}
				oFRec.MoveNext();
			}

			// Today's date is stored only after the loop completes, marking this language as
			// filled for the day.
			Settings.gbSetSetting(oClientInfo, "MenuSearchDictionaryDate" + sLngNr, DateTime.Today.ToShortDateString());
		}

    }
    
}
