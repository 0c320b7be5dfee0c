/*
 * Finds and merges duplicate records. gbDoubleCheck searches an entity's table for records that
 * match a given record's values, using rules stored in tsDoubleCheckFields. gbCombineAddresses
 * folds one address into another inside a transaction, and glCheckAddressExists tests incoming
 * address data against the field groups from goGetMainAddressFields. Rules are read per
 * LineNumber: the fields of one line are ANDed into one filter, and separate lines act as
 * alternative matches, with msGetSubClause supplying every exact-match condition.
 * DoubleAddressAnalysis runs as a server process that clears tdDoubleAddressAnalysis, lists the
 * address IDs to check, and stores each duplicate pair found by gbDoubleCheck in both directions.
 */
using System;
using System.Security.Permissions;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

#region Main-Class
namespace dorrador.TalsaLor.Base.General
{
	//##############################################################################

	#region WebClass Doppeltcheck
	/// <summary>Generelle Funktionen für den Adresscheck.</summary>
    public class DoubleCheck
    {
        #region gbDoubleCheck
        /// <summary>DoubleCheck</summary>
        /// <param name="oClientInfo">Öffnende Datenbank</param>
        /// <param name="lEntityID">Entitäten ID</param>
        /// <param name="oDyn">Kriterien</param>
        /// <param name="sIDs">Gefundene IDs als semikolonseparierte Liste (Rückgabeparameter)</param>
        /// <returns>True wenn gute Ergebnisse gefunden</returns>
        /// tags:(base)
        static public bool gbDoubleCheck(ClientInfo oClientInfo, int lEntityID, DynamicObject oDyn,ref string sIDs)
        {
            Recordset rsCheckFields;
            Recordset rsCheckData;
            Recordset rsIDs;
            string sClause;
            string sDBField;
            string sTable;
            string sFilter;
            int lMaxCount;
            int lCount;
            int lRecordID;
            DynamicObject oParams;
            bool bDoubleCheckEmtpyFields;

            // Handlers of the before event receive the entity ID and the criteria object. If a
            // handler sets Cancel on oParams, the built-in search is skipped, and the handler's
            // IDs and Result properties become the method's output.
            oParams = new DynamicObject();
            oParams.set_Prop(("EntityID"), lEntityID);
            oParams.set_Prop(("Params"), oDyn);

            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BaseGeneral",  "DoubleCheck" ,"",oParams);

            if (oParams.get_bProp("Cancel", false))
            {
                sIDs = oParams.get_sProp("IDs", "");
                return oParams.get_bProp("Result", false);
            }

            // A DoubleCheckMaxCount of 0, which is also the default when unset, means 100. lCount
            // starts at 1 because storing the first ID takes the branch that does not increment
            // it, so once sIDs holds IDs, lCount equals the number of distinct IDs in it.
            lMaxCount = GeneralProperties.glGetGeneralProperty(oClientInfo, "DoubleCheckMaxCount", null, 0, 0);
            if (lMaxCount == 0) lMaxCount = 100;
            lCount = 1;

            // sIDs is cleared before the early return below, so a missing table or index field
            // returns false with an empty list.
            sIDs = "";

            // The entity's table and its key column come from tsEntities. The key column is the
            // value collected into sIDs for each matching row.
            sDBField = DataMethods.gsGetDBValue(oClientInfo, "DBIndexField", "tsEntities", "Entityid=" + lEntityID.ToString());
            sTable = DataMethods.gsGetDBValue(oClientInfo, "DBTableName", "tsEntities", "Entityid=" + lEntityID.ToString());
            if ( sTable.bIsNullOrEmpty()  || sDBField.bIsNullOrEmpty()  ) return false; 


            // When this property is set, a rule field whose criterion is empty is matched with IS
            // NULL instead of being ignored.
            bDoubleCheckEmtpyFields = GeneralProperties.gbGetGeneralProperty(oClientInfo, "DoubleCheckEmtpyFields", false, 0, 0);


            // Each LineNumber of the entity's rules forms one match group of its own. A record
            // that matches any group counts as a duplicate.
            rsCheckFields = DataMethods.grsGetDBRecordset(oClientInfo, "LineNumber", "tsDoubleCheckFields", "EntityID=" + lEntityID.ToString(), "LineNumber", "LineNumber");
            while (!rsCheckFields.EOF)
            {
                // sFilter is reset for each group, so the conditions of one line never mix with
                // those of another.
                sFilter = "";
                rsIDs = DataMethods.grsGetDBRecordset(oClientInfo, "FieldName,FieldLength", "tsDoubleCheckFields", "EntityID=" + lEntityID.ToString() + " AND LineNumber=" + rsCheckFields.get_Item(0).lValue.ToString(), "", "FieldName");
                while (!rsIDs.EOF)
                {
                    string s1 = rsIDs.get_Item(0).sValue;
                    // Rule rows with an empty field name or the name "*" add no condition.
                    if (s1.bIsNotNullOrEmpty() && s1 != "*" )
                    {
                      
                        sClause = oDyn.get_sProp(rsIDs.get_Item(0).sValue, "");
                        if (sClause.bIsNotNullOrEmpty())
                        {
                            // A positive FieldLength compares only a prefix: with length 3 and the
                            // criterion "abcdef", the condition is Field LIKE 'abc%'. A length of
                            // 0 or less gives an exact comparison through msGetSubClause.
                            if (rsIDs.get_Item(1).lValue > 0) sFilter = sFilter.gsClauseAnd(rsIDs.get_Item(0).sValue + " LIKE " + DataTools.gsStr2Sql(StringFunctions.Left(sClause, rsIDs.get_Item(1).lValue)+ "%"));
                            else sFilter = msGetSubClause(sFilter, rsIDs.get_Item(0).sValue, sClause);

                        }
                        else if(bDoubleCheckEmtpyFields) sFilter = sFilter.gsClauseAnd(rsIDs.get_Item(0).sValue + " IS NULL");
                    }
                    rsIDs.MoveNext();
                }

                // A group with no usable condition is skipped rather than querying the whole
                // table.
                if (sFilter.bIsNotNullOrEmpty())
                {
                    rsCheckData = DataMethods.grsGetDBRecordset(oClientInfo, sDBField, sTable, sFilter);
                    while (!rsCheckData.EOF)
                    {
                        lRecordID = rsCheckData.get_Item(0).lValue;

                        // The list is kept unique by searching for the ID wrapped in semicolons
                        // inside the list wrapped the same way. For sIDs "12;7" and ID 1, the text
                        // ";1;" is not found in ";12;7;", so 1 is appended, while ID 7 would be
                        // skipped. Without the wrapping, 1 would match inside 12.
                        if ( sIDs.bIsNullOrEmpty() ) sIDs = DataTypeFunctions.gsCStr(lRecordID);
                        else
                        {
                            if (StringFunctions.InStr(-1, ";" + sIDs + ";", ";" + lRecordID.ToString() + ";", true) == 0)
                            {
                                sIDs += ";" + lRecordID.ToString();
                                lCount += 1;
                                // When the count reaches the limit, "-1" is appended as the last
                                // list entry and the scan of this group's records stops. With the
                                // default of 100, adding the hundredth distinct ID triggers this.
                                if (lCount >= lMaxCount)
                                {
                                    sIDs += ";-1";
                                    break;
                                }
                            }
                        }

                        rsCheckData.MoveNext();
                    }
                }

                // The loop over groups is left only once lCount is above lMaxCount. Reaching the
                // limit exactly ends just the inner record scan above.
                if(lCount > lMaxCount)
                {
                    break;
                }

                rsCheckFields.MoveNext();
            }

            // After-event handlers get the collected list and may replace it. Their IDs value is
            // what the caller receives, and the result is true exactly when that value is
            // non-empty.
            oParams = new DynamicObject();
            oParams.set_Prop(("EntityID"), lEntityID);
            oParams.set_Prop(("Params"), oDyn);
            oParams.set_Prop(("IDs"), sIDs );

            SysEvents.gbRaiseAfterEventObject(oClientInfo, "BaseGeneral", "DoubleCheck", "", oParams);

            sIDs = oParams.get_sProp("IDs", "");
                
            if (sIDs.bIsNotNullOrEmpty()) return true;
            else return false;
        }
        #endregion gbDoubleCheck

