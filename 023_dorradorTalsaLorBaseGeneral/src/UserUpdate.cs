using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Base.General
{
	public class UserUpdate : ISysEvents
	{
		//----------	Methoden-basierte Event-Skripte ----------

		public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
		{
		}
		
		//----------	UpdateDatabaseUsers ----------
		//Synchronisiert die Inhalte der Tabellen tsUsers und tsDatabaseUsers für den aktuellen Mandanten. 
		//In Database werden die Kennwörter zu diesem Zweck nicht mit übertragen
		public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg) 
		{
			int iState;
			int iMainGroupState;

			//--------  Benutzergruppen AL001 hinzufügen

			iMainGroupState = GeneralProperties.glGetGeneralProperty(oClientInfo, "UpdateMainUserGroup");
			// The value 2 marks a finished step; any other value, including an unset property,
			// runs the step again on the next call.
			if (iMainGroupState!=2)
			{
				//prüfen ob für diese Datenbank bereits die Gruppe AL001 vorhanden ist
				//falls NEIN: schreiben
				string sWhere = "UserGroupInitials='AL001'";
				// The group row must exist before members are added to it further down, so this
				// check runs first.
				bool ab = DataMethods.gbDBExists(oClientInfo, "UserGroupInitials", "tsUserGroups", sWhere);
				if (!ab)
				{
					sWhere = "INSERT INTO tsUserGroups(UserGroupInitials,UserGroupDesc) VALUES('AL001','Alle Benutzer')";
					DataMethods2.glDBExecute(oClientInfo, sWhere);
				}
			}

			//-------- Benutzer hinzufügen

			iState = GeneralProperties.glGetGeneralProperty(oClientInfo, "UpdateDatabaseUsers");
			// The flag is set to 2 only after a successful copy, so a failed run is retried on the
			// next call.
			if (iState!=2)
			{
				//Insert-Benutzerdaten i tsDatebaseUsers
				if (mbInsertUserData(oClientInfo) == false) 
				{
					// A failure here does not cancel the event; the group copy and the AL001
					// membership below still run.
					oClientInfo.LogSysEvent("Fehler bei UserUpdate");
					sMsg = Dictionary.gsTranslate(oClientInfo, "Es ist ein Fehler beim Übernehmen der Benutzerdaten aufgetreten");
				}
				else 
				{
					GeneralProperties.gbSetGeneralProperty(oClientInfo, "UpdateDatabaseUsers", "2");
				}
			}

			//	Insert-Benutzergruppendaten Tabelle tsUserGroups

			iState = GeneralProperties.glGetGeneralProperty(oClientInfo, "UpdateDatabaseUserGroups");
			// This uses the same flag rule as the user copy, with its own property, so users and
			// groups can finish in different calls.
			if (iState!=2)
			{				
				//Insert-Benutzergruppendaten i tsUserGroups
				if (mbInsertUserGroupData(oClientInfo) == false) 
				{
					oClientInfo.LogSysEvent("Fehler bei UserGroupUpdate");
					sMsg = Dictionary.gsTranslate(oClientInfo, "Es ist ein Fehler beim Übernehmen der Benutzergruppendaten aufgetreten");
				}
				else 
				{
					GeneralProperties.gbSetGeneralProperty(oClientInfo, "UpdateDatabaseUserGroups", "2");
				}
			}
			//-------- Mitglieder in Gruppe AL001 hinzufügen

			if (iMainGroupState!=2)
			{
				// This must run after the user copy, because it selects from tsDatabaseUsers. The
				// NOT EXISTS clause keeps repeated runs from adding a user to AL001 twice.
				string strSql = "INSERT INTO tsUserGroupMembers(UserGroup,MemberName,MemberType ) SELECT 'AL001',UserInitials, 0 as MemberType FROM tsDatabaseUsers " +
					" WHERE NOT EXISTS " + 
					" (SELECT * FROM tsUserGroupMembers " + 
					"  WHERE tsUserGroupMembers.MemberName=tsDatabaseUsers.UserInitials " + 
					"   AND UserGroup='AL001' AND MemberType=0) " ;

				DataMethods2.glDBExecute(oClientInfo, strSql);
				// This is set without checking the earlier steps, so users added to
				// tsDatabaseUsers later join AL001 only through gbInsertCurrentUser.
				GeneralProperties.gbSetGeneralProperty(oClientInfo, "UpdateMainUserGroup", "2");
			}
		}

		public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
		{
		}

		//********** Methoden für UpdateDatabaseUsers **********

		//Synchronisiert die Inhalte der Tabellen tsUsers und tsDatabaseUsers für den aktuellen Mandanten. 
		//In Database werden die Kennwörter zu diesem Zweck nicht mit übertragen
		private bool mbInsertUserData(ClientInfo oClientInfo)
		{
			Recordset oRecordset;

			//Alle Datensätze der Tabelle tsUsers lesen
			string strSQLFrom = " tsUserDatabases UD INNER JOIN " 
								+" tsUsers U ON UD.UserID = U.UserInitials ";
			// Only users linked to the current database through tsUserDatabases are copied.
			string strSQLWhere = "UD.DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false));
			oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "U.UserInitials, U.UserDesc, U.UserName", strSQLFrom, strSQLWhere);
			
			oRecordset.MoveFirst();
			string strDesc, strSQL, strWhere;
			// Existing rows only get their UserName refreshed, and users missing from the source
			// are never removed, so the copy can be repeated.
			while (oRecordset.EOF == false) 
			{
				//neue Benutzer in Datenbank-Benutzertabelle anfügen
				//UserDesc (aus dem  Feld Benutzername) wenn es leer ist UserName (aus dem  Feld Login-Name)
						
				strDesc = oRecordset.get_Item("UserDesc").sValue;
				// When UserDesc is empty, the login name from UserName is used as the display
				// name.
				if (strDesc.bIsNullOrEmpty()) strDesc = oRecordset.get_Item("UserName").sValue;
				
				//existiert der User schon
				bool bOK;

				bOK = DataMethods.gbDBExists(oClientInfo, "UserInitials", "tsDatabaseUsers", 
					"UserInitials=" + DataTools.gsStr2Sql(oRecordset.get_Item("UserInitials").sValue));
				if (bOK) 
				{
					//update
					strWhere = "UserName=" + DataTools.gsStr2Sql(strDesc);
					DataMethods2.glDBUpdate(oClientInfo, "tsDatabaseUsers", strWhere, 
						"UserInitials=" + DataTools.gsStr2Sql(oRecordset.get_Item("UserInitials").sValue));
				} 
				else 
				{
					//insert
					strSQL = "INSERT INTO tsDatabaseUsers(UserInitials,UserName,UserType) VALUES(" + 
						DataTools.gsStr2Sql(oRecordset.get_Item("UserInitials").sValue) + "," + 
						DataTools.gsStr2Sql(strDesc) + ",0)";
					// A failed insert is swallowed so one bad row does not stop the remaining
					// users.
					try 
					{
						DataMethods2.glDBExecute(oClientInfo, strSQL);
					} 
					catch 
					{
					}
				}
				oRecordset.MoveNext();
			}			
			// This always returns true, so the caller's failure branch can only be reached by an
			// exception.
			return true;
			
		}
		
		//********** Methoden für UpdateDatabaseUserGroups **********

		//Synchronisiert die Inhalte der Tabellen tsUserGroups und tsUserGroupMemberss für den aktuellen Mandanten. 
		private bool mbInsertUserGroupData(ClientInfo oClientInfo)
		{
			Recordset oRecordset;
			
			//Tabelle tsUserGroups für den aktuellen Mandanten 
			string strSQLFrom = " tsUserDatabases ud INNER JOIN " 
				   + " tsUserGroupMembers ugm ON ud.UserID = ugm.Membername AND ugm.MemberType=0 ";
			string strSQLWhere = " ud.DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false));
			
			// A group appears once for each matching member row, so it can be processed several
			// times; the existence checks below keep that from adding duplicates.
			oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "ugm.UserGroup", strSQLFrom, strSQLWhere);
			while (!oRecordset.EOF)
			{
				mbInsertSingleUserGroup(oClientInfo, oRecordset.get_Item(0).sValue);
				oRecordset.MoveNext();
			}
			return true;
			
		}
				
		//Benutzergruppe einfügen, wenn sie noch nicht existiert. 
		//Benutzer der Benutzergruppe einfügen. 
		//Untergruppen der Benutzergruppe einfügen. 
		private bool mbInsertSingleUserGroup(ClientInfo oClientInfo, string sUserGroup)
		{
			//Benutzergruppe einfügen, wenn sie noch nicht existiert. 
			string strSQLWhere = "UserGroupInitials=" + DataTools.gsStr2Sql(sUserGroup);
			if (!DataMethods.gbDBExists(oClientInfo, "UserGroupInitials", "tsUserGroups", strSQLWhere))
			{
				//UserGroupDesc aus ursprünglicher Datenquelle lesen. 
				//Wir gehen davon aus, dass da eine gültige Benutzergruppe drin steht
				string strGroupDesc = DataMethods.gsGetDBValue(oClientInfo, "UserGroupDesc", "tsUserGroups", strSQLWhere);
				string strSQL = "INSERT INTO tsUserGroups(UserGroupInitials,UserGroupDesc) " + 
				                " VALUES (" + DataTools.gsStr2Sql(sUserGroup) + "," + 
				                DataTools.gsStr2Sql(strGroupDesc) + ")";
				try 
				{
					DataMethods2.glDBExecute(oClientInfo, strSQL);
				} 
				catch 
				{
				}
			}
			//Benutzer der Benutzergruppe einfügen. Typ=0
			string strSQLFrom = " tsUserDatabases ud INNER JOIN " 
				   + " tsUserGroupMembers ugm ON ud.UserID = ugm.Membername AND ugm.MemberType=0 ";
			// Only members of this group who are linked to the current database are copied.
			strSQLWhere = "ugm.MemberType=0 AND ugm.UserGroup=" + DataTools.gsStr2Sql(sUserGroup) +
				" AND ud.DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)); 
				
			Recordset oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "MemberName", strSQLFrom, strSQLWhere);
			while (!oRecordset.EOF)
			{
				strSQLWhere = "MemberName=" + DataTools.gsStr2Sql(oRecordset.get_Item(0).sValue ) 
					+ " AND MemberType=0 AND UserGroup=" + DataTools.gsStr2Sql(sUserGroup);

				if (!DataMethods.gbDBExists(oClientInfo, "MemberName", "tsUserGroupMembers", strSQLWhere))
				{
					string strSQL = "INSERT INTO tsUserGroupMembers(UserGroup,MemberName,MemberType) "
						 + " VALUES (" + DataTools.gsStr2Sql(sUserGroup) + ","
						 + DataTools.gsStr2Sql(oRecordset.get_Item(0).sValue)
						 + ",0)";
					try 
					{
						DataMethods2.glDBExecute(oClientInfo, strSQL);
					} 
					catch 
					{
					}
				}				
				oRecordset.MoveNext();
			}

			//Untergruppen der Benutzergruppe einfügen. Typ=-1
			strSQLWhere = "MemberType=-1 AND MemberName=" + DataTools.gsStr2Sql(sUserGroup);
			string strSQL2;
			oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "UserGroup", "tsUserGroupMembers", strSQLWhere);
			while (!oRecordset.EOF)
			{
				// The parent is handled recursively before the link is written, so the parent
				// group row exists first. A cycle of group links would recurse without end.
				mbInsertSingleUserGroup(oClientInfo, oRecordset.get_Item(0).sValue);
				strSQLWhere = "MemberName=" + DataTools.gsStr2Sql(sUserGroup ) 
					+ " AND UserGroup=" + DataTools.gsStr2Sql(oRecordset.get_Item(0).sValue) 
					+ " AND MemberType=-1";
				if (!DataMethods.gbDBExists(oClientInfo, "MemberName", "tsUserGroupMembers", strSQLWhere))
				{
					// The column order follows the -1 layout: sUserGroup is the member and the
					// found group is the parent.
					strSQL2 = "INSERT INTO tsUserGroupMembers(MemberName,UserGroup,MemberType) "
						+ " VALUES (" + DataTools.gsStr2Sql(sUserGroup) + "," 
						+ DataTools.gsStr2Sql(oRecordset.get_Item(0).sValue) 
						+ ",-1)";

					try 
					{
						DataMethods2.glDBExecute(oClientInfo, strSQL2);
					} 
					catch 
					{
					}									
				}
				oRecordset.MoveNext();
			}
			return true;
		}
		
		//Der aktuelle Benutzer muss sich in der Benutzergruppe AL001 und in tsDatabaseUsers 
		//eintragen, da er beim Anlegen der Datenbank die Vorgabedatenbank kopiert und sich der Dialog 
		//vielleicht noch nie um die Benutzer gekümmert hat. 
		public static bool gbInsertCurrentUser(ClientInfo oClientInfo)
		{
			string strCurrentUser = oClientInfo.oClientProperties.sCurrentUser;
			//Eintrag in tsDatabaseUsers
			string strSQLWhere = "UserInitials=" + DataTools.gsStr2Sql(strCurrentUser);
			// Both inserts are guarded by existence checks, so calling this again adds no
			// duplicates. A failing insert is not caught here and reaches the caller.
			if (!DataMethods.gbDBExists(oClientInfo, "UserInitials", "tsDatabaseUsers", strSQLWhere))
			{
				string strUserName;
				strUserName = dorrador.Sys.Main.User.gsGetUserDesc(oClientInfo);
				string strSQLInsert = "INSERT INTO tsDatabaseUsers(UserInitials,UserName,UserType) VALUES(" 
					+ DataTools.gsStr2Sql(strCurrentUser) + ", " 
					+ DataTools.gsStr2Sql(strUserName) + ", 0)";
				DataMethods2.glDBExecute(oClientInfo, strSQLInsert);
			}
			//Eintrag in tsUserGroupMembers
			strSQLWhere = "UserGroup='AL001' AND MemberType=0 AND MemberName=" + DataTools.gsStr2Sql(strCurrentUser);
			if(!DataMethods.gbDBExists(oClientInfo, "UserGroup", "tsUserGroupMembers", strSQLWhere))
			{
				// The group row AL001 itself is not created here; this relies on OnBefore having
				// created it.
				string strSQLInsert = "INSERT INTO tsUserGroupMembers(UserGroup,MemberName,MemberType)"
					+ "VALUES('AL001'," + DataTools.gsStr2Sql(strCurrentUser) + ", 0)";
				DataMethods2.glDBExecute(oClientInfo, strSQLInsert);
			}
			return true;
		}
		
	}
}
