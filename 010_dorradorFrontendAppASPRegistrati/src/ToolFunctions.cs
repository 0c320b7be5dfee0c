using System;
using System.Data;
using dorrador.TalsaLor.Base.MailTools;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Data.DataTools;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.DataMethods2;
using static dorrador.Sys.Data.RecordID;
using static dorrador.Sys.Data.Extensions;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Xml.XmlFunctions;

namespace dorrador.FrontendApp.ASPRegistration
{
	/// <summary>
	/// Static helper collection apart from the instance method gbTransferFile; the nested list-item
	/// classes at the end only supply display text for lists.
	/// </summary>
	public class ToolFunctions
	{
		public static bool bDebugMode = false;
		/// <summary>
		/// Backing store for sServer. It stays empty until gbInitfromRegistry finds a value or a
		/// caller assigns sServer. gbSetProperties and bChangePackage read it directly instead of
		/// going through the property.
		/// </summary>
		private static string msServer = "";
		/// <summary>
		/// Server name handed to AdminInfo.oMasterDB by the database helpers. gbCopyDatabase points
		/// it at the source server and then at the destination server, and puts the previous value
		/// back in its finally block.
		/// </summary>
		public static string sServer
		{
			get => ToolFunctions.msServer;
			set => ToolFunctions.msServer = value;
		}
		/// <summary>
		/// Loads the database server name for the given app instance. Only a non-empty value
		/// replaces sServer and returns true. On an empty or null result the previous server name
		/// is kept and false is returned, so callers must check the result before using the
		/// database helpers.
		/// </summary>
		public static bool gbInitfromRegistry(string sAppInstance)
		{
			// The option SysDBServer is looked up for this app instance only; both null and an
			// empty string count as missing.
			string sServer = SysOptions.get_sOption("SysDBServer", sAppInstance);
			if (sServer.bIsNotNullOrEmpty())
			{
				ToolFunctions.sServer = sServer;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Restores a backup file over the named database on sServer. Returns false when the master
		/// connection fails or any statement throws, and logs the reason; true only means both
		/// statements ran without an exception. sDestPathData and sDestPathLog relocate the data
		/// and log files, which needs the logical file names read from the same backup set
		/// (lFileID) by gsGetLogicalDBName.
		/// </summary>
		public static bool gbRestoreDatabase(AdminInfo oAdminInfo, string sDatabaseName, string sSrcFilePath, string sDestPathData = "", string sDestPathLog = "", bool bForce = false, int lFileID = 1)
		{
			bool result;
			try
			{
				string sSQL;
				// The statements run through the master database of sServer, because a database
				// cannot be restored over while the connection itself is using it.
				Database oMasterDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oMasterDB.bConnect())
				{
					oAdminInfo.LogSysEvent("Es konnte keine Verbindung zum Server hergestellt werden:" + ToolFunctions.sServer);
					result = false;
				}
				else
				{
					// Single-user mode WITH ROLLBACK IMMEDIATE ends other sessions and rolls back
					// their open work, since RESTORE cannot replace a database that is in use.
					sSQL = "ALTER DATABASE " + sDatabaseName + " SET SINGLE_USER    WITH ROLLBACK IMMEDIATE";
					oMasterDB.lExecute(sSQL);
					// WITH File picks the backup set inside the file, where 1 is the first set.
					// Replace allows restoring over an existing database, even one created from a
					// different backup, and the copy in gbCopyDatabase relies on this.
					sSQL = "RESTORE DATABASE " + sDatabaseName + " FROM DISK =" + sSrcFilePath.gs2Sql() + " WITH File=" + lFileID + ", unload, Replace";
					// Each MOVE maps a logical file name from the backup to a new physical path.
					// Without a MOVE, SQL Server reuses the physical paths stored in the backup.
					if (sDestPathData.bIsNotNullOrEmpty())
					{
						sSQL += ", MOVE " + ToolFunctions.gsGetLogicalDBName(oAdminInfo, sSrcFilePath, "D", lFileID).gs2Sql() + " TO " + sDestPathData.gs2Sql() + " ";
					}
					if (sDestPathLog.bIsNotNullOrEmpty())
					{
						sSQL += ", MOVE " + ToolFunctions.gsGetLogicalDBName(oAdminInfo, sSrcFilePath, "L", lFileID).gs2Sql() + " TO " + sDestPathLog.gs2Sql() + " ";
					}
					oMasterDB.lExecute(sSQL);
					result = true;
				}
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Die Datenbank konnte nicht wiederhergestellt werden:" + sDatabaseName + StringFunctions.vbCrLf() + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Reads the file list of one backup set and returns the logical name of the file whose
		/// Type equals sNameType. Returns an empty string when the connection fails, when no row
		/// matches, or when an exception occurs; the exception is logged.
		/// </summary>
		public static string gsGetLogicalDBName(AdminInfo oAdminInfo, string sSrcFilePath, string sNameType = "D", int lFileID = 1)
		{
			string sSQL;
			Recordset oRecordset;
			Database oDB;
			string sLogicalName = "";
			try
			{
				oDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oDB.bConnect())
				{
					oAdminInfo.LogSysEvent("Es konnte keine Verbindung zum Server hergestellt werden:" + ToolFunctions.sServer);
					return sLogicalName;
				}
				// RESTORE FILELISTONLY lists one row per database file in the chosen backup set,
				// with Type 'D' for data files and 'L' for log files.
				sSQL = "RESTORE FileListOnly  FROM DISK =" + sSrcFilePath.gs2Sql() + "  WITH File=" + lFileID;
				oRecordset = oAdminInfo.oMasterDB(ToolFunctions.sServer).rsOpenRecordset(sSQL);
				// Every row is visited and each match overwrites sLogicalName, so with several
				// data files the name of the last listed one is returned.
				while (!oRecordset.EOF)
				{
					// Only the Type column is upper-cased, so sNameType must be passed in upper
					// case: "d" never matches and yields an empty name.
					if (StringFunctions.UCase(oRecordset.get_Item("Type").sValue) == sNameType)
					{
						sLogicalName = oRecordset.get_Item("LogicalName").sValue;
					}
					oRecordset.MoveNext();
				}
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Error in  gsGetLogicalDBName:" + StringFunctions.vbCrLf() + e.Message);
				sLogicalName = "";
			}
			return sLogicalName;
		}

		/// <summary>
		/// Writes a full backup of sDatabaseName to sDestFilePath on sServer. An existing file is
		/// deleted first unless bAppendToMedium is set, because BACKUP without INIT appends a new
		/// backup set to an existing file. After the delete the file holds exactly one set, which
		/// is the set a restore with the default File=1 reads back. The existence check and the
		/// delete run in this process while SQL Server writes the file, so the path must name the
		/// same place for both.
		/// </summary>
		public static bool gbBackupDatabase(AdminInfo oAdminInfo, string sDatabaseName, string sDestFilePath, bool bAppendToMedium = false)
		{
			bool result;
			try
			{
				if (FileSystem.FileExists(sDestFilePath) && !bAppendToMedium)
				{
					FileSystem.DeleteFile(sDestFilePath, true);
				}
				string sSQL;
				Database oMasterDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oMasterDB.bConnect())
				{
					oAdminInfo.LogSysEvent("Es konnte keine Verbindung zum Server hergestellt werden:" + ToolFunctions.sServer);
					result = false;
				}
				else
				{
					// Nounload only affects tape devices and has no effect on disk files.
					sSQL = "BACKUP DATABASE " + sDatabaseName + " TO DISK =" + sDestFilePath.gs2Sql() + " WITH Nounload ";
					oMasterDB.lExecute(sSQL);
					result = true;
				}
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Die Datenbank konnte nicht gesichert werden:" + sDatabaseName + StringFunctions.vbCrLf() + e.Message);
				result = false;
			}
			return result;
		}
		public bool gbTransferFile(string sSource)
		{
			string sDestination = "";
			_ = new FileSystem();
			string destination = sDestination;
			return true;
		}
		/// <summary>
		/// Extracts the header that gfsGetInsertFromDataBase writes on the first line of an insert
		/// script and formats it as three labeled lines: name, creation date and table count.
		/// Returns an empty string when the marker is missing, when too little follows it, or when
		/// reading or splitting fails. A header with fewer than three parts throws an index error,
		/// which is caught and logged.
		/// </summary>
		public static string gsGetScriptBackupInfo(AdminInfo oAdminInfo, string sPath)
		{
			try
			{
				// Only the first line is read, because gfsGetInsertFromDataBase always writes the
				// header first.
				string sString = ToolFunctions.gfsReadFromFile(oAdminInfo, sPath, 1).sString;
				// InStr returns a 1-based position, or 0 when the marker is absent; 14 is the
				// length of the marker text.
				int lPos = StringFunctions.InStr(1, sString, "MF-BACKUPINFO:", true);
				// At least two characters must follow the marker. With the marker at position 4, a
				// line of length 18 has only one character after it and is rejected.
				if (lPos != 0 && StringFunctions.Len(sString) > lPos + 14)
				{
					// Mid is 1-based, so starting at lPos + 14 skips the marker. In "--
					// MF-BACKUPINFO:Shop;..." the marker starts at 4 and the info starts at 18.
					string sInfo = StringFunctions.Mid(sString, lPos + 14);
					// Parts 0, 1 and 2 are the database name, the date and the table count, in the
					// order gfsGetInsertFromDataBase joins them.
					string result = "Original Name:" + StringFunctions.Split(sInfo, ";")[0] + StringFunctions.vbCrLf();
					result = result + "Created:" + StringFunctions.Split(sInfo, ";")[1] + StringFunctions.vbCrLf();
					return result + "Tables:" + StringFunctions.Split(sInfo, ";")[2] + StringFunctions.vbCrLf();
				}
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Error in gfsReadFromFile: " + StringFunctions.vbCrLf() + e.Message);
			}
			return "";
		}
		/// <summary>
		/// Reads a text file into a FastString, either all of it or the first lRows lines in order.
		/// A missing file gives an empty FastString. An exception is logged and returns null, so
		/// callers must handle both the empty and the null result.
		/// </summary>
		public static FastString gfsReadFromFile(AdminInfo oAdminInfo, string sPath, int lRows = -1)
		{
			FastString result;
			try
			{
				if (!FileSystem.FileExists(sPath))
				{
					return new FastString();
				}
				FileReader ofsFile = FileSystem.OpenTextFile(sPath);
				FastString ofsResult = new FastString();
				// -1 means read everything. Any other value reads that many lines, so 0 or another
				// negative number reads nothing and returns an empty buffer.
				if (lRows == -1)
				{
					ofsResult.bAppend(ofsFile.ReadAll());
				}
				else
				{
					int lLastRow = lRows;
					int lRow = 1;
					while (lRow <= lLastRow)
					{
						ofsResult.bAppend(ofsFile.ReadLine());
						lRow++;
					}
				}
				ofsFile.Close();
				result = ofsResult;
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Error in gfsReadFromFile: " + StringFunctions.vbCrLf() + e.Message);
				// null, not an empty buffer, signals a read error. gsGetScriptBackupInfo then
				// fails on .sString and ends up in its own catch.
				result = null;
			}
			return result;
		}

		/// <summary>
		/// Writes the whole FastString buffer to sPath in one call; the ref parameter is only read.
		/// Any exception is logged and returns false.
		/// </summary>
		public static bool gbWriteToFile(AdminInfo oAdminInfo, string sPath, ref FastString ofsData)
		{
			bool result;
			try
			{
				FileWriter ofsFile = FileSystem.CreateTextFile(sPath, true);
				ofsFile.Write(ofsData.sString);
				ofsFile.Close();
				result = true;
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Error in gbWriteToFile: " + StringFunctions.vbCrLf() + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Builds a SQL script that replaces all user tables of sDataBaseName with their current
		/// rows. Tables come from mbGetTables in dependency order, with referenced tables before
		/// the tables that reference them. DELETE statements are written in reverse order and
		/// INSERT blocks in forward order, so foreign keys hold in both phases. Each table block
		/// ends in GO, which gcsGetSqlCommands later splits on.
		/// </summary>
		public static FastString gfsGetInsertFromDataBase(AdminInfo oAdminInfo, string sDataBaseName, bool bWithDeleteStmt = true, bool bNullToString = false, bool bWithDBName = false, bool bSplitStatements = true)
		{
			Database oDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
			Collection colTables = new Collection();
			FastString ofsScript = new FastString();
			oDB.bConnect();
			ToolFunctions.mbGetTables(oDB, sDataBaseName, "", colTables);
			// The first line is the header that gsGetScriptBackupInfo parses: marker, database
			// name, today's date and table count, separated by semicolons.
			ofsScript.bAppend("-- MF-BACKUPINFO:" + sDataBaseName + ";" + gsCStr(DateTime.Today) + ";" + gsCStr(colTables.Count()) + StringFunctions.vbCrLf());
			if (bWithDeleteStmt)
			{
				ofsScript.bAppend("-- //////// DELETE /////////" + StringFunctions.vbCrLf());
				// Example: Orders references Customers, so colTables is [Customers, Orders] and
				// the deletes come out as Orders, then Customers.
				for (int i = colTables.Count() - 1; i >= 0; i--)
				{
					ofsScript.bAppend("DELETE " + gsCStr(colTables[i]) + StringFunctions.vbCrLf());
				}
			}
			// GO is written even when there are no delete statements, so the script always has a
			// batch boundary before the inserts.
			ofsScript.bAppend("GO" + StringFunctions.vbCrLf());
			ofsScript.bAppend("-- //////// INSERT /////////" + StringFunctions.vbCrLf());
			int lLast = colTables.Count() - 1;
			for (int i = 0; i <= lLast; i++)
			{
				string sTable = gsCStr(colTables[i]);
				ofsScript.bAppend("-- ////////" + sTable + "////////////" + StringFunctions.vbCrLf());
				// bWithDeleteStmt is passed as false because the deletes for all tables were
				// already written above; the empty clause selects every row.
				ofsScript.bAppend(ToolFunctions.gsGetInsertFromTable(oAdminInfo, sDataBaseName, sTable, bNullToString, bWithDBName, false, "", bSplitStatements) + StringFunctions.vbCrLf());
				ofsScript.bAppend("GO" + StringFunctions.vbCrLf());
			}
			return ofsScript;
		}
		/// <summary>
		/// Returns INSERT statements, one per line, for every row of sTableName, optionally
		/// filtered by sClause as a WHERE condition. Only columns that are not auto-increment are
		/// listed. On any error it logs and returns an empty string.
		/// </summary>
		public static string gsGetInsertFromTable(AdminInfo oAdminInfo, string sDataBaseName, string sTableName, bool chkNullToString, bool chkWithDBName, bool bWithDeleteStmt = true, string sClause = "", bool bSplitStatements = true)
		{
			string result;
			try
			{
				string sFields = "";
				string sCommand = "";
				FastString ofsResult = new FastString();
				Database oMasterDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
				oMasterDB.bConnect();
				// The master connection switches to the target database so that unqualified table
				// names in the SELECT resolve there.
				sCommand = "USE " + sDataBaseName;
				oMasterDB.lExecute(sCommand);
				sCommand = "Select * from " + sTableName + ((sClause.bIsNotNullOrEmpty()) ? (" WHERE " + sClause) : "");
				Recordset oRecordset = oMasterDB.rsOpenRecordset(sCommand);
				// The column list is built once from the recordset's fields. Auto-increment
				// columns are left out so the target generates those values itself, and the value
				// loop below skips the same columns to keep both lists aligned.
				int lLastField = oRecordset.Fields.Count() - 1;
				for (int i = 0; i <= lLastField; i++)
				{
					if (!oRecordset.get_Fields(i).IsAutoIncrement)
					{
						sFields = sFields + ((sFields.bIsNotNullOrEmpty()) ? "," : "") + oRecordset.get_Fields(i).Name;
					}
				}
				// Off when called from gfsGetInsertFromDataBase, which writes all deletes itself
				// in dependency order.
				if (bWithDeleteStmt)
				{
					ofsResult.bAppend("DELETE " + sTableName + StringFunctions.vbCrLf());
				}
				int lCount = 0;
				while (!oRecordset.EOF)
				{
					string sValues = "";
					int lLastRowField = oRecordset.Fields.Count() - 1;
					for (int i = 0; i <= lLastRowField; i++)
					{
						if (!oRecordset.get_Fields(i).IsAutoIncrement)
						{
							// Strings are quoted through gsStr2Sql and dates through
							// gsDateTime2Sql. A DB null becomes '' when chkNullToString is set and
							// NULL otherwise. A comma is added only when sValues already has
							// content.
							if (oRecordset.get_Fields(i).Type == wfEnumDataTypes.wfDataTypeString)
							{
								sValues = ((!DataTypeFunctions.IsDBNull(oRecordset.get_Fields(i))) ? (sValues + ((StringFunctions.Len(sValues) > 0) ? "," : "") + gsStr2Sql(oRecordset.get_Fields(i).sValue)) : (sValues + ((StringFunctions.Len(sValues) > 0) ? "," : "") + (chkNullToString ? "''" : "NULL")));
							}
							else if (oRecordset.get_Fields(i).Type == wfEnumDataTypes.wfDataTypeDate)
							{
								sValues = ((!DataTypeFunctions.IsDBNull(oRecordset.get_Fields(i))) ? (sValues + ((StringFunctions.Len(sValues) > 0) ? "," : "") + gsDateTime2Sql(oRecordset.get_Fields(i).Value)) : (sValues + ((StringFunctions.Len(sValues) > 0) ? "," : "") + (chkNullToString ? "''" : "NULL")));
							}
							else
							{
								sValues = ((!DataTypeFunctions.IsDBNull(oRecordset.get_Fields(i))) ? (sValues + ((StringFunctions.Len(sValues) > 0) ? "," : "") + Str(Convert.ToDouble(oRecordset.get_Fields(i).Value))) : (sValues + ((StringFunctions.Len(sValues) > 0) ? "," : "") + "NULL"));
							}
						}
					}
					sCommand = "INSERT " + sTableName + " (" + sFields + ") VALUES ( " + sValues + " )";
					lCount++;
					// When bSplitStatements is set, every 200th statement gets a GO after it: with
					// 450 rows, GO follows rows 200 and 400. The counter restarts at 0 even when
					// splitting is off.
					if (lCount == 200)
					{
						if (bSplitStatements)
						{
							sCommand = sCommand + StringFunctions.vbCrLf() + "GO" + StringFunctions.vbCrLf();
						}
						lCount = 0;
					}
					ofsResult.bAppend(sCommand + StringFunctions.vbCrLf());
					oRecordset.MoveNext();
				}
				oRecordset.Close();
				// The connection is closed here, so each later call on the master database
				// connects again, as the next call from gfsGetInsertFromDataBase does.
				oMasterDB.bCloseConnection();
				result = ofsResult.sString;
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent(oAdminInfo.sGetTerm("Error in gsGetInsertFromTableDie:" + StringFunctions.vbCrLf() + e.Message));
				result = "";
			}
			return result;
		}
		/// <summary>
		/// Runs a GO-separated script against an existing database. Returns false for a null
		/// script, a failed connection or a database name not found in sysdatabases; otherwise it
		/// returns true whether or not single commands failed. With bIgnoreErrors, each failing
		/// command is skipped and the rest still run. Without it, all commands share one
		/// transaction that is rolled back at the first failure.
		/// </summary>
		public static bool gbExecuteDBScript(AdminInfo oAdminInfo, string sDataBaseName, ref FastString ofsScript, bool bIgnoreErrors = true)
		{
			bool bRolledBack = false;
			if (ofsScript == null)
			{
				return false;
			}
			Database oMasterDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
			if (!oMasterDB.bConnect())
			{
				return false;
			}
			// The existence check reads master's sysdatabases with the same query that
			// gbCheckDBExists uses.
			string sSQL = "USE Master";
			oMasterDB.lExecute(sSQL);
			sSQL = "SELECT * FROM sysdatabases WHERE Name=" + sDataBaseName.gs2Sql();
			Recordset oRecordset = oMasterDB.rsOpenRecordset(sSQL);
			if (oRecordset.RecordCount == 0)
			{
				return false;
			}
			// Splitting happens before the USE below, so the check above and the split do not
			// depend on each other.
			Collection colCommands = ToolFunctions.gcsGetSqlCommands(oAdminInfo, ofsScript);
			// USE switches the connection so that script statements without a database prefix land
			// in the target database.
			sSQL = "USE " + sDataBaseName;
			oMasterDB.lExecute(sSQL);
			if (!bIgnoreErrors)
			{
				oMasterDB.bBeginTrans();
			}
			foreach (string sCommand in colCommands)
			{
				try
				{
					// Commands that are empty once line breaks are removed and spaces trimmed are
					// skipped, such as the empty piece before a leading GO.
					if (StringFunctions.Trim(StringFunctions.Replace(sCommand, StringFunctions.vbCrLf(), "", true)).bIsNotNullOrEmpty())
					{
						oMasterDB.lExecute(sCommand);
					}
				}
				catch
				{
					if (!bIgnoreErrors)
					{
						oMasterDB.bRollbackTrans();
						bRolledBack = true;
						break;
					}
				}
			}
			// Commit only when a transaction was opened and not already rolled back.
			if (!bIgnoreErrors && !bRolledBack)
			{
				oMasterDB.bCommitTrans();
			}
			oMasterDB.bCloseConnection();
			return true;
		}
		/// <summary>
		/// Replaces sDataBaseName on sServer with a copy of the template database sTemplateName.
		/// The template comes from sTemplateServer or, when that is empty, from sServer itself.
		/// gbCopyDatabase takes the destination first, then the source.
		/// </summary>
		public static bool gbApplyTemplate(AppInstance oAppInstance, string sDataBaseName, string sTemplateName, string sTemplateServer = "")
		{
			if (sTemplateServer.bIsNullOrEmpty())
			{
				return gbCopyDatabase(ToolFunctions.sServer, sDataBaseName, ToolFunctions.sServer, sTemplateName, oAppInstance.sName);
			}
			return gbCopyDatabase(ToolFunctions.sServer, sDataBaseName, sTemplateServer, sTemplateName, oAppInstance.sName);
		}
		/// <summary>
		/// Overload without a demo user; forwards every argument and passes null.
		/// </summary>
		public static bool gbCreateDatabase(AppInstance oAppInstance, string sDataBaseName, string sDatabaseDesc, FastString ofsScriptCreate = null, FastString ofsScriptData = null, wfEnumAdminDatabaseTypes AdminDatabaseType = wfEnumAdminDatabaseTypes.wfDatabaseTypeNone, string sSqlServerPath = "", bool bOverwrite = false, int nMaxUserCount = 0, int nUserCount1 = 0, int nUserCount3 = 0, int nUserCount5 = 0, int nUserCount10 = 0, int nPackageID = 0)
		{
			return ToolFunctions.gbCreateDatabase(oAppInstance, sDataBaseName, sDatabaseDesc, ofsScriptCreate, ofsScriptData, AdminDatabaseType, sSqlServerPath, bOverwrite, nMaxUserCount, nUserCount1, nUserCount3, nUserCount5, nUserCount10, nPackageID, null);
		}
		/// <summary>
		/// Creates sDataBaseName on sServer and fills it. When no create script is passed and a
		/// database type is given, the script comes from the system database constants NewDBScript
		/// (required) and SPScript (optional); otherwise the passed script is used. Returns false
		/// when the connection, existence or type checks fail; otherwise it returns the result of
		/// the last script run, where the data script's result replaces the create script's.
		/// Exceptions are logged and return false.
		/// </summary>
		public static bool gbCreateDatabase(AppInstance oAppInstance, string sDataBaseName, string sDatabaseDesc, FastString ofsScriptCreate, FastString ofsScriptData, wfEnumAdminDatabaseTypes AdminDatabaseType, string sSqlServerPath, bool bOverwrite, int nMaxUserCount, int nUserCount1, int nUserCount3, int nUserCount5, int nUserCount10, int nPackageID, DemoUser oDemoUser)
		{
			bool result;
			try
			{
				bool bResult;
				string sCreateSQL = "CREATE DATABASE " + sDataBaseName;
				// Without sSqlServerPath, SQL Server places the data and log files in its default
				// locations.
				if (sSqlServerPath.bIsNotNullOrEmpty())
				{
					sSqlServerPath = StringFunctions.Replace(sSqlServerPath, "/", "\\", true);
					// Forward slashes become backslashes and a trailing backslash is added when
					// missing. "D:/Data" for database Shop gives the files "D:\Data\Shop.mdf" and
					// "D:\Data\Shop.ldf", with logical names Shop_dat and Shop_log.
					sCreateSQL = sCreateSQL + " ON (NAME=" + (sDataBaseName + "_dat").gs2Sql() + ",FILENAME = " + (sSqlServerPath + ((StringFunctions.Right(sSqlServerPath, 1) == "\\") ? "" : "\\") + sDataBaseName + ".mdf").gs2Sql() + ") LOG ON (NAME=" + (sDataBaseName + "_log").gs2Sql() + ",FILENAME = " + (sSqlServerPath + ((StringFunctions.Right(sSqlServerPath, 1) == "\\") ? "" : "\\") + sDataBaseName + ".ldf").gs2Sql() + ")";
				}
				AdminInfo adminInfo = oAppInstance.oAdminInfo;
				Database oMasterDB = adminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oMasterDB.bConnect())
				{
					return false;
				}
				// An existing database is only replaced when bOverwrite is set; otherwise the
				// method returns before changing anything.
				if (ToolFunctions.gbCheckDBExists(adminInfo, sDataBaseName) && !bOverwrite)
				{
					return false;
				}
				// This branch needs the system database, because both scripts are read from its
				// tsSysConstants table.
				if (ofsScriptCreate == null && AdminDatabaseType != wfEnumAdminDatabaseTypes.wfDatabaseTypeNone)
				{
					if (!ToolFunctions.gbCheckDBExists(adminInfo, oAppInstance.oSystemDB.sDBName))
					{
						return false;
					}
					string sSQL = "Use " + oAppInstance.oSystemDB.sDBName;
					oMasterDB.lExecute(sSQL);
					sSQL = "SELECT ConstantValue FROM tsSysConstants WHERE ConstantName='NewDBScript'";
					Recordset oRecordset = oMasterDB.rsOpenRecordset(sSQL);
					// Without a NewDBScript row the database cannot be built, so the method
					// returns false before anything is dropped or created.
					if (oRecordset.EOF)
					{
						return false;
					}
					ofsScriptCreate = new FastString();
					ofsScriptCreate.bAppend(oRecordset.get_Item("ConstantValue").sValue);
					oRecordset.Close();
					// The stored-procedure script is optional. It is appended after a line break
					// so that it is split and run together with the create script.
					sSQL = "SELECT ConstantValue FROM tsSysConstants WHERE ConstantName='SPScript'";
					oRecordset = oMasterDB.rsOpenRecordset(sSQL);
					if (!oRecordset.EOF)
					{
						ofsScriptCreate.bAppend(StringFunctions.vbCrLf());
						ofsScriptCreate.bAppend(oRecordset.get_Item("ConstantValue").sValue);
						oRecordset.Close();
					}
					// At this point an existing database means bOverwrite was set, so it is forced
					// into single-user mode and dropped before being created again.
					if (ToolFunctions.gbCheckDBExists(adminInfo, sDataBaseName))
					{
						if (!bOverwrite)
						{
							return false;
						}
						sSQL = "ALTER DATABASE " + sDataBaseName + " SET SINGLE_USER    WITH ROLLBACK IMMEDIATE";
						oMasterDB.lExecute(sSQL);
						sSQL = "DROP DATABASE " + sDataBaseName;
						oMasterDB.lExecute(sSQL);
					}
					oMasterDB.lExecute(sCreateSQL);
					switch (AdminDatabaseType)
					{
					// User databases also need the global database, because gbRegDatabase writes
					// the registration rows there.
					case wfEnumAdminDatabaseTypes.wfDatabaseTypeUser:
					{
						if (!ToolFunctions.gbCheckDBExists(adminInfo, oAppInstance.oGlobalDB.sDBName))
						{
							return false;
						}
						bResult = ToolFunctions.gbExecuteDBScript(adminInfo, sDataBaseName, ref ofsScriptCreate);
						if (ofsScriptData != null)
						{
							bResult = ToolFunctions.gbExecuteDBScript(adminInfo, sDataBaseName, ref ofsScriptData);
						}
						// Registers the new database in tsDatabases without user initials, passing
						// on the user counts, the package ID and the demo user.
						ToolFunctions.gbRegDatabase(oAppInstance, sDataBaseName, sDatabaseDesc, "", nMaxUserCount, nUserCount1, nUserCount3, nUserCount5, nUserCount10, nPackageID, oDemoUser);
						break;
					}
					case wfEnumAdminDatabaseTypes.wfDatabaseTypeTemplate:
					{
						bResult = ToolFunctions.gbExecuteDBScript(adminInfo, sDataBaseName, ref ofsScriptCreate);
						if (ofsScriptData != null)
						{
							bResult = ToolFunctions.gbExecuteDBScript(adminInfo, sDataBaseName, ref ofsScriptData);
						}
						break;
					}
					// Document databases stay empty: only CREATE DATABASE runs.
					case wfEnumAdminDatabaseTypes.wfDatabaseTypeDocuments:
						bResult = true;
						break;
					default:
						return false;
					}
				}
				else
				{
					// Supplied-script path: the same drop-and-recreate rule as above, then the
					// create script and the optional data script run in that order. With type None
					// and no script, gbExecuteDBScript receives null and returns false.
					if (ToolFunctions.gbCheckDBExists(adminInfo, sDataBaseName))
					{
						if (!bOverwrite)
						{
							return false;
						}
						string sSQL = "ALTER DATABASE " + sDataBaseName + " SET SINGLE_USER    WITH ROLLBACK IMMEDIATE";
						oMasterDB.lExecute(sSQL);
						sSQL = "DROP DATABASE " + sDataBaseName;
						oMasterDB.lExecute(sSQL);
					}
					oMasterDB.lExecute(sCreateSQL);
					bResult = ToolFunctions.gbExecuteDBScript(adminInfo, sDataBaseName, ref ofsScriptCreate);
					if (ofsScriptData != null)
					{
						bResult = ToolFunctions.gbExecuteDBScript(adminInfo, sDataBaseName, ref ofsScriptData);
					}
				}
				oMasterDB.bCloseConnection();
				result = bResult;
			}
			catch (Exception e)
			{
				oAppInstance.oAdminInfo.LogSysEvent("Error in gbCreateDatabase:" + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Splits a script into commands at each occurrence of "GO" followed by CR LF that lies
		/// outside single quotes. Each command found is the text before the GO, and the scan then
		/// starts again at the beginning of the remaining text. When the scan reaches the last four
		/// characters, the remaining text minus those four characters becomes the final command.
		/// The script is therefore expected to end with "GO" and a line break, as the scripts from
		/// gfsGetInsertFromDataBase do. An empty script gives an empty collection.
		/// </summary>
		public static Collection gcsGetSqlCommands(AdminInfo oAdminInfo, FastString ofsScript)
		{
			int lPos = 0;
			Collection colCommands = new Collection();
			string sScript = ofsScript.sString;
			int lLength = sScript.Length;
			int lInQuote = 0;
			while (lPos != lLength)
			{
				// A quote toggles lInQuote. SQL's doubled quote '' toggles twice and leaves the
				// state unchanged, so escaped quotes inside string literals keep the scan inside
				// the literal.
				if (sScript[lPos] == '\'')
				{
					if (lInQuote == 1)
					{
						lInQuote = 0;
					}
					else if (lInQuote == 0)
					{
						lInQuote = 1;
					}
				}
				else if (lPos < lLength - 4)
				{
					// Mid is 1-based, so position lPos + 1 reads the four characters that start at
					// index lPos: "GO" plus CR LF.
					if (StringFunctions.Mid(sScript, lPos + 1, 4) == "GO" + StringFunctions.vbCrLf() && lInQuote == 0)
					{
						colCommands.Add(StringFunctions.Mid(sScript, 1, lPos), "", -1, -1);
						sScript = StringFunctions.Mid(sScript, lPos + 4);
						// lPos becomes -1 so the increment below restarts the scan at index 0 of
						// the shortened text. The quote state is already 0, because a split only
						// happens outside quotes.
						lPos = -1;
						lLength = sScript.Length;
					}
				}
				else
				{
					// Tail case: everything except the last four characters becomes the final
					// command, and lPos is set so the loop ends after the increment.
					colCommands.Add(StringFunctions.Mid(sScript, 1, lLength - 4), "", -1, -1);
					lPos = lLength - 1;
				}
				lPos++;
			}
			return colCommands;
		}
		/// <summary>
		/// Returns true when master's sysdatabases on sServer has a row with this name. A failed
		/// connection also returns false, so false does not prove the database is absent. The
		/// connection is left switched to master.
		/// </summary>
		public static bool gbCheckDBExists(AdminInfo oAdminInfo, string sDataBaseName)
		{
			Database oMasterDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
			if (!oMasterDB.bConnect())
			{
				return false;
			}
			string sSQL = "USE Master";
			oMasterDB.lExecute(sSQL);
			sSQL = "SELECT * FROM sysdatabases WHERE Name=" + sDataBaseName.gs2Sql();
			Recordset oRecordset = oMasterDB.rsOpenRecordset(sSQL);
			if (oRecordset.RecordCount == 0)
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Overload without a demo user; forwards all arguments and passes null.
		/// </summary>
		public static bool gbRegDatabase(AppInstance oAppInstance, string sDataBaseName, string sDatabaseDesc = "", string sUserInitials = "", int nMaxUserCount = 0, int nUserCount1 = 0, int nUserCount3 = 0, int nUserCount5 = 0, int nUserCount10 = 0, int nPackageID = 0)
		{
			return ToolFunctions.gbRegDatabase(oAppInstance, sDataBaseName, sDatabaseDesc, sUserInitials, nMaxUserCount, nUserCount1, nUserCount3, nUserCount5, nUserCount10, nPackageID, null);
		}
		/// <summary>
		/// Records sDataBaseName in the global tsDatabases table with its user counts, package and
		/// edition, and optionally links a user. It then seeds tsSaaSPackages and tsRecordIDs
		/// inside the new database and, when the global setting asks for it, creates a dedicated
		/// SQL login for it. Returns false when the master, global or system connection fails, or
		/// on any exception, which is logged. Rows already written stay in place.
		/// </summary>
		public static bool gbRegDatabase(AppInstance oAppInstance, string sDataBaseName, string sDatabaseDesc, string sUserInitials, int nMaxUserCount, int nUserCount1, int nUserCount3, int nUserCount5, int nUserCount10, int nPackageID, DemoUser oDemoUser)
		{
			bool result;
			AdminInfo adminInfo = oAppInstance.oAdminInfo;
			try
			{
				Database oMasterDB = adminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oMasterDB.bConnect())
				{
					return false;
				}
				// The global and system connections are needed as well: registration rows go to
				// the global database, and block prices come from the system database.
				if (!oAppInstance.oGlobalDB.bConnect())
				{
					return false;
				}
				if (!oAppInstance.oSystemDB.bConnect())
				{
					return false;
				}
				// An empty description falls back to the database name.
				if (sDatabaseDesc.bIsNullOrEmpty())
				{
					sDatabaseDesc = sDataBaseName;
				}
				string sSQL;
				// Delete-then-insert makes a repeated registration replace the old row instead of
				// adding a duplicate.
				sSQL = "DELETE tsDatabases WHERE DatabaseName=" + gsStr2Sql(sDataBaseName);
				oAppInstance.oGlobalDB.lExecute(sSQL);
				DateTime dValidUntil = DateTime.MinValue;
				// Packages 10 and 11 are valid for three months from today. Every other package
				// keeps DateTime.MinValue as ValidUntil.
				if (nPackageID == 10)
				{
					dValidUntil = DataTypeFunctions.DateAdd("m", 3.0, DateTime.Today);
				}
				else if (nPackageID == 11)
				{
					dValidUntil = DataTypeFunctions.DateAdd("m", 3.0, DateTime.Today);
				}
				string sEdition = "";
				// Package IDs above 20 with a demo user take their edition from the demo user. All
				// others use the fixed table in gsDetermineEdition.
				if (nPackageID > 20 && oDemoUser != null)
				{
					sEdition = oDemoUser.msGetEdition();
				}
				else
				{
					sEdition = ToolFunctions.gsDetermineEdition(nPackageID);
				}
				// DatabaseName and DBName both receive sDataBaseName, and ServerName is the
				// current sServer.
				sSQL = "INSERT INTO tsDatabases (DatabaseName, ServerName,DBName,DatabaseDesc,MaxUserCount,UserCount1,UserCount3,UserCount5,UserCount10,PackageID,Edition,ValidUntil) VALUES (" + gsStr2Sql(sDataBaseName) + "," + gsStr2Sql(ToolFunctions.sServer) + "," + gsStr2Sql(sDataBaseName) + "," + gsStr2Sql(sDatabaseDesc) + "," + nMaxUserCount + "," + nUserCount1 + "," + nUserCount3 + "," + nUserCount5 + "," + nUserCount10 + "," + nPackageID + "," + gsStr2Sql(sEdition) + "," + gsDate2Sql(dValidUntil) + ")";
				oAppInstance.oGlobalDB.lExecute(sSQL);
				if (sUserInitials.bIsNotNullOrEmpty())
				{
					gbRegDatabaseUser(oAppInstance, sDataBaseName, sUserInitials);
				}
				int lPackageID = nPackageID;
				int lRecordID = 1;
				// From here the master connection works inside the new database, so the package
				// rows below and the later CREATE USER go there.
				sSQL = "USE " + sDataBaseName;
				oMasterDB.lExecute(sSQL);
				if (lPackageID > 20)
				{
					if (oDemoUser != null)
					{
						// Demo users get one row for each package 21 to 27 whose Count<ID>
						// property is positive, priced by DemoUser.gcCalcSinglePrice. Example:
						// Count21 = 2 and Count23 = 1 give RecordIDs 1 and 2, and tsRecordIDs
						// receives 3, one past the last ID used.
						for (int lPackage = 21; lPackage < 28; lPackage++)
						{
							int lUserCount = oDemoUser.oMember.get_lProp("Count" + lPackage, 0);
							if (lUserCount > 0)
							{
								decimal cPrice = DemoUser.gcCalcSinglePrice(lPackage, lUserCount);
								sSQL = "INSERT INTO tsSaaSPackages(RecordID,PackageID,UserCount,Price,InActive) VALUES(" + lRecordID + "," + lPackage + "," + lUserCount + "," + Str(cPrice) + ",0)";
								oMasterDB.lExecute(sSQL);
								lRecordID++;
							}
						}
						sSQL = "INSERT INTO tsRecordIDs(TableName,MaxRecordID) VALUES('tsSaaSPackages'," + lRecordID + ")";
						oMasterDB.lExecute(sSQL);
					}
					else
					{
						// Without a demo user, a package above 20 gets a single row for
						// nUserCount1 users, and RecordID 1 is also stored as the maximum.
						decimal cPrice = DemoUser.gcCalcSinglePrice(lPackageID, nUserCount1);
						sSQL = "INSERT INTO tsSaaSPackages(RecordID,PackageID,UserCount,Price,InActive) VALUES(" + lRecordID + "," + lPackageID + "," + nUserCount1 + "," + Str(cPrice) + ",0)";
						oMasterDB.lExecute(sSQL);
						sSQL = "INSERT INTO tsRecordIDs(TableName,MaxRecordID) VALUES('tsSaaSPackages'," + lRecordID + ")";
						oMasterDB.lExecute(sSQL);
					}
				}
				else
				{
					// Packages up to 20 get one row per purchased block, with UserCount 1, 3 or 5.
					// The price comes from the system database's tsSaasPackages column Price,
					// Price3 or Price5 for this package, and is 0 when that package row is
					// missing. RecordID keeps counting across the three loops.
					for (int i = 1; i <= nUserCount1; i++)
					{
						int lCount = 1;
						decimal cPrice = default(decimal);
						Recordset oPrice = oAppInstance.oSystemDB.rsOpenRecordset("SELECT Price FROM tsSaasPackages WHERE PackageID=" + lPackageID);
						if (!oPrice.EOF)
						{
							cPrice = oPrice.get_Item(0).cValue;
						}
						sSQL = "INSERT INTO tsSaaSPackages(RecordID,PackageID,UserCount,Price,InActive) VALUES(" + lRecordID + "," + lPackageID + "," + lCount + "," + Str(cPrice) + ",0)";
						oMasterDB.lExecute(sSQL);
						sSQL = "INSERT INTO tsRecordIDs(TableName,MaxRecordID) VALUES('tsSaaSPackages'," + lRecordID + ")";
						oMasterDB.lExecute(sSQL);
						lRecordID++;
					}
					for (int i = 1; i <= nUserCount3; i++)
					{
						int lCount = 3;
						decimal cPrice = default(decimal);
						Recordset oPrice = oAppInstance.oSystemDB.rsOpenRecordset("SELECT Price3 FROM tsSaasPackages WHERE PackageID=" + lPackageID);
						if (!oPrice.EOF)
						{
							cPrice = oPrice.get_Item(0).cValue;
						}
						sSQL = "INSERT INTO tsSaaSPackages(RecordID,PackageID,UserCount,Price,InActive) VALUES(" + lRecordID + "," + lPackageID + "," + lCount + "," + Str(cPrice) + ",0)";
						oMasterDB.lExecute(sSQL);
						sSQL = "INSERT INTO tsRecordIDs(TableName,MaxRecordID) VALUES('tsSaaSPackages'," + lRecordID + ")";
						oMasterDB.lExecute(sSQL);
						lRecordID++;
					}
					for (int i = 1; i <= nUserCount5; i++)
					{
						int lCount = 5;
						decimal cPrice = default(decimal);
						Recordset oPrice = oAppInstance.oSystemDB.rsOpenRecordset("SELECT Price5 FROM tsSaasPackages WHERE PackageID=" + lPackageID);
						if (!oPrice.EOF)
						{
							cPrice = oPrice.get_Item(0).cValue;
						}
						sSQL = "INSERT INTO tsSaaSPackages(RecordID,PackageID,UserCount,Price,InActive) VALUES(" + lRecordID + "," + lPackageID + "," + lCount + "," + Str(cPrice) + ",0)";
						oMasterDB.lExecute(sSQL);
						sSQL = "INSERT INTO tsRecordIDs(TableName,MaxRecordID) VALUES('tsSaaSPackages'," + lRecordID + ")";
						oMasterDB.lExecute(sSQL);
						lRecordID++;
					}
				}
				bool bAutoDBUser = false;
				// The global setting SaasCreateDatabaseAutoDBUser turns on creating a login and a
				// database user for this database. A missing row leaves it off.
				Recordset oSetting = oAppInstance.oGlobalDB.rsOpenRecordset("SELECT SettingValue FROM tsSettings WHERE Setting='SaasCreateDatabaseAutoDBUser'");
				if (!oSetting.EOF)
				{
					bAutoDBUser = oSetting.get_Item(0).bValue;
				}
				if (bAutoDBUser)
				{
					// The login name is a prefix plus a new GUID with every '-' turned into '_',
					// so it is a plain identifier that needs no brackets. The password is a second
					// GUID.
					string sLogin = "MF-" + Guid.NewGuid();
					sLogin = sLogin.Replace("-", "_");
					string sPassword = Guid.NewGuid().ToString();
					sSQL = "CREATE LOGIN " + sLogin + " WITH Password=" + sPassword.gs2Sql();
					oMasterDB.lExecute(sSQL);
					// CREATE USER runs in the new database because of the earlier USE, and the
					// role memberships and the EXECUTE grant below apply there too.
					sSQL = "CREATE USER " + sLogin + " FOR LOGIN " + sLogin;
					oMasterDB.lExecute(sSQL);
					sSQL = "ALTER ROLE db_datareader ADD MEMBER " + sLogin;
					oMasterDB.lExecute(sSQL);
					sSQL = "ALTER ROLE db_datawriter ADD MEMBER " + sLogin;
					oMasterDB.lExecute(sSQL);
					sSQL = "ALTER ROLE db_ddladmin ADD MEMBER " + sLogin;
					oMasterDB.lExecute(sSQL);
					sSQL = "ALTER ROLE db_backupoperator ADD MEMBER " + sLogin;
					oMasterDB.lExecute(sSQL);
					sSQL = "GRANT EXECUTE TO " + sLogin;
					oMasterDB.lExecute(sSQL);
					string sKey = "<DB_ACCESS_KEY>";
					// Login and password are joined with the separator $;$, encrypted with
					// gsXMLEncrypt using sKey, and stored as DBAccessKey on this database's
					// tsDatabases row.
					string sAccessKey = sLogin + "$;$" + sPassword;
					sAccessKey = XmlFunctions.gsXMLEncrypt(sAccessKey, sKey, false);
					sSQL = "UPDATE tsDatabases SET DBAccessKey=" + sAccessKey.gs2Sql() + " WHERE DatabaseName=" + sDataBaseName.gs2Sql();
					oAppInstance.oGlobalDB.lExecute(sSQL);
				}
				result = true;
			}
			catch (Exception e)
			{
				adminInfo.LogSysEvent("Error in gbRegDatabase:" + e.Message);
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Removes the tsDatabases row and then every user link for the database. The link removal
		/// goes through gbDeRegDatabaseUser, which does nothing when the database no longer exists
		/// on the server. It must therefore run before the database is dropped if tsUserDatabases
		/// is to be cleared as well.
		/// </summary>
		public static bool gbDeRegDatabase(AppInstance oAppInstance, string sDataBaseName)
		{
			bool result;
			AdminInfo adminInfo = oAppInstance.oAdminInfo;
			try
			{
				if (!oAppInstance.oGlobalDB.bConnect())
				{
					result = false;
				}
				else
				{
					string sSQL = "DELETE tsDatabases WHERE DatabaseName=" + sDataBaseName.gs2Sql();
					oAppInstance.oGlobalDB.lExecute(sSQL);
					ToolFunctions.gbDeRegDatabaseUser(oAppInstance, sDataBaseName);
					result = true;
				}
			}
			catch (Exception e)
			{
				adminInfo.LogSysEvent("Error in gbDeRegDatabase:" + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Links one user to the database in the global tsUserDatabases table. The database must
		/// exist on sServer. Delete-then-insert keeps at most one row per user and database.
		/// </summary>
		public static bool gbRegDatabaseUser(AppInstance oAppInstance, string sDataBaseName, string sUserInitials = "SY001")
		{
			bool result;
			AdminInfo adminInfo = oAppInstance.oAdminInfo;
			try
			{
				Database oMasterDB = adminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oMasterDB.bConnect())
				{
					result = false;
				}
				else if (!oAppInstance.oGlobalDB.bConnect())
				{
					result = false;
				}
				else if (!ToolFunctions.gbCheckDBExists(adminInfo, sDataBaseName))
				{
					result = false;
				}
				else
				{
					string sSQL = "DELETE tsUserDatabases WHERE DatabaseName=" + sDataBaseName.gs2Sql() + " AND UserID=" + sUserInitials.gs2Sql();
					oAppInstance.oGlobalDB.lExecute(sSQL);
					sSQL = "INSERT INTO tsUserDatabases (UserID,DatabaseName) VALUES (" + sUserInitials.gs2Sql() + "," + sDataBaseName.gs2Sql() + " )";
					oAppInstance.oGlobalDB.lExecute(sSQL);
					result = true;
				}
			}
			catch (Exception e)
			{
				adminInfo.LogSysEvent("Error in gbRegDatabaseUser:" + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Deletes user links for the database from tsUserDatabases: only the given user's link, or
		/// every link when sUserInitials is empty. Returns false without deleting when the database
		/// does not exist on sServer.
		/// </summary>
		public static bool gbDeRegDatabaseUser(AppInstance oAppInstance, string sDataBaseName, string sUserInitials = "")
		{
			bool result;
			AdminInfo adminInfo = oAppInstance.oAdminInfo;
			try
			{
				Database oMasterDB = adminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oMasterDB.bConnect())
				{
					result = false;
				}
				else if (!oAppInstance.oGlobalDB.bConnect())
				{
					result = false;
				}
				else if (!ToolFunctions.gbCheckDBExists(adminInfo, sDataBaseName))
				{
					result = false;
				}
				else
				{
					string sSQL = "DELETE tsUserDatabases WHERE DatabaseName=" + sDataBaseName.gs2Sql();
					if (sUserInitials.bIsNotNullOrEmpty())
					{
						sSQL = sSQL + " AND UserID=" + sUserInitials.gs2Sql();
					}
					oAppInstance.oGlobalDB.lExecute(sSQL);
					result = true;
				}
			}
			catch (Exception e)
			{
				adminInfo.LogSysEvent("Error in gbDeRegDatabaseUser:" + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Applies versioned update scripts stored in the system database's tsDBversions to
		/// oDataBase, and records each applied version in the target's own tsDBversions. It picks
		/// either all updates of the database's data source that the target has not recorded yet,
		/// or the IDs in sVersionIDList, run in VersionIndex order. Each script runs through
		/// gbExecuteDBScript, and the version is recorded only when that returns true. Returns
		/// false on an empty ID list or an exception; a failure while recording a version is logged
		/// and skipped.
		/// </summary>
		public static bool gbExecuteUpdates(Database oDataBase, bool bExecAllUpdates = false, string sVersionIDList = "", bool bIgnoreErrors = true)
		{
			string sVersionIDs = "";
			FastString ofsScript = new FastString();
			int lDataSource = 0;
			AdminInfo oAdminInfo = oDataBase.oAppInstance.oAdminInfo;
			bool result;
			try
			{
				Database oDB = oDataBase;
				oDB.bConnect();
				// DataSource codes in tsDBversions are 1 for system, 2 for user and 3 for global
				// databases; any other type leaves 0.
				switch (oDataBase.lDatabaseType)
				{
				case wfEnumAdminDatabaseTypes.wfDatabaseTypeSystem:
					lDataSource = 1;
					break;
				case wfEnumAdminDatabaseTypes.wfDatabaseTypeUser:
					lDataSource = 2;
					break;
				case wfEnumAdminDatabaseTypes.wfDatabaseTypeGlobal:
					lDataSource = 3;
					break;
				}
				string sSQL;
				Recordset oRecordset;
				if (bExecAllUpdates)
				{
					// $1$ and $2$ stand for the system and target database names, and
					// database..table uses the default schema. $3$ stands for the optional
					// collation clause.
					sSQL = " SELECT VersionIndex,VersionID,VersionDesc,VersionDate,UpDateCommand FROM $1$..tsDBversions as t1  WHERE  NOT EXISTS (SELECT VersionID FROM $2$..tsDBversions WHERE VersionID $3$ = t1.VersionID $3$ )  AND DataSource=" + gsCStr(lDataSource);
					sSQL = StringFunctions.Replace(sSQL, "$1$", oDataBase.oAppInstance.oSystemDB.sDBName, true);
					sSQL = StringFunctions.Replace(sSQL, "$2$", oDataBase.sDBName, true);
					oRecordset = oDB.rsOpenRecordset("SELECT @@Version");
					// When the @@Version text contains " 8.0", both sides of the comparison get a
					// case-sensitive collation. For every other server the next replace removes
					// the placeholder.
					if (!oRecordset.EOF && oRecordset.get_Item(0).sValue.IndexOf(" 8.0") > 0)
					{
						sSQL = StringFunctions.Replace(sSQL, "$3$", "COLLATE Latin1_General_cs_as", true);
					}
					sSQL = StringFunctions.Replace(sSQL, "$3$", "", true);
				}
				else
				{
					// Without bExecAllUpdates, an empty ID list returns false before anything
					// runs.
					if (!sVersionIDList.bIsNotNullOrEmpty())
					{
						return false;
					}
					// Semicolons and commas both separate IDs. Each ID goes through gs2Sql and the
					// results are joined with commas, so "A;B" becomes two quoted values for the
					// IN list.
					sVersionIDList = StringFunctions.Replace(sVersionIDList, ";", ",", true);
					string[] asVersionIDs = StringFunctions.Split(sVersionIDList, ",");
					foreach (string sVersionID in asVersionIDs)
					{
						if (sVersionIDs.bIsNotNullOrEmpty())
						{
							sVersionIDs += ",";
						}
						sVersionIDs += sVersionID.gs2Sql();
					}
					sSQL = " SELECT VersionIndex,VersionID,VersionDesc,UpDateCommand FROM $1$..tsDBversions  WHERE VersionID IN ( " + sVersionIDs + ")    AND DataSource=" + gsCStr(lDataSource) + " ORDER BY VersionIndex";
					sSQL = StringFunctions.Replace(sSQL, "$1$", oDataBase.oAppInstance.oSystemDB.sDBName, true);
				}
				oRecordset = oDB.rsOpenRecordset(sSQL);
				while (!oRecordset.EOF)
				{
					// The buffer is cleared and refilled for each row, so every update script runs
					// on its own.
					ofsScript.bClear();
					ofsScript.bAppend(oRecordset.get_Item("UpdateCommand").sValue);
					if (ToolFunctions.gbExecuteDBScript(oAdminInfo, oDataBase.sDBName, ref ofsScript, bIgnoreErrors))
					{
						try
						{
							// Delete-then-insert leaves one row per VersionID in the target, with
							// UpdateState 2 and today's date.
							sSQL = " DELETE $1$..tsDBVersions WHERE VersionID=" + oRecordset.get_Item("VersionID").sValue.gs2Sql() + "  INSERT INTO $1$..tsDBVersions (VersionID,UpdateState,UpdateDate)  VALUES (" + oRecordset.get_Item("VersionID").sValue.gs2Sql() + ",2," + gsDateTime2Sql(DateTime.Today.ToString()) + ")";
							sSQL = StringFunctions.Replace(sSQL, "$1$", oDataBase.sDBName, true);
							oDB.lExecute(sSQL);
						}
						catch (Exception e)
						{
							oAdminInfo.LogSysEvent("Error in gExecuteUpdates, creating dbVersion entry:" + e.Message);
						}
					}
					oRecordset.MoveNext();
				}
				result = true;
			}
			catch (Exception e2)
			{
				oAdminInfo.LogSysEvent("Error in gbExecuteUpdates:" + e2.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Forces the database into single-user mode and drops it. Returns false when the
		/// connection fails or the database does not exist; errors are logged and also return
		/// false.
		/// </summary>
		public static bool gbDropDatabase(AdminInfo oAdminInfo, string sDataBaseName)
		{
			bool result;
			try
			{
				Database oMasterDB = oAdminInfo.oMasterDB(ToolFunctions.sServer);
				if (!oMasterDB.bConnect())
				{
					result = false;
				}
				else if (gbCheckDBExists(oAdminInfo, sDataBaseName))
				{
					string sSQL = "ALTER DATABASE " + sDataBaseName + " SET SINGLE_USER    WITH ROLLBACK IMMEDIATE";
					oMasterDB.lExecute(sSQL);
					sSQL = "DROP DATABASE " + sDataBaseName;
					oMasterDB.lExecute(sSQL);
					result = true;
				}
				else
				{
					result = false;
				}
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Error in gbDropDatabase:" + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Collects user tables into colTables, keyed by name, so that each table comes after every
		/// table it references through a foreign key. With an empty sStartTable it walks all user
		/// tables of sDatabaseName in alphabetical order. With a table name it first recurses into
		/// the tables that table references, then adds the name itself, and skips names already
		/// collected. The dtproperties table is left out of both listings.
		/// </summary>
		private static bool mbGetTables(Database oDatabase, string sDatabaseName, string sStartTable, Collection colTables)
		{
			if (sStartTable.bIsNullOrEmpty())
			{
				// xtype 'U' selects user tables in the sysobjects catalog. $1$ becomes
				// "<db>.dbo.", so the query can read another database's catalog.
				string sSQL = "SELECT name FROM $1$sysobjects WHERE xtype='U' ORDER BY name";
				sSQL = StringFunctions.Replace(sSQL, "$1$", sDatabaseName + ".dbo.", true);
				Recordset oRecordset = oDatabase.rsOpenRecordset(sSQL);
				while (!oRecordset.EOF)
				{
					if (StringFunctions.LCase(oRecordset.get_Item(0).sValue) != "dtproperties")
					{
						ToolFunctions.mbGetTables(oDatabase, sDatabaseName, oRecordset.get_Item(0).sValue, colTables);
					}
					oRecordset.MoveNext();
				}
				oRecordset.Close();
				return true;
			}
			string sExisting = "";
			try
			{
				// A lookup by a missing key throws, and the empty catch turns that into "not
				// collected yet".
				sExisting = gsCStr(colTables[sStartTable]);
			}
			catch
			{
			}
			if (sExisting == sStartTable)
			{
				return true;
			}
			// sysreferences links the referencing table (fkeyid) to the referenced table (rkeyid),
			// so the query returns the names of the tables this one points to.
			string sRefSQL = "SELECT o2.name FROM $1$sysreferences  INNER JOIN $1$sysobjects o1 ON fkeyid=o1.id  INNER JOIN $1$sysobjects o2 on rkeyid=o2.id  WHERE o1.name=" + sStartTable.gs2Sql() + " ORDER BY o2.name ";
			sRefSQL = StringFunctions.Replace(sRefSQL, "$1$", sDatabaseName + ".dbo.", true);
			Recordset oReferences = oDatabase.rsOpenRecordset(sRefSQL);
			while (!oReferences.EOF)
			{
				if (StringFunctions.LCase(oReferences.get_Item(0).sValue) != "dtproperties")
				{
					ToolFunctions.mbGetTables(oDatabase, sDatabaseName, oReferences.get_Item(0).sValue, colTables);
				}
				oReferences.MoveNext();
			}
			oReferences.Close();
			try
			{
				// Adding after the recursion gives post-order: with Orders referencing Customers,
				// Customers is added first. The catch ignores a duplicate key.
				colTables.Add(sStartTable, sStartTable, -1, -1);
			}
			catch
			{
			}
			return true;
		}
		/// <summary>
		/// Maps a package ID to the edition string stored in tsDatabases and tsUserEditions. IDs 1
		/// and 12 share one entry, as do 2 and 10. Any unlisted ID, including 0, gets the default
		/// list.
		/// </summary>
		public static string gsDetermineEdition(int lPackageID)
		{
			string result = "";
			switch (lPackageID)
			{
			case 1:
			case 12:
				result = "CRM7";
				break;
			case 2:
				result = "CRM7,WWS145,MIS5";
				break;
			case 3:
				result = "CRM7,WWS145,ECO3,MIS5";
				break;
			case 4:
				result = "CRM7,WWS145,ECO3,MIS5,PPS15";
				break;
			case 10:
				result = "CRM7,WWS145,MIS5";
				break;
			case 11:
				result = "CRM7,WWS145,MIS5,FMS1";
				break;
			case 21:
				result = "CRM7,MIS11";
				break;
			case 22:
				result = "WWS3071,CRM511,MIS511,FMS511";
				break;
			case 23:
				result = "WWS4095,CRM511,MIS511,FMS511,ECO31";
				break;
			case 24:
				result = "WWS8191,CRM511,MIS511,FMS511,ECO31,PPS7";
				break;
			default:
				result = "WWS8191,CRM511,PPS511,ECO511,CMS511,MIS511,HRM511,BAS511,FMS511,POS511";
				break;
			}
			return result;
		}
		/// <summary>
		/// Returns the display name of a package, or an empty string for unknown IDs.
		/// </summary>
		public static string gsGetPackageName(int lPackageID)
		{
			string result;
			if (lPackageID > 20)
			{
				// IDs above 20 are reduced by 20 first, so 22 gives the same name as 2.
				lPackageID -= 20;
			}
			switch (lPackageID)
			{
			case 1:
				result = "Team.ON!";
				break;
			case 2:
				result = "Business.ON!";
				break;
			case 3:
				result = "Global.ON!";
				break;
			case 4:
				result = "Factory.ON!";
				break;
			case 10:
			case 11:
				result = "dorrador.com - SaaS";
				break;
			case 12:
				result = "Team.ON! - kostenlos";
				break;
			default:
				result = "";
				break;
			}
			return result;
		}
		/// <summary>
		/// Reverse lookup from an edition string to a package name. The match is exact, including
		/// the order and case of the entries; anything else gives an empty string.
		/// </summary>
		public static string gsGetPackageName(string sEdition)
		{
			string result;
			switch (sEdition)
			{
			case "CRM503,BAS511":
				result = "Team.ON!";
				break;
			case "WWS8191,CRM511,MIS511,BAS511":
				result = "Business.ON!";
				break;
			case "WWS8191,CRM511,ECO511,CMS511,MIS511,BAS511":
				result = "Global.ON!";
				break;
			case "WWS8191,CRM511,PPS511,ECO511,CMS511,MIS511,BAS511":
				result = "Factory.ON!";
				break;
			case "WWS8191,CRM511,PPS511,ECO511,CMS511,MIS511,HRM511,BAS511,FMS511":
				result = "Business.World";
				break;
			case "WWS8191,CRM511,PPS511,ECO511,CMS511,MIS511,HRM511,BAS511,FMS511,POS511":
				result = "Business.World";
				break;
			default:
				result = "";
				break;
			}
			return result;
		}
		/// <summary>
		/// Formats the monthly total from mlGetPriceCalc as "&lt;n&gt; €". A total of 0 becomes
		/// "kostenlos" unless bShowValue asks for the "0,- €" form. Example: package 2 with one
		/// single-user block and two 3-user blocks gives 69 + 2 × 149 = 367, shown as "367 €".
		/// </summary>
		public static string gsGetPriceCalc(int lPackageID, int lCount1, int lCount3, int lCount5, int lCount10, bool bShowValue = false)
		{
			int lPrice = ToolFunctions.mlGetPriceCalc(lPackageID, lCount1, lCount3, lCount5, lCount10);
			if (lPrice == 0 && !bShowValue)
			{
				return "kostenlos";
			}
			if (lPrice == 0 & bShowValue)
			{
				return "0,- €";
			}
			return gsCStr(lPrice) + " €";
		}
		/// <summary>
		/// Sums block prices for a package: the number of 10-, 5-, 3- and 1-user blocks, each times
		/// that package's fixed price. Package 4 has no single-user price, and IDs other than 1 to
		/// 4 give 0. Example: package 1 with one 10-user block and two 3-user blocks gives 189 + 2
		/// × 59 = 307.
		/// </summary>
		private static int mlGetPriceCalc(int lPackageID, int lCount1, int lCount3, int lCount5, int lCount10)
		{
			int result = 0;
			switch (lPackageID)
			{
			case 1:
				result = lCount10 * 189 + lCount5 * 99 + lCount3 * 59 + lCount1 * 24;
				break;
			case 2:
				result = lCount10 * 449 + lCount5 * 249 + lCount3 * 149 + lCount1 * 69;
				break;
			case 3:
				result = lCount10 * 499 + lCount5 * 299 + lCount3 * 199 + lCount1 * 89;
				break;
			case 4:
				result = lCount10 * 799 + lCount5 * 449 + lCount3 * 299;
				break;
			}
			return result;
		}
		/// <summary>
		/// Price of one block for a package, with the euro sign appended.
		/// </summary>
		public static string gsGetPrice(int lPackageID, int lUserCount, bool bShowValue = false)
		{
			return ToolFunctions.msGetPrice(lPackageID, lUserCount, bShowValue, true);
		}
		/// <summary>
		/// Returns the price of one block of lUserCount users as text, using the same figures as
		/// mlGetPriceCalc. Block sizes a package does not offer give an empty string, for example
		/// package 4 with 1 user or any size other than 1, 3, 5 and 10. bAddCurrency appends " €".
		/// </summary>
		private static string msGetPrice(int lPackageID, int lUserCount, bool bShowValue = false, bool bAddCurrency = false)
		{
			string sPrice = "";
			string sCurrency = "";
			if (bAddCurrency)
			{
				sCurrency = " €";
			}
			switch (lPackageID)
			{
			case 1:
				switch (lUserCount)
				{
				case 1:
					sPrice = "24" + sCurrency;
					break;
				case 3:
					sPrice = "59" + sCurrency;
					break;
				case 5:
					sPrice = "99" + sCurrency;
					break;
				case 10:
					sPrice = "189" + sCurrency;
					break;
				default:
					sPrice = "";
					break;
				}
				break;
			case 2:
				switch (lUserCount)
				{
				case 1:
					sPrice = "69" + sCurrency;
					break;
				case 3:
					sPrice = "149" + sCurrency;
					break;
				case 5:
					sPrice = "249" + sCurrency;
					break;
				case 10:
					sPrice = "449" + sCurrency;
					break;
				default:
					sPrice = "";
					break;
				}
				break;
			case 3:
				switch (lUserCount)
				{
				case 1:
					sPrice = "89" + sCurrency;
					break;
				case 3:
					sPrice = "199" + sCurrency;
					break;
				case 5:
					sPrice = "299" + sCurrency;
					break;
				case 10:
					sPrice = "499" + sCurrency;
					break;
				default:
					sPrice = "";
					break;
				}
				break;
			case 4:
				switch (lUserCount)
				{
				case 3:
					sPrice = "299" + sCurrency;
					break;
				case 5:
					sPrice = "449" + sCurrency;
					break;
				case 10:
					sPrice = "799" + sCurrency;
					break;
				default:
					sPrice = "";
					break;
				}
				break;
			default:
				sPrice = "";
				break;
			}
			return sPrice;
		}
		/// <summary>
		/// Reduces text to ASCII letters and digits. German umlauts and ß are written as two-letter
		/// forms, and every other character, including spaces and punctuation, is dropped. Example:
		/// "Müller &amp; Söhne" becomes "MuellerSoehne".
		/// </summary>
		public static string sTrimALL(string sText)
		{
			string sResult = "";
			int lLast = sText.Length - 1;
			for (int i = 0; i <= lLast; i++)
			{
				// Character codes 65–90, 48–57 and 97–122 are A–Z, 0–9 and a–z.
				if (65 <= StringFunctions.Asc(sText[i]) && StringFunctions.Asc(sText[i]) <= 90)
				{
					sResult += sText[i];
					continue;
				}
				if (48 <= StringFunctions.Asc(sText[i]) && StringFunctions.Asc(sText[i]) <= 57)
				{
					sResult += sText[i];
					continue;
				}
				if (97 <= StringFunctions.Asc(sText[i]) && StringFunctions.Asc(sText[i]) <= 122)
				{
					sResult += sText[i];
					continue;
				}
				// Characters not listed in the switch, such as é or a space, fall through and are
				// dropped.
				switch (sText[i])
				{
				case 'Ä':
					sResult += "Ae";
					break;
				case 'Ö':
					sResult += "Oe";
					break;
				case 'Ü':
					sResult += "Ue";
					break;
				case 'ä':
					sResult += "ae";
					break;
				case 'ü':
					sResult += "ue";
					break;
				case 'ö':
					sResult += "oe";
					break;
				case 'ß':
					sResult += "ss";
					break;
				}
			}
			return sResult;
		}
		/// <summary>
		/// Same cleaning, then cut to at most lMaxlength characters: "Müller &amp; Söhne" with 8
		/// gives "MuellerS".
		/// </summary>
		public static string sTrimALL(string sText, int lMaxlength)
		{
			string sResult = ToolFunctions.sTrimALL(sText);
			if (sResult.Length > lMaxlength)
			{
				sResult = sResult.Substring(0, lMaxlength);
			}
			return sResult;
		}
		/// <summary>
		/// Writes the registering customer's data into the new user database. Company, address and
		/// contact fields go into tdGeneralProperties through mbSetProperty, the admin user goes
		/// into tsSecBaseData, and a tsSaaSPackageUsers row is added for that user if none exists.
		/// Errors are logged and return false; properties already written stay.
		/// </summary>
		public static bool gbSetProperties(AppInstance oAppInstance, string sDatabaseName, DatabaseUser oUser, bool bEnableWinAppAccess)
		{
			AdminInfo oAdminInfo = oAppInstance.oAdminInfo;
			bool result;
			try
			{
				// The database object is built by name for the user-database type on msServer
				// directly, not through AdminInfo.oMasterDB.
				Database oDatabase = new Database(oAdminInfo, wfEnumAdminDatabaseTypes.wfDatabaseTypeUser, sDatabaseName, ToolFunctions.msServer);
				oDatabase.bConnect();
				ToolFunctions.mbSetProperty(oDatabase, "DatabaseDesc", oUser.sCompany);
				ToolFunctions.mbSetProperty(oDatabase, "AddressLine", oUser.sCompany + ", " + oUser.sStreet + ", " + oUser.sPostalCode + " " + oUser.sCity);
				ToolFunctions.mbSetProperty(oDatabase, "Street", oUser.sStreet);
				// An empty country defaults to "DE".
				if (oUser.sCountry.bIsNotNullOrEmpty())
				{
					ToolFunctions.mbSetProperty(oDatabase, "Country", oUser.sCountry);
				}
				else
				{
					ToolFunctions.mbSetProperty(oDatabase, "Country", "DE");
				}
				ToolFunctions.mbSetProperty(oDatabase, "PostalCode", oUser.sPostalCode);
				ToolFunctions.mbSetProperty(oDatabase, "City", oUser.sCity);
				ToolFunctions.mbSetProperty(oDatabase, "EMail", oUser.sCompanyEmail);
				ToolFunctions.mbSetProperty(oDatabase, "ContactAddrTitle", oUser.sAddrTitle);
				ToolFunctions.mbSetProperty(oDatabase, "ContactFirstName", oUser.sFirstName);
				ToolFunctions.mbSetProperty(oDatabase, "ContactLastName", oUser.sLastName);
				ToolFunctions.mbSetProperty(oDatabase, "ContactPhoneNr", oUser.sUserPhone);
				ToolFunctions.mbSetProperty(oDatabase, "ContactMobilePhone", oUser.sUserMobile);
				ToolFunctions.mbSetProperty(oDatabase, "ContactEMail", oUser.sUserEmail);
				ToolFunctions.mbSetProperty(oDatabase, "Bank", oUser.sBank);
				ToolFunctions.mbSetProperty(oDatabase, "BankNumber", oUser.sBankNumber);
				ToolFunctions.mbSetProperty(oDatabase, "BankAccountNumber", oUser.sBankAccountNumber);
				ToolFunctions.mbSetProperty(oDatabase, "BankAccountOwner", oUser.sBankAccountOwner);
				ToolFunctions.mbSetProperty(oDatabase, "UserCount", gsCStr(oUser.lUserCount));
				ToolFunctions.mbSetProperty(oDatabase, "PackageID", gsCStr(oUser.lPackageID));
				// PackageIDNew starts equal to PackageID; bChangePackage later updates both on an
				// upgrade.
				ToolFunctions.mbSetProperty(oDatabase, "PackageIDNew", gsCStr(oUser.lPackageID));
				ToolFunctions.mbSetProperty(oDatabase, "HostingID", gsCStr(oUser.lHostingID));
				ToolFunctions.mbSetProperty(oDatabase, "AdminUser", gsCStr(oUser.sUserInitials));
				if (bEnableWinAppAccess)
				{
					// "-1" is written as the enabled value. The property is not written at all
					// when access is not enabled.
					ToolFunctions.mbSetProperty(oDatabase, "EnableWinAppAccess", "-1");
				}
				ToolFunctions.mbSetBaseData(oDatabase, gsCStr(oUser.sUserInitials));
				// The count check keeps a single tsSaaSPackageUsers row per user name when the
				// method runs more than once.
				string sSQL = "SELECT COUNT(*) AS MaxCount FROM tsSaaSPackageUsers WHERE UserName=" + oUser.sUserInitials.gs2Sql();
				Recordset oRecordset = oDatabase.rsOpenRecordset(sSQL);
				int lValue = oRecordset.get_Fields("MaxCount").lValue;
				oRecordset.Close();
				if (lValue == 0)
				{
					sSQL = "INSERT INTO tsSaaSPackageUsers(UserName, PackageID)VALUES(" + oUser.sUserInitials.gs2Sql() + ", " + oUser.lPackageID + ")";
					oDatabase.lExecute(sSQL);
				}
				oDatabase.bCloseConnection();
				result = true;
			}
			catch (Exception e)
			{
				oAdminInfo.LogSysEvent("Error in gbSetProperties:" + e.Message);
				result = false;
			}
			return result;
		}
		/// <summary>
		/// Overload that leaves the Windows application access property unwritten.
		/// </summary>
		public static bool gbSetProperties(AppInstance oAppInstance, string sDatabaseName, DatabaseUser oUser)
		{
			return ToolFunctions.gbSetProperties(oAppInstance, sDatabaseName, oUser, false);
		}
		/// <summary>
		/// Upserts the AdminUser entry in tsSecBaseData: it updates when a row exists and inserts
		/// otherwise.
		/// </summary>
		private static bool mbSetBaseData(Database oDatabase, string sUserInitials)
		{
			string sSQL = "SELECT COUNT(*) AS MaxCount FROM tsSecBaseData WHERE PropertyName='AdminUser'";
			Recordset oRecordset = oDatabase.rsOpenRecordset(sSQL);
			int lValue = oRecordset.get_Fields("MaxCount").lValue;
			oRecordset.Close();
			if (lValue > 0)
			{
				oDatabase.lExecute("UPDATE tsSecBaseData SET PropertyValue=" + gsStr2Sql(sUserInitials) + "WHERE PropertyName='AdminUser'");
			}
			else
			{
				oDatabase.lExecute("INSERT INTO tsSecBaseData (PropertyName,PropertyValue) VALUES('AdminUser'," + gsStr2Sql(sUserInitials) + ")");
			}
			return true;
		}
		/// <summary>
		/// Upserts a general property for FiscalYear 0 and DivisionNr 0: it counts matching rows,
		/// then updates them or inserts one.
		/// </summary>
		private static bool mbSetProperty(Database oDatabase, string sPropertyName, string sPropertyValue)
		{
			string sSQL = "SELECT COUNT(*) AS MaxCount FROM tdGeneralProperties WHERE PropertyName=" + gsStr2Sql(sPropertyName) + "AND FiscalYear=0 AND DivisionNr=0";
			Recordset oRecordset = oDatabase.rsOpenRecordset(sSQL);
			int lValue = oRecordset.get_Fields("MaxCount").lValue;
			oRecordset.Close();
			if (lValue > 0)
			{
				sSQL = "UPDATE tdGeneralProperties SET PropertyValue=" + gsStr2Sql(sPropertyValue) + " WHERE PropertyName=" + gsStr2Sql(sPropertyName) + "AND FiscalYear=0 AND DivisionNr=0";
				oDatabase.lExecute(sSQL);
			}
			else
			{
				sSQL = "INSERT INTO tdGeneralProperties (PropertyName, PropertyValue, FiscalYear,DivisionNr) VALUES (" + gsStr2Sql(sPropertyName) + "," + gsStr2Sql(sPropertyValue) + ",0,0)";
				oDatabase.lExecute(sSQL);
			}
			return true;
		}
		/// <summary>
		/// Reads a general property for FiscalYear 0 and DivisionNr 0 from the client database of
		/// oClientInfo, with an empty default.
		/// </summary>
		private static string msGetProperty(ClientInfo oClientInfo, string sPropertyName)
		{
			string sValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", "FiscalYear=0 AND DivisionNr=0 AND PropertyName=" + gsStr2Sql(sPropertyName), "", wfEnumDataSources.wfDataSourceClient);
			return sValue;
		}
		/// <summary>
		/// Creates a new six-character password for sUserName and mails it together with the server
		/// address and user name. Its hash is stored in tsUsers only after sending succeeded, so a
		/// failed mail leaves the old password valid. The recipient address and the user's initials
		/// come from the global tsUsers row for that user name.
		/// </summary>
		public static bool gbSendNewPassword(ClientInfo oClientInfo, string sUserName, string sFrom)
		{
			EmailClient oMail = new EmailClient();
			string sTo = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers", "UserName=" + gsStr2Sql(sUserName), "", wfEnumDataSources.wfDataSourceGlobal);
			string sUserInitials = DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tsUsers", "UserName=" + gsStr2Sql(sUserName), "", wfEnumDataSources.wfDataSourceGlobal);
			string sPassword = BasicFunctions.gsCreatePassword(6);
			string sWebRoot = SysOptions.get_sWebRootName(false, oClientInfo.sAppName);
			string sSubject = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ihre neuen Zugangsdaten");
			string sBody = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sie haben neue Zugangsdaten angefordert.") + "<br><br>" + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Hier sind Ihre Zugangsdaten: ") + "<br><br>" + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Server: ") + sWebRoot + "<br>" + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Benutzername: ") + sUserName + "<br>" + dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Kennwort: ") + sPassword + "<br><br><br>";
			EmailClient oEmailClient = oMail;
			oEmailClient.lMailFormat = wfEnumBodyFormat.HTML;
			// The DynamicObject carries the mail fields to the DatabaseUser/SendPassword
			// before-event. Handlers may change From, To, Subject and Body, which are read back
			// and used; Server, Username and Password are not read back.
			DynamicObject ofDynamicObject = new DynamicObject();
			ofDynamicObject.set_Prop("From", sFrom);
			ofDynamicObject.set_Prop("To", sTo);
			ofDynamicObject.set_Prop("Subject", sSubject);
			ofDynamicObject.set_Prop("Body", sBody);
			ofDynamicObject.set_Prop("Server", sWebRoot);
			ofDynamicObject.set_Prop("Username", sUserName);
			ofDynamicObject.set_Prop("Password", sPassword);
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DatabaseUser", "SendPassword", "", ofDynamicObject);
			sFrom = ofDynamicObject.get_sProp("From", "");
			sTo = ofDynamicObject.get_sProp("To", "");
			sSubject = ofDynamicObject.get_sProp("Subject", "");
			sBody = ofDynamicObject.get_sProp("Body", "");
			oMail.sFrom = sFrom;
			oMail.sTo = sTo;
			oMail.sSubject = sSubject;
			oMail.sBody = sBody;
			bool bSent;
			// The MailTools web-service sender is tried first. Only when it reports failure does
			// the mail client send through bSend, and a web-service success counts as sent.
			if (!MailTools.gbSendMailDorradorWebService(oClientInfo, oEmailClient.lMailFormat, sFrom, sTo, string.Empty, string.Empty, sSubject, sBody))
			{
				bSent = oMail.bSend(oClientInfo);
			}
			else
			{
				bSent = true;
			}
			if (bSent)
			{
				// The hash is computed from the user's initials and the new password and written
				// to the global tsUsers row for that user name.
				glDBUpdate(oClientInfo, "tsUsers", "UserPwd=" + gsStr2Sql(UserPwd.gsGetPWDHash(oClientInfo, sUserInitials, sPassword)), "UserName=" + gsStr2Sql(sUserName), wfEnumDataSources.wfDataSourceGlobal);
			}
			return bSent;
		}
		/// <summary>
		/// Overload that takes the sender from the global setting EMail_Support, with a built-in
		/// default address when the row is missing.
		/// </summary>
		public static bool gbSendNewPassword(ClientInfo oClientInfo, string sUserName)
		{
			string sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='EMail_Support'", "support@dorrador.example", wfEnumDataSources.wfDataSourceGlobal);
			return ToolFunctions.gbSendNewPassword(oClientInfo, sUserName, sFrom);
		}
		/// <summary>
		/// Builds and sends one user-count change mail. sOptionString holds the new block counts as
		/// "n1;n3;n5;n10" and must have four parts. The accounting receiver gets a marked copy sent
		/// from the current user's address; the admin receiver gets the mail from the accounting
		/// address. The SendChangeUserCount before-event can change sender, recipient, subject and
		/// body, and a failed send is logged and returns false.
		/// </summary>
		private static bool mbSendChangeUserCount(ClientInfo oClientInfo, wfEnumEMailReceiver nReceiver, wfEnumUserCountAction nAction, string sOptionString = "")
		{
			EmailClient oMail = new EmailClient();
			string sTo = "";
			string sBody = "";
			string sSubject = "";
			string sFrom = "";
			string sSignature = "<font size='2' face='arial'><b>dorrador Abo-Verwaltung</b><br><br><b>dorrador</b> International GmbH<br>Musterstraße 1<br>12345 Musterstadt<br>Internet: <a href='http://www.dorrador.example'>www.dorrador.example</a><br>E-Mail : <a href='mailto:abo@dorrador.example'>abo@dorrador.example</a> <br>Telefon: +49(0)30 1234 5670<br>Telefax: +49(0)30 1234 5679</font><br><font face='arial' size='1'><u>Geschäftsführung:</u><br>Max Mustermann, Erika Musterfrau<br>AG Musterstadt - HR B 000000<br>USt-ID: DE 000 000 000<br></font><font size='1' face='arial' color='red'>dorrador.my software</font><br>";
			sBody = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\"><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"><title>Anmeldebestätigung</title></head><body><font size='2' face='arial'>";
			string currentUser = oClientInfo.oClientProperties.sCurrentUser;
			string[] asCounts = StringFunctions.Split(sOptionString, ";");
			// The current package decides whether the single-user row appears in the table and
			// which block prices are shown.
			int lPackageID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tsDatabases", "DatabaseName=" + gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)), 0, wfEnumDataSources.wfDataSourceGlobal);
			switch (nReceiver)
			{
			case wfEnumEMailReceiver.wfReceiverAccounting:
				sTo = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSEMail_Accounting'", "abo@dorrador.example", wfEnumDataSources.wfDataSourceGlobal);
				sFrom = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers", "UserInitials=" + gsStr2Sql(currentUser), "", wfEnumDataSources.wfDataSourceGlobal);
				sBody += "KOPIE DER E-MAIL, BETRIFFT KUNDENDATENBANK " + oClientInfo.oClientProperties.get_sCurrentDatabase(false) + "<br><br>";
				break;
			case wfEnumEMailReceiver.wfReceiverAdminUser:
				sTo = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers", "UserInitials=" + gsStr2Sql(currentUser), "", wfEnumDataSources.wfDataSourceGlobal);
				sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSEMail_Accounting'", "abo@dorrador.example", wfEnumDataSources.wfDataSourceGlobal);
				break;
			}
			// The salutation uses the contact's title property: "Frau" or "Herr" with the last
			// name, anything else the general form.
			string sAddrTitle = ToolFunctions.msGetProperty(oClientInfo, "ContactAddrTitle");
			if (!(sAddrTitle == "Frau"))
			{
				if (!(sAddrTitle == "Herr"))
				{
					sBody += "Sehr geehrte Damen und Herren,<br><br>";
				}
				else
				{
					sBody = sBody + "Sehr geehrter Herr " + ToolFunctions.msGetProperty(oClientInfo, "ContactLastName") + ",<br><br>";
				}
			}
			else
			{
				sBody = sBody + "Sehr geehrte Frau " + ToolFunctions.msGetProperty(oClientInfo, "ContactLastName") + ",<br><br>";
			}
			switch (nAction)
			{
			case wfEnumUserCountAction.wfUserCountRaise:
				sSubject = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "dorrador.com – das System wächst mit Ihren Bedürfnissen");
				sBody += "wir freuen uns sehr, dass Sie mit dorrador.com zufrieden sind und dass Sie Ihr Abonnement erweitern möchten. Sie sehen, dorrador.com richtet sich nach Ihren Bedürfnissen und Sie können das System jederzeit und ohne weitere Investition an Ihrer Geschäftsentwicklung ausrichten.<br><br>";
				sBody += "Wir haben Ihren Auftrag, die Anzahl der registrierten Benutzer in Ihrer Datenbank zu erhöhen, wie folgt, ausgeführt.<br><br>";
				sBody += "<table><font size='2' face='arial'>";
				sBody += "<tr><td colspan ='2'><font size='2' face='arial'>Als neue Benutzeranzahl wurde gewählt:</font></td></tr>";
				if (lPackageID == 1)
				{
					// The third argument of msGetPrice is bShowValue, not bAddCurrency, so the
					// price comes without the euro sign and the text adds " Euro" itself.
					sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 3 User kostenlos: " + asCounts[0] + " zu " + ToolFunctions.msGetPrice(lPackageID, 1, true) + " Euro</font></td></tr>";
				}
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 3 User: " + asCounts[1] + " zu " + ToolFunctions.msGetPrice(lPackageID, 3, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 5 User: " + asCounts[2] + " zu " + ToolFunctions.msGetPrice(lPackageID, 5, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 10 User: " + asCounts[3] + " zu " + ToolFunctions.msGetPrice(lPackageID, 10, true) + " Euro</font></td></tr>";
				// Total users in the raise text are n1 + 3·n3 + 5·n5 + 10·n10, so "0;2;1;0" gives
				// 11. The monthly fee uses mlGetPriceCalc with the same counts, for example 2 ×
				// 149 + 249 = 547 for package 2.
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Benutzeranzahl gesamt: " + (glCInt(asCounts[0]) + 3 * glCInt(asCounts[1]) + 5 * glCInt(asCounts[2]) + 10 * glCInt(asCounts[3])) + "</font></td></tr>";
				sBody += "</font></table>";
				sBody = sBody + "<br><br><font size='2' face='arial'>Die monatliche Gebühr für die gewünschte Benutzeranzahl beträgt jetzt nach der Änderung " + ToolFunctions.mlGetPriceCalc(lPackageID, glCInt(asCounts[0]), glCInt(asCounts[1]), glCInt(asCounts[2]), glCInt(asCounts[3])) + " Euro zuzüglich Mehrwertsteuer. Wir werden diesen Betrag automatisch ab dem nächsten Monat einziehen.";
				sBody += "<br><br>Viel Erfolg mit Ihrem erweiterten Service wünscht Ihnen Ihre<br><br>";
				break;
			case wfEnumUserCountAction.wfUserCountLower:
				sSubject = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "dorrador.com – sehr fair, diese Software im Abo.");
				sBody += "wahrscheinlich haben Sie gute Gründe, Ihr Abonnement von dorrador.com zu reduzieren. Unsere Zusage steht: Ihre Flexibilität steht im Fordergrund.<br><br>Wir haben Ihren Auftrag, die Anzahl der registrierten Benutzer in Ihrer Datenbank zu reduzieren, wie folgt, ausgeführt.<br><br>";
				sBody += "<table><font size='2' face='arial'>";
				sBody += "<tr><td colspan ='2'><font size='2' face='arial'>Als neue Benutzeranzahl wurde gewählt:</font></td></tr>";
				if (lPackageID == 1)
				{
					sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 3 User kostenlos: " + asCounts[0] + " zu " + ToolFunctions.msGetPrice(lPackageID, 1, true) + " Euro</font></td></tr>";
				}
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 3 User: " + asCounts[1] + " zu " + ToolFunctions.msGetPrice(lPackageID, 3, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 5 User: " + asCounts[2] + " zu " + ToolFunctions.msGetPrice(lPackageID, 5, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 10 User: " + asCounts[3] + " zu " + ToolFunctions.msGetPrice(lPackageID, 10, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Benutzeranzahl gesamt: " + (3 * glCInt(asCounts[0]) + 3 * glCInt(asCounts[1]) + 5 * glCInt(asCounts[2]) + 10 * glCInt(asCounts[3])) + "</font></td></tr>";
				sBody += "</font></table>";
				sBody = sBody + "<br><br><font size='2' face='arial'>Die monatliche Gebühr für die gewünschte Benutzeranzahl beträgt jetzt nach der Änderung " + ToolFunctions.mlGetPriceCalc(lPackageID, glCInt(asCounts[0]), glCInt(asCounts[1]), glCInt(asCounts[2]), glCInt(asCounts[3])) + " Euro zuzüglich Mehrwertsteuer. Die Änderungen werden nach 6 Monaten automatisch berücksichtigt und wir werden nach der Änderungsfrist den verminderten Betrag monatlich einziehen.<br><br>Sollten Sie mit unserem Service nicht zufrieden sein und ist dies der Grund für die Reduzierung des Abonnements, so möchten wir Sie bitten, uns darüber zu informieren. Wir sind bestrebt, unser Handeln optimal an Ihren Bedürfnissen auszurichten.<br><br>Weiterhin viel Erfolg mit Ihrem Service wünscht Ihnen Ihre<br><br>";
				break;
			}
			// The signature follows either action text; for any other action only the greeting and
			// the signature are sent.
			sBody += sSignature;
			EmailClient oEmailClient = oMail;
			oEmailClient.lMailFormat = wfEnumBodyFormat.HTML;
			DynamicObject ofDynamicObject = new DynamicObject();
			ofDynamicObject.set_Prop("From", sFrom);
			ofDynamicObject.set_Prop("To", sTo);
			ofDynamicObject.set_Prop("Subject", sSubject);
			ofDynamicObject.set_Prop("Body", sBody);
			ofDynamicObject.set_Prop("Server", ToolFunctions.sServer);
			ofDynamicObject.set_Prop("Receiver", nReceiver);
			ofDynamicObject.set_Prop("Action", nAction);
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DatabaseUser", "SendChangeUserCount", "", ofDynamicObject);
			sFrom = ofDynamicObject.get_sProp("From", "");
			sTo = ofDynamicObject.get_sProp("To", "");
			sSubject = ofDynamicObject.get_sProp("Subject", "");
			sBody = ofDynamicObject.get_sProp("Body", "");
			oMail.sFrom = sFrom;
			oMail.sTo = sTo;
			oMail.sSubject = sSubject;
			oMail.sBody = sBody;
			bool bSent;
			if (!MailTools.gbSendMailDorradorWebService(oClientInfo, oEmailClient.lMailFormat, sFrom, sTo, string.Empty, string.Empty, sSubject, sBody))
			{
				bSent = oMail.bSend(oClientInfo);
			}
			else
			{
				bSent = true;
			}
			if (!bSent)
			{
				oClientInfo.LogSysEvent("Error sending eMail mbSendChangeUserCount");
			}
			return bSent;
		}

		/// <summary>
		/// Confirms a package change by mail and, for upgrades, applies it. The customer mail goes
		/// as HTML to the ContactEMail property, and then a plain-text notice with the customer
		/// data goes to the internal SaaSChangePackageEMailTo address. Changes are written only
		/// when that second mail is sent, and only upgrades (new ID greater than old) change
		/// package and edition. The return value is the result of the second mail; a failed first
		/// mail is only logged.
		/// </summary>
		public static bool bChangePackage(ClientInfo oClientInfo, int lOldPackageID, int lNewPackageID)
		{
			EmailClient oMail = new EmailClient();
			EmailClient oMail2 = new EmailClient();
			string sDatabaseSql = gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false));
			string sOldPackage = ToolFunctions.gsGetPackageName(lOldPackageID);
			string sNewPackage = ToolFunctions.gsGetPackageName(lNewPackageID);
			// The current block counts come from the global tsDatabases row of the current
			// database.
			int lCount1 = DataMethods.glGetDBValue(oClientInfo, "UserCount1", "tsDatabases", "DatabaseName=" + sDatabaseSql, 0, wfEnumDataSources.wfDataSourceGlobal);
			int lCount3 = DataMethods.glGetDBValue(oClientInfo, "UserCount3", "tsDatabases", "DatabaseName=" + sDatabaseSql, 0, wfEnumDataSources.wfDataSourceGlobal);
			int lCount5 = DataMethods.glGetDBValue(oClientInfo, "UserCount5", "tsDatabases", "DatabaseName=" + sDatabaseSql, 0, wfEnumDataSources.wfDataSourceGlobal);
			int lCount10 = DataMethods.glGetDBValue(oClientInfo, "UserCount10", "tsDatabases", "DatabaseName=" + sDatabaseSql, 0, wfEnumDataSources.wfDataSourceGlobal);
			string sTo = ToolFunctions.msGetProperty(oClientInfo, "ContactEMail");
			string sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSChangePackageEMailFrom'", "abo@dorrador.example", wfEnumDataSources.wfDataSourceGlobal);
			string sSubject = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ihr Unternehmen wächst, dorrador.com wächst mit");
			string sBody = "<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\"><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"><title>Anmeldebestätigung</title></head><body> <font face='arial' size='2'>";
			string sAddrTitle = ToolFunctions.msGetProperty(oClientInfo, "ContactAddrTitle");
			if (!(sAddrTitle == "Frau"))
			{
				if (!(sAddrTitle == "Herr"))
				{
					sBody += "Sehr geehrte Damen und Herren,<br><br>";
				}
				else
				{
					sBody = sBody + "Sehr geehrter Herr " + ToolFunctions.msGetProperty(oClientInfo, "ContactLastName") + ",<br><br>";
				}
			}
			else
			{
				sBody = sBody + "Sehr geehrte Frau " + ToolFunctions.msGetProperty(oClientInfo, "ContactLastName") + ",<br><br>";
			}
			sBody += "wir haben Ihren Auftrag zur Änderung Ihres Abonnements erhalten.<br><br>";
			// Comparing the IDs decides between upgrade and downgrade wording; equal IDs get the
			// upgrade wording.
			sBody += ((lOldPackageID <= lNewPackageID) ? "Die notwendigen Arbeiten werden in Kürze vorgenommen, Ihr neues Abonnement steht Ihnen umgehend zur Verfügung.<br><br>" : "Bitte beachten Sie beim Wechsel Ihres Abonnements die vertraglich vereinbarte Kündigungsfrist. Nach Ablauf der Kündigungsfrist werden wir die Anpassungen an Ihrem Abonnement vornehmen.<br><br>");
			sBody += "<table><font size='2' face='arial'>";
			sBody += "<tr><td colspan ='2'><font size='2' face='arial'>Durch das neue Abonnement ändern sich die Preise der gewählten Pakete wie folgt:</font></td></tr>";
			if (lNewPackageID == 1)
			{
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 3 User kostenlos: " + lCount1 + " zu " + ToolFunctions.msGetPrice(lNewPackageID, 1, true) + " Euro</font></td></tr>";
			}
			if (lOldPackageID == 1)
			{
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 3 User: " + lCount1 + lCount3 + " zu " + ToolFunctions.msGetPrice(lNewPackageID, 3, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 5 User: " + lCount5 + " zu " + ToolFunctions.msGetPrice(lNewPackageID, 5, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 10 User: " + lCount10 + " zu " + ToolFunctions.msGetPrice(lNewPackageID, 10, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Benutzeranzahl gesamt: " + (3 * lCount1 + 3 * lCount3 + 5 * lCount5 + 10 * lCount10) + "</font></td></tr>";
			}
			else
			{
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 3 User: " + lCount3 + " zu " + ToolFunctions.msGetPrice(lNewPackageID, 3, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 5 User: " + lCount5 + " zu " + ToolFunctions.msGetPrice(lNewPackageID, 5, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Paket 10 User: " + lCount10 + " zu " + ToolFunctions.msGetPrice(lNewPackageID, 10, true) + " Euro</font></td></tr>";
				sBody = sBody + "<tr><td width='50px'></td><td><font size='2' face='arial'>Benutzeranzahl gesamt: " + (3 * lCount1 + 3 * lCount3 + 5 * lCount5 + 10 * lCount10) + "</font></td></tr>";
			}
			sBody += "</font></table>";
			// When leaving package 1, the fee counts its single-user blocks as 3-user blocks of
			// the new package. Old 1, new 2, one single block and two 3-user blocks give
			// mlGetPriceCalc(2, 0, 3, 0, 0) = 447.
			sBody = ((lOldPackageID != 1) ? (sBody + "<br><br><font size='2' face='arial'>Die monatliche Gebühr für die gewünschte Benutzeranzahl beträgt jetzt nach dem Wechsel des Abonnements " + ToolFunctions.mlGetPriceCalc(lNewPackageID, lCount1, lCount3, lCount5, lCount10) + " Euro zuzüglich Mehrwertsteuer.") : (sBody + "<br><br><font size='2' face='arial'>Die monatliche Gebühr für die gewünschte Benutzeranzahl beträgt jetzt nach dem Wechsel des Abonnements " + ToolFunctions.mlGetPriceCalc(lNewPackageID, 0, lCount1 + lCount3, lCount5, lCount10) + " Euro zuzüglich Mehrwertsteuer."));
			// Downgrades get the notice-period text and upgrades the next-month text; the database
			// change further down follows the same split.
			sBody = ((lOldPackageID > lNewPackageID) ? (sBody + " Die Änderungen werden nach 6 Monaten automatisch berücksichtigt und wir werden nach der Änderungsfrist den verminderten Betrag monatlich einziehen<br><br>Viel Erfolg mit Ihrem neuen Abonnement wünscht Ihnen Ihre<br><br>") : (sBody + " Wir werden diesen Betrag automatisch ab dem nächsten Monat einziehen.<br><br>Viel Erfolg mit Ihrem erweiterten Service wünscht Ihnen Ihre<br><br>"));
			sBody += "<b>dorrador Abo-Verwaltung</b><br><br><br><b>dorrador</b> International GmbH<br>Musterstraße 1<br>12345 Musterstadt<br>Internet: <a href='http://www.dorrador.example'>www.dorrador.example</a><br>E-Mail : <a href='mailto:abo@dorrador.example'>Abo@dorrador.example</a> <br>Telefon: +49(0)30 1234 5670<br>Telefax: +49(0)30 1234 5679<br></font><font face='arial' size='1'><u>Geschäftsführung:</u><br>Max Mustermann, Erika Musterfrau<br>AG Musterstadt - HR B 000000<br>USt-ID: DE 000 000 000<br></font><font size='1' face='arial' color='red'>dorrador.my software</font><br>";
			// oMail2 sends the customer mail and oMail sends the internal notice, so the two sends
			// do not share a mail client.
			EmailClient emailClient = oMail2;
			emailClient.lMailFormat = wfEnumBodyFormat.HTML;
			DynamicObject ofDynamicObject = new DynamicObject();
			ofDynamicObject.set_Prop("From", sFrom);
			ofDynamicObject.set_Prop("To", sTo);
			ofDynamicObject.set_Prop("Subject", sSubject);
			ofDynamicObject.set_Prop("Body", sBody);
			ofDynamicObject.set_Prop("Server", ToolFunctions.sServer);
			ofDynamicObject.set_Prop("OldPackage", lOldPackageID);
			ofDynamicObject.set_Prop("NewPackage", lNewPackageID);
			// The SendChangePackage before-event can rewrite sender, recipient, subject and body
			// of the customer mail only.
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "DatabaseUser", "SendChangePackage", "", ofDynamicObject);
			sFrom = ofDynamicObject.get_sProp("From", "");
			sTo = ofDynamicObject.get_sProp("To", "");
			sSubject = ofDynamicObject.get_sProp("Subject", "");
			sBody = ofDynamicObject.get_sProp("Body", "");
			emailClient.sFrom = sFrom;
			emailClient.sTo = sTo;
			emailClient.sSubject = sSubject;
			emailClient.sBody = sBody;
			bool bSent;
			if (!MailTools.gbSendMailDorradorWebService(oClientInfo, emailClient.lMailFormat, sFrom, sTo, string.Empty, string.Empty, sSubject, sBody))
			{
				bSent = emailClient.bSend(oClientInfo);
			}
			else
			{
				bSent = true;
			}
			if (!bSent)
			{
				oClientInfo.LogSysEvent("Error on sending ChangePackage-Mail to:" + sTo);
			}
			// The internal notice is plain text and does not go through a before-event.
			sTo = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSChangePackageEMailTo'", "abo@dorrador.example", wfEnumDataSources.wfDataSourceGlobal);
			sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSChangePackageEMailFrom'", "abo@dorrador.example", wfEnumDataSources.wfDataSourceGlobal);
			sSubject = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Abonnement geändert");
			sBody = StringFunctions.Replace(StringFunctions.Replace(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "In nachfolgender Datenbank wurde das Abonnement von $1 zu $2 gewechselt."), "$1", sOldPackage, true), "$2", sNewPackage, true) + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Datenbank :" + oClientInfo.oClientProperties.get_sCurrentDatabase(false) + StringFunctions.vbCrLf() + "Server :" + ToolFunctions.msServer + StringFunctions.vbCrLf() + "Kunde :" + ToolFunctions.msGetProperty(oClientInfo, "DatabaseDesc") + StringFunctions.vbCrLf() + "Straße :" + ToolFunctions.msGetProperty(oClientInfo, "Street") + StringFunctions.vbCrLf() + "PLZ/Ort :" + ToolFunctions.msGetProperty(oClientInfo, "PostalCode") + " " + ToolFunctions.msGetProperty(oClientInfo, "City") + StringFunctions.vbCrLf() + "Ansprechpartner :" + ToolFunctions.msGetProperty(oClientInfo, "ContactFirstName") + " " + ToolFunctions.msGetProperty(oClientInfo, "ContactLastName") + StringFunctions.vbCrLf() + "Telefon :" + ToolFunctions.msGetProperty(oClientInfo, "ContactPhoneNr") + StringFunctions.vbCrLf() + "Mobiltelefon :" + ToolFunctions.msGetProperty(oClientInfo, "ContactMobilePhone") + StringFunctions.vbCrLf() + "e-Mail :" + ToolFunctions.msGetProperty(oClientInfo, "ContactEMail") + StringFunctions.vbCrLf();
			EmailClient emailClient2 = oMail;
			emailClient2.lMailFormat = wfEnumBodyFormat.Text;
			emailClient2.sFrom = sFrom;
			emailClient2.sTo = sTo;
			emailClient2.sSubject = sSubject;
			emailClient2.sBody = sBody;
			if (!MailTools.gbSendMailDorradorWebService(oClientInfo, emailClient2.lMailFormat, sFrom, sTo, string.Empty, string.Empty, sSubject, sBody))
			{
				bSent = emailClient2.bSend(oClientInfo);
			}
			else
			{
				bSent = true;
			}
			if (bSent)
			{
				// Only upgrades update tsDatabases, the package properties in the client database
				// and the user editions; a downgrade changes nothing here.
				if (lOldPackageID < lNewPackageID)
				{
					string sSQL = "PackageID=" + lNewPackageID + ",Edition=" + gsStr2Sql(ToolFunctions.gsDetermineEdition(lNewPackageID));
					glDBUpdate(oClientInfo, "tsDatabases", sSQL, "DatabaseName=" + sDatabaseSql, wfEnumDataSources.wfDataSourceGlobal);
					glDBUpdate(oClientInfo, "tdGeneralProperties", "PropertyValue=" + lNewPackageID, "PropertyName='PackageID' And FiscalYear = 0 And DivisionNr = 0");
					glDBUpdate(oClientInfo, "tdGeneralProperties", "PropertyValue=" + lNewPackageID, "PropertyName='PackageIDNew' And FiscalYear = 0 And DivisionNr = 0");
					string sEdition = ToolFunctions.gsDetermineEdition(lNewPackageID);
					glDBUpdate(oClientInfo, "tsDatabases", "Edition=" + gsStr2Sql(sEdition), "DBName=" + sDatabaseSql, wfEnumDataSources.wfDataSourceGlobal);
					// Coming from package 1, every user of the database gets the new edition.
					// Otherwise only users still on the old package's edition are changed, and
					// users with other editions keep theirs.
					if (lOldPackageID == 1)
					{
						sSQL = "UPDATE tsUserEditions SET Edition=" + gsStr2Sql(sEdition) + "FROM tsUserEditions INNER JOIN tsUsers ON tsUserEditions.UserName=tsUsers.UserInitials WHERE tsUsers.AspDatabaseName=" + sDatabaseSql;
					}
					else
					{
						sSQL = "UPDATE tsUserEditions SET Edition=" + gsStr2Sql(sEdition) + "FROM tsUserEditions INNER JOIN tsUsers ON tsUserEditions.UserName=tsUsers.UserInitials WHERE tsUsers.AspDatabaseName=" + sDatabaseSql + " AND tsUserEditions.Edition=" + gsStr2Sql(ToolFunctions.gsDetermineEdition(lOldPackageID));
					}
					glDBExecute(oClientInfo, sSQL, wfEnumDataSources.wfDataSourceGlobal);
				}
				// lTotal sums the block counts, not the users. When it is exactly 3, the row is
				// set to one 3-user block.
				if (lOldPackageID == 1)
				{
					int lTotal = DataMethods.glGetDBValue(oClientInfo, "UserCount1+UserCount3+UserCount5+UserCount10", "tsDatabases", "DatabaseName=" + sDatabaseSql, 0, wfEnumDataSources.wfDataSourceGlobal);
					if (3 == lTotal)
					{
						string sChanges = "UserCount3=1";
						glDBUpdate(oClientInfo, "tsDatabases", sChanges, "DatabaseName=" + sDatabaseSql, wfEnumDataSources.wfDataSourceGlobal);
					}
				}
			}
			else
			{
				oClientInfo.LogSysEvent("Error sending E-Mail ChangePackage" + oClientInfo.oClientProperties.get_sCurrentDatabase(false));
			}
			return bSent;
		}
		/// <summary>
		/// Creates a lead with the default description by forwarding to the four-argument overload.
		/// </summary>
		public static int lCreateLead(ClientInfo oClientInfo, int lHostingID, int lAddressID)
		{
			return ToolFunctions.lCreateLead(oClientInfo, lHostingID, lAddressID, "");
		}
		/// <summary>
		/// Turns a registration form posted as XML into client records: a new address, a prospect
		/// and a contact, then a lead for that address, which is transferred through DemoUser.
		/// Returns false only when the XML does not load or has no root element; otherwise true.
		/// </summary>
		public static bool mbCreateAndSendLead(ClientInfo oClientInfo, string sXML, string sLeadDesc)
		{
			string sHomepage = "";
			string sPortalID = "";
			XmlDocument xmlDocument = new XmlDocument();
			if (!xmlDocument.loadXML(sXML))
			{
				return false;
			}
			XmlNode documentElement = xmlDocument.documentElement;
			if (documentElement == null)
			{
				return false;
			}
			// Country is fixed to "DE", and homepage and portal ID stay empty.
			string sCountry = "DE";
			string sEMail = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtContactEMail", ""));
			string sFirstName = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtContactFirstName", ""));
			string sLastName = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtContactLastName", ""));
			_ = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtContactUserName", ""));
			string sAddrTitle = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "cboContactAddrTitle", ""));
			string sName1 = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtName1", ""));
			string sStreet = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtStreet", ""));
			string sCity = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtCity", ""));
			string sPostalCode = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtPostalCode", ""));
			string sPhoneNr = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtContactPhoneNr", ""));
			_ = gsXMLDecode(gsGetXMLSubNodeText(documentElement, "txtPWD", ""));
			// Numbers and IDs are drawn from the number-format and record-ID helpers before each
			// insert, so the address ID is known when the prospect and contact rows reference it.
			string sAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses");
			int lAddressID = glGetNextRecordID(oClientInfo, "tdAddresses");
			string sColumns = "AddressID,AddressNumber,Name1,Matchcode,Street,PostalCode,City,Homepage,CreationDate,CreationUser,Country,PortalID";
			// Text fields are cut to column sizes with Left: the "<name>, <city>" matchcode to 50
			// characters and the postal code to 10.
			string sValues = gsCStr(lAddressID) + "," + gsStr2Sql(sAddressNumber) + "," + gsStr2Sql(StringFunctions.Left(sName1, 50)) + "," + gsStr2Sql(StringFunctions.Left(sName1 + ", " + sCity, 50)) + "," + gsStr2Sql(StringFunctions.Left(sStreet, 50)) + "," + gsStr2Sql(StringFunctions.Left(sPostalCode, 10)) + "," + gsStr2Sql(StringFunctions.Left(sCity, 50)) + "," + gsStr2Sql(StringFunctions.Left(sHomepage, 255)) + "," + gsDate2Sql(DateTime.Today) + "," + gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + gsStr2Sql(sCountry) + "," + gsStr2Sql(sPortalID);
			string sSql = "INSERT INTO tdAddresses (" + sColumns + ") VALUES (" + sValues + ")";
			glDBExecute(oClientInfo, sSql);
			string sDefaultGroup = DataMethods.gsGetDBValue(oClientInfo, "TOP 1 ProspectGroupName", "tdProspectGroups", "", "", wfEnumDataSources.wfDataSourceClient);
			// Prospect group is the HostingProspectGroup setting, falling back to the first group
			// in tdProspectGroups, cut to 10 characters. An empty result is logged, but the insert
			// still runs; the prospect source below follows the same rule.
			string sProspectGroup = StringFunctions.Left(DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='HostingProspectGroup'", sDefaultGroup, wfEnumDataSources.wfDataSourceGlobal), 10);
			if (sProspectGroup.bIsNullOrEmpty())
			{
				oClientInfo.LogSysEvent("There is no HostingProspectGroup-entry in tsSettings!");
			}
			string sDefaultSource = DataMethods.gsGetDBValue(oClientInfo, "TOP 1 ProspectSourceName", "tdProspectSources", "", "", wfEnumDataSources.wfDataSourceClient);
			string sProspectSource = StringFunctions.Left(DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='HostingProspectSource'", sDefaultSource, wfEnumDataSources.wfDataSourceGlobal), 10);
			if (sProspectSource.bIsNullOrEmpty())
			{
				oClientInfo.LogSysEvent("There is no HostingProspectSource-entry in tsSettings!");
			}
			string sProspectNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Prospects");
			int lProspectID = glGetNextRecordID(oClientInfo, "tdProspects");
			sColumns = "ProspectID,AddressID,ProspectNumber,ProspectGroup,ProspectSource,MatchcodeAdd,CreationDate,CreationUser";
			string sProspectValues = gsCStr(lProspectID) + "," + gsCStr(lAddressID) + "," + gsStr2Sql(sProspectNumber) + "," + gsStr2Sql(sProspectGroup) + "," + gsStr2Sql(sProspectSource) + "," + gsStr2Sql(StringFunctions.Left(sName1 + ", " + sCity, 50)) + "," + gsDate2Sql(DateTime.Today) + "," + gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
			sSql = "INSERT INTO tdProspects (" + sColumns + ") VALUES (" + sProspectValues + ")";
			glDBExecute(oClientInfo, sSql);
			int lContactCount = DataMethods.glGetDBCount(oClientInfo, "tdContacts", "AddressID=" + gsCStr(lAddressID), "*", wfEnumDataSources.wfDataSourceClient);
			// The contact number is the address number plus the next running index. The new
			// address has no contacts yet, so "10023" becomes "10023.1".
			string sContactNumber = sAddressNumber + "." + (lContactCount + 1);
			string sFormOfAddress;
			string sContactName;
			// The title comparison ignores case, and the contact name stays empty for unknown
			// titles.
			switch (sAddrTitle.ToLower())
			{
			case "herr":
				sFormOfAddress = StringFunctions.Left(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sehr geehrter Herr") + " " + sLastName, 50);
				sContactName = StringFunctions.Left(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Herrn") + " " + sFirstName + " " + sLastName, 50);
				break;
			case "frau":
				sFormOfAddress = StringFunctions.Left(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sehr geehrte Frau") + " " + sLastName, 50);
				sContactName = StringFunctions.Left(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Frau") + " " + sFirstName + " " + sLastName, 50);
				break;
			default:
				sFormOfAddress = StringFunctions.Left(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sehr geehrte Damen und Herren"), 50);
				sContactName = "";
				break;
			}
			int lContactID = glGetNextRecordID(oClientInfo, "tdContacts");
			sColumns = "ContactID,AddressID,ContactNumber,Matchcode,FirstName,LastName,PhoneNr,EMail,Homepage,Street,PostalCode,City,AddrTitle,FormOfAddress,ContactName,CreationDate,CreationUser";
			sValues = gsCStr(lContactID) + "," + gsCStr(lAddressID) + "," + gsStr2Sql(sContactNumber) + "," + gsStr2Sql(StringFunctions.Left(sLastName + ", " + sFirstName, 50)) + "," + gsStr2Sql(StringFunctions.Left(sFirstName, 50)) + "," + gsStr2Sql(StringFunctions.Left(sLastName, 50)) + "," + gsStr2Sql(StringFunctions.Left(sPhoneNr, 30)) + "," + gsStr2Sql(StringFunctions.Left(sEMail, 80)) + "," + gsStr2Sql(StringFunctions.Left(sHomepage, 50)) + "," + gsStr2Sql(StringFunctions.Left(sStreet, 50)) + "," + gsStr2Sql(StringFunctions.Left(sPostalCode, 10)) + "," + gsStr2Sql(StringFunctions.Left(sCity, 50)) + "," + gsStr2Sql(sAddrTitle) + "," + gsStr2Sql(sFormOfAddress) + "," + gsStr2Sql(sContactName) + "," + gsDate2Sql(DateTime.Today) + "," + gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
			sSql = "INSERT INTO tdContacts (" + sColumns + ") VALUES (" + sValues + ")";
			glDBExecute(oClientInfo, sSql);
			int lLeadID = DemoUser.lCreateLead(oClientInfo, lAddressID, sLeadDesc);
			DemoUser.bTransferLead(oClientInfo, lLeadID);
			return true;
		}
		/// <summary>
		/// Inserts a lead for lAddressID and returns its new ID. Returns 0 when
		/// SaaSLeadTransferStateID, SaaSLeadSourceID or SaaSPartnerID is missing or 0 in the global
		/// tsSettings, and logs each case; SaaSLeadResultID may be 0. An empty sLeadDescOverride
		/// uses the translated default description.
		/// </summary>
		public static int lCreateLead(ClientInfo oClientInfo, int lHostingID, int lAddressID, string sLeadDescOverride)
		{
			int lStateID = glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + gsStr2Sql("SaaSLeadTransferStateID"), 0, wfEnumDataSources.wfDataSourceGlobal);
			if (lStateID == 0)
			{
				oClientInfo.LogSysEvent("Entry 'SaaSLeadTransferStateID' in tsSettings does not exists!");
				return 0;
			}
			int lSourceID = glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + gsStr2Sql("SaaSLeadSourceID"), 0, wfEnumDataSources.wfDataSourceGlobal);
			if (lSourceID == 0)
			{
				oClientInfo.LogSysEvent("Entry 'SaaSLeadSourceID' in tsSettings does not exists!");
				return 0;
			}
			int lResultID = glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + gsStr2Sql("SaaSLeadResultID"), 0, wfEnumDataSources.wfDataSourceGlobal);
			int lPartnerID = glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + gsStr2Sql("SaaSPartnerID"), 0, wfEnumDataSources.wfDataSourceGlobal);
			if (lPartnerID == 0)
			{
				oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
				return 0;
			}
			int lLeadID = glGetNextRecordID(oClientInfo, "tdLeads");
			string sLeadNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Leads");
			string pstrValue;
			if (!string.IsNullOrEmpty(sLeadDescOverride))
			{
				pstrValue = sLeadDescOverride;
			}
			else
			{
				pstrValue = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "SaaS-Hosting Anmeldung");
			}
			// The lead gets the current user's division, and today as both first and last contact
			// date.
			int lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
			string sSql = "INSERT INTO tdLeads(LeadID,LeadNumber,LeadDesc,LeadSource,LeadState,AddressID,FirstContactDate,LastContactDate,Result,CreationDate,CreationUser, DivisionNr) VALUES ( " + lLeadID + "," + gsStr2Sql(sLeadNumber) + "," + gsStr2Sql(pstrValue) + "," + lSourceID + "," + lStateID + "," + lAddressID + "," + gsDate2Sql(DateTime.Today) + "," + gsDate2Sql(DateTime.Today) + "," + lResultID + "," + gsDateTime2Sql(DateTime.Now) + "," + gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + lDivisionNr + ")";
			glDBExecute(oClientInfo, sSql);
			return lLeadID;
		}
		/// <summary>
		/// Hands lead lLeadID to the partner named by SaaSPartnerID. Requires SaaSAddressLinkTypes,
		/// a nonzero SaaSTransferBusinessLink and a nonzero SaaSPartnerID; otherwise it logs and
		/// returns false. The transfer, delivery-address link and business link rows are inserted
		/// only once per lead and partner. The address XML then goes to the partner as
		/// TransferLeads when bSendLead is set, and always as TransferContracts. Partner call
		/// results are only logged; after the setting checks the method returns true.
		/// </summary>
		public static bool bTransferLead(ClientInfo oClientInfo, int lLeadID, int lHostingID, bool bSendLead)
		{
			int lOpportunityID = 0;
			string sLinkTypes = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + gsStr2Sql("SaaSAddressLinkTypes"), "", wfEnumDataSources.wfDataSourceGlobal);
			if (sLinkTypes.bIsNullOrEmpty())
			{
				oClientInfo.LogSysEvent("Entry 'SaaSAddressLinkTypes' in tsSettings does not exists!");
				return false;
			}
			int lTransferBusinessLink = glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + gsStr2Sql("SaaSTransferBusinessLink"), 0, wfEnumDataSources.wfDataSourceGlobal);
			if (lTransferBusinessLink == 0)
			{
				oClientInfo.LogSysEvent("Entry 'SaaSTransferBusinessLink' in tsSettings does not allow sending business link!");
				return false;
			}
			int lPartnerID = glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + gsStr2Sql("SaaSPartnerID"), 0, wfEnumDataSources.wfDataSourceGlobal);
			if (lPartnerID == 0)
			{
				oClientInfo.LogSysEvent("Entry 'SaaSPartnerID' in tsSettings does not exists!");
				return false;
			}
			int lAddressID = glGetDBValue(oClientInfo, "AddressID", "tdLeads", "LeadID=" + lLeadID, 0, wfEnumDataSources.wfDataSourceClient);
			if (lPartnerID != 0)
			{
				// The count on tdLeadTransfers makes a repeated call skip the transfer row, the
				// TransferDate update and the delivery-address link.
				if (DataMethods.glGetDBCount(oClientInfo, "tdLeadTransfers", "LeadID=" + lLeadID + "AND PartnerID=" + lPartnerID, "*", wfEnumDataSources.wfDataSourceClient) == 0)
				{
					int lTransferID = glCInt(glGetNextRecordID(oClientInfo, "tdLeadTransfers"));
					DateTime dateTime = DateTime.Now;
					int lResult = 0;
					string sSql = "INSERT INTO tdLeadTransfers(TransferID, LeadID, PartnerID,TransferDate,TransferUser, Result) VALUES (" + lTransferID + "," + lLeadID + "," + lPartnerID + "," + gsDateTime2Sql(dateTime) + "," + gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + lResult + ")";
					glDBExecute(oClientInfo, sSql);
					string pstrChanges = "TransferDate=" + gsDateTime2Sql(dateTime);
					glDBUpdate(oClientInfo, "tdLeads", pstrChanges, "LeadID=" + lLeadID);
					if (sLinkTypes.bIsNotNullOrEmpty())
					{
						int lPartnerAddressID = glGetDBValue(oClientInfo, "AddressID", "tdPartners", "PartnerID=" + lPartnerID, 0, wfEnumDataSources.wfDataSourceClient);
						// Links the partner's address to the lead's address; the link type string
						// is converted to int inside SQL.
						sSql = "INSERT INTO tdDeliveryAddresses(AddressID,DeliveryAddressID, LinkType) VALUES(" + lPartnerAddressID + "," + lAddressID + ", Convert(int," + gsStr2Sql(sLinkTypes) + "))";
						glDBExecute(oClientInfo, sSql);
					}
				}
			}
			string sMessage;
			if (lTransferBusinessLink != 0 && lPartnerID != 0)
			{
				// The count makes a repeated call skip the business link row.
				if (DataMethods.glGetDBCount(oClientInfo, "tdLeadBusinessLinks", "InternalAddressID=" + lAddressID + " AND InternalLeadID=" + lLeadID + " AND InternalPartnerID=" + lPartnerID, "*", wfEnumDataSources.wfDataSourceClient) == 0)
				{
					string sSql = "";
					sSql = "INSERT INTO tdLeadBusinessLinks(InternalAddressID,InternalLeadID, InternalOpportunityID, InternalPartnerID) Values(" + lAddressID + "," + lLeadID + "," + lOpportunityID + "," + lPartnerID + ")";
					glDBExecute(oClientInfo, sSql);
				}
				string sAddressXML;
				try
				{
					// XML build errors are written to the event log and rethrown to the caller.
					sAddressXML = ToolFunctions.msGetAddressXML(oClientInfo, lAddressID, lHostingID);
				}
				catch (Exception ex)
				{
					BasicFunctions.LogSysEvent(ex.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning, 0);
					throw ex;
				}
				// The complete address XML is logged as information before anything is sent.
				oClientInfo.LogSysEvent("XML:" + sAddressXML, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
				string sReturnValue = "";
				// With bSendLead, the lead and hosting rows are linked only after the partner
				// accepts TransferLeads; without it, they are linked directly.
				if (bSendLead)
				{
					if (BusinessLinks.gbSendPartnerMethod(oClientInfo, lPartnerID, "TransferLeads", sAddressXML, 0, 0, ref sReturnValue))
					{
						sMessage = sReturnValue;
						string pstrChanges = "ReceiverPartnerID=" + lPartnerID;
						glDBUpdate(oClientInfo, "tdLeads", pstrChanges, "LeadID=" + lLeadID);
						pstrChanges = "LeadID=" + lLeadID;
						glDBUpdate(oClientInfo, "tdHosting", pstrChanges, "HostingID=" + lHostingID);
					}
					else
					{
						sMessage = "ERROR:" + sReturnValue;
					}
				}
				else
				{
					string pstrChanges = "ReceiverPartnerID=" + lPartnerID;
					glDBUpdate(oClientInfo, "tdLeads", pstrChanges, "LeadID=" + lLeadID);
					pstrChanges = "LeadID=" + lLeadID;
					glDBUpdate(oClientInfo, "tdHosting", pstrChanges, "HostingID=" + lHostingID);
				}
				// TransferContracts is sent in both cases, and its result overwrites sMessage, so
				// the log shows only the outcome of this last call.
				if (BusinessLinks.gbSendPartnerMethod(oClientInfo, lPartnerID, "TransferContracts", sAddressXML, 0, 0, ref sReturnValue))
				{
					sMessage = sReturnValue;
				}
				else
				{
					sMessage = "ERROR:" + sReturnValue;
				}
			}
			else
			{
				sMessage = "Lead-Verteilung hat nicht funktioniert, da entweder die Funktionalität in den Grundlagen des Lead-Managers nicht aktiviert, oder an keinen Partner weitergeleitet wurde!";
			}
			oClientInfo.LogSysEvent(sMessage);
			return true;
		}
		/// <summary>
		/// Serializes everything known about an address into a DlgParams XML document for the
		/// partner. It covers the address with its marketing attribute, group and source; its
		/// contacts with their lookup details; sales contracts and cancellation; customer and bank
		/// data; package data from tdHosting; sales opportunity details and contacts; lead source,
		/// state, lead and business link; and competitors with their addresses and contacts. Each
		/// section wraps the gsRecord2Xml output of one recordset in a named element, and repeated
		/// items are wrapped in RECORD&lt;ID&gt; elements.
		/// </summary>
		private static string msGetAddressXML(ClientInfo oClientInfo, int lAddressID, int lHostingID)
		{
			int lCancelID = 0;
			int lCustomerID = 0;
			// The first lead found for the address selects its business link row further down.
			int lLeadID = glGetDBValue(oClientInfo, "LeadID", "tdLeads", "AddressID=" + lAddressID, 0, wfEnumDataSources.wfDataSourceClient);
			// sSQL to sSQL21 are FROM fragments with table aliases; grsGetDBRecordset receives the
			// field list, a fragment and a condition separately.
			string sSQL = " tdMarketingAttributes MA INNER JOIN  tdAddresses A ON MA.AttributeName = A.MarketingAttribute";
			string sSQL2 = "tdAddressGroups AG INNER JOIN  tdAddresses A ON AG.AddressGroupName = A.AddressGroup ";
			string sSQL3 = "tdAddressSources ASS INNER JOIN  tdAddresses A ON ASS.AddressSourceName = A.AdressSource ";
			string sSQL4 = "tdContacts C INNER JOIN  tdContactGroups CG ON C.ContactGroup = CG.ContactGroupName ";
			string sSQL5 = " tdContactTitles CT INNER JOIN  tdContacts C ON CT.ContactTitleName = C.ContactTitle ";
			string sSQL6 = " tdAddressTitles AT INNER JOIN  tdContacts C ON AT.TitleID = C.AddrTitle ";
			string sSQL7 = " tdContacts C INNER JOIN  tdContactPositions CP ON C.Position = CP.ContactPositionName ";
			string sSQL8 = " tdContactDepartments CD INNER JOIN  tdContacts C ON CD.ContactDepartmentName = C.Department ";
			string sSQL9 = "tdContacts C INNER JOIN  tdContactProfessions CP ON C.Profession = CP.ContactProfessionName ";
			string sSQL10 = "tdLeads L INNER JOIN  tdLeadSources LS ON L.LeadSource = LS.SourceID ";
			string sSQL11 = " tdLeadStates LS INNER JOIN  tdLeads L ON LS.StateID = L.LeadState ";
			string sSQL12 = " tdSalesOpportunities SO INNER JOIN  tdSalesOpportunityRatings SOR ON SO.OpportunityRating = SOR.RatingID INNER JOIN  tdLeads L ON SO.OpportunityID = L.OpportunityID ";
			string sSQL13 = " tdSalesOpportunities SO INNER JOIN  tdLeads L ON SO.OpportunityID = L.OpportunityID INNER JOIN  tdAddresses A ON SO.AddressID = A.AddressID ";
			string sSQL14 = " tdLeads L INNER JOIN  tdSalesOpportunities SO ON L.OpportunityID = SO.OpportunityID INNER JOIN  tdAddresses A ON SO.AddressID = A.AddressID INNER JOIN  tdMarketingAttributes MA ON A.MarketingAttribute = MA.AttributeName ";
			string sSQL15 = " tdLeads L INNER JOIN  tdSalesOpportunities SO ON L.OpportunityID = SO.OpportunityID INNER JOIN  tdAddresses A ON SO.AddressID = A.AddressID INNER JOIN  tdAddressGroups AG ON A.AddressGroup = AG.AddressGroupName ";
			string sSQL16 = "  tdSalesOpportunities SO INNER JOIN  tdLeads L ON SO.OpportunityID = L.OpportunityID INNER JOIN  tdSalesOpportunitySalesPhases SOSP ON SO.SalesPhaseID = SOSP.PhaseID ";
			string sSQL17 = " tdLeads L INNER JOIN  tdSalesOpportunities SO ON L.OpportunityID = SO.OpportunityID INNER JOIN  tdContacts C ON SO.AddressID = C.AddressID ";
			string sSQL18 = "tdLeads L INNER JOIN  tdLeadCompetitors LC ON L.LeadID = LC.LeadID INNER JOIN  tdCompetitors C ON LC.CompetitorID = C.CompetitorID  ";
			string sSQL19 = "tdSalesOrderContracts SOC INNER JOIN tdCustomers C ON SOC.CustomerID = C.CustomerID ";
			string sSQL20 = "tdBankData BD INNER JOIN tdCustomers C ON BD.CustomerID = C.CustomerID ";
			string sSQL21 = "tdCustomers C INNER JOIN tdPriceLists PL ON C.PriceListID = PL.PriceListID INNER JOIN tdPaymentConditions PC ON C.PaymentConditions = PC.ConditionID ";
			string sFields = "C.CustomerID , C.AddressID, C.CustomerNumber, C.CustomerGroup, C.CurrencyUnit, C.PriceType, C.IsFreezed, C.GetsCommission, C.FreezeType, C.PartDelivery, C.InActive, C.Taxation, C.MatchcodeAdd, PL.PriceListDesc, PC.ConditionDesc ";
			string sFields2 = "SOC.ContractID, SOC.ContractDesc, SOC.ContractNumber, SOC.ContractTypeName, SOC.OrderID, SOC.CancelID, SOC.StartDate, SOC.AddHeadText, SOC.MemoText, SOC.PositionType, SOC.CustomerID, C.AddressID, SOC.Active, SOC.EndDate ";
			string sFields3 = " C.AddressID, C.MatchcodeAdd, C.CompetitorID, C.CompetitorNumber,  LC.DescText, LC.MemoText, LC.PriceText, LC.ProductText, LC.BenefitText, LC.PenaltyText";
			string sFields4 = " SO.OpportunityID, SO.OpportunityDesc, SO.OpportunityDescText, SO.OrderSum,  SO.CurrUnit, SO.CreationDate, SO.OpportunityDate, SO.OrderID, SO.OpportunityRating, SO.DivisionNr,  SO.OrderSumInternal, SO.Completed, SO.AddressID, SO.RepresentativeID, SO.CustomerID,  SO.SalesPhaseID, SO.SalesContactID, SO.ReferenceAddressID, SOR.RatingDesc, SOR.RatingValue ";
			string sFields5 = "BD.Bank, BD.BankNumber, BD.BankAccountNumber, BD.BankAccountOwner";
			string sXML = "<DlgParams>" + StringFunctions.vbCrLf() + "<RecordAddress>" + StringFunctions.vbCrLf();
			Recordset rsRecord = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsRecord, true);
			rsRecord.Close();
			sXML = sXML + "</RecordAddress>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordMarketingAttributes>" + StringFunctions.vbCrLf();
			Recordset rsMarketing = DataMethods.grsGetDBRecordset(oClientInfo, "MA.AttributeName,MA.AttributeDesc", sSQL, "A.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsMarketing, true);
			rsMarketing.Close();
			sXML = sXML + "</RecordMarketingAttributes>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordAddressGroup>" + StringFunctions.vbCrLf();
			Recordset rsGroup = DataMethods.grsGetDBRecordset(oClientInfo, "AG.AddressGroupName,AG.AddressGroupDesc", sSQL2, "A.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsGroup, true);
			rsGroup.Close();
			sXML = sXML + "</RecordAddressGroup>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordAddressSource>" + StringFunctions.vbCrLf();
			rsGroup = DataMethods.grsGetDBRecordset(oClientInfo, "ASS.AddressSourceName,ASS.AddressSourceDesc", sSQL3, "A.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsGroup, true);
			rsGroup.Close();
			sXML = sXML + "</RecordAddressSource>" + StringFunctions.vbCrLf();
			sXML += "<RecordContacts>";
			Recordset rsContacts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			// For each contact, the per-contact lookups are filtered by address and contact ID and
			// nested inside that contact's RECORD element.
			while (!rsContacts.EOF)
			{
				int lContactID = rsContacts.get_Item("ContactID").lValue;
				sXML = sXML + "<RECORD" + lContactID + ">";
				sXML += gsRecord2Xml(rsContacts, true);
				sXML = sXML + "<RecordContactGroups>" + StringFunctions.vbCrLf();
				Recordset rsContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CG.ContactGroupName, CG.ContactGroupDesc", sSQL4, "AddressID=" + lAddressID + " AND ContactID=" + rsContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsContactDetail, true);
				rsContactDetail.Close();
				sXML = sXML + "</RecordContactGroups>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactAddrTitles>" + StringFunctions.vbCrLf();
				rsContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "AT.TitleID", sSQL6, "AddressID=" + lAddressID + " AND ContactID=" + rsContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsContactDetail, true);
				rsContactDetail.Close();
				sXML = sXML + "</RecordContactAddrTitles>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactTitles>" + StringFunctions.vbCrLf();
				rsContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CT.ContactTitleName, CT.ContactTitleDesc", sSQL5, "AddressID=" + lAddressID + " AND ContactID=" + rsContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsContactDetail, true);
				rsContactDetail.Close();
				sXML = sXML + "</RecordContactTitles>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactPositions>" + StringFunctions.vbCrLf();
				rsContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CP.ContactPositionName, CP.ContactPositionDesc", sSQL7, "AddressID=" + lAddressID + " AND ContactID=" + rsContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsContactDetail, true);
				rsContactDetail.Close();
				sXML = sXML + "</RecordContactPositions>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactDepartments>" + StringFunctions.vbCrLf();
				rsContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CD.ContactDepartmentName, CD.ContactDepartmentDesc", sSQL8, "AddressID=" + lAddressID + " AND ContactID=" + rsContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsContactDetail, true);
				rsContactDetail.Close();
				sXML = sXML + "</RecordContactDepartments>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactProfessions>" + StringFunctions.vbCrLf();
				rsContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, " CP.ContactProfessionName, CP.ContactProfessionDesc", sSQL9, "AddressID=" + lAddressID + " AND ContactID=" + rsContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsContactDetail, true);
				rsContactDetail.Close();
				sXML = sXML + "</RecordContactProfessions>" + StringFunctions.vbCrLf();
				sXML = sXML + "</RECORD" + lContactID + ">" + StringFunctions.vbCrLf();
				rsContacts.MoveNext();
			}
			sXML = sXML + "</RecordContacts>" + StringFunctions.vbCrLf();
			rsContacts.Close();
			sXML = sXML + "<RecordSalesContracts>" + StringFunctions.vbCrLf();
			Recordset rsContracts = DataMethods.grsGetDBRecordset(oClientInfo, sFields2, sSQL19, "C.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsContracts, true);
			// Only the first contract's CancelID is kept. With no contract it stays 0, and the
			// cancellation query then looks for CancelID 0.
			if (!rsContracts.EOF)
			{
				lCancelID = rsContracts.get_Fields("CancelID").lValue;
			}
			rsContracts.Close();
			sXML = sXML + "</RecordSalesContracts>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordSalesContractsCancel>" + StringFunctions.vbCrLf();
			rsContracts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderContractCancel", "CancelID=" + lCancelID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsContracts, true);
			rsContracts.Close();
			sXML = sXML + "</RecordSalesContractsCancel>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordCustomers>" + StringFunctions.vbCrLf();
			Recordset rsCustomers = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sSQL21, "C.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsCustomers, true);
			// In the same way, the first customer's ID selects the bank data; it is 0 when the
			// address has no customer.
			if (!rsCustomers.EOF)
			{
				lCustomerID = rsCustomers.get_Fields("CustomerID").lValue;
			}
			rsCustomers.Close();
			sXML = sXML + "</RecordCustomers>" + StringFunctions.vbCrLf();
			sXML = sXML + "<Package>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RECORD>" + StringFunctions.vbCrLf();
			// Package values are read one column at a time from tdHosting, each defaulting to 0;
			// ActionCode is XML-encoded text.
			sXML = sXML + "<PackageID>" + glGetDBValue(oClientInfo, "PackageID", "tdHosting", "HostingID= " + lHostingID, 0, wfEnumDataSources.wfDataSourceClient).ToString() + "</PackageID>" + StringFunctions.vbCrLf();
			sXML = sXML + "<UserCount>" + glGetDBValue(oClientInfo, "UserCount", "tdHosting", "HostingID= " + lHostingID, 0, wfEnumDataSources.wfDataSourceClient).ToString() + "</UserCount>" + StringFunctions.vbCrLf();
			sXML = sXML + "<UserCount1>" + glGetDBValue(oClientInfo, "UserCount1", "tdHosting", "HostingID= " + lHostingID, 0, wfEnumDataSources.wfDataSourceClient).ToString() + "</UserCount1>" + StringFunctions.vbCrLf();
			sXML = sXML + "<UserCount3>" + glGetDBValue(oClientInfo, "UserCount3", "tdHosting", "HostingID= " + lHostingID, 0, wfEnumDataSources.wfDataSourceClient).ToString() + "</UserCount3>" + StringFunctions.vbCrLf();
			sXML = sXML + "<UserCount5>" + glGetDBValue(oClientInfo, "UserCount5", "tdHosting", "HostingID= " + lHostingID, 0, wfEnumDataSources.wfDataSourceClient).ToString() + "</UserCount5>" + StringFunctions.vbCrLf();
			sXML = sXML + "<UserCount10>" + glGetDBValue(oClientInfo, "UserCount10", "tdHosting", "HostingID= " + lHostingID, 0, wfEnumDataSources.wfDataSourceClient).ToString() + "</UserCount10>" + StringFunctions.vbCrLf();
			sXML = sXML + "<ActionCode>" + XmlFunctions.gsXMLEncode(DataMethods.gsGetDBValue(oClientInfo, "TypeString", "tdHosting", "HostingID= " + lHostingID, "", wfEnumDataSources.wfDataSourceClient)) + "</ActionCode>" + StringFunctions.vbCrLf();
			sXML = sXML + "</RECORD>" + StringFunctions.vbCrLf();
			sXML = sXML + "</Package>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordBankData>" + StringFunctions.vbCrLf();
			Recordset rsBankData = DataMethods.grsGetDBRecordset(oClientInfo, sFields5, sSQL20, "BD.CustomerID=" + lCustomerID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsBankData, true);
			rsBankData.Close();
			sXML = sXML + "</RecordBankData>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordSalesOpportunity>" + StringFunctions.vbCrLf();
			Recordset rsOpportunity = DataMethods.grsGetDBRecordset(oClientInfo, sFields4, sSQL12, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsOpportunity, true);
			rsOpportunity.Close();
			sXML = sXML + "</RecordSalesOpportunity>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordSalesOpportunityAddress>" + StringFunctions.vbCrLf();
			Recordset rsOppAddress = DataMethods.grsGetDBRecordset(oClientInfo, "A.*", sSQL13, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsOppAddress, true);
			rsOppAddress.Close();
			sXML = sXML + "</RecordSalesOpportunityAddress>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordSalesOpportunityMarketingAttributes>" + StringFunctions.vbCrLf();
			Recordset rsOppMarketing = DataMethods.grsGetDBRecordset(oClientInfo, "MA.AttributeName,MA.AttributeDesc", sSQL14, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsOppMarketing, true);
			rsOppMarketing.Close();
			sXML = sXML + "</RecordSalesOpportunityMarketingAttributes>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordSalesOpportunityAddressGroup>" + StringFunctions.vbCrLf();
			Recordset rsOppGroup = DataMethods.grsGetDBRecordset(oClientInfo, "AG.AddressGroupName,AG.AddressGroupDesc", sSQL15, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsOppGroup, true);
			rsOppGroup.Close();
			sXML = sXML + "</RecordSalesOpportunityAddressGroup>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordSalesOpportunitySalesPhase>" + StringFunctions.vbCrLf();
			Recordset rsOppPhase = DataMethods.grsGetDBRecordset(oClientInfo, "SOSP.PhaseDesc,SOSP.PhaseValue,SOSP.PhaseRatingValue", sSQL16, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsOppPhase, true);
			rsOppPhase.Close();
			sXML = sXML + "</RecordSalesOpportunitySalesPhase>" + StringFunctions.vbCrLf();
			sXML += "<RecordContactsOpp>";
			Recordset rsOppContacts = DataMethods.grsGetDBRecordset(oClientInfo, "C.*", sSQL17, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			while (!rsOppContacts.EOF)
			{
				int lOppContactID = rsOppContacts.get_Item("ContactID").lValue;
				sXML = sXML + "<RECORD" + lOppContactID + ">";
				sXML += gsRecord2Xml(rsOppContacts, true);
				sXML = sXML + "<RecordContactGroupsOpp>" + StringFunctions.vbCrLf();
				Recordset rsOppContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CG.ContactGroupName, CG.ContactGroupDesc", sSQL4, "C.ContactID=" + rsOppContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsOppContactDetail, true);
				rsOppContactDetail.Close();
				sXML = sXML + "</RecordContactGroupsOpp>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactTitlesOpp>" + StringFunctions.vbCrLf();
				rsOppContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CT.ContactTitleName, CT.ContactTitleDesc", sSQL5, "C.ContactID=" + rsOppContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsOppContactDetail, true);
				rsOppContactDetail.Close();
				sXML = sXML + "</RecordContactTitlesOpp>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactPositionsOpp>" + StringFunctions.vbCrLf();
				rsOppContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CP.ContactPositionName, CP.ContactPositionDesc", sSQL7, "C.ContactID=" + rsOppContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsOppContactDetail, true);
				rsOppContactDetail.Close();
				sXML = sXML + "</RecordContactPositionsOpp>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactDepartmentsOpp>" + StringFunctions.vbCrLf();
				rsOppContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CD.ContactDepartmentName, CD.ContactDepartmentDesc", sSQL8, "C.ContactID=" + rsOppContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsOppContactDetail, true);
				rsOppContactDetail.Close();
				sXML = sXML + "</RecordContactDepartmentsOpp>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordContactProfessionsOpp>" + StringFunctions.vbCrLf();
				rsOppContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, " CP.ContactProfessionName, CP.ContactProfessionDesc", sSQL9, "C.ContactID=" + rsOppContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsOppContactDetail, true);
				rsOppContactDetail.Close();
				sXML = sXML + "</RecordContactProfessionsOpp>" + StringFunctions.vbCrLf();
				sXML = sXML + "</RECORD" + lOppContactID + ">" + StringFunctions.vbCrLf();
				rsOppContacts.MoveNext();
			}
			sXML = sXML + "</RecordContactsOpp>" + StringFunctions.vbCrLf();
			rsOppContacts.Close();
			sXML = sXML + "<RecordLeadSource>" + StringFunctions.vbCrLf();
			Recordset rsLeadSource = DataMethods.grsGetDBRecordset(oClientInfo, "LS.SourceID, LS.SourceDesc", sSQL10, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsLeadSource, true);
			rsLeadSource.Close();
			sXML = sXML + "</RecordLeadSource>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordLeadState>" + StringFunctions.vbCrLf();
			Recordset rsLeadState = DataMethods.grsGetDBRecordset(oClientInfo, "LS.StateID, LS.StateDesc", sSQL11, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsLeadState, true);
			rsLeadState.Close();
			sXML = sXML + "</RecordLeadState>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordLead>" + StringFunctions.vbCrLf();
			rsRecord = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdLeads", "AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			sXML += gsRecord2Xml(rsRecord, true);
			rsRecord.Close();
			sXML = sXML + "</RecordLead>" + StringFunctions.vbCrLf();
			sXML = sXML + "<RecordLeadBusinessLinks>" + StringFunctions.vbCrLf();
			rsRecord = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdLeadBusinessLinks", "InternalAddressID=" + lAddressID + " AND InternalLeadID=" + lLeadID, "", "", wfEnumDataSources.wfDataSourceClient);
			// InternalPartnerID is replaced in the recordset by the partner's ReferenceNumber when
			// one exists, so the receiver sees its own reference instead of the internal ID.
			if (!rsRecord.EOF)
			{
				int lPartnerID = rsRecord.get_Item("InternalPartnerID").lValue;
				string sReference = "";
				if (lPartnerID != 0)
				{
					sReference = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdPartners", "PartnerID=" + lPartnerID, "", wfEnumDataSources.wfDataSourceClient);
				}
				if (sReference.bIsNotNullOrEmpty())
				{
					rsRecord.get_Item("InternalPartnerID").Value = sReference;
				}
				sXML += gsRecord2Xml(rsRecord, true);
			}
			rsRecord.Close();
			sXML = sXML + "</RecordLeadBusinessLinks>" + StringFunctions.vbCrLf();
			sXML += "<RecordLeadCompetitors>";
			Recordset rsCompetitors = DataMethods.grsGetDBRecordset(oClientInfo, sFields3, sSQL18, "L.AddressID=" + lAddressID, "", "", wfEnumDataSources.wfDataSourceClient);
			// Each competitor gets its address, that address's contacts with their details, and
			// its address group and marketing attributes.
			while (!rsCompetitors.EOF)
			{
				int lCompetitorID = rsCompetitors.get_Item("CompetitorID").lValue;
				sXML = sXML + "<RECORD" + lCompetitorID + ">";
				sXML += gsRecord2Xml(rsCompetitors, true);
				sXML = sXML + "<RecordLeadCompetitorsAddress>" + StringFunctions.vbCrLf();
				rsRecord = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + rsCompetitors.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsRecord, true);
				sXML += "<RecordContactsComp>";
				Recordset rsCompContacts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "AddressID=" + rsCompetitors.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				while (!rsCompContacts.EOF)
				{
					int lCompContactID = rsCompContacts.get_Item("ContactID").lValue;
					sXML = sXML + "<RECORD" + lCompContactID + ">";
					sXML += gsRecord2Xml(rsCompContacts, true);
					sXML = sXML + "<RecordContactGroupsComp>" + StringFunctions.vbCrLf();
					Recordset rsCompContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CG.ContactGroupName, CG.ContactGroupDesc", sSQL4, "C.ContactID=" + rsCompContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
					sXML += gsRecord2Xml(rsCompContactDetail, true);
					rsCompContactDetail.Close();
					sXML = sXML + "</RecordContactGroupsComp>" + StringFunctions.vbCrLf();
					sXML = sXML + "<RecordContactTitlesComp>" + StringFunctions.vbCrLf();
					rsCompContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CT.ContactTitleName, CT.ContactTitleDesc", sSQL5, "C.ContactID=" + rsCompContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
					sXML += gsRecord2Xml(rsCompContactDetail, true);
					rsCompContactDetail.Close();
					sXML = sXML + "</RecordContactTitlesComp>" + StringFunctions.vbCrLf();
					sXML = sXML + "<RecordContactPositionsComp>" + StringFunctions.vbCrLf();
					rsCompContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CP.ContactPositionName, CP.ContactPositionDesc", sSQL7, "C.ContactID=" + rsCompContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
					sXML += gsRecord2Xml(rsCompContactDetail, true);
					rsCompContactDetail.Close();
					sXML = sXML + "</RecordContactPositionsComp>" + StringFunctions.vbCrLf();
					sXML = sXML + "<RecordContactDepartmentsComp>" + StringFunctions.vbCrLf();
					rsCompContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, "CD.ContactDepartmentName, CD.ContactDepartmentDesc", sSQL8, "C.ContactID=" + rsCompContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
					sXML += gsRecord2Xml(rsCompContactDetail, true);
					rsCompContactDetail.Close();
					sXML = sXML + "</RecordContactDepartmentsComp>" + StringFunctions.vbCrLf();
					sXML = sXML + "<RecordContactProfessionsComp>" + StringFunctions.vbCrLf();
					rsCompContactDetail = DataMethods.grsGetDBRecordset(oClientInfo, " CP.ContactProfessionName, CP.ContactProfessionDesc", sSQL9, "C.ContactID=" + rsCompContacts.get_Item("ContactID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
					sXML += gsRecord2Xml(rsCompContactDetail, true);
					rsCompContactDetail.Close();
					sXML = sXML + "</RecordContactProfessionsComp>" + StringFunctions.vbCrLf();
					sXML = sXML + "</RECORD" + lCompContactID + ">" + StringFunctions.vbCrLf();
					rsCompContacts.MoveNext();
				}
				sXML = sXML + "</RecordContactsComp>" + StringFunctions.vbCrLf();
				sXML = sXML + "</RecordLeadCompetitorsAddress>" + StringFunctions.vbCrLf();
				rsRecord.Close();
				rsCompContacts.Close();
				sXML = sXML + "<RecordLeadCompetitorsAddressGroup>" + StringFunctions.vbCrLf();
				rsGroup = DataMethods.grsGetDBRecordset(oClientInfo, "AG.AddressGroupName,AG.AddressGroupDesc", sSQL2, "A.AddressID=" + rsCompetitors.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsGroup, true);
				rsGroup.Close();
				sXML = sXML + "</RecordLeadCompetitorsAddressGroup>" + StringFunctions.vbCrLf();
				sXML = sXML + "<RecordLeadCompetitorsMA>" + StringFunctions.vbCrLf();
				rsMarketing = DataMethods.grsGetDBRecordset(oClientInfo, "MA.AttributeName,MA.AttributeDesc", sSQL, "A.AddressID=" + rsCompetitors.get_Item("AddressID").lValue, "", "", wfEnumDataSources.wfDataSourceClient);
				sXML += gsRecord2Xml(rsMarketing, true);
				rsMarketing.Close();
				sXML = sXML + "</RecordLeadCompetitorsMA>" + StringFunctions.vbCrLf();
				sXML = sXML + "</RECORD" + lCompetitorID + ">" + StringFunctions.vbCrLf();
				rsCompetitors.MoveNext();
			}
			rsCompetitors.Close();
			return sXML + "</RecordLeadCompetitors>" + StringFunctions.vbCrLf() + "</DlgParams>";
		}

		/// <summary>
		/// True when the requested users, 3·n1 + 3·n3 + 5·n5 + 10·n10, are fewer than the current
		/// database's MaxUserCount in tsDatabases. Example: 1, 1, 0, 1 gives 3 + 3 + 10 = 16.
		/// </summary>
		public static bool bIsUserCountLowered(ClientInfo oClientInfo, int nUserCount1, int nUserCount3, int nUserCount5, int nUserCount10)
		{
			string sDatabase = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
			int lMaxUserCount = DataMethods.glGetDBValue(oClientInfo, "MaxUserCount", "tsDatabases", "DatabaseName=" + gsStr2Sql(sDatabase), 0, wfEnumDataSources.wfDataSourceGlobal);
			int lNewUserCount = 3 * nUserCount1 + 3 * nUserCount3 + 5 * nUserCount5 + 10 * nUserCount10;
			return lNewUserCount < lMaxUserCount;
		}
		/// <summary>
		/// Mirror of bIsUserCountLowered: true when the same weighted total exceeds MaxUserCount.
		/// Equal totals make both methods return false.
		/// </summary>
		public static bool bIsUserCountRaised(ClientInfo oClientInfo, int nUserCount1, int nUserCount3, int nUserCount5, int nUserCount10)
		{
			string sDatabase = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
			int lMaxUserCount = DataMethods.glGetDBValue(oClientInfo, "MaxUserCount", "tsDatabases", "DatabaseName=" + gsStr2Sql(sDatabase), 0, wfEnumDataSources.wfDataSourceGlobal);
			int lNewUserCount = 3 * nUserCount1 + 3 * nUserCount3 + 5 * nUserCount5 + 10 * nUserCount10;
			return lNewUserCount > lMaxUserCount;
		}
		/// <summary>
		/// Sends the user-count change mails, first to accounting and then, only if that worked, to
		/// the admin user. A raise above MaxUserCount also writes the new maximum and block counts
		/// to tsDatabases once both mails succeed. Equal or lower counts only send the lower-count
		/// mails and change nothing in tsDatabases.
		/// </summary>
		public static bool gbChangeUserCount(ClientInfo oClientInfo, int nUserCount1, int nUserCount3, int nUserCount5, int nUserCount10)
		{
			// The option string "n1;n3;n5;n10" is the format that mbSendChangeUserCount splits.
			string sOptionString = nUserCount1 + ";" + nUserCount3 + ";" + nUserCount5 + ";" + nUserCount10;
			string sDatabase = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
			int lMaxUserCount = DataMethods.glGetDBValue(oClientInfo, "MaxUserCount", "tsDatabases", "DatabaseName=" + gsStr2Sql(sDatabase), 0, wfEnumDataSources.wfDataSourceGlobal);
			int lNewUserCount = 3 * nUserCount1 + 3 * nUserCount3 + 5 * nUserCount5 + 10 * nUserCount10;
			bool bSent;
			if (lNewUserCount > lMaxUserCount)
			{
				bSent = ToolFunctions.mbSendChangeUserCount(oClientInfo, wfEnumEMailReceiver.wfReceiverAccounting, wfEnumUserCountAction.wfUserCountRaise, sOptionString);
				bSent = bSent && ToolFunctions.mbSendChangeUserCount(oClientInfo, wfEnumEMailReceiver.wfReceiverAdminUser, wfEnumUserCountAction.wfUserCountRaise, sOptionString);
				if (bSent)
				{
					string pstrChanges = "MaxUserCount=" + lNewUserCount + ",UserCount1=" + nUserCount1 + ",UserCount3=" + nUserCount3 + ",UserCount5=" + nUserCount5 + ",UserCount10=" + nUserCount10;
					glDBUpdate(oClientInfo, "tsDatabases", pstrChanges, "DatabaseName=" + gsStr2Sql(sDatabase), wfEnumDataSources.wfDataSourceGlobal);
				}
			}
			else
			{
				bSent = ToolFunctions.mbSendChangeUserCount(oClientInfo, wfEnumEMailReceiver.wfReceiverAccounting, wfEnumUserCountAction.wfUserCountLower, sOptionString);
				bSent = bSent && ToolFunctions.mbSendChangeUserCount(oClientInfo, wfEnumEMailReceiver.wfReceiverAdminUser, wfEnumUserCountAction.wfUserCountLower, sOptionString);
			}
			if (!bSent)
			{
				oClientInfo.LogSysEvent("Error sending eMail: gbChangeUserCount");
			}
			return bSent;
		}
		/// <summary>
		/// Sends the subscription confirmation mail for a hosting registration. It holds the
		/// salutation, a package summary with the monthly price, the activation link built from the
		/// hosting Guid, and the contract PDF as an attachment. Returns whether sending succeeded,
		/// through the web service or the mail client.
		/// </summary>
		public static bool bCreateConfirmMail(ClientInfo oClientInfo, int lHostingID)
		{
			string sTo = "";
			string sLink = "";
			string sLinkText;
			EmailClient emailClient = new EmailClient();
			bool bHtml = true;
			sTo = DataMethods.gsGetDBValue(oClientInfo, "ContactEmail", "tdHosting", "HostingID=" + lHostingID, "", wfEnumDataSources.wfDataSourceClient);
			string sGuid = DataMethods.gsGetDBValue(oClientInfo, "Guid", "tdHosting", "HostingID=" + lHostingID, "", wfEnumDataSources.wfDataSourceClient);
			int lPackageID = glGetDBValue(oClientInfo, "PackageID", "tdHosting", "HostingID=" + gsCStr(lHostingID), 0, wfEnumDataSources.wfDataSourceClient);
			int lUserCount = glGetDBValue(oClientInfo, "UserCount", "tdHosting", "HostingID=" + gsCStr(lHostingID), 0, wfEnumDataSources.wfDataSourceClient);
			int lCount1 = glGetDBValue(oClientInfo, "UserCount1", "tdHosting", "HostingID=" + gsCStr(lHostingID), 0, wfEnumDataSources.wfDataSourceClient);
			int lCount3 = glGetDBValue(oClientInfo, "UserCount3", "tdHosting", "HostingID=" + gsCStr(lHostingID), 0, wfEnumDataSources.wfDataSourceClient);
			int lCount5 = glGetDBValue(oClientInfo, "UserCount5", "tdHosting", "HostingID=" + gsCStr(lHostingID), 0, wfEnumDataSources.wfDataSourceClient);
			int lCount10 = glGetDBValue(oClientInfo, "UserCount10", "tdHosting", "HostingID=" + gsCStr(lHostingID), 0, wfEnumDataSources.wfDataSourceClient);
			// The summary text is the package name, the total users and gsGetPriceCalc with
			// bShowValue true, so a free package shows "0,- €".
			string sPackage = string.Concat(new string[]
			{
				gsGetPackageName(lPackageID),
				" mit ",
				lUserCount.ToString(),
				" User für ",
				gsGetPriceCalc(lPackageID, lCount1, lCount3, lCount5, lCount10, true)
			}) + " pro Monat*";
			string sFrom = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSConfirm_EMail'", "", wfEnumDataSources.wfDataSourceGlobal);
			string sSubject = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSConfirm_Subject'", "", wfEnumDataSources.wfDataSourceGlobal);
			sSubject = "On Demand - das Ende von Software auf Lizenz!";
			sSubject = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, sSubject);
			string sBody = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='SaaSConfirm_Body'", "", wfEnumDataSources.wfDataSourceGlobal);
			string sWebRoot = SysOptions.get_sWebRootName(false, oClientInfo.sAppName);
			// The link passes the hosting Guid as HostingID, and lEvalConfirmLink resolves it back
			// to the hosting ID on confirmation.
			sLink = "<a href='" + sWebRoot + "/ie50/useraccounts/register/confirmAbo.aspx?HostingID=" + sGuid + "'>Registrierungslinks</a>";
			sLinkText = sWebRoot + "/ie50/useraccounts/register/confirmAbo.aspx?HostingID=" + sGuid;
			string sAddrTitle = DataMethods.gsGetDBValue(oClientInfo, "ContactAddrTitle", "tdHosting", "HostingID=" + lHostingID, "", wfEnumDataSources.wfDataSourceClient);
			string sLastName = DataMethods.gsGetDBValue(oClientInfo, "ContactLastName", "tdHosting", "HostingID=" + lHostingID, "", wfEnumDataSources.wfDataSourceClient);
			string sSalutation;
			switch (StringFunctions.LCase(sAddrTitle))
			{
			case "herr":
				sSalutation = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sehr geehrter Herr") + " " + sLastName;
				break;
			case "frau":
				sSalutation = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sehr geehrte Frau") + " " + sLastName;
				break;
			default:
				sSalutation = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Sehr geehrte Damen und Herren");
				break;
			}
			sBody = "<font face='arial' size='2'>$ANREDE$,<br><br>herzlichen Glückwunsch zu Ihrer Entscheidung und vielen Dank, dass Sie sich für das Abonnement " + sPackage + " von dorrador.com entschieden haben.<br><br>Sie erhalten anbei nochmals die Vertragsbedingungen für Ihre Unterlagen. Die beigefügte PDF-Datei können Sie z.B. mit dem Acrobat Reader einsehen und ausdrucken. Sollten Sie keinen Acrobat Reader installiert haben, können Sie die aktuelle Programmversion <a href='http://www.adobe.de'>hier</a> erhalten.<br><br>Mit Aktivierung des $LINK$ wird Ihre dorrador für Sie freigeschaltet und Sie erklären die Annahme des Angebots zum Vertragsabschluss.<br><br>Wenn Sie Probleme beim Aufrufen des Registrierungslinks haben, kopieren Sie einfach die nachfolgende URL in die Adressleiste Ihres Internet Explorers. <br> $LINKTEXT$ <br><br> Sollten Sie keine Software unter www.dorrador.example abonniert haben, betrachten Sie diese E-Mail bitte als gegenstandslos. In diesem Fall möchten wir Sie bitten, uns über <a href='mailto:abo@dorrador.example'>Abo@dorrador.example</a> mitzuteilen, sollte jemand Ihre E-Mail Adresse missbraucht haben.<br><br><b>Noch nie war Softwarenutzung so flexibel.</b><br>";
			// The placeholders $ANREDE$, $LINK$ and $LINKTEXT$ are replaced after translation, so
			// translated texts must keep them unchanged.
			sBody = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, sBody);
			string sFooter = "Das On-Demand-Prinzip ist mit dorrador.com zu Ihren Gunsten umgesetzt: Die Abonnementsverträge sind sehr einfach neuen Erfordernissen anzupassen. Jedes Abonnement ist über die Abo-Verwaltung in Ihrer dorrador kurzfristig sowohl über den Umfang der bezogenen Leistungen als auch über die Zahl der Nutzer skalierbar. Softwarelizenzen, die nicht mehr gebraucht werden, aber noch kosten, sollten damit endgültig der Vergangenheit angehören.<br><br>";
			sFooter += "Damit Sie direkt loslegen können, haben wir für Sie zahlreiche Tutorials und Videos zusammengestellt. Besonders ans Herz legen möchten wir Ihnen auch unsere beliebten Online-Trainings, die in regelmäßigen Abständen mit wechselnden Themenschwerpunkten angeboten werden. <br><br>Diese Dokumente und weitere Informationen finden Sie in unserem <a href='http://hosting2.dorrador.example/inside/Web/dorrador/Service.aspx?MK=SaaS-Anmeldung'>Service-Bereich</a><br><br>";
			sFooter += "Viel Erfolg mit Ihrem neuen Service wünscht Ihnen Ihre<br><br><b>dorrador Abo-Verwaltung</b><br><br><br><b>dorrador</b> International GmbH<br>Musterstraße 1<br>12345 Musterstadt<br>Internet: <a href='www.dorrador.example'>www.dorrador.example</a><br>E-Mail : <a href='mailto:abo@dorrador.example'>Abo@dorrador.example</a> <br>Telefon: +49(0)30 1234 5670<br>Telefax: +49(0)30 1234 5679<br></font><font face='arial' size='1'><u>Geschäftsführung:</u><br>Max Mustermann, Erika Musterfrau<br>AG Musterstadt - HR B 000000<br>USt-ID: DE 000 000 000<br></font><font size='1' face='arial' color='red'>dorrador.my software</font><br><br><font size='1' face='arial'>* Die angebotenen Preise verstehen sich zuzüglich Mehrwertsteuer. Das monatliche Abonnement beinhaltet die Rechenzentrumsleistung inklusive 500 MB Festplattenspeicher pro User. Darüber hinaus genutzter Festplattenspeicher wird monatlich mit 10 € pro 500 MB zusätzlich berechnet.</font><br>";
			sBody += dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, sFooter);
			sBody = StringFunctions.Replace(sBody, "$LINK$", sLink, true);
			sBody = StringFunctions.Replace(sBody, "$LINKTEXT$", sLinkText, true);
			sBody = StringFunctions.Replace(sBody, "$ANREDE$", sSalutation, true);
			EmailClient emailClient2 = emailClient;
			if (bHtml)
			{
				emailClient2.lMailFormat = wfEnumBodyFormat.HTML;
			}
			else
			{
				emailClient2.lMailFormat = wfEnumBodyFormat.Text;
			}
			string sContractFile;
			// Package 1 with exactly 3 users gets its own contract file; every other combination
			// gets the general one.
			if (lPackageID == 1 && lUserCount == 3)
			{
				sContractFile = "dorrador ASP-Vertrag-Team-ON-4.6.07.pdf";
			}
			else
			{
				sContractFile = "dorrador ASP-Vertrag-4.6.07.pdf";
			}
			emailClient2.bAttachFile(oClientInfo.sAppPath + "/IE50/Useraccounts/register/" + sContractFile, sContractFile);
			emailClient2.sFrom = sFrom;
			emailClient2.sTo = sTo;
			emailClient2.sSubject = sSubject;
			emailClient2.sBody = sBody;
			bool bSent;
			if (!MailTools.gbSendMailDorradorWebService(oClientInfo, emailClient2.lMailFormat, sFrom, sTo, string.Empty, string.Empty, sSubject, sBody))
			{
				bSent = emailClient2.bSend(oClientInfo);
			}
			else
			{
				bSent = true;
			}
			return bSent;
		}
		/// <summary>
		/// Resolves a confirmation Guid to its hosting ID and marks the link confirmed. Returns the
		/// ID only on the first call; an unknown Guid, a lookup error or an already confirmed link
		/// gives -1, so each link confirms only once. A found ID of 0 is returned unchanged without
		/// marking.
		/// </summary>
		public static int lEvalConfirmLink(ClientInfo oClientInfo, string sGuid)
		{
			int lHostingID;
			try
			{
				lHostingID = glGetDBValue(oClientInfo, "HostingID", "tdHosting", "Guid=" + gsStr2Sql(sGuid), -1, wfEnumDataSources.wfDataSourceClient);
			}
			catch
			{
				lHostingID = -1;
			}
			if (lHostingID > 0)
			{
				int lConfirmed = glGetDBValue(oClientInfo, "ConfirmedLink", "tdHosting", "HostingID=" + gsCStr(lHostingID), 0, wfEnumDataSources.wfDataSourceClient);
				if (lConfirmed == 0)
				{
					glDBUpdate(oClientInfo, "tdHosting", "ConfirmedLink=1", "HostingID=" + gsCStr(lHostingID));
				}
				else
				{
					lHostingID = -1;
				}
			}
			return lHostingID;
		}
		/// <summary>
		/// Resolves a hosting Guid to its ID without checking or changing the confirmation state;
		/// returns -1 when not found or on error.
		/// </summary>
		public static int lEvalHostingLink(ClientInfo oClientInfo, string sGuid)
		{
			int result;
			try
			{
				result = glGetDBValue(oClientInfo, "HostingID", "tdHosting", "Guid=" + gsStr2Sql(sGuid), -1, wfEnumDataSources.wfDataSourceClient);
			}
			catch
			{
				result = -1;
			}
			return result;
		}
		/// <summary>
		/// List entries for update versions, templates, databases, SQL scripts and restore media;
		/// ToString supplies the text a list control shows.
		/// </summary>
		public class mUpdateListItem
		{
			public string sVersionDesc;
			public string sVersionDate;
			public string sVersionIndex;
			public string sVersionID;
			public override string ToString()
			{
				return sVersionDesc;
			}
		}
		public class mTemplateListItem
		{
			public string sPath;
			public string sName;
			public string sDesc;
			public string sDBName;
			public string sServer;
			public override string ToString()
			{
				return sDesc;
			}
		}
		/// <summary>
		/// Shown as description, a tab, then server and database name, for example
		/// "Shop&lt;TAB&gt;(Server:SQL1,DBName:shop)".
		/// </summary>
		public class mDatabaseListItem
		{
			public string sName;
			public string sDesc;
			public string sServer;
			public string sUpdateVersionIDs;
			public override string ToString()
			{
				return sDesc + StringFunctions.Chr(9).ToString() + "(Server:" + sServer + ",DBName:" + sName + ")";
			}
		}
		public class mSqlListItem
		{
			public string sScipt;
			public string sDesc;
			public override string ToString()
			{
				return sDesc;
			}
		}
		/// <summary>
		/// Shown as creation date and description separated by a comma.
		/// </summary>
		public class mRestoreMedium
		{
			public string sFileID;
			public string sDesc;
			public string sDateCreated;
			public override string ToString()
			{
				return sDateCreated + "," + sDesc;
			}
		}
		/// <summary>
		/// Chooses recipient and sender in mbSendChangeUserCount.
		/// </summary>
		private enum wfEnumEMailReceiver
		{
			wfReceiverAccounting = 1,
			wfReceiverAdminUser
		}
		/// <summary>
		/// Chooses the raise or lower text in mbSendChangeUserCount.
		/// </summary>
		private enum wfEnumUserCountAction
		{
			wfUserCountRaise = 1,
			wfUserCountLower
		}

		/// <summary>
		/// Kopiert die Datenbank sSrcDB (Server sSrcServer) als sDestDB auf den Server sDestServer: Sicherung der Quelle
		/// ins Temp-Verzeichnis, dann Rücksicherung unter dem neuen Namen (DB-Benutzer der AppInstance sAppInstance).
		/// </summary>
		private static bool gbCopyDatabase(string sDestServer, string sDestDB, string sSrcServer, string sSrcDB, string sAppInstance)
		{
			// A fresh AdminInfo is set up for sAppInstance instead of taking one from the caller.
			var oAdminInfo = new AdminInfo();
			oAdminInfo.InitFromRegistry(sAppInstance);
			// BACKUP and RESTORE access this path from the SQL Server side, so the servers must
			// reach this process's temp folder under the same path.
			string sFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), sSrcDB + "_copy.bak");
			// The current server is saved so the finally block can put it back even when the
			// backup or the restore throws.
			string sOldServer = sServer;
			try
			{
				sServer = sSrcServer;
				// The backup runs against the source server and replaces any old file. A failed
				// backup skips the restore.
				if (!gbBackupDatabase(oAdminInfo, sSrcDB, sFile)) return false;
				sServer = sDestServer;
				// The restore runs on the destination with Replace and File 1. Empty destination
				// paths mean no MOVE clauses, so the restored files use the physical paths
				// recorded in the backup.
				return gbRestoreDatabase(oAdminInfo, sDestDB, sFile, "", "", true);
			}
			finally
			{
				// Restores the previous server and deletes the temporary backup file, whether the
				// copy worked or not.
				sServer = sOldServer;
				if (System.IO.File.Exists(sFile)) System.IO.File.Delete(sFile);
			}
		}
	}
}