        #region gbCombineAddresses
        /// <summary>Zweier Adressen werden in den Stammsatz transferiert und die Quelladresse wird gelöscht</summary>
        /// <param name="oClientinfo">Öffnende Datenbank</param>
        /// <param name="lTargetAddressID">ID Stammsatz</param>
        /// <param name="lSubAddressID">ID Quellsatz</param>
        /// <returns>True wenn alles erfolgreich</returns>
        /// tags:(base)
        static public bool gbCombineAddresses(ClientInfo oClientinfo, int lTargetAddressID, int lSubAddressID)
        {
            Recordset rsAttributeValues;
            Recordset rsCombine;
            Recordset rsOldAddress;
            Recordset rsNewAddress;
            bool bEmtpyFields;
            string sClause;
            string sDBFields;
           
            // Zero IDs, or merging an address into itself, are rejected before any database work.
            if (lTargetAddressID == 0 || lSubAddressID == 0  ) return false;
            if (lTargetAddressID == lSubAddressID) return false;
           
            // Each row of tsAddressCombine describes a table holding an address reference: its
            // TableName, the referencing FieldName, an optional DefaultClause restricting the
            // affected rows, and optional CheckKeyFields. This list is read before the transaction
            // starts.
            rsCombine = DataMethods.grsGetDBRecordset(oClientinfo, "*", "tsAddressCombine", "", "", "TableName");

            // Each checked failure from here on rolls the transaction back before returning false.
            if (oClientinfo.oDataConn.gbBeginTrans(oClientinfo) == false) return false;

            // The target address must exist; the source address is not checked here.
            if ( DataMethods.gbDBExists(oClientinfo, "AddressID", "tdAddresses", "AddressID=" + lTargetAddressID.ToString())== false )
            {
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                return false;
            }

           
            while (!rsCombine.EOF)
            {
                sClause = rsCombine.get_Item("DefaultClause").sValue;
                // With key fields configured, source rows that already have a counterpart under
                // the target are deleted first, so repointing the rest cannot give the target two
                // rows with the same keys. A counterpart has equal values in every key field. For
                // CheckKeyFields "A,B" on table T, the subquery ends with AND t2.A=T.A AND
                // t2.B=T.B).
                if (rsCombine.get_Item("CheckKeyFields").sValue.bIsNotNullOrEmpty())
                {
                    string[] sFields;
                    int i;

                    sFields = StringFunctions.Split(rsCombine.get_Item("CheckKeyFields").sValue, ",");

                    sClause = sClause.gsClauseAnd(rsCombine.get_Item("FieldName").sValue + "=" + lSubAddressID.ToString());

                    sClause = sClause + " AND EXISTS (SELECT * FROM " + rsCombine.get_Item("TableName").sValue + " t2  WHERE t2." + rsCombine.get_Item("FieldName").sValue + "=" + lTargetAddressID.ToString();
                    if ( rsCombine.get_Item("DefaultClause").sValue.bIsNotNullOrEmpty() ) sClause =  sClause + " AND " + rsCombine.get_Item("DefaultClause").sValue;
                    for (i = 0; i <= BasicFunctions.UBound(sFields); i++) sClause = sClause + " AND t2." + sFields[i] + "=" + rsCombine.get_Item("TableName").sValue + "." + sFields[i];
                    sClause = sClause + ")";
                   
                    try
                    {
                        DataMethods2.glDBDelete(oClientinfo, rsCombine.get_Item("TableName").sValue, sClause);
                    }
                    catch
                    {
                        oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                        return false;
                    }
                }

                // All remaining source rows in the table are then repointed to the target ID,
                // restricted by DefaultClause when present.
                sDBFields = rsCombine.get_Item("FieldName").sValue + "=" + lTargetAddressID.ToString();
                sClause = rsCombine.get_Item("DefaultClause").sValue;
                sClause = sClause.gsClauseAnd(rsCombine.get_Item("FieldName").sValue + "=" + lSubAddressID.ToString());
                try
                {
                    DataMethods2.glDBUpdate(oClientinfo, rsCombine.get_Item("TableName").sValue, sDBFields, sClause);
                }
                catch
                {
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }
              
                rsCombine.MoveNext();
            }
            rsCombine.Close();

            
            // Attribute values are kept in one row per record under EntityID 1000. If the target
            // has no such row, the source's row is simply reassigned to the target.
            rsAttributeValues = DataMethods.grsGetDBRecordset(oClientinfo, "*", "tdAttributeValues", "EntityID=1000 AND RecordID="+ lTargetAddressID.ToString());
            if (rsAttributeValues.EOF) DataMethods2.glDBUpdate(oClientinfo, "tdAttributeValues", "RecordID=" + lTargetAddressID.ToString(), "EntityID=1000 AND RecordID=" + lSubAddressID.ToString());
            else
            {
                // Otherwise, each column whose name starts with attr_ (compared in lower case) is
                // copied from the source row into the target row only where the target's value is
                // NULL, so existing target values win.
                rsAttributeValues = DataMethods.grsGetDBRecordset(oClientinfo, "*", "tdAttributeValues", "EntityID=1000 AND RecordID=" + lSubAddressID.ToString());
                if (!rsAttributeValues.EOF)
                {
                    foreach (Field rsField in rsAttributeValues.Fields)
                    {
                        if (StringFunctions.LCase(StringFunctions.Left(rsField.Name, 5)) == "attr_")
                        {
                            sClause = "UPDATE tdAttributeValues " +
                            " SET "+ rsField.Name +" = av2."+rsField.Name+
                            " FROM tdAttributeValues, tdAttributeValues av2 "+
                            "WHERE av2.EntityID=1000 "+
                              "AND av2.RecordID="+lSubAddressID.ToString()+
                              "   AND tdAttributeValues.EntityID=1000 "+
                              "   AND tdAttributeValues.RecordID=" + lTargetAddressID.ToString() +
                              "   AND tdAttributeValues."+rsField.Name+" IS NULL "; 
                            DataMethods2.glDBExecute(oClientinfo,sClause);
                        }

                    }
                }
            }



            // Tasks whose command refers to the source address as "Addresses;<id>" are pointed at
            // the target instead.
            DataMethods2.glDBUpdate(oClientinfo, "tsTasks", "TaskCommand=" + DataTools.gsStr2Sql("Addresses;" + lTargetAddressID.ToString()), "TaskCommand=" + DataTools.gsStr2Sql("Addresses;" + lSubAddressID.ToString()));

            // Number and matchcode of both addresses are read before the source row is deleted, so
            // the journal entry can record them. An address row that is not found is journaled as
            // 0 with NULL number and matchcode.
            rsOldAddress = DataMethods.grsGetDBRecordset(oClientinfo, "AddressID,AddressNumber,Matchcode", "tdAddresses", "AddressID=" + lTargetAddressID.ToString());
            rsNewAddress = DataMethods.grsGetDBRecordset(oClientinfo, "AddressID,AddressNumber,Matchcode", "tdAddresses", "AddressID=" + lSubAddressID.ToString());
            // The journal ID comes from the record ID generator for tdDoubleAddressCombineJournal.
            // The entry also stores the current user and today's date.
            int lDCAID = RecordID.glGetNextRecordID(oClientinfo, "tdDoubleAddressCombineJournal");

            sDBFields = "INSERT INTO tdDoubleAddressCombineJournal(" +
                            "  JournalID, UserName, CombineDate, TargetAddressID, " +
                            " TargetAddressNumber, TargetAddressMatchcode, " +
                            " SubAddressID, SubAddressNumber, SubAddressMatchcode " +
                            ")" +
                            "VALUES(" +
                            " " + lDCAID.ToString() + "," +
                             DataTools.gsStr2Sql(oClientinfo.oClientProperties.sCurrentUser) + "," +
                            DataTools.gsDate2Sql(DateTime.Today) + ",";

            if (rsOldAddress.EOF) sDBFields += "0,NULL,NULL,";
            else sDBFields = sDBFields + rsOldAddress.get_Item(0).lValue.ToString() + "," + DataTools.gsStr2Sql(rsOldAddress.get_Item(1).sValue) + "," + DataTools.gsStr2Sql(rsOldAddress.get_Item(2).sValue) + ",";
            if (rsNewAddress.EOF) sDBFields += "0,NULL,NULL)";
            else sDBFields = sDBFields + rsNewAddress.get_Item(0).lValue.ToString() + "," + DataTools.gsStr2Sql(rsNewAddress.get_Item(1).sValue) + "," + DataTools.gsStr2Sql(rsNewAddress.get_Item(2).sValue) + ")";
            try
            {
                DataMethods2.glDBExecute(oClientinfo, sDBFields);
            }
            catch
            {
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                return false;
            }



            // Leere Felder aus dem Quellsatz in den Stammsatz übertragen?
            bEmtpyFields = GeneralProperties.gbGetGeneralProperty(oClientinfo, "DoubleCheckTransferEmptyFields", false, 0, 0);
            // With DoubleCheckTransferEmptyFields set, each column that is empty on the target is
            // filled from the source. oTarget starts as a copy of the target row, and
            // gbBuildUpdateExpression builds the update expression from it against that row.
            // Non-empty target columns, AddressID included, keep their values, and no update runs
            // when the expression is empty.
            if (bEmtpyFields)
            {
                DynamicObject oTarget;
                string sName;
                // Both rows are read again with all columns, so the values reflect the merge steps
                // above.
                rsOldAddress = DataMethods.grsGetDBRecordset(oClientinfo, "*", "tdAddresses", "AddressID=" + lTargetAddressID.ToString());
                rsNewAddress = DataMethods.grsGetDBRecordset(oClientinfo, "*", "tdAddresses", "AddressID=" + lSubAddressID.ToString());


                oTarget = new DynamicObject();
                DynamicObjectTools.gbInit(oTarget, rsOldAddress);

                foreach (Field rsField in rsNewAddress.Fields)
                {
                    sName = rsField.Name;
                    if (oTarget.get_sProp(sName, "").bIsNullOrEmpty())
                    {
                        oTarget.set_Prop(sName, rsField.Value);
                    }
                }



                sDBFields = "";
                if (DynamicObjectTools.gbBuildUpdateExpression(oClientinfo, oTarget, rsOldAddress, "", ref sDBFields))
                {
                    if ( sDBFields.bIsNotNullOrEmpty() ) 
                        DataMethods2.glDBUpdate(oClientinfo, "tdAddresses", sDBFields , "AddressID=" + lTargetAddressID.ToString());
                }
            }

            try
            {
                // The source address is deleted only after its references were moved and the
                // journal entry was written.
                DataMethods2.glDBDelete(oClientinfo, "tdAddresses", "AddressID=" + lSubAddressID.ToString());
            }
            catch
            {
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                return false;
            }

            // This removes a delivery-address row that links the target to itself. Such a row can
            // result when rows joining the two addresses were repointed above.
            DataMethods2.glDBDelete(oClientinfo, "tdDeliveryAddresses", "AddressID=" + lTargetAddressID.ToString() + " AND DeliveryAddressID=" + lTargetAddressID.ToString());

            // A failed commit is followed by a rollback, and the method returns false.
            if (oClientinfo.oDataConn.gbCommitTrans(oClientinfo) == false) { oClientinfo.oDataConn.gbRollbackTrans(oClientinfo); return false; };


            return true;
        }
        #endregion gbCombineAddresses

