/*
 * Serves the data behind time reports (hiring times) to the SOAP API. The readers return the
 * lookup lists a client needs, namely project activities, resources, resource types, and time
 * types together with their allowed activities and entities. They also read hiring times with
 * their add-ons, filtered by an optional condition. goPutHiringTime validates a hiring time,
 * inserts it or updates it in tdHiringTimes, and then writes its add-ons. goDeleteHiringTime
 * removes an entry that has not been calculated yet. Both writers catch their errors and return
 * them as a code and message in the response object instead of throwing.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Stammdaten für Zeitmeldungen
    /// </summary>
    public class HiringTimeData
    {
        #region Stammdaten für Zeitmeldungen
        /// <summary>
        /// List of ProjectActivities
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public static List<ProjectActivity> glstGetProjectActivities(ClientInfo oClientInfo)
        {
            // Reads every row of tdProjectActivities with no where clause, ordered by
            // ProjectActivityNumber. The InActive column is returned, not filtered, so inactive
            // activities are in the list too.
            List<ProjectActivity> oProjectActivities = new List<ProjectActivity>();
            Recordset rsProjectActivities = DataMethods.grsGetDBRecordset(oClientInfo, "ProjectActivityID, ProjectActivityNumber, ProjectActivityDesc, InActive", "tdProjectActivities", "", "", "ProjectActivityNumber");
            while (!rsProjectActivities.EOF)
            {
                ProjectActivity oProjectActivity = new ProjectActivity();
                DynamicObjectTools.gbInit(oProjectActivity.oDyn, rsProjectActivities);
                // gProcessDelay runs once for each row, as in the other list readers here.
                SoapAPITools.gProcessDelay(oClientInfo);
                oProjectActivities.Add(oProjectActivity);
                rsProjectActivities.MoveNext();
            }
            return oProjectActivities;
        }

        /// <summary>
        /// List of Resources
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public static List<Resource> glstGetResources(ClientInfo oClientInfo)
        {
            List<Resource> oResources = new List<Resource>();
            // Every resource is returned, including inactive ones, ordered by ResourceDesc.
            // UserInitials is part of the column list, so it reaches each Resource through gbInit.
            Recordset rsResources = DataMethods.grsGetDBRecordset(oClientInfo, "ResourceID, ResourceTypeID, ResourceDesc, UserInitials, InActive", "tdResources", "", "", "ResourceDesc");
            while (!rsResources.EOF)
            {
                Resource oResource = new Resource();
                DynamicObjectTools.gbInit(oResource.oDyn, rsResources);
                SoapAPITools.gProcessDelay(oClientInfo);
                oResources.Add(oResource);
                rsResources.MoveNext();
            }
            return oResources;
        }

        /// <summary>
        /// List of ResourceTypes
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public static List<ResourceType> glstGetResourceTypes(ClientInfo oClientInfo)
        {
            List<ResourceType> oResourceTypes = new List<ResourceType>();
            // Reads all resource types ordered by ResourceTypeDesc, without a filter or child
            // data.
            Recordset rsResourceTypes = DataMethods.grsGetDBRecordset(oClientInfo, "ResourceTypeID, ResourceTypeDesc", "tdResourceTypes", "", "", "ResourceTypeDesc");
            while (!rsResourceTypes.EOF)
            {
                ResourceType oResourceType = new ResourceType();
                DynamicObjectTools.gbInit(oResourceType.oDyn, rsResourceTypes);
                SoapAPITools.gProcessDelay(oClientInfo);
                oResourceTypes.Add(oResourceType);
                rsResourceTypes.MoveNext();
            }
            return oResourceTypes;
        }

        /// <summary>
        /// List of time types
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public static List<HiringTimeType> glstGetHiringTimeTypes(ClientInfo oClientInfo)
        {
            List<HiringTimeType> oHiringTimeTypes = new List<HiringTimeType>();
            // Each time type costs two more queries, one for its activities and one for its
            // entities. Each entity costs one more lookup on top of that. For example, 3 time
            // types with 2 entities each need 1 + 3×2 + 6 = 13 queries.
            Recordset rsHiringTimeTypes = DataMethods.grsGetDBRecordset(oClientInfo, "TimeTypeID, TimeTypeDesc, TimeTypeShort", "tdHiringTimeTypes", "", "", "TimeTypeDesc");
            while (!rsHiringTimeTypes.EOF)
            {
                HiringTimeType oHiringTimeType = new HiringTimeType();
                DynamicObjectTools.gbInit(oHiringTimeType.oDyn, rsHiringTimeTypes);

                // TimeTypeID is read back from the object that gbInit has just filled. The child
                // queries therefore have to follow gbInit, or they would filter on an unset ID.
                Recordset rsHiringTimeTypeActivities = DataMethods.grsGetDBRecordset(oClientInfo, "EntryID, ActivityID", "tdHiringTimeTypeActivities", "TimeTypeID=" + oHiringTimeType.TimeTypeID.ToString(), "");
                while (!rsHiringTimeTypeActivities.EOF)
                {
                    HiringTimeTypeActivity oHiringTimeTypeActivity = new HiringTimeTypeActivity();
                    DynamicObjectTools.gbInit(oHiringTimeTypeActivity.oDyn, rsHiringTimeTypeActivities);
                    oHiringTimeType.HiringTimeTypeActivities.Add(oHiringTimeTypeActivity);
                    rsHiringTimeTypeActivities.MoveNext();
                }

                // Entity links come from the client data source, while the entity description
                // below is read from tsEntities in the master data source.
                Recordset rsHiringTimeTypeEntities = DataMethods.grsGetDBRecordset(oClientInfo, "EntryID, EntityID", "tdHiringTimeTypeEntities", "TimeTypeID=" + oHiringTimeType.TimeTypeID.ToString(), "");
                while (!rsHiringTimeTypeEntities.EOF)
                {
                    HiringTimeTypeEntity oHiringTimeTypeEntity = new HiringTimeTypeEntity();
                    DynamicObjectTools.gbInit(oHiringTimeTypeEntity.oDyn, rsHiringTimeTypeEntities);
                    // ItemDescription is looked up separately for each entity by EntityID and
                    // stored in EntityDesc, which is not among the selected columns.
                    oHiringTimeTypeEntity.EntityDesc = DataMethods.gsGetDBValue(oClientInfo, "ItemDescription", "tsEntities", "EntityID=" + oHiringTimeTypeEntity.EntityID.ToString(),"", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                    oHiringTimeType.HiringTimeTypeEntities.Add(oHiringTimeTypeEntity);
                    rsHiringTimeTypeEntities.MoveNext();
                }

                // gProcessDelay is called once per time type, after its activities and entities
                // are loaded, and not for each child row.
                SoapAPITools.gProcessDelay(oClientInfo);
                oHiringTimeTypes.Add(oHiringTimeType);
                rsHiringTimeTypes.MoveNext();
            }

            return oHiringTimeTypes;
        }
        #endregion

        #region Zeitmeldungen
        /// <summary>
        /// List of hiring times
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oHiringTimeCondition"></param>
        /// <returns></returns>
        public static List<HiringTime> glstGetHiringTimes(ClientInfo oClientInfo, HiringTimeCondition oHiringTimeCondition)
        {
            // A null condition leaves sClause empty, so every hiring time is returned.
            List<HiringTime> oHiringTimes = new List<HiringTime>();
            string sClause = string.Empty;
            if (oHiringTimeCondition != null)
            {
                //Clause aufbauen
                if (oHiringTimeCondition.WorkingDateFromSpecified && dorrador.Sys.Tools.DataTypeFunctions.gbDate(oHiringTimeCondition.WorkingDateFrom))
                {
                    sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, "ht.WorkingDate>=" + dorrador.Sys.Data.DataTools.gsDate2Sql(oHiringTimeCondition.WorkingDateFrom));
                }
                if (oHiringTimeCondition.WorkingDateToSpecified && dorrador.Sys.Tools.DataTypeFunctions.gbDate(oHiringTimeCondition.WorkingDateTo))
                {
                    sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, "ht.WorkingDate<=" + dorrador.Sys.Data.DataTools.gsDate2Sql(oHiringTimeCondition.WorkingDateTo));
                }
                // The ID filters require both the Specified flag and a value above 0, so a
                // specified 0 or a negative ID adds no condition. This differs from ChargeData,
                // where a specified 0 is still used.
                if (oHiringTimeCondition.ResourceIDSpecified && oHiringTimeCondition.ResourceID > 0)
                {
                    sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, "ht.ResourceID=" + oHiringTimeCondition.ResourceID.ToString());
                }
                if (oHiringTimeCondition.EntityIDSpecified && oHiringTimeCondition.EntityID > 0)
                {
                    sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, "ht.EntityID=" + oHiringTimeCondition.EntityID.ToString());
                }
                if (oHiringTimeCondition.RecordIDSpecified && oHiringTimeCondition.RecordID > 0)
                {
                    sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, "ht.RecordID=" + oHiringTimeCondition.RecordID.ToString());
                }
                if (oHiringTimeCondition.TimeTypeIDSpecified && oHiringTimeCondition.TimeTypeID > 0)
                {
                    sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, "ht.TimeTypeID=" + oHiringTimeCondition.TimeTypeID.ToString());
                }
                if (oHiringTimeCondition.ActivityIDSpecified && oHiringTimeCondition.ActivityID > 0)
                {
                    sClause = dorrador.Sys.Data.DataTools.gsClauseAnd(sClause, "ht.ActivityID=" + oHiringTimeCondition.ActivityID.ToString());
                }
            }

            // No data source is passed here, unlike the lookups in goPutHiringTime. Results are
            // ordered by ht.WorkingDate, and the table alias ht matches the clause built above.
            Recordset rsHiringTimes = DataMethods.grsGetDBRecordset(oClientInfo, "EntryID, TimeTypeID, ActivityID, WorkingDate, StartTime, EndTime, Amount, ResourceID, EntityID, RecordID, EntryDesc,Memo,IsCalculated"
                , "tdHiringTimes ht", sClause, "", "ht.WorkingDate");

            while (!rsHiringTimes.EOF)
            {
                HiringTime oHiringTime = new HiringTime();
                DynamicObjectTools.gbInit(oHiringTime.oDyn, rsHiringTimes);
                //Zulagen holen
                Recordset rsHiringTimeAddOns = DataMethods.grsGetDBRecordset(oClientInfo, "EntryID,AddonID,Amount,EntryDesc,PriceNew", "tdHiringTimeAddOns", "HiringTimeEntryID=" + oHiringTime.EntryID.ToString(), "");
                while(!rsHiringTimeAddOns.EOF)
                {
                    HiringTimeAddOn oHiringTimeAddOn = new HiringTimeAddOn();
                    DynamicObjectTools.gbInit(oHiringTimeAddOn.oDyn, rsHiringTimeAddOns);
                    oHiringTime.HiringTimeAddOns.Add(oHiringTimeAddOn);
                    rsHiringTimeAddOns.MoveNext();
                }
                
                // gProcessDelay runs once per hiring time, after its add-ons are attached.
                SoapAPITools.gProcessDelay(oClientInfo);
                oHiringTimes.Add(oHiringTime);
                rsHiringTimes.MoveNext();
            }
            return oHiringTimes;
        }

        /// <summary>
        /// Zeitmeldung anlegen oder ändern
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oHiringTime"></param>
        /// <returns></returns>
        public static ResponseHiringTime goPutHiringTime(ClientInfo oClientInfo,HiringTime oHiringTime)
        {
            // The response is created outside the try, so it is returned on both success and
            // failure. Errors are only written into it through SetError.
            ResponseHiringTime oResponse = new ResponseHiringTime();
            try
            {
                
                bool TimeIsNew = false;
                string InsertFields;
                string InsertValues;
                string sCaption = string.Empty;

                // A null input raises a plain Exception, which the second catch turns into error
                // code 1. Every later check raises a ProcessException carrying its own code.
                if (oHiringTime == null)
                {
                    throw new Exception("Ungültige Zeit-Daten");
                }

                //Zeittyp angegeben?
                if(oHiringTime.TimeTypeID == 0)
                {
                    throw new ProcessException("Zeittyp ist ein Pflichtfeld", "5");
                }

                //Aktivität angegeben?
                if(oHiringTime.ActivityID == 0 )
                {
                    throw new ProcessException("Projekt-Aktivität ist ein Pflichtfeld", "6");
                }

                //Datum angegeben?
                if(!DataTypeFunctions.gbDate(oHiringTime.WorkingDate))
                {
                    throw new ProcessException("Datum ist ein Pflichtfeld", "7");
                }

                //Zeittyp vorhanden?
                if(!DataMethods.gbDBExists(oClientInfo, "TimeTypeID", "tdHiringTimeTypes", "TimeTypeID=" + oHiringTime.TimeTypeID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Zeittyp existiert nicht","8");
                }

                //Aktivität vorhanden?
                if(!DataMethods.gbDBExists(oClientInfo, "ProjectActivityID", "tdProjectActivities", "ProjectActivityID=" + oHiringTime.ActivityID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Projekt-Aktivität existiert nicht","9");
                }

                //Ressource angegeben und vorhanden?
                if(oHiringTime.ResourceID > 0 && !DataMethods.gbDBExists(oClientInfo, "ResourceID", "tdResources", "ResourceID=" + oHiringTime.ResourceID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Ressource existiert nicht","10");
                }

                //Auftrag angegeben?
                if(oHiringTime.EntityID > 0)
                {
                    //Entität vorhanden?
                    if(!DataMethods.gbDBExists(oClientInfo, "EntityName", "tsEntities", "EntityID=" + oHiringTime.EntityID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceMaster))
                    {
                        throw new ProcessException("Entität existiert nicht","11");
                    }
                    else
                    {
                        if(!DataMethods.gbDBExists(oClientInfo, "EntryID", "tdHiringTimeTypeEntities","TimeTypeID=" + oHiringTime.TimeTypeID.ToString() + " AND EntityID=" + oHiringTime.EntityID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            throw new ProcessException("Entität ist dem Zeittyp nicht hinterlegt","12");
                        }
                    }
                }

                //Datensatz angegeben?
                if(oHiringTime.RecordID > 0)
                {
                    // A RecordID is checked against the table and key column that tsEntities
                    // stores for the EntityID. If no tsEntities row matches the EntityID, error 13
                    // is raised before the record lookup.
                    Recordset rsEntities = DataMethods.grsGetDBRecordset(oClientInfo, "DBIndexField, DBTableName", "tsEntities", "EntityID=" + oHiringTime.EntityID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                    if(rsEntities.EOF)
                    {
                        throw new ProcessException("Entität konnte nicht ermittelt werden","13");
                    }
                    // The existence query is built from the stored DBIndexField and DBTableName.
                    // For example, a key column K in table T checks T for K=RecordID in the client
                    // data source (code 14).
                    if(!DataMethods.gbDBExists(oClientInfo, rsEntities["DBIndexField"].sValue, rsEntities["DBTableName"].sValue, rsEntities["DBIndexField"].sValue + "=" + oHiringTime.RecordID.ToString(),  PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException("Datensatz existiert nicht","14");
                    }
                }

                //Eintrag vorhanden -> Update
                if(oHiringTime.EntryID > 0)
                {
                    if(!DataMethods.gbDBExists(oClientInfo, "EntryID", "tdHiringTimes", "EntryID=" + oHiringTime.EntryID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        throw new ProcessException("Zeitmeldung " + oHiringTime.EntryID.ToString() + " existiert nicht", "2");
                    }
                    else
                    {
                        if(DataMethods.gbGetDBValue(oClientInfo, "IsCalculated","tdHiringTimes", "EntryID=" + oHiringTime.EntryID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            throw new ProcessException("Zeitmeldung " + oHiringTime.EntryID.ToString() + " ist bereits abgerechnet","15");
                        }
                    }
                }
                else
                {
                    //neuer Eintrag
                    TimeIsNew = true;
                    // For a new entry, an unspecified start or end time is set to the current
                    // time. Each is set by its own DateTime.Now call, so two missing times come
                    // out equal or a few ticks apart.
                    if(!oHiringTime.StartTimeSpecified)
                    {
                        oHiringTime.StartTime = DateTime.Now;   //Startzeit mit aktuelle Zeit vorbesetzen
                    }
                    if(!oHiringTime.EndTimeSpecified)
                    {
                        oHiringTime.EndTime = DateTime.Now;   //Endzeit ebenfalls mit aktueller Zeit vorbesetzen
                    }
                }

                // The EntryID is taken from glGetNextRecordID before the insert expression is
                // built, so it is in the object when the insert is assembled. After that, on both
                // paths, UserInitials is overwritten with the current user, EntryDesc is cut to
                // 100 characters, and IsRunning is set to 2.
                if(TimeIsNew)
                {
                    oHiringTime.EntryID = RecordID.glGetNextRecordID(oClientInfo, "tdHiringTimes");
                }
                //UserInitials mit dem akt. Bearbeiter überschreiben
                oHiringTime.oDyn.set_Prop("UserInitials", oClientInfo.oClientProperties.sCurrentUser);

                //Beschreibung ggf. kürzen
                oHiringTime.EntryDesc = StringFunctions.Left(oHiringTime.EntryDesc, 100);
                        
                //Laufzeit wird immer auf 'angehalten' gesetzt
                oHiringTime.oDyn.set_Prop("IsRunning", 2);

                    // InsertFields holds the column and value list for an insert, and also the SET
                    // text for an update. sCaption is the field list handed to both builders.
                    InsertFields = "";
                    InsertValues = "";
                    sCaption = "IsCalculated";
                    if (TimeIsNew)
                    { //Neuer Zeiteintrag
                        // The clause 1=2 matches no row, so this recordset only supplies the
                        // column layout of tdHiringTimes for building the insert.
                        Recordset rsHiringTimes = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdHiringTimes", "1=2", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        //Standardfelder hinzufügen

                        DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oHiringTime.oDyn, rsHiringTimes, sCaption, ref InsertFields, ref InsertValues);
                        rsHiringTimes.Close();

                        string sSql = "INSERT INTO tdHiringTimes (" + InsertFields + ") VALUES (" + InsertValues + ")";
                        // The insert must affect exactly one row. Any other count raises code 3.
                        if (DataMethods2.glDBExecute(oClientInfo, sSql) != 1)
                        {
                            throw new ProcessException("Fehler bei der Anlage der Zeitmeldung","3");
                        }
                    }
                    else
                    { //Datensatz updaten
                        // Only the update path adds EntryID to the field list, so the two builders
                        // receive different lists.
                        sCaption = sCaption + ",EntryID";

                        string sClauseHiringTime = "";
                        sClauseHiringTime = "EntryID=" + oHiringTime.EntryID.ToString();

                        //Updatestring bauen
                        Recordset rsHiringTime = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdHiringTimes", sClauseHiringTime, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        //Standardfelder hinzufügen
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oHiringTime.oDyn, rsHiringTime, sCaption, ref InsertFields);
                        rsHiringTime.Close();

                        // If the builder returns no fields, no update statement runs and no error
                        // is raised. The add-ons are still saved.
                        if (!string.IsNullOrEmpty(InsertFields))
                        {
                            // The update must affect exactly one row. Any other count raises code
                            // 4.
                            if (DataMethods2.glDBUpdate(oClientInfo, "tdHiringTimes", InsertFields, sClauseHiringTime) != 1)
                            {
                                throw new ProcessException("Fehler bei der Aktualisierung der Zeitmeldung","4");
                            }
                        }
                    }
                
                //Zulagen speichern
                if (oHiringTime.HiringTimeAddOns != null)
                {
                    int nHiringTimeAddOnEntryID;
                    int nHiringTimeEntryID;
                    int nAddOnID = 0;
                    string sAddOnDesc = string.Empty;
                    Decimal dAmount = 0;
                    Decimal dPriceNew = 0;
                    
                    foreach (HiringTimeAddOn oHiringTimeAddOn in oHiringTime.HiringTimeAddOns)
                    {
                       nHiringTimeAddOnEntryID = oHiringTimeAddOn.EntryID;
                       nHiringTimeEntryID = oHiringTime.EntryID;
                       nAddOnID = oHiringTimeAddOn.AddonID;
                       sAddOnDesc = oHiringTimeAddOn.AddonDesc;

                       // A missing AddonID falls back to the lowest AddonID in tdHiringAddons with
                       // Inactive=0, and its description replaces the given one. If no active
                       // add-on exists, glGetDBValue gets 0 as its fallback argument.
                       if(nAddOnID == 0)
                        {
                            //wenn AddOnID nicht angegeben, dann die erstbeste nehmen
                            nAddOnID = DataMethods.glGetDBValue(oClientInfo, "min(AddonID)", "tdHiringAddons", "Inactive=0", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient); 
                            sAddOnDesc = DataMethods.gsGetDBValue(oClientInfo, "AddOnDesc", "tdHiringAddons", "AddonID=" + nAddOnID.ToString(),"");
                        }

                        //AmountPropertie nur dann überschreiben, wenn die Propertie übergeben wurde
                        if(oHiringTimeAddOn.AmountSpecified)
                        {
                            dAmount = oHiringTimeAddOn.Amount;
                        }
                        else
                        {
                            dAmount = 0;
                        }
                        //PriceNew nur dann überschreiben, wenn die Propertie übergeben wurde
                        if(oHiringTimeAddOn.PriceNewSpecified)
                        {
                            dPriceNew = oHiringTimeAddOn.PriceNew;
                        }

                        // Add-on values are written through named parameters (@HiringTimeEntryID
                        // and so on) instead of being concatenated into the SQL text.
                        QueryParams oQueryParams = new QueryParams();
                        oQueryParams.AddParamInt("HiringTimeEntryID",nHiringTimeEntryID);
                        oQueryParams.AddParamInt("AddonID",nAddOnID);
                        oQueryParams.AddParamString("EntryDesc", sAddOnDesc);
                        oQueryParams.AddParamCurr("Amount", dAmount);
                        oQueryParams.AddParamCurr("PriceNew", dPriceNew);

                        // An add-on with an EntryID above 0 must already exist (code 16) and is
                        // then updated by that EntryID. The update may also move it to this hiring
                        // time, because HiringTimeEntryID is set as well.
                        if (nHiringTimeAddOnEntryID > 0)
                        {
                            oQueryParams.AddParamInt("EntryID", nHiringTimeAddOnEntryID);

                            if (!DataMethods.gbDBExists(oClientInfo, "EntryID", "tdHiringTimeAddOns", "EntryID=" + nHiringTimeAddOnEntryID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceClient))
                            {
                                throw new ProcessException("Eingetragene Zulage " + nHiringTimeAddOnEntryID.ToString() + " existiert nicht", "16");
                            }
                            
                            DataMethods2.glDBUpdatePQ(oClientInfo, "tdHiringTimeAddons", "HiringTimeEntryID=@HiringTimeEntryID,AddOnID=@AddonID,Amount=@Amount, EntryDesc=@EntryDesc, PriceNew=@PriceNew", "EntryID=@EntryID", oQueryParams);
                        }
                        else
                        {
                            //neuer Eintrag
                            nHiringTimeAddOnEntryID = RecordID.glGetNextRecordID(oClientInfo, "tdHiringTimeAddOns");
                            oQueryParams.AddParamInt("EntryID", nHiringTimeAddOnEntryID);

                            if (nHiringTimeAddOnEntryID > 0)
                            {
                                string sInsert = "INSERT INTO tdHiringTimeAddOns (EntryID,HiringTimeEntryID,AddonID,Amount,EntryDesc,PriceNew) VALUES (@EntryID,@HiringTimeEntryID,@AddonID,@Amount,@EntryDesc,@PriceNew)";
                                if (DataMethods2.glDBExecutePQ(oClientInfo, sInsert, oQueryParams) != 1)
                                {
                                    throw new ProcessException("Fehler bei der Anlage einer Zulage", "17");
                                }
                            }
                        }
                    }
                }

                // The returned object is the caller's input with its changes applied: the assigned
                // EntryID, default times, the shortened description, and IsCalculated set to
                // false.
                oHiringTime.IsCalculated = false;
                oResponse.HiringTime = oHiringTime;
                
            }
            catch (ProcessException pe)
            {
                //Fehler
                oClientInfo.LogSysEvent(pe.Message);
                // The exception's own code and message go into the response. The input's EntryID
                // is then set to 0, even if a row was already written before an add-on failed,
                // because neither catch reverses earlier writes.
                oResponse.SetError(pe.sErrorCode, pe.Message);
                if (oHiringTime != null)
                {
                    oHiringTime.EntryID = 0;
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                // Any other exception, including the null-input case, is reported as code 1 with
                // its message.
                oResponse.SetError("1",ex.Message);
                if (oHiringTime != null)
                {
                    oHiringTime.EntryID = 0;
                }
            }
            return oResponse;
        }


        /// <summary>
        /// Zeitmeldung löschen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lEntryID"></param>
        /// <returns></returns>
        public static ResponseDeleteHiringTime goDeleteHiringTime(ClientInfo oClientInfo, int lEntryID)
        {
            // Error codes here have their own meanings: 2 means no EntryID was passed, 3 means the
            // entry does not exist, and 4 means it is already calculated. In goPutHiringTime the
            // same codes stand for other errors.
            ResponseDeleteHiringTime oResponse = new ResponseDeleteHiringTime();

            try
            {
                //bestimmte Löschbedingungen:
                // Datensatz nicht zur Abrechnung gemeldet
                if(lEntryID == 0)
                {
                    throw new ProcessException("Es wurde keine Zeitmeldung übergeben","2");
                } 
                else
                { 
                    if(!DataMethods.gbDBExists(oClientInfo, "EntryID", "tdHiringTimes", "EntryID=" + lEntryID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient) )
                    {
                        throw new ProcessException("Zeitmeldung existiert nicht","3");
                    }
                    else
                    {
                        // Only an entry whose IsCalculated is not set may be deleted. The delete
                        // then targets that single EntryID in tdHiringTimes.
                        if(DataMethods.gbGetDBValue(oClientInfo, "IsCalculated", "tdHiringTimes", "EntryID=" + lEntryID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            throw new ProcessException("Zeitmeldung ist bereits abgerechnet","4");
                        }
                        else
                        {
                            //Datensatz löschen
                            DataMethods2.glDBDelete(oClientInfo, "tdHiringTimes", "EntryID=" + lEntryID.ToString());
                        }
                    }
                }
            }
            catch (ProcessException pe) 
            {
                //Fehler
                oClientInfo.LogSysEvent(pe.Message);
                // Delete errors are logged and returned like those of goPutHiringTime. The
                // response carries no other result data.
                oResponse.SetError(pe.sErrorCode, pe.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                // Exceptions other than ProcessException are reported as code 1 with their
                // message.
                oResponse.SetError("1",ex.Message);
            }

            return oResponse;
        }
        
        #endregion
    }
}
