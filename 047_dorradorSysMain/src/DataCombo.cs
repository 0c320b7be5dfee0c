using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;




namespace dorrador.Sys.Main
{

	public class DataCombo
	{
		/// <summary>
		/// Returns the named combo as a recordset. The three user lists and "Months" are built
		/// here; any other name goes through tsLogicalRecordsets.
		/// </summary>
		public static Recordset grsDataComboList(ClientInfo oClientInfo, string sDataCombo)
		{
			////******************************************************************
			////* Returns a given data combo as recordset.
			////* This part contains "static" data combos only.
			////******************************************************************


			Recordset rs = new Recordset(); ;
			string sClause = "";
			string sTables = "";

			bool bIsInhouse;



			switch (sDataCombo)
			{

				case "Users":       // Liste der Benutzerinidzen
				case "UsersActive":	// Liste der aktiven Benutzerinidzen
				case "UsersAndWebShop":	// Liste der Benutzerinidzen incl. Webshop-User

					///// in the DB clients, filter for app mandat users only
					///// in the central sys db, show all users

					string sCurrentDB = oClientInfo.oClientProperties.get_sCurrentDatabase(false);

					// Only databases whose name starts with "wfdata" (any case) can filter by the
					// current user; any other database lists the users linked to it through
					// tsUserDatabases.
					if (StringFunctions.LCase(StringFunctions.Left(sCurrentDB, 6)) == "wfdata")
					{
						bIsInhouse = SysOptions.get_bInhouse(oClientInfo.sAppName) == false;
					}
					else
					{
						bIsInhouse = false;
					}

					if (bIsInhouse)
					{
						sClause = "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
						sTables = "tsUsers";
					}
					else
					{
						sClause = "DatabaseName=" + DataTools.gsStr2Sql(sCurrentDB);
						sTables = "tsUsers INNER JOIN tsUserDatabases ON UserID=UserInitials";
					}


					// Only UsersActive drops inactive users; the other two lists keep them.
					if (sDataCombo == "UsersActive") sClause = DataTools.gsClauseAnd(sClause, "tsUsers.InActive=0");

					// ausgeschlossene User werden nicht im User-Combo angeboten
					// Ausschlussliste ist als ;-Liste der UserIndizies in Setting "UserComboExclude"
					// Setting muss auch direkt aktualisiert werden nach dem einspielen (andernfalls braucht es einen Reset)
					string sExcludeList = Settings.gsGetSetting(oClientInfo, "UserComboExclude", "");

					if (Extensions.bIsNotNullOrEmpty(sExcludeList))
					{
						string sExcludeSql = "";
						// Entries may be split by commas or semicolons and may be quoted, e.g.
						// "'AB'; CD," gives AB and CD. Empty pieces are skipped, and if none
						// remain no filter is added.
						foreach (string sExcludeUser in sExcludeList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
						{
							string sUser = sExcludeUser.Trim().Trim('\'').Trim();
							if (sUser.Length == 0) continue;
							sExcludeSql += (sExcludeSql.Length > 0 ? "," : "") + DataTools.gsStr2Sql(sUser);
						}
						if (sExcludeSql.Length > 0) sClause = Extensions.gsClauseAnd(sClause, "tsUsers.UserInitials NOT IN (" + sExcludeSql + ")");
					}



					// The code below reads the columns by position: 0 initials, 1 description, 2 a
					// literal '*', 3 InActive.
					rs = DataMethods.grsGetDBRecordset(
												oClientInfo,
												"UserInitials,UserDesc,'*',InActive",
												sTables,
												sClause,
												"",
												"UserDesc"
												);

					if (sDataCombo == "UsersAndWebShop")
					{
						///// falls der shop-user nicht in der db angelegt wurde, wird ein "shop"-record neu erstellt
						bool bIgnoreRS = false;
						// Scans every row so that a stored Shop user shows "(System)" instead of
						// its own description.
						while (!rs.EOF)
						{
							if (rs.get_Item(0).sValue == "Shop")
							{
								rs.get_Item(1).Value = "(System)";
								bIgnoreRS = true;
							}
							rs.MoveNext();
						}

						if (!bIgnoreRS)
						{
							// A Shop row is added only when none came from the database, and it is
							// marked active.
							rs.AddNew();
							rs.get_Item(0).Value = "Shop";
							rs.get_Item(1).Value = "(System)";
							rs.get_Item(2).Value = "*";
							rs.get_Item(3).Value = 0;
						}

						// Rewinds, because the scan above left the cursor at EOF.
						rs.MoveFirst();

					}


					break;

				case "Months":		// Monatsliste als "statischer" Recordset
					rs = new Recordset();
					rs.AddField(new Field(rs, 0, "MonthID", 4, DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger));
					rs.AddField(new Field(rs, 1, "MonthDesc", 30, DataTypeFunctions.wfEnumDataTypes.wfDataTypeString));

					// MonthID runs 1 to 12, each with its month description.
					for (int MonatsNummer = 1; MonatsNummer <= 12; MonatsNummer++)
					{
						rs.AddNew();
						rs.get_Item(0).Value = MonatsNummer;
						rs.get_Item(1).Value = Period.gsGetMonthDesc(oClientInfo, false, MonatsNummer);
					}
					rs.MoveFirst();

					break;

				default:

					string sCombolist = dorrador.Sys.Data.DataTools.gsDLookup(oClientInfo, "NestedRecordset", "tsLogicalRecordsets", "LROfficialName = " + dorrador.Sys.Data.DataTools.gsStr2Sql(sDataCombo));
					// With no nested recordset registered, the list name is built from the combo
					// name with the fget_ prefix.
					if (System.String.IsNullOrEmpty(sCombolist))
					{
						sCombolist = dorrador.Sys.Data.Extensions.gs2QuotedSql("[cComboList]", sDataCombo, "fget_", false, false);
					}

					grsGetComboList(oClientInfo, sCombolist, ref rs);

					Message.nMessage(oClientInfo, Message.wfEnumMessageLevel.wfErrorMsg, 1,
						"DataCombo.grsDataComboList: unknown DataCombo:" + sDataCombo);

					oClientInfo.LogSysEvent("grsDataComboList: unknown DataCombo \"" + sDataCombo + "\" ");

					break;

			}

			return rs;
		}

		/// <summary>
		/// Combo list from its database object (view or table function, e.g. [fget_Name]).
		/// </summary>
		private static Recordset grsGetComboList(ClientInfo oClientInfo, string sComboList, ref Recordset rs)
			=> rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", sComboList, "", "", "");
	}
}