        #region goGetMainAddressFields
        /// <summary>Gibt die Liste der Felder einer Adresse für den Adresscheck mit Anzahl der zu prüfenden Zeichen zurück.</summary>
        /// <param name="oClientInfo">Öffnende Datenbank</param>
        /// <returns>Liste der zu prüfenden Felder mit Anzahl der zu prüfenden Zeichen.</returns>
        /// tags:(base)
        static public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,int>> goGetMainAddressFields(ClientInfo oClientInfo)
        {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, int>> oMainAddressFields;
            Recordset rsCheckFields;
            Recordset rsCheckFieldsData;

            oMainAddressFields = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, int>>();

            // Configured rules are used only in the CRM edition. Each LineNumber of EntityID 1000
            // becomes one dictionary mapping field name to compared length; a field name repeated
            // in one line keeps the last length read.
            if (Editions.gbCheckDBEditions(oClientInfo, "CRM") == true) 
            {
                rsCheckFields = DataMethods.grsGetDBRecordset(oClientInfo, "LineNumber", "tsDoubleCheckFields", "EntityID=1000", "LineNumber", "LineNumber");
                while (!rsCheckFields.EOF)
                {
                    rsCheckFieldsData = DataMethods.grsGetDBRecordset(oClientInfo, "FieldName,FieldLength", "tsDoubleCheckFields", "EntityID=1000 AND LineNumber=" + rsCheckFields.get_Item(0).lValue.ToString(), "", "FieldName");
                    if (!rsCheckFieldsData.EOF)
                    {
                        System.Collections.Generic.Dictionary<string, int> oMainAddressField = new System.Collections.Generic.Dictionary<string, int>();

                        while (!rsCheckFieldsData.EOF)
                        {
                            oMainAddressField[rsCheckFieldsData.get_Item(0).sValue] = rsCheckFieldsData.get_Item(1).lValue;

                            rsCheckFieldsData.MoveNext();
                        }

                        oMainAddressFields.Add(oMainAddressField);
                    }

                    rsCheckFields.MoveNext();
                }
            }

            // Without the CRM edition, or without configured rules, one default group compares
            // Name1, Street, PostalCode and City exactly (length 0).
            if (oMainAddressFields.Count == 0)
            {
                System.Collections.Generic.Dictionary<string, int> oMainAddressField = new System.Collections.Generic.Dictionary<string, int>();

                oMainAddressField.Add("Name1", 0);
                oMainAddressField.Add("Street", 0);
                oMainAddressField.Add("PostalCode", 0);
                oMainAddressField.Add("City", 0);

                oMainAddressFields.Add(oMainAddressField);
            }

            return oMainAddressFields;
        }
        #endregion goGetMainAddressFields

