/*
 * Finds, reads and creates mail folders. Folders are rows in tdMailFolders, their key/value
 * settings are in tdMailFolderProperties, and each owner's hierarchy is in tdMailFolderTrees. The
 * hierarchy is stored as FolderTree path strings in which each level adds five characters. A
 * parent is found by cutting five characters off a path, and descendants are found by a prefix
 * LIKE. Lookups fall back through several sources (the user's own row, the '*' owner, system
 * settings, fixed defaults). Missing folders are created on demand: an ID is taken from RecordID,
 * then rows go into the folder, property and tree tables in that order. The methods are static and
 * keep no state; the ClientInfo passed in supplies the current user, the error list and the event
 * log. Several methods catch exceptions, report them and return 0, false or empty instead of
 * rethrowing.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Constants = Microsoft.VisualBasic.Constants;
using dorrador.TalsaLor.Base.General;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using System;
using System.Text;


namespace dorrador.Sys.Email
{
    /// <summary>
    /// Static helpers for mail folders. The public constructor is never needed to call them.
    /// </summary>
    public class FolderFunctions
    {
        /// <summary>
        /// The member names are used as column names in tsMailFolderTypes. The special-folder
        /// methods build "Deleted=-1" from FolderType.Deleted, so renaming a member changes which
        /// column the query reads.
        /// </summary>
        public enum FolderType : int
        {
            /// <summary>
            /// The members after Income count up from 1, so Spam is 6. The code here uses only the
            /// names, never these numbers.
            /// </summary>
            Income = 1,
            Outgoing,
            Deleted,
            Draft,
            CreateManual,
            Spam,
        }
        public FolderFunctions() : base()
        {
        }
        /// <summary>
        /// Returns the main folder under lMasterFolderID for a sender address, trying four steps in
        /// order. First, a main folder with a property equal to the address. Second, a main folder
        /// linked through a user alias. Third, a new folder for an employee who has a user account.
        /// Fourth, a mailing list's folder, created if it is missing. oAddress is changed as a side
        /// effect: its address ID or mailing-list ID is set. Returns 0 when no step matches or when
        /// an exception is reported.
        /// </summary>
        public static int glGetMainFolderID(dorrador.Sys.Data.ClientInfo oClientInfo, EMailAddress oAddress, int lMasterFolderID)
        {
            int glGetMainFolderIDRet = default;
            // Ermittelt die Postfach-ID in Abhängigkeit vom Absender
            Data.Recordset rsRecordset;
            string sUser = "";
            int lAddressID = 0;
            int lFolderID = 0;
            string sEMail;
            Data.Recordset rsGenAlias;
            Data.Recordset rsMainFolder;
            int lMailingListID = default;
            try
            {
                // The address is copied into a local, so the alias replacement below changes only
                // the lookup value and never oAddress.sEMail.
                sEMail = oAddress.sEMail;
                // Default-Alias ersetzen
                rsGenAlias = DataMethods.grsGetDBRecordsetCache(oClientInfo, "MailFolderID,GeneralAlias,GeneralMain", "tdMailMasterGeneralAlias", "MailFolderID=" + Conversions.ToString(lMasterFolderID));
                // Only the first alias row whose text ends the address is applied; the loop breaks
                // after one replacement. Replace swaps every occurrence of the alias text in the
                // address, not only the trailing one.
                rsGenAlias.MoveFirst();
                while (!rsGenAlias.EOF)
                {
                    if (StringFunctions.Right(sEMail, rsGenAlias.get_Item("GeneralAlias").sValue.Length) == rsGenAlias.get_Item("GeneralAlias").sValue)
                    {
                        sEMail = StringFunctions.Replace(sEMail, rsGenAlias.get_Item("GeneralAlias").sValue, rsGenAlias.get_Item("GeneralMain").sValue);
                        break;
                    }
                    rsGenAlias.MoveNext();
                }
                // The join does not filter on PropertyName, so any property of a main folder whose
                // value equals the address counts as a match. When several folders match, the
                // first row wins.
                rsRecordset = DataMethods.grsGetDBRecordsetCache(oClientInfo, "tdMailFolders.MailFolderID", "tdMailFolders inner join tdMailFolderProperties on tdMailFolders.MailFolderID = tdMailFolderProperties.MailFolderID", "MasterfolderID=" + Conversions.ToString(lMasterFolderID) + " AND PropertyValue=" + DataTools.gsStr2Sql(sEMail) + " AND MailFolderType='mfMainFolder'");
                if (!rsRecordset.EOF)                         // Postfach anhand der Absenderdaten ermittelt.
                {
                    // The employee lookup only enriches oAddress. The folder ID is returned even
                    // when no employee with a user account has this address.
                    rsMainFolder = DataMethods.grsGetDBRecordset(oClientInfo, "tdEmployees.AddressID,UserAccount", "tdAddresses inner join tdEmployees on tdAddresses.AddressID = tdEmployees.AddressID", "EMail=" + DataTools.gsStr2Sql(sEMail) + " AND UserAccount is not null");
                    if (!rsMainFolder.EOF)
                    {
                        sUser = rsMainFolder.get_Item("UserAccount").sValue;
                        lAddressID = rsMainFolder.get_Item("AddressID").lValue;
                    }
                    if (lAddressID != 0)
                    {
                        oAddress.lAddressID = lAddressID;
                        oAddress.SetEMailAlias(oClientInfo);
                    }
                    return rsRecordset.get_Item("MailFolderID").lValue;
                }
                // Postfach anhand der AbsenderAlias-Daten ermitteln.
                rsRecordset = DataMethods.grsGetDBRecordsetCache(oClientInfo, "tdMailFolders.MailFolderID,tdMailFolderProperties.PropertyValue", "tdMailFolders " + " inner join tdMailMasterUserAlias on tdMailFolders.MailFolderID = tdMailMasterUserAlias.MailFolderID" + " left join tdMailFolderProperties on tdMailFolderProperties.MailFolderID = tdMailFolders.MailFolderID and PropertyName='EMail1'", "MasterfolderID=" + Conversions.ToString(lMasterFolderID) + " AND UserAlias=" + DataTools.gsStr2Sql(sEMail) + " AND MailFolderType='mfMainFolder'");
                // This query looks up the user alias instead of a folder property. The left join
                // also brings back the folder's EMail1 property, which the next line uses as the
                // employee address instead of the alias.
                if (!rsRecordset.EOF)                         // Postfach anhand der Absenderdaten ermittelt.
                {
                    // The employee is searched by the folder's own EMail1 value, not by the alias.
                    // If the folder has no EMail1 row, the search uses an empty or null value.
                    rsMainFolder = DataMethods.grsGetDBRecordset(oClientInfo, "tdEmployees.AddressID,UserAccount", "tdAddresses inner join tdEmployees on tdAddresses.AddressID = tdEmployees.AddressID", "EMail=" + DataTools.gsStr2Sql(rsRecordset.get_Item("PropertyValue").sValue) + " AND UserAccount is not null");
                    if (!rsMainFolder.EOF)
                    {
                        sUser = rsMainFolder.get_Item("UserAccount").sValue;
                        lAddressID = rsMainFolder.get_Item("AddressID").lValue;
                    }
                    if (lAddressID != 0)
                    {
                        oAddress.lAddressID = lAddressID;
                        oAddress.SetEMailAlias(oClientInfo);
                    }
                    return rsRecordset.get_Item("MailFolderID").lValue;
                }
                // Postfach noch nicht vorhanden - neu anlegen.
                // Prüfen ob Adresse im System angelegt ist
                rsRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "tdEmployees.AddressID,UserAccount", "tdAddresses inner join tdEmployees on tdAddresses.AddressID = tdEmployees.AddressID", "EMail=" + DataTools.gsStr2Sql(sEMail) + " AND UserAccount is not null");
                // Neither lookup found a folder. If an employee with a user account owns this
                // address, a new main folder is created with that account as owner.
                if (!rsRecordset.EOF)
                {
                    sUser = rsRecordset.get_Item("UserAccount").sValue;
                    lAddressID = rsRecordset.get_Item("AddressID").lValue;
                }
                if (lAddressID != 0)
                {
                    oAddress.lAddressID = lAddressID;
                    oAddress.SetAddressInfo(oClientInfo);
                    // glCreateMainFolder also stores EMail1. A later call for the same alias can
                    // then resolve through the second step.
                    lFolderID = glCreateMainFolder(oClientInfo, lMasterFolderID, sEMail, sUser);
                    return lFolderID;
                }
                // This is the last fallback: the address belongs to a mailing list. If the list
                // already has a folder, that folder is returned without creating anything.
                rsRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "MailingListID,MailFolderID", "tdMailingLists", "EMail=" + DataTools.gsStr2Sql(sEMail));
                if (!rsRecordset.EOF)
                {
                    if (rsRecordset.get_Item("MailFolderID").lValue != 0)
                        return rsRecordset.get_Item("MailFolderID").lValue;
                    // Folders created for mailing lists get the owner "*", the same marker that
                    // gsGetFolderOwner returns for folder ID -1.
                    sUser = "*";
                    lMailingListID = rsRecordset.get_Item("MailingListID").lValue;
                }
                if (lMailingListID != 0)
                {
                    oAddress.lMailingListID = lMailingListID;
                    oAddress.SetAddressInfo(oClientInfo);
                    lFolderID = glCreateMainFolder(oClientInfo, lMasterFolderID, sEMail, sUser);
                    // The new folder ID is written back to the list row. The next call then
                    // returns early at the MailFolderID check instead of creating another folder.
                    DataMethods2.glDBUpdate(oClientInfo, "tdMailingLists", "MailFolderID=" + Conversions.ToString(lFolderID), "MailingListID=" + Conversions.ToString(lMailingListID));
                    return lFolderID;
                }
                // Nothing matched. The default value 0 is returned and oAddress is left unchanged.
                return glGetMainFolderIDRet;
            }
            catch (Exception ex)
            {
                {
                    // When bLogin is false the error is shown in a message box; otherwise it only
                    // goes to the system event log. Either way the method returns 0.
                    var withBlock = oClientInfo;
                    if (!withBlock.bLogin)
                        withBlock.bMessageBox(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei der Ermittlung des Postfachs") + Constants.vbNewLine + ex.Message);
                    else
                        withBlock.LogSysEvent(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei Ermittlung des Postfachs:") + ex.Message);
                }

                return glGetMainFolderIDRet;
            }
        }
        /// <summary>
        /// Looks up the folder that holds a mail. An ID of 0 returns 0 without querying the
        /// database.
        /// </summary>
        public static int glGetMailFolderID(dorrador.Sys.Data.ClientInfo oClientInfo, int lMailID)
        {
            if (lMailID != 0)
                return DataMethods.glGetDBValue(oClientInfo, "FolderID", "tdMailInfos", "MailID=" + Conversions.ToString(lMailID));
            else
                return 0;
        }
        /// <summary>
        /// Tests whether a direct child of lParentFolderID, owned by the same owner, has the same
        /// MailFolderDesc as lFolderID. A child is a tree row whose path starts with the parent's
        /// path and is exactly five characters longer: a parent path of 10 characters matches only
        /// 15-character rows. lFolderID's own row also matches if it already sits directly under
        /// the parent. Errors are added to oErrors and false is returned.
        /// </summary>
        public static bool gbFolderExistsInTree(dorrador.Sys.Data.ClientInfo oClientInfo, int lParentFolderID, int lFolderID)
        {
            bool gbFolderExistsInTreeRet = default;
            try
            {
                var sQuery = new StringBuilder("SELECT 1 FROM tdMailFolderTrees t1 inner join tdMailFolderTrees t2 on LEN(t1.FolderTree)=LEN(t2.FolderTree)-5");
                sQuery.Append(" and t2.Owner=t1.Owner and t2.FolderTree like t1.FolderTree + '%'");
                sQuery.Append(" and t1.MailFolderID=");
                sQuery.Append(lParentFolderID);
                // The join to tdMailFolders requires the same owner, so a folder with the same ID
                // in another owner's tree is not counted.
                sQuery.Append(" inner join tdMailFolders f on f.MailFolderID=t2.MailFolderID and t2.Owner=f.Owner");
                sQuery.Append(" where MailFolderDesc IN (SELECT MailFolderDesc from tdMailFolders where MailFolderID=");
                sQuery.Append(lFolderID);
                sQuery.Append(")");
                var rd = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, sQuery.ToString());
                // An empty result means no clash. Otherwise RecordCount decides, which for a
                // non-empty reader is expected to be positive.
                if (rd.EOF)
                    return false;

                return rd.RecordCount > 0;
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }

            return gbFolderExistsInTreeRet;
        }
        /// <summary>
        /// Unlike the other overload, this one does not compare descriptions. It checks whether
        /// lFolderID itself is a direct child of lParentFolderID in the tree owned by sUser. It
        /// returns false when the folder sits deeper, sits elsewhere, or an error occurs.
        /// </summary>
        public static bool gbFolderExistsInTree(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser, int lParentFolderID, int lFolderID)
        {
            bool gbFolderExistsInTreeRet = default;
            try
            {
                var clause = new StringBuilder("tdMailFolderTrees t1 inner join tdMailFolderTrees t2 on LEN(t1.FolderTree)=LEN(t2.FolderTree)-5");
                clause.Append(" and t2.Owner=t1.Owner and t2.FolderTree like t1.FolderTree + '%'");
                clause.Append(" and t1.MailFolderID=");
                clause.Append(lParentFolderID);
                clause.Append(" inner join tdMailFolders f on f.MailFolderID=t2.MailFolderID");
                // The owner filter is applied to the parent side (t1). The child shares that owner
                // through the join condition t2.Owner=t1.Owner.
                gbFolderExistsInTreeRet = DataMethods.gbDBExists(oClientInfo, "1", clause.ToString(), "f.MailFolderID=" + Conversions.ToString(lFolderID) + " AND t1.Owner=" + sUser.gs2Sql());
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }

            return gbFolderExistsInTreeRet;
        }
        /// <summary>
        /// Finds the parent by cutting the last five characters off the folder's tree path and
        /// looking up the folder stored at that shorter path. The owner comes from tdMailFolders
        /// for lFolderID. The first matching row is returned; 0 means no match or a reported error.
        /// </summary>
        public static int glGetParentFolderID(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            int glGetParentFolderIDRet = default;
            try
            {
                var sQuery = new StringBuilder("select MailFolderID from tdMailFolderTrees t inner join ");
                // The inner select is not limited to one owner. If the folder ID appears in
                // several owners' trees, several candidate paths can come back, and the outer
                // owner filter then chooses among them.
                sQuery.Append("(select LEFT(FolderTree, LEN(FolderTree) - 5) as FolderTree from tdMailFolderTrees where MailFolderID=");
                sQuery.Append(lFolderID);
                sQuery.Append(") m on t.FolderTree=m.FolderTree where Owner in (SELECT Owner from tdMailFolders where MailFolderID=");
                sQuery.Append(lFolderID);
                sQuery.Append(")");
                var rd = DataMethods.gfrsGetFastRecordsetDirect(oClientInfo, sQuery.ToString());
                if (!rd.EOF)
                    return rd[0].lValue;
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }

            return glGetParentFolderIDRet;
        }
        /// <summary>
        /// Same parent search, but limited to sUser's tree. The inner select carries its Owner
        /// through, so the trimmed path is compared only within the same owner's rows.
        /// </summary>
        public static int glGetParentFolderID(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser, int lFolderID)
        {
            int glGetParentFolderIDRet = default;
            try
            {
                var clause = new StringBuilder("tdMailFolderTrees t inner join ");
                clause.Append("(select LEFT(FolderTree, LEN(FolderTree) - 5) as FolderTree,Owner from tdMailFolderTrees where MailFolderID=");
                clause.Append(lFolderID);
                clause.Append(") m on t.FolderTree=m.FolderTree and t.Owner=m.Owner");
                // glGetDBValue returns a single value. With several matching rows, the value it
                // picks is decided inside DataMethods, not here.
                glGetParentFolderIDRet = DataMethods.glGetDBValue(oClientInfo, "t.MailFolderID", clause.ToString(), "t.Owner=" + sUser.gs2Sql());
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }

            return glGetParentFolderIDRet;
        }
        /// <summary>
        /// Folder ID 0 means no folder: an empty string is returned without a database call. The
        /// two lookups below follow the same rule.
        /// </summary>
        public static string gsGetFolderTypeName(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            if (lFolderID != 0)
                return DataMethods.gsGetDBValue(oClientInfo, "MailFolderType", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID));
            else
                return string.Empty;
        }
        public static string gsGetMailFolderDesc(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            if (lFolderID != 0)
                return DataMethods.gsGetDBValue(oClientInfo, "MailFolderDesc", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID));
            else
                return string.Empty;
        }
        /// <summary>
        /// There is no zero guard here. ID 0 is queried like any other and normally yields false.
        /// </summary>
        public static bool gbMailFolderExists(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            return DataMethods.gbDBExists(oClientInfo, "MailFolderID", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID));
        }
        public static string gsGetMailFolderName(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            if (lFolderID != 0)
                return DataMethods.gsGetDBValue(oClientInfo, "MailFolderName", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID));
            else
                return string.Empty;
        }
        /// <summary>
        /// Returns every descendant of a folder at any depth, found by matching tree paths by
        /// prefix and ordered by path so each parent comes before its children. The folder itself
        /// is excluded. Returns an empty recordset with the same columns when the folder has no
        /// tree row, and null only when an exception is reported.
        /// </summary>
        public static Data.Recordset grsGetSubFolders(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            Data.Recordset grsGetSubFoldersRet = null;
            try
            {
                string sClause;
                string sQuery, sTree;
                string sFolderType;
                // The owner is resolved first because tree rows are stored per owner. For negative
                // IDs this gives "*" or the current user rather than a database value.
                string sOwner = gsGetFolderOwner(oClientInfo, lFolderID);
                sTree = DataMethods.gsGetDBValue(oClientInfo, "FolderTree", "tdMailFolderTrees", "MailFolderID=" + Conversions.ToString(lFolderID) + " AND Owner=" + sOwner.gs2Sql());
                string sField = "tdMailFolders.MailFolderID,tdMailFolders.MailFolderName,";
                sField += "tdMailFolders.MailFolderDesc,tdMailFolderTrees.FolderTree,tdMailFolders.Synchronize";
                sQuery = "tdMailFolders INNER JOIN tdMailFolderTrees ON tdMailFolders.MailFolderID=tdMailFolderTrees.MailFolderID";
                sQuery += " AND tdMailFolders.Owner=tdMailFolderTrees.Owner";
                if (sTree != "")
                {
                    sClause = DataTools.gsClauseAnd(string.Empty, "tdMailFolders.Owner=" + DataTools.gsStr2Sql(sOwner));
                    sClause = DataTools.gsClauseAnd(sClause, "tdMailFolderTrees.FolderTree like " + DataTools.gsStr2Sql(sTree + "%"));
                    sFolderType = gsGetFolderTypeName(oClientInfo, lFolderID);
                    // IMAP and EWS folders match on the prefix, so both "mfIMAP" and "mfIMAPSub"
                    // restrict the result to IMAP subfolders. Other types take descendants of
                    // every type.
                    if (sFolderType.StartsWith("mfIMAP"))
                        sClause = DataTools.gsClauseAnd(sClause, "tdMailFolders.MailFolderType='mfIMAPSub'");
                    else if (sFolderType.StartsWith("mfEWS"))
                        sClause = DataTools.gsClauseAnd(sClause, "tdMailFolders.MailFolderType='mfEWSSub'");
                    sClause = DataTools.gsClauseAnd(sClause, "tdMailFolders.MailFolderID<>" + Conversions.ToString(lFolderID));
                    grsGetSubFoldersRet = DataMethods.grsGetDBRecordset(oClientInfo, sField, sQuery, sClause, "", "tdMailFolderTrees.FolderTree");
                }
                else
                {
                    // The "1=2" clause never matches. Callers still get a recordset with the
                    // expected fields that they can loop over, instead of null.
                    grsGetSubFoldersRet = DataMethods.grsGetDBRecordset(oClientInfo, sField, sQuery, "1=2");
                }
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }

            return grsGetSubFoldersRet;
        }
        /// <summary>
        /// Reads a folder property as text. The typed variants below follow the same pattern and
        /// return empty, 0, DateTime.MinValue or false for folder ID 0. Each one leaves conversion
        /// of the stored text to the matching DataMethods getter.
        /// </summary>
        public static string gsGetMailFolderProperty(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID, string sPropertyName)
        {
            string gsGetMailFolderPropertyRet = default;
            if (lFolderID != 0)
            {
                string sClause = msGetMailFolderClause(lFolderID, sPropertyName);
                gsGetMailFolderPropertyRet = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailFolderProperties", sClause);
            }
            else
                gsGetMailFolderPropertyRet = string.Empty;
            return gsGetMailFolderPropertyRet;
        }
        public static int glGetMailFolderProperty(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID, string sPropertyName)
        {
            int glGetMailFolderPropertyRet = default;
            if (lFolderID != 0)
            {
                string sClause = msGetMailFolderClause(lFolderID, sPropertyName);
                glGetMailFolderPropertyRet = DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdMailFolderProperties", sClause);
            }
            else
                glGetMailFolderPropertyRet = 0;
            return glGetMailFolderPropertyRet;
        }
        public static DateTime gdtGetMailFolderProperty(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID, string sPropertyName)
        {
            DateTime gdtGetMailFolderPropertyRet = default;
            if (lFolderID != 0)
            {
                string sClause = msGetMailFolderClause(lFolderID, sPropertyName);
                gdtGetMailFolderPropertyRet = DataMethods.gdtGetDBValue(oClientInfo, "PropertyValue", "tdMailFolderProperties", sClause);
            }
            else
                gdtGetMailFolderPropertyRet = System.DateTime.MinValue;
            return gdtGetMailFolderPropertyRet;
        }
        public static bool gbGetMailFolderProperty(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID, string sPropertyName)
        {
            bool gbGetMailFolderPropertyRet = default;
            if (lFolderID != 0)
            {
                string sClause = msGetMailFolderClause(lFolderID, sPropertyName);
                gbGetMailFolderPropertyRet = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdMailFolderProperties", sClause);
            }
            else
                gbGetMailFolderPropertyRet = false;
            return gbGetMailFolderPropertyRet;
        }
        /// <summary>
        /// Builds the WHERE clause shared by the property getters. The property name is quoted
        /// through gs2Sql, and the folder ID is written as a plain number.
        /// </summary>
        private static string msGetMailFolderClause(int lFolderID, string sPropertyName)
        {
            string msGetMailFolderClauseRet = default;
            msGetMailFolderClauseRet = "PropertyName=" + sPropertyName.gs2Sql() + " AND MailFolderID=" + Conversions.ToString(lFolderID);
            return msGetMailFolderClauseRet;
        }
        /// <summary>
        /// Inserts or updates one folder property. It tries an UPDATE first. If no row changed, it
        /// runs an INSERT guarded by NOT EXISTS. If that also affects no row because another writer
        /// added the row in between, it updates again. Returns true unless an exception occurs;
        /// exceptions are logged as warnings and return false.
        /// </summary>
        public static bool gbUpdateMailFolderProperties(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID, string sPropertyName, string sPropertyValue)
        {
            bool gbUpdateMailFolderPropertiesRet = default;
            try
            {
                string where = "MailFolderID=@FolderID AND PropertyName=@PropertyName";
                // One parameter set serves all three statements. The INSERT and the retry UPDATE
                // see the same @FolderID, @PropertyName and @PropertyValue as the first UPDATE.
                QueryParams prms = new QueryParams("PropertyName", sPropertyName);
                prms.AddParamLong("FolderID", lFolderID);
                prms.AddParamString("PropertyValue", sPropertyValue);
                if (DataMethods2.glDBUpdatePQ(oClientInfo, "tdMailFolderProperties", "PropertyValue=@PropertyValue", where, prms) == 0)
                {
                    string sql = "INSERT INTO tdMailFolderProperties(MailFolderID,PropertyName,PropertyValue) " + "SELECT @FolderID,@PropertyName,@PropertyValue " + "WHERE NOT EXISTS (SELECT 1 FROM tdMailFolderProperties WHERE MailFolderID=@FolderID AND PropertyName=@PropertyName)";
                    if (DataMethods2.glDBExecutePQ(oClientInfo, sql, prms) == 0)
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdMailFolderProperties", "PropertyValue=@PropertyValue", where, prms);
                }
                gbUpdateMailFolderPropertiesRet = true;
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                gbUpdateMailFolderPropertiesRet = false;
            }

            return gbUpdateMailFolderPropertiesRet;
        }
        /// <summary>
        /// Collects all properties of a folder into a DynamicObject, with property names as member
        /// names and their text values. FolderID is always set first. When oClientInfo is null,
        /// only FolderID is present and no query runs.
        /// </summary>
        public static DynamicObject goLoadFolderProperties(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            DynamicObject goLoadFolderPropertiesRet = new DynamicObject();
            goLoadFolderPropertiesRet.set_Prop("FolderID", lFolderID);
            if (oClientInfo is object)
            {
                Data.Recordset rsProps = DataMethods.grsGetDBRecordset(oClientInfo, "PropertyName,PropertyValue", "tdMailFolderProperties", "MailFolderID=" + Conversions.ToString(lFolderID));
                while (!rsProps.EOF)
                {
                    goLoadFolderPropertiesRet.set_Prop(rsProps.get_Fields("PropertyName").sValue, rsProps.get_Fields("PropertyValue").sValue);
                    rsProps.MoveNext();
                }
            }
            return goLoadFolderPropertiesRet;
        }
        /// <summary>
        /// Moves a mail to lFolderID and records the move in the delete columns. In SQL the
        /// right-hand FolderID in DeleteFolderID=FolderID reads the value from before the update,
        /// so the old folder is kept. Returns true only when exactly one row changed.
        /// </summary>
        public static bool gbUpdateMailFolderID(dorrador.Sys.Data.ClientInfo oClientInfo, int lMailID, int lFolderID)
        {
            {
                var withBlock = oClientInfo;
                string query = "UPDATE tdMailInfos SET FolderID=@Folder,DeleteFolderID=FolderID,DeleteUserInitials=@User,DeleteDate=@DeleteDate " + "FROM tdMailInfos " + "WHERE MailID=@MailID";
                var prms = new QueryParams("Folder", lFolderID);
                prms.AddParamString("User", withBlock.oClientProperties.sCurrentUser);
                prms.AddParamDateTime("DeleteDate", DateTime.Now);
                prms.AddParamInt("MailID", lMailID);
                return dorrador.Sys.Data.DataMethods2.glDBExecutePQ(oClientInfo, query, prms) == 1;
            }
        }
        /// <summary>
        /// Same move, but the caller names the source folder explicitly instead of copying the
        /// current FolderID. The current user and time are written as SQL literals rather than
        /// parameters.
        /// </summary>
        public static bool gbUpdateMailFolderID(dorrador.Sys.Data.ClientInfo oClientInfo, int lMailID, int lTargetFolderID, int lSourceFolderID)
        {
            {
                var withBlock = oClientInfo;
                return DataMethods2.glDBUpdate(oClientInfo, "tdMailInfos", "FolderID=" + Conversions.ToString(lTargetFolderID) + ",DeleteUserInitials=" + withBlock.oClientProperties.sCurrentUser.gs2Sql() + ",DeleteDate=" + DataTools.gsDateTime2Sql(DateAndTime.Now) + ",DeleteFolderID=" + Conversions.ToString(lSourceFolderID), "MailID=" + Conversions.ToString(lMailID)) == 1;
            }
        }
        /// <summary>
        /// Adds one to the stored FailureCount and saves it. A missing property reads as 0, so the
        /// first failure stores 1. The checked addition throws OverflowException at int.MaxValue.
        /// </summary>
        public static int glUpdateLoginErrorCount(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            int lErrorCount = checked(glGetMailFolderProperty(oClientInfo, lFolderID, "FailureCount") + 1);
            gUpdateLoginErrorCount(oClientInfo, lFolderID, lErrorCount);
            return lErrorCount;
        }
        /// <summary>
        /// Stores the failure time as text formatted with the current culture, followed by the
        /// given count. Each write goes through the upsert in gbUpdateMailFolderProperties.
        /// </summary>
        public static void gUpdateLoginErrorCount(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID, int lErrorCount)
        {
            gbUpdateMailFolderProperties(oClientInfo, lFolderID, "FailureDate", DateAndTime.Now.ToString());
            gbUpdateMailFolderProperties(oClientInfo, lFolderID, "FailureCount", lErrorCount.ToString());
        }
        /// <summary>
        /// Returns false, and adds an error naming the count and folder, once FailureCount reaches
        /// the limit. The limit comes from the general property, then from the system setting, then
        /// defaults to 10. Example: with no limit configured and 10 failures stored, 10 &gt;= 10
        /// blocks fetching. A count of 0 skips all limit lookups and returns true.
        /// </summary>
        public static bool gbCheckLoginErrorCount(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            int lErrorCount = glGetMailFolderProperty(oClientInfo, lFolderID, "FailureCount");
            if (lErrorCount > 0)
            {
                int lMaxErrorCount = GeneralProperties.glGetGeneralProperty(oClientInfo, "MailLogin_MaxErrorCount");
                if (lMaxErrorCount == 0)
                    lMaxErrorCount = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='MailLogin_MaxErrorCount'", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                // A limit of 0 or a negative limit from either source is replaced by 10. A
                // configured value therefore cannot disable the check.
                if (lMaxErrorCount < 1)
                    lMaxErrorCount = 10;
                if (lErrorCount >= lMaxErrorCount)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Wegen $1$ fehlerhaften Anmeldungen ist der Abruf nicht mehr möglich und die Postfacheinstellungen müssen überprüft werden (FolderID:$2$).").Replace("$1$", lErrorCount.ToString()).Replace("$2$", lFolderID.ToString()));
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns the current user's folders whose type is marked Income=-1 in tsMailFolderTypes.
        /// The type names are quoted and comma-joined into an IN list.
        /// </summary>
        public static Data.Recordset grsGetUserMailFolders(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            string sIncomeFolders = "";
            Data.Recordset rsIncome = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsMailFolderTypes", "Income=-1", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            while (!rsIncome.EOF)
            {
                if (sIncomeFolders != "")
                    sIncomeFolders += ",";
                sIncomeFolders += rsIncome.get_Item("MailFolderTypeName").sValue.gs2Sql();
                rsIncome.MoveNext();
            }
            string sClause;
            // With no income types defined, "1=0" gives an empty recordset instead of an invalid
            // empty IN ().
            if (string.IsNullOrEmpty(sIncomeFolders))
                sClause = "1=0";
            else
            {
                {
                    var withBlock = oClientInfo;
                    sClause = "Owner=" + withBlock.oClientProperties.sCurrentUser.gs2Sql() + " AND MailFolderType in (" + sIncomeFolders + ")";
                }
            }

            return DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdMailFolders", sClause);
        }
        /// <summary>
        /// Delegates to glGetSpecialFolder, which creates the user's deleted-items folder if it
        /// does not exist yet.
        /// </summary>
        public static int glGetDeletedFolder(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser)
        {
            return glGetSpecialFolder(oClientInfo, sUser, FolderType.Deleted);
        }

        /// <summary>
        /// Checks the folder, system and default settings for the UseRebex option
        /// </summary>
        /// <returns>Returns true if Rebex libraries should be used</returns>
        public static bool gbUseRebex(ClientInfo oClientInfo, int lFolderID)
        {
            string value = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailFolderProperties", "PropertyName='UseRebex' AND MailFolderID=" + lFolderID);

            // A folder-level value, even "false", wins over everything else. The system setting is
            // consulted only when the folder has no value. If the setting is true it returns true;
            // otherwise the default property for user 'ALL' decides.
            if (string.IsNullOrEmpty(value))
            {
                if (DataTypeFunctions.gbCBool(DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='UseRebex'", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem)))
                    return true;
                value = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties", "PropertyName='UseRebex' AND UserID='ALL'");
            }
            return DataTypeFunctions.gbCBool(value);
        }

        /// <summary>
        /// Delegates to glGetSpecialFolder, so the user's draft folder is created when it is
        /// missing.
        /// </summary>
        public static int glGetDraftFolder(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser)
        {
            return glGetSpecialFolder(oClientInfo, sUser, FolderType.Draft);
        }

        /// <summary>
        /// Lookup-only version of glGetSpecialFolder. It finds the folder whose 'User' property
        /// equals sUser and whose type is the one flagged by the enum column, but never creates
        /// anything. An empty user returns 0.
        /// </summary>
        public static int glGetSpecialFolderId(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser, FolderType lMailFolderTyp)
        {
            if (string.IsNullOrEmpty(sUser))
                return 0;

            string folderType = DataMethods.gsGetDBValue(oClientInfo, "MailFolderTypeName", "tsMailFolderTypes", lMailFolderTyp + "=-1", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);

            var prms = new QueryParams("User", sUser);
            prms.AddParamString("FolderType", folderType);

            return DataMethods.glGetDBValuePQ(oClientInfo, "tdMailFolders.MailFolderID", "tdMailFolders inner join tdMailFolderProperties on tdMailFolders.MailFolderID=tdMailFolderProperties.MailFolderID", "PropertyName='User' AND PropertyValue=@User AND tdMailFolders.MailFolderType=@FolderType", prms);
        }

        /// <summary>
        /// Uses the session's current user for the lookup, without creating a folder.
        /// </summary>
        public static int glGetSpecialFolderId(dorrador.Sys.Data.ClientInfo oClientInfo, FolderType lMailFolderTyp)
        {
            return glGetSpecialFolderId(oClientInfo, oClientInfo.oClientProperties.sCurrentUser, lMailFolderTyp);
        }

        /// <summary>
        /// Same as the overload below, using the session's current user.
        /// </summary>
        public static int glGetSpecialFolder(dorrador.Sys.Data.ClientInfo oClientInfo, FolderType lMailFolderTyp)
        {
            return glGetSpecialFolder(oClientInfo, oClientInfo.oClientProperties.sCurrentUser, lMailFolderTyp);
        }

        /// <summary>
        /// Finds the special folder of the given kind for sUser, creating it when it is missing.
        /// Returns 0 when sUser is empty or tsMailFolderTypes has no type flagged for that kind;
        /// otherwise returns the existing or new folder ID. A new folder gets its folder row, a
        /// 'User' property, a tree row and a rebuilt group tree, in that order.
        /// </summary>
        public static int glGetSpecialFolder(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser, FolderType lMailFolderTyp)
        {
            int glGetSpecialFolderRet = default;
            if (string.IsNullOrEmpty(sUser))
            {
                return glGetSpecialFolderRet;
            }
            Data.Recordset rsData = DataMethods.grsGetDBRecordset(oClientInfo, "MailFolderTypeName,MailFolderTypeDesc", "tsMailFolderTypes", lMailFolderTyp + "=-1", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            if (rsData.EOF)
            {
                return glGetSpecialFolderRet;
            }
            // Index 0 is MailFolderTypeName and index 1 is MailFolderTypeDesc, following the
            // column order in the select list above.
            string sFolderType = rsData.get_Item(0).sValue;
            var prms = new QueryParams("User", sUser);
            prms.AddParamString("FolderType", sFolderType);
            int lFolder = DataMethods.glGetDBValuePQ(oClientInfo, "tdMailFolders.MailFolderID", "tdMailFolders inner join tdMailFolderProperties on tdMailFolders.MailFolderID=tdMailFolderProperties.MailFolderID", "PropertyName='User' AND PropertyValue=@User AND tdMailFolders.MailFolderType=@FolderType", prms);
            if (lFolder == 0)
            {
                // The translated type description becomes the folder name. The description adds
                // the user's display text after " - ".
                string sDesc = Dictionary.gsTranslate(oClientInfo, rsData.get_Item(1).sValue);
                lFolder = RecordID.glGetNextRecordID(oClientInfo, "tdMailFolders");
                // FolderID, FolderName and FolderDesc are added to the same parameter set used for
                // the lookup. The inserts therefore reuse @User and @FolderType as already bound.
                prms.AddParamInt("FolderID", lFolder);
                prms.AddParamString("FolderName", sDesc);
                prms.AddParamString("FolderDesc", sDesc + " - " + User.gsGetUserDesc(oClientInfo, sUser));
                string sql = "Insert tdMailFolders(MailFolderID,MailFolderName,MailFolderDesc,MailFolderType,Owner) " + "VALUES(@FolderID,@FolderName,@FolderDesc,@FolderType,@User)";
                DataMethods2.glDBExecutePQ(oClientInfo, sql, prms);
                sql = "Insert tdMailFolderProperties(MailFolderID,PropertyName,PropertyValue) Values(@FolderID,'User',@User)";
                DataMethods2.glDBExecutePQ(oClientInfo, sql, prms);

                // Folder-Tree manuell aufnehmen.
                DataMethods2.glDBDeletePQ(oClientInfo, "tdMailFolderTrees", "Owner=@User AND MailFolderID=@FolderID", prms);
                sql = "Insert tdMailFolderTrees(Owner,MailFolderID) Values(@User,@FolderID)";

                try
                {
                    DataMethods2.glDBExecutePQ(oClientInfo, sql, prms);
                }
                catch (Exception ex)
                {
                    // A failed tree insert is only logged as a warning. The folder still exists
                    // and the group tree step runs anyway.
                    oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                }


                string refMessage = string.Empty;
                GroupTreesT.gbInsertGroupTree(oClientInfo, "MailFolderTrees", "", lFolder.ToString(), 3, ref refMessage, "Owner=" + sUser.gs2Sql());
            }

            return lFolder;
        }


        /// <summary>
        /// Adds tree entries for the user's folders of sFolderType that have no tree row yet and
        /// are not flagged RemoveManuell. For each one it deletes any tree row for that owner,
        /// inserts a new one and rebuilds the group tree. Always returns true; failures inside the
        /// helpers are not reflected in the result.
        /// </summary>
        public static bool gbInsertDefaultFolder(dorrador.Sys.Data.ClientInfo oClientInfo, string sUserInitals, string sFolderType)
        {
            string refMessage = string.Empty;
            string sUserInits = sUserInitals.gs2Sql();
            Data.Recordset rsNew;

            // The left join matches on MailFolderID only. FolderTree is null only when the folder
            // has no tree row under any owner.
            rsNew = DataMethods.grsGetDBRecordset(oClientInfo, "tdMailFolders.*", "tdMailFolders left join tdMailFolderTrees on tdMailFolderTrees.MailFolderID = tdMailFolders.MailFolderID ", "MailFolderType=" + DataTools.gsStr2Sql(sFolderType) + " AND FolderTree is null AND RemoveManuell = 0 AND tdMailFolders.Owner=" + sUserInits);
            string delPrt = "Owner=" + sUserInits + " AND MailFolderID=";
            string insPrt = "Insert tdMailFolderTrees(Owner,MailFolderID) Values(" + sUserInits + ",";
            while (!rsNew.EOF)
            {
                int lFolderID = rsNew.get_Item("MailFolderID").lValue;
                DataMethods2.glDBDelete(oClientInfo, "tdMailFolderTrees", delPrt + Conversions.ToString(lFolderID));
                DataMethods2.glDBExecute(oClientInfo, insPrt + lFolderID + ")");
                GroupTreesT.gbInsertGroupTree(oClientInfo, "MailFolderTrees", "", lFolderID.ToString(), 3, ref refMessage, "Owner=" + sUserInits);
                rsNew.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Creates a main folder under a master folder. The folder is named with the translated
        /// inbox label plus the address, typed mfMainFolder, and owned by sOwner. Then it stores
        /// the address as the folder's EMail1 property, which glGetMainFolderID's alias lookup
        /// joins on. Failed inserts are logged with their SQL text, and the new ID is returned in
        /// every case.
        /// </summary>
        public static int glCreateMainFolder(dorrador.Sys.Data.ClientInfo oClientInfo, int lMasterFolderID, string sEMail, string sOwner)
        {
            string sQuery;
            int lMainFolderID = RecordID.glGetNextRecordID(oClientInfo, "tdMailFolders");
            // Sachen eintragen ------------------
            sQuery = "INSERT tdMailFolders(MailFolderID,MailFolderName,MailFolderDesc,MailFolderType,Owner,MasterfolderID) VALUES($1$,$2$,$3$,$4$,$5$,$6$)";
            sQuery = StringFunctions.Replace(sQuery, "$1$", lMainFolderID);
            sQuery = StringFunctions.Replace(sQuery, "$2$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Posteingang") + " - " + sEMail));
            sQuery = StringFunctions.Replace(sQuery, "$3$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Posteingang") + " - " + sEMail));
            sQuery = StringFunctions.Replace(sQuery, "$4$", DataTools.gsStr2Sql("mfMainFolder"));
            sQuery = StringFunctions.Replace(sQuery, "$5$", DataTools.gsStr2Sql(sOwner));
            sQuery = StringFunctions.Replace(sQuery, "$6$", lMasterFolderID);
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) == 0)
                oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "Postfach konnte nicht angelegt werden:") + sQuery);
            // jetzt die Eigenschaften - die EMail-Adresse
            sQuery = "INSERT tdMailFolderProperties(MailFolderID,PropertyName,PropertyValue) VALUES($1$,$2$,$3$)";
            sQuery = StringFunctions.Replace(sQuery, "$1$", lMainFolderID);
            sQuery = StringFunctions.Replace(sQuery, "$2$", "'EMail1'");
            sQuery = StringFunctions.Replace(sQuery, "$3$", DataTools.gsStr2Sql(sEMail));
            if (DataMethods2.glDBExecute(oClientInfo, sQuery) == 0)
                oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "Postfachdetails konnten nicht angelegt werden:") + sQuery);
            return lMainFolderID;
        }

        /// <summary>
        /// Resolves the sender address for a user. An empty sUser is replaced by the current user,
        /// and that change reaches the caller through ref. The employee's address is tried first,
        /// then UserEMail from tsUsers in the system data source.
        /// </summary>
        private static string msGetOutgoingMail(dorrador.Sys.Data.ClientInfo oClientInfo, ref string sUser)
        {
            if (string.IsNullOrEmpty(sUser))
                sUser = oClientInfo.oClientProperties.sCurrentUser;
            // jetzt die EMail des Mitarbeiters auf die Postausgangsordner filtern
            string sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdEmployees inner join tdAddresses on tdEmployees.AddressID = tdAddresses.AddressID", "UserAccount=" + sUser.gs2Sql());
            if (string.IsNullOrEmpty(sEMail))
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers ", "UserInitials=" + sUser.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return sEMail;
        }

        /// <summary>
        /// Returns the draft folder ID stored in the IMAPDraftFolderID property of the outgoing
        /// folder whose 'EMail' property equals sEMail. A folder owned by sUser is preferred; after
        /// that any owner is accepted. Both ref arguments may be filled in when sEMail is empty.
        /// Returns 0 when no address can be found.
        /// </summary>
        public static int glGetDraftFolder(dorrador.Sys.Data.ClientInfo oClientInfo, ref string sUser, ref string sEMail)
        {
            int glGetDraftFolderRet = default;
            if (string.IsNullOrEmpty(sEMail))
                sEMail = msGetOutgoingMail(oClientInfo, ref sUser);

            if (string.IsNullOrEmpty(sEMail))
            {
                return glGetDraftFolderRet;
            }
            string sFolderType = DataMethods.gsGetDBValue(oClientInfo, "MailFolderTypeName", "tsMailFolderTypes", "Outgoing=-1", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            string sField = "p2.PropertyValue";
            string sQuery = "tdMailFolders f inner join tdMailFolderProperties p on f.MailFolderID = p.MailFolderID inner join tdMailFolderProperties p2 on p2.MailFolderID=p.MailFolderID and p2.PropertyName='IMAPDraftFolderID'";
            // The clause is kept separate from the owner filter so the fallback below can reuse it
            // without restricting the owner.
            var sClause = new StringBuilder("p.PropertyName='EMail' AND f.MailFolderType=");
            sClause.Append(sFolderType.gs2Sql());
            sClause.Append(" AND p.PropertyValue=");
            sClause.Append(sEMail.gs2Sql());
            string clause = sClause.ToString();
            glGetDraftFolderRet = DataMethods.glGetDBValue(oClientInfo, sField, sQuery, DataTools.gsClauseAnd(clause, "f.Owner=" + sUser.gs2Sql()));
            if (glGetDraftFolderRet == 0)
                // Alternativ über allgemeines Konto (Webservice, Shop, .....)
                glGetDraftFolderRet = DataMethods.glGetDBValue(oClientInfo, sField, sQuery, clause);

            return glGetDraftFolderRet;
        }

        /// <summary>
        /// Finds the active outgoing folder whose 'EMail' property equals the sender address. It
        /// tries sUser's folder first, then the shared '*' folder, then, for user "Shop" only, any
        /// owner. sUser, sEMail and sFolderTypeName are filled through ref for the caller, which
        /// glCreateOutgoingFolder relies on. Returns 0 without setting sFolderTypeName when no
        /// address is found.
        /// </summary>
        public static int glGetOutgoingFolder(dorrador.Sys.Data.ClientInfo oClientInfo, ref string sUser, ref string sEMail, ref string sFolderTypeName)
        {
            int glGetOutgoingFolderRet = default;
            if (string.IsNullOrEmpty(sEMail))
                sEMail = msGetOutgoingMail(oClientInfo, ref sUser);

            if (string.IsNullOrEmpty(sEMail))
            {
                return glGetOutgoingFolderRet;
            }

            sFolderTypeName = DataMethods.gsGetDBValue(oClientInfo, "MailFolderTypeName", "tsMailFolderTypes", "Outgoing=-1", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);

            string sField = "f.MailFolderID";
            string sQuery = "tdMailFolders f inner join tdMailFolderProperties p on f.MailFolderID = p.MailFolderID";
            string sClauseFixed = "f.InActive=0 AND p.PropertyName='EMail' AND p.PropertyValue=" + sEMail.gs2Sql() + " AND f.MailFolderType=" + sFolderTypeName.gs2Sql();

            glGetOutgoingFolderRet = DataMethods.glGetDBValue(oClientInfo, sField, sQuery, DataTools.gsClauseAnd(sClauseFixed, "f.Owner=" + sUser.gs2Sql()));
            // When sUser is already "*", the first query has covered the shared folder, so the
            // repeat is skipped. This comparison is ordinal and case-sensitive.
            if (glGetOutgoingFolderRet == 0 && !string.Equals(sUser, "*", StringComparison.Ordinal))
                // Alternativ über ALLE-Konto (Webservice, Shop, .....)
                glGetOutgoingFolderRet = DataMethods.glGetDBValue(oClientInfo, sField, sQuery, DataTools.gsClauseAnd(sClauseFixed, "f.Owner='*'"));
            // The "Shop" test ignores case, so "shop" also reaches the last fallback. The last
            // fallback drops the owner filter completely.
            if (glGetOutgoingFolderRet == 0 && string.Equals(sUser, "Shop", StringComparison.InvariantCultureIgnoreCase))
                // Alternativ über ALLE-Konto (Webservice, Shop, .....)
                glGetOutgoingFolderRet = DataMethods.glGetDBValue(oClientInfo, sField, sQuery, sClauseFixed);

            return glGetOutgoingFolderRet;
        }

        /// <summary>
        /// Plain mfOutgoing folders are always outgoing. IMAP and EWS subfolders are checked by
        /// their own helpers, and every other type, including a missing one, gives false.
        /// </summary>
        public static bool gbIsOutgoingFolder(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            string sFolderTypeName = DataMethods.gsGetDBValue(oClientInfo, "MailFolderType", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID));
            switch (sFolderTypeName ?? "")
            {
                case "mfOutgoing":
                    {
                        return true;
                    }

                case "mfIMAPSub":
                    {
                        return FolderFunctionsImap.gbIsOutgoingFolder(oClientInfo, lFolderID);
                    }

                case "mfEWSSub":
                    {
                        return FolderFunctionsEws.gbIsOutgoingFolder(oClientInfo, lFolderID);
                    }
            }

            return false;
        }

        /// <summary>
        /// Returns the outgoing folder for a user and address, creating it when missing.
        /// glGetOutgoingFolder fills the address and the type name through ref, so a missing
        /// address ends here with 0. A new folder is owned by the session's current user, not
        /// sUser, and gets an 'EMail' property so glGetOutgoingFolder finds it next time.
        /// </summary>
        public static int glCreateOutgoingFolder(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser, string sEMail)
        {
            int glCreateOutgoingFolderRet = default;
            string sQuery, sFolderTypeName = string.Empty;
            int lFolderID = glGetOutgoingFolder(oClientInfo, ref sUser, ref sEMail, ref sFolderTypeName);
            if (string.IsNullOrEmpty(sEMail))
                return glCreateOutgoingFolderRet;
            // Abfrage ob Postfach vorhanden
            // Falls Postfach nicht vorhanden dieses noch anlegen
            if (lFolderID == 0)
            {
                lFolderID = RecordID.glGetNextRecordID(oClientInfo, "tdMailFolders");
                sQuery = "Insert tdMailFolders(MailFolderID,MailFolderName,MailFolderDesc,MailFolderType,Owner) VALUES($1$,$2$,$3$,$4$,$5$)";
                sQuery = StringFunctions.Replace(sQuery, "$1$", lFolderID);
                sQuery = StringFunctions.Replace(sQuery, "$2$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Postausgang")));
                sQuery = StringFunctions.Replace(sQuery, "$3$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Postausgang") + " - " + sEMail));
                sQuery = StringFunctions.Replace(sQuery, "$4$", DataTools.gsStr2Sql(sFolderTypeName));
                sQuery = StringFunctions.Replace(sQuery, "$5$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
                DataMethods2.glDBExecute(oClientInfo, sQuery);
                // jetzt die Eigenschaften
                sQuery = "Insert tdMailFolderProperties(MailFolderID,PropertyName,PropertyValue) Values($1$,$2$,$3$)";
                sQuery = StringFunctions.Replace(sQuery, "$1$", lFolderID);
                sQuery = StringFunctions.Replace(sQuery, "$2$", "'EMail'");
                sQuery = StringFunctions.Replace(sQuery, "$3$", DataTools.gsStr2Sql(sEMail));
                DataMethods2.glDBExecute(oClientInfo, sQuery);
            }

            glCreateOutgoingFolderRet = lFolderID;
            return glCreateOutgoingFolderRet;
        }

        /// <summary>
        /// Makes sure sUser has an income folder. An existing income folder of the user is returned
        /// at once. If no master income folder (property MasterFolder='-1') exists, a POP3 inbox
        /// owned by the user is created and its ID returned. Otherwise a main folder is created
        /// under the master via glCreateMainFolder, and this branch returns 0.
        /// </summary>
        public static int glCreateDefaultIncomeFolder(dorrador.Sys.Data.ClientInfo oClientInfo, string sUser)
        {
            string sQuery;
            int lFolderID, lMasterFolderID;
            string sEMail = "";
            if (!string.IsNullOrEmpty(sUser))
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdEmployees inner join tdAddresses on tdEmployees.AddressID = tdAddresses.AddressID", "UserAccount=" + DataTools.gsStr2Sql(sUser));
            // An empty sUser skips the employee lookup and falls through to tsUsers, which is then
            // queried with empty initials.
            if (string.IsNullOrEmpty(sEMail))
                sEMail = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers ", "UserInitials=" + DataTools.gsStr2Sql(sUser), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            string sFolderType = DataMethods.gsGetDBValue(oClientInfo, "MailFolderTypeName", "tsMailFolderTypes", "Income=-1", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            string sClause = "Owner = " + DataTools.gsStr2Sql(sUser);
            sClause = DataTools.gsClauseAnd(sClause, "MailFolderType = " + DataTools.gsStr2Sql(sFolderType));
            lFolderID = DataMethods.glGetDBValue(oClientInfo, "MailFolderID", "tdMailFolders", sClause);
            if (lFolderID != 0)
                return lFolderID;
            string sQuery1 = "tdMailFolders left join tdMailFolderProperties on tdMailFolders.MailFolderID = tdMailFolderProperties.MailFolderID";
            sClause = "tdMailFolderProperties.PropertyName='MasterFolder'";
            sClause = DataTools.gsClauseAnd(sClause, "tdMailFolderProperties.PropertyValue='-1'");
            sClause = DataTools.gsClauseAnd(sClause, "tdMailFolders.MailFolderType = " + DataTools.gsStr2Sql(sFolderType));
            // The left join combined with the PropertyName filter keeps only folders that actually
            // have MasterFolder set to '-1'.
            lMasterFolderID = DataMethods.glGetDBValue(oClientInfo, "tdMailFolders.MailFolderID", sQuery1, sClause);
            // Postfach noch nicht vorhanden - neu anlegen.
            if (lMasterFolderID == 0)
            {
                lFolderID = RecordID.glGetNextRecordID(oClientInfo, "tdMailFolders");
                // Sachen eintragen ------------------
                sQuery = "INSERT tdMailFolders(MailFolderID,MailFolderName,MailFolderDesc,MailFolderType,Owner) VALUES($1$,$2$,$3$,$4$,$5$)";
                sQuery = StringFunctions.Replace(sQuery, "$1$", lFolderID);
                sQuery = StringFunctions.Replace(sQuery, "$2$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Posteingang POP3")));
                sQuery = StringFunctions.Replace(sQuery, "$3$", DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "Posteingang POP3") + " - " + sEMail));
                sQuery = StringFunctions.Replace(sQuery, "$4$", DataTools.gsStr2Sql(sFolderType));
                sQuery = StringFunctions.Replace(sQuery, "$5$", DataTools.gsStr2Sql(sUser));
                if (DataMethods2.glDBExecute(oClientInfo, sQuery) == 0)
                    oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "Postfach konnte nicht angelegt werden:") + sQuery);
                return lFolderID;
            }

            // The address is read again from the employee table only, without the tsUsers fallback
            // used above.
            sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdEmployees inner join tdAddresses on tdEmployees.AddressID = tdAddresses.AddressID", "UserAccount=" + DataTools.gsStr2Sql(sUser));
            lFolderID = glCreateMainFolder(oClientInfo, lMasterFolderID, sEMail, sUser);
            return 0;
        }

        /// <summary>
        /// Reports whether mails in the folder are referenced elsewhere: by sales contacts of type
        /// 'EMail', or by support case positions as received or sent mail. The first check that
        /// finds a row returns true.
        /// </summary>
        public static bool gbHasReferences(dorrador.Sys.Data.ClientInfo oClientInfo, int lMailFolderID)
        {
            if (DataMethods.gbDBExists(oClientInfo, "ContactID", "tdSalesContacts", "ReferenceType='EMail' AND ReferenceID IN (select MailID from tdMailInfos where FolderID=" + Conversions.ToString(lMailFolderID) + ")"))
                return true;
            else if (DataMethods.gbDBExists(oClientInfo, "PosID", "tdSupportCasePos p inner join tdMailInfos i on (p.MailID=i.MailID or p.SendMailID=i.MailID)", "FolderID=" + Conversions.ToString(lMailFolderID)))
                return true;

            return false;
        }

        /// <summary>
        /// Folder IDs -1 and 0 skip the permission check and return true. Any other ID needs read
        /// permission for the given user, and a denial adds a translated error and returns false.
        /// </summary>
        public static bool gbCheckFolderPermission(dorrador.Sys.Data.ClientInfo oClientInfo, int lMailFolderID, string sUserInitials)
        {
            // 9800 = Postfach
            if (!(lMailFolderID == -1 | lMailFolderID == 0))
            {
                if (!ItemApprovals.gbCheckItemPermission(oClientInfo, 9800, lMailFolderID, Permissions.Permissions.wfEnumPermissions.wfPermissionRead, sUserInitials))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Sie haben keine ausreichenden Berechtigungen."));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the root account folder for a folder. Root types return themselves. Otherwise
        /// the RootFolderID property is used when positive; failing that, the tree path is walked
        /// upward to the nearest mfIMAP or mfEWS ancestor of the same owner. Types that are not
        /// IMAP or EWS return 0.
        /// </summary>
        public static int glGetMainFolder(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            int glGetMainFolderRet = default;
            try
            {
                string folderType = gsGetFolderTypeName(oClientInfo, lFolderID);
                if (folderType == "mfIMAP" || folderType == "mfEWS" || folderType == "mfPOP3")
                    return lFolderID;
                glGetMainFolderRet = glGetMailFolderProperty(oClientInfo, lFolderID, "RootFolderID");
                if (glGetMainFolderRet > 0)
                    return glGetMainFolderRet;
                string sQuery = "tdMailFolders.Owner=@Owner AND tdMailFolderTrees.FolderTree=@Tree";
                if (folderType.StartsWith("mfIMAP"))
                    sQuery = sQuery + " AND tdMailFolders.MailFolderType='mfIMAP'";
                else if (folderType.StartsWith("mfEWS"))
                    sQuery = sQuery + " AND tdMailFolders.MailFolderType='mfEWS'";
                else
                    return 0;
                string owner = gsGetFolderOwner(oClientInfo, lFolderID);
                var prms = new QueryParams("Owner", owner);
                string tree = DataMethods.gsGetDBValuePQ(oClientInfo, "FolderTree", "tdMailFolderTrees", "Owner=@Owner AND MailFolderID=" + Conversions.ToString(lFolderID), prms);
                // Each pass removes five characters and looks up a root folder at the shorter
                // path. A 15-character path tries lengths 10, 5 and 0, then stops once the path is
                // empty. A path length that is not a multiple of five makes Remove throw; the
                // catch reports it and 0 is returned.
                while (glGetMainFolderRet == 0 & !string.IsNullOrEmpty(tree))
                {
                    tree = tree.Remove(tree.Length - 5);
                    prms.AddParamString("Tree", tree);
                    glGetMainFolderRet = DataMethods.glGetDBValuePQ(oClientInfo, "tdMailFolders.MailFolderID", "tdMailFolders INNER JOIN tdMailFolderTrees ON tdMailFolders.MailFolderID=tdMailFolderTrees.MailFolderID AND tdMailFolders.Owner=tdMailFolderTrees.Owner", sQuery, prms);
                }
            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(ex.Message);
            }

            return glGetMainFolderRet;
        }

        /// <summary>
        /// Returns true, with a translated error added, when the folder must not be deleted yet.
        /// That is the case when automatic fetching is on and the folder is the root or a
        /// synchronized folder of a fully synchronized mailbox, or when a fetch is running. Folders
        /// without an IMAP or EWS root return false.
        /// </summary>
        public static bool gbCheckFolderInProgress(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            // existiert bereits ein Postfach-MainFolder mit dem Grund-Postfach
            int lMainFolderID = glGetMainFolder(oClientInfo, lFolderID);
            if (lMainFolderID > 0)
            {
                bool bAutoSync = DataTypeFunctions.gbCBool(gsGetMailFolderProperty(oClientInfo, lMainFolderID, "AutoSynchron"));
                // ist die Autoabholung aktiviert werden die Ordner vom Server beim Start synchronisiert - dabei werden u.a. auch neue Ordner auf dem Client angelegt
                // dann kann ein Ordner aber im Client noch nicht gelöscht werden da dieser Ordner am Server noch nicht gelöscht ist.
                if (bAutoSync)
                {
                    // && binds tighter than ||. The root folder is blocked whenever auto-sync is
                    // on; a subfolder is blocked only when both SynchronEntireMailbox and its own
                    // Synchronize flag are set.
                    if (lMainFolderID == lFolderID || gbGetMailFolderProperty(oClientInfo, lMainFolderID, "SynchronEntireMailbox") && DataMethods.gbGetDBValue(oClientInfo, "Synchronize", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID)))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Postfach kann nicht gelöscht werden, da in den Eigenschaften die Option 'Postfach automatisch abrufen' gesetzt ist. Bitte deaktivieren Sie diese Option vor dem Löschen."));
                        return true;
                    }
                }


                // This check runs even when auto-sync is off, so a running fetch always blocks
                // deletion.
                bool bSyncInProgress = DataTypeFunctions.gbCBool(gsGetMailFolderProperty(oClientInfo, lMainFolderID, "SyncFolderInProgress"));
                if (bSyncInProgress)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Postfach kann nicht gelöscht werden, da dieses aktuell abgerufen wird."));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps special folder IDs to owners without a query: -1 is the shared "*", any ID of -2 or
        /// lower is the current user, and 0 has no owner. Positive IDs read Owner from
        /// tdMailFolders.
        /// </summary>
        public static string gsGetFolderOwner(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            switch (lFolderID)
            {
                case -1:
                    {
                        return "*";
                    }
                case var @case when @case <= -2:
                    {
                        return oClientInfo.oClientProperties.sCurrentUser;
                    }
                case 0:
                    {
                        return string.Empty;
                    }

                default:
                    {
                        return Conversions.ToString(DataMethods.gsGetDBValue(oClientInfo, "Owner", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID)));
                    }
            }
        }

        /// <summary>
        /// Returns the folder's mail IDs with their owners, newest ID first.
        /// </summary>
        public static Data.Recordset grsGetFolderMailIDs(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            return DataMethods.grsGetDBRecordset(oClientInfo, "MailID,Owner", "tdMailInfos", "FolderID=" + Conversions.ToString(lFolderID), "", "MailID desc");
        }
        /// <summary>
        /// Joins the folder's mail IDs with semicolons in descending order. Mails 1, 2 and 3 give
        /// "3;2;1", and an empty folder gives an empty string.
        /// </summary>
        public static string gsGetFolderMailIDs(dorrador.Sys.Data.ClientInfo oClientInfo, int lFolderID)
        {
            var sb = new FastString();
            Data.Recordset rs = grsGetFolderMailIDs(oClientInfo, lFolderID);
            while (!rs.EOF)
            {
                if (sb.sString != "")
                    sb.bAppend(";");
                sb.bAppend(rs.get_Item("MailID").sValue);
                rs.MoveNext();
            }

            return sb.sString;
        }
    }
}