        #region gbDoubleCheckEmtpyFields
        /// <summary>Gibt true zurück wenn leere (NULL oder Leerstring) Felder bei der Prüfung ebenfalls berücksichtigt werden.</summary>
        /// <param name="oClientInfo">Öffnende Datenbank</param>
        /// <returns>true wenn leere Felder mit berücksichtigt werden</returns>
        /// tags:(base)
        static public bool gbDoubleCheckEmtpyFields(ClientInfo oClientInfo)
        {
            // Outside the CRM edition, empty fields are always included; inside it, the
            // DoubleCheckEmtpyFields property decides, defaulting to false.
            if (Editions.gbCheckDBEditions(oClientInfo, "CRM") == true) return GeneralProperties.gbGetGeneralProperty(oClientInfo, "DoubleCheckEmtpyFields", false, 0, 0);

            return true;
        }
        #endregion gbDoubleCheckEmtpyFields

        #region glCheckAddressExists
        /// <summary>Prüft, ob eine Adresse bereits vorhanden ist.</summary>
        /// <param name="oClientInfo">Öffnende Datenbank</param>
        /// <param name="oMainAddressFields">Liste der zu prüfenden Felder einer Adresse mit Anzahl der zu prüfenden Zeichen als Wert.</param>
        /// <param name="oImportPositionFields">Liste mit Feldern einer Adresse als Schlüssel und Feldwert als Wert.</param>
        /// <param name="bDoubleCheckEmtpyFields">true wenn leere (NULL oder Leerstring) Felder mit berücksichtigt werden sollen</param>
        /// <returns>Adressen-ID wenn eine Adresse mit einem der in der Feldliste angegebenen Felder gefunden wurde, sonst 0.</returns>
        /// tags:(base)
        static public int glCheckAddressExists(ClientInfo oClientInfo, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,int>> oMainAddressFields, System.Collections.Generic.Dictionary<string,string> oImportPositionFields, bool bDoubleCheckEmtpyFields)
        {
            string sFilter;
            string sSubFilter;
            string sFieldValue;

            try
            {
                sFilter = String.Empty;

                // Each dictionary yields one ANDed sub-filter, and the sub-filters are joined with
                // OR, so an address matching any group is found. Conditions follow the rules of
                // gbDoubleCheck: a positive length compares a prefix with LIKE, length 0 compares
                // the exact value, and an empty value adds IS NULL only when
                // bDoubleCheckEmtpyFields is set.
                foreach (System.Collections.Generic.Dictionary<string, int> oMainAddressField in oMainAddressFields)
                {
                    sSubFilter = String.Empty;

                    foreach (string sFieldName in oMainAddressField.Keys)
                    {
                        sFieldValue = null;
                        // Import values are keyed with the table prefix, so the field Street is
                        // looked up as tdAddresses.Street. A missing key leaves sFieldValue null,
                        // which is treated as empty.
                        oImportPositionFields.TryGetValue("tdAddresses."+ sFieldName, out sFieldValue);

                        if (String.IsNullOrEmpty(sFieldValue))
                        {
                            if (bDoubleCheckEmtpyFields) sSubFilter = DataTools.gsClauseAnd(sSubFilter, sFieldName + " IS NULL");
                        }
                        else if (oMainAddressField[sFieldName] > 0) sSubFilter = DataTools.gsClauseAnd(sSubFilter, sFieldName + " LIKE " + (StringFunctions.Left(sFieldValue, oMainAddressField[sFieldName]) + "%").gs2Sql());
                        else sSubFilter = msGetSubClause(sSubFilter, sFieldName, sFieldValue);
                    }

                    sFilter = DataTools.gsClauseOr(sFilter, sSubFilter);
                }

                // Only one AddressID is returned, even if several addresses match. Any exception
                // while building or running the query is logged, and the method returns 0, the
                // same as no match.
                return DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", sFilter);
            }
            catch (Exception oException)
            {
                oClientInfo.LogSysEvent(oException.ToString());
            }

            return 0;
        }

        /// <summary>Prüft, ob eine Adresse bereits vorhanden ist.</summary>
        /// <param name="oClientInfo">Öffnende Datenbank</param>
        /// <param name="oMainAddressFields">Liste der zu prüfenden Felder einer Adresse mit Anzahl der zu prüfenden Zeichen als Wert.</param>
        /// <param name="rsImportPosition">Liste mit Feldern einer Adresse als Schlüssel und Feldwert als Wert.</param>
        /// <param name="bDoubleCheckEmtpyFields">true wenn leere (NULL oder Leerstring) Felder mit berücksichtigt werden sollen</param>
        /// <returns>Adressen-ID wenn eine Adresse mit einem der in der Feldliste angegebenen Felder gefunden wurde, sonst 0.</returns>
        /// tags:(base)
        static public int glCheckAddressExists(ClientInfo oClientInfo, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,int>> oMainAddressFields, Recordset rsImportPosition, bool bDoubleCheckEmtpyFields)
        {
            string sFilter;
            string sSubFilter;
            string sFieldValue;

            try
            { 
                sFilter = String.Empty;

                // The filter is built the same way as in the dictionary overload, but values come
                // from the recordset's current row by plain field name. A column the recordset
                // lacks counts as empty.
                foreach (System.Collections.Generic.Dictionary<string, int> oMainAddressField in oMainAddressFields)
                {
                    sSubFilter = String.Empty;

                    foreach (string sFieldName in oMainAddressField.Keys)
                    {
                        sFieldValue = null;
                        if (rsImportPosition.Fields.get_bItemExists(sFieldName)) sFieldValue = rsImportPosition.get_Fields(sFieldName).sValue ;

                        if (String.IsNullOrEmpty(sFieldValue))
                        {
                            if (bDoubleCheckEmtpyFields) sSubFilter = DataTools.gsClauseAnd(sSubFilter, sFieldName + " IS NULL");
                        }
                        else if (oMainAddressField[sFieldName] > 0) sSubFilter = DataTools.gsClauseAnd(sSubFilter, sFieldName + " LIKE " + (StringFunctions.Left(sFieldValue, oMainAddressField[sFieldName]) + "%").gs2Sql());
                        else sSubFilter = msGetSubClause(sSubFilter, sFieldName, sFieldValue);
                    }

                    sFilter = DataTools.gsClauseOr(sFilter, sSubFilter);
                }

                return DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", sFilter);
            }
            catch (Exception oException)
            {
                oClientInfo.LogSysEvent(oException.ToString());
            }

            return 0;
        }
        #endregion glCheckAddressExists

        private static string msGetSubClause(string sSubClause, string sField, string sValue)
        {
            if (String.Equals(sField, "Homepage"))
            {
                int iSlash;

                iSlash = sValue.IndexOf("//");
                if (iSlash > -1) sValue = sValue.Substring(iSlash + 2);

                sSubClause = DataTools.gsClauseAnd(sSubClause, "Homepage IN (" + sValue.gs2Sql() + "," + ("http://" + sValue).gs2Sql() + "," + ("https://" + sValue).gs2Sql()+ ")");
            }
            else sSubClause = DataTools.gsClauseAnd(sSubClause, sField + "=" + sValue.gs2Sql());

            return sSubClause;
        }
    }
    #endregion WebClass Doppeltcheck

	#region WebClass DoubleAdressAnalysis
	//##############################################################################
	/// <summary>DoubleAddressAnalysis generieren</summary>
	public class DoubleAddressAnalysis : IServerProcess
	{
		/// <summary>OpenServerProcess (DoubleAddressAnalysis)</summary>
		/// <param name="oClientInfo">Java-kompatible Datenbank-Verbindung.</param>
		/// <param name="sParams">XML-Paramerliste</param>
		public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
		{
			// Each run starts by deleting all rows of tdDoubleAddressAnalysis, so the table holds
			// only the pairs of the current run.
			DataMethods2.glDBDelete(oClientInfo, "tdDoubleAddressAnalysis", "");
			return true;
		} // Function OpenServerProcess

		/// <summary>OpenBatch (DoubleAddressAnalysis)</summary>
		/// <param name="oClientInfo">Java-kompatible Datenbank-Verbindung.</param>
		/// <param name="sParams">XML-Paramerliste</param>
		/// <param name="oParams">Allgemeine Übergabeparameter</param>
		public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			// Batches need no setup or cleanup here; this method and bCloseBatch only report
			// success.
			return true;
		} // Function OpenBatch

		/// <summary>CloseBatch (DoubleAddressAnalysis)</summary>
		/// <param name="oClientInfo">Java-kompatible Datenbank-Verbindung.</param>
		/// <param name="sParams">XML-Paramerliste</param>
		/// <param name="oParams">Allgemeine Übergabeparameter</param>
		public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
		{
			return true;
		} // CloseBatch

		/// <summary>CloseServerProcess (DoubleAddressAnalysis)</summary>
		/// <param name="oClientInfo">Java-kompatible Datenbank-Verbindung.</param>
		/// <param name="sParams">XML-Paramerliste</param>
		/// <param name="bCancel">nicht benötigt: für "Ausführung" gesetzt</param>
		public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
		{
			return true;
		} // Function CloseServerProcess

		/// <summary>GetItemList (DoubleAddressAnalysis)</summary>
		/// <param name="oClientInfo">Java-kompatible Datenbank-Verbindung.</param>
		/// <param name="sParams">XML-Paramerliste</param>
		/// <param name="sItemList">Rückgabe: Liste von abarbeitbaren Einheiten (deren IDs) für den Hintergrundprozess</param>
		public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
		{
			string sCheckClause;
			string sClause;
			Recordset rsIDs;
			FastString oIDs = new FastString();
			bool bFlag = false;

			sClause = "";
			// The parameter XML supplies optional ranges for address number, matchcode and postal
			// code, plus an address group. Each pattern maps a parameter name to a clause
			// template, and the resulting clauses are ANDed.
			sCheckClause = @"txtNumberFromExt:AddressNumber>='$1';txtNumberToExt:AddressNumber<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sCheckClause, sParams));
			sCheckClause = "txtMatchcodeFrom:Matchcode>='$1';txtMatchcodeTo:Matchcode<='$1';txtPostalCodeFrom:PostalCode>='$1';txtPostalCodeTo:PostalCode<='$1';cboAddressGroups:AddressGroup='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sCheckClause, sParams));
			// Addresses whose Matchcode, Name1 and Name2 all equal this literal text are left out;
			// one differing value is enough to keep a row.
			sClause = sClause.gsClauseAnd("(Matchcode<>'•••••' OR Name1<>'•••••' OR Name2<>'•••••')");

			rsIDs = DataMethods.grsGetDBRecordset(oClientInfo, "AddressID", "tdAddresses", sClause,"", "AddressID");
			while (rsIDs.EOF == false)
			{
				// bFlag puts the separator before every ID but the first, giving a list such as
				// 3;5;9.
				if (bFlag) oIDs.bAppend(";"); else bFlag = true;
				oIDs.bAppend(rsIDs.get_Item(0).sValue);
				rsIDs.MoveNext();
			}

			sItemList = oIDs.sString;
			return true;
		} // Function GetItemList

		/// <summary>ProcessItem (DoubleAddressAnalysis)</summary>
		/// <param name="oClientInfo">Java-kompatible Datenbank-Verbindung.</param>
		/// <param name="sParams">XML-Paramerliste</param>
		/// <param name="oParams">Allgemeine Übergabeparameter</param>
		/// <param name="sItemID">ID der abzuarbeitenden Einheit</param>
		public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
		{
			DynamicObject oDynamic = new DynamicObject();
			string sIDs = "";
			string[] sDoubleID;
			string sFields;
			int i;
			// sItemID is one of the IDs listed by bGetItemList.
			int lMainAdressID = DataTypeFunctions.glCInt(sItemID);
			int lSubAdressID;
			sFields = "City,Country,Email,FaxNr,Homepage,Matchcode,Name1,Name2,PhoneNr,POBox,POPostalCode,PostalCode,Street,Street2,DivisionNr"; 
			string sFilter;
			string sSql;
			// Only these columns are loaded as criteria for gbDoubleCheck, so a rule naming any
			// other field finds no value in oDynamic. A missing address returns true, so the
			// process goes on with the next item.
			var rsAddress = DataMethods.grsGetDBRecordset(oClientInfo, sFields, "tdAddresses", "AddressID=" + lMainAdressID.ToString(),"" ,"");
			if (rsAddress.EOF) return true;

			DynamicObjectTools.gbInit(oDynamic, rsAddress);

			// The rules of entity 1000 are used. The result list may contain the address itself,
			// which is skipped below.
			DoubleCheck.gbDoubleCheck(oClientInfo, 1000, oDynamic, ref sIDs);

			if (sIDs.bIsNullOrEmpty()) return true;

			sDoubleID = StringFunctions.Split(sIDs, ";");
			for ( i=0; i <= BasicFunctions.UBound( sDoubleID); i++)
			{
				lSubAdressID = DataTypeFunctions.glCInt(sDoubleID[i]);
				if (lMainAdressID == lSubAdressID) continue;

				// When the parameters carry the checkbox value -1, pairs whose CMSEntry values
				// differ are not recorded.
				if (XmlFunctions.gsGetXMLText(sParams, "chkCMSEntry", "") == "-1")
				{
					if (DataMethods.gbDBExists(oClientInfo, "a1.CMSEntry,a2.CMSEntry", "tdAddresses a1 INNER JOIN tdAddresses a2 ON a1.AddressID=" + lMainAdressID.ToString() + " AND a2.AddressID=" + lSubAdressID.ToString(), "a1.CMSEntry<>a2.CMSEntry")) continue;
				}

				// Each pair is stored in both directions and only if not already present.
				// Processing A and later B therefore still leaves exactly one (A,B) row and one
				// (B,A) row.
				sFilter = "MainAddressID=" + lMainAdressID.ToString() + " AND SubAddressID=" + lSubAdressID.ToString();
				if (DataMethods.gbDBExists(oClientInfo, "MainAddressID", "tdDoubleAddressAnalysis", sFilter) == false)
				{
					sSql = "INSERT INTO tdDoubleAddressAnalysis(MainAddressID,SubAddressID)  VALUES (" + lMainAdressID.ToString() + "," + lSubAdressID.ToString() + ")";
					DataMethods2.glDBExecute(oClientInfo, sSql);
				}

				sFilter = "MainAddressID=" + lSubAdressID.ToString() + " AND SubAddressID=" + lMainAdressID.ToString();
				if (DataMethods.gbDBExists(oClientInfo, "MainAddressID", "tdDoubleAddressAnalysis", sFilter) == false)
				{
					sSql = "INSERT INTO tdDoubleAddressAnalysis(MainAddressID,SubAddressID)  VALUES (" + lSubAdressID.ToString() + "," + lMainAdressID.ToString() + ")";
					DataMethods2.glDBExecute(oClientInfo, sSql);
				}
			}

			return true;
		} // Function ProcessItem
	} //Class
	#endregion WebClass DoubleAdressAnalysis

	//##############################################################################
	//##############################################################################
} //Namespace
#endregion Main-Class
