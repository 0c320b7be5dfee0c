/*
 * Provides SOAP service operations that build, extend, trim and query component lists
 * (Stücklisten) held in tdComponents and tdComponentPos, which are keyed by products in
 * tdProducts. goPutFastComponentPos turns two product numbers into IDs, builds a one-position
 * Component in append mode and passes it to goPutComponent. goPutComponent checks the head, then
 * loads or creates the manufacturing component and may delete its top-level positions. It then
 * adds each incoming position through bAddComponentPos and saves, all inside a transaction. The
 * removal methods select top-level positions by a SQL clause and delete them one at a time through
 * Functions.gbDeleteComponentPos, while the state methods read or write the Status column and take
 * the highest VersionID when none is given. Every public method catches ProcessException and other
 * exceptions, logs the message and returns an error code and text in its response instead of
 * throwing.
 */
using System;

using dorrador.Sys.Data;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.TalsaLor.Manufacturing.Components;
using static dorrador.Sys.Data.PublicEnums;
using Component = dorrador.TalsaLor.Base.SoapAPI.DataTypes.Component;
using ComponentPos = dorrador.TalsaLor.Base.SoapAPI.DataTypes.ComponentPos;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Holds only static methods and no fields, so no state is kept between calls; every database
    /// access goes through the ClientInfo passed in.
    /// </summary>
    public class ComponentData
    {

        /// <summary>
        /// Adds one position to a product's component list, with both products given by number.
        /// Example: ComponentProductNumber "A", ComponentPosProductNumber "B" and Quantity 2 become
        /// a Component for A's ProductID. That Component holds one position that references B's
        /// ProductID with quantity 2 and is saved through goPutComponent in append mode. Codes 226
        /// to 229 report empty or unresolved numbers; otherwise the result fields of goPutComponent
        /// are copied into this response.
        /// </summary>
        public static ResponseFastComponentPos goPutFastComponentPos(ClientInfo oClientInfo, FastComponentPos oFastComponentPos)
        {
            ResponseFastComponentPos oResponse = new ResponseFastComponentPos();

            try
            {
                // Only the empty string is rejected here; a number that matches no product is
                // caught by the ID lookups that follow.
                if (oFastComponentPos.ComponentProductNumber == "")
                {
                    throw new ProcessException("Artikelnummer für Stückliste fehlt", "226");
                }

                if (oFastComponentPos.ComponentPosProductNumber == "")
                {
                    throw new ProcessException("Artikelnummer für Position fehlt", "227");
                }

                // Stückliste laden.
                int lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + oFastComponentPos.ComponentProductNumber.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);

                // The default 0 passed to glGetDBValue is what this check treats as "no product
                // with this number".
                if (lProductID == 0)
                {
                    throw new ProcessException("Artikelnummer für Stückliste unbekannt", "228");
                }

                int lComponentProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + oFastComponentPos.ComponentPosProductNumber.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);

                if (lComponentProductID == 0)
                {
                    throw new ProcessException("Artikelnummer für Stückliste unbekannt", "229");
                }

                // Es muss zugewiesen werden.
                int lProductType = DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts", "ProductID=" + lProductID, 0, wfEnumDataSources.wfDataSourceClient);
                // The head product is switched to type 8 when it has another type, because
                // goRemoveComponentPos accepts only type 8 and goPutComponent requires a type
                // flagged IsResourceList=-1.
                if (lProductType != 8)
                {
                    DataMethods2.glDBUpdate(oClientInfo, "tdProducts", "ProductType=8", "ProductID=" + lProductID);
                }

                // Only ProductID is set on the head; goPutComponent looks up the ComponentID for
                // this product when ComponentID is 0, or creates a new component if none is found.
                Component oNewComponent = new Component();
                oNewComponent.ProductID = lProductID;

                ComponentPos oNewPos = new ComponentPos();
                oNewPos.ReferenceKeyID = lComponentProductID;

                int lProductTypePos = DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts", "ProductID=" + lComponentProductID, 0, wfEnumDataSources.wfDataSourceClient);
                // A position product that is itself type 8 is added as a nested component list,
                // any other product as a plain product position; bAddComponentPos then also
                // requires a tdComponents row for a nested list.
                if (lProductTypePos == 8)
                {
                    oNewPos.ComponentPosType = ComponentPos.wfEnumComponentPosType.ComponentList;
                }
                else
                {
                    oNewPos.ComponentPosType = ComponentPos.wfEnumComponentPosType.Product;
                }

                oNewPos.Quantity = oFastComponentPos.Quantity;

                // Append mode keeps the existing positions of a found component; without it
                // goPutComponent would delete the top-level positions before adding this one.
                oNewComponent.AppendComponentPos = true;
                oNewComponent.ComponentPositions.Add(oNewPos);

                // goPutComponent runs its own transaction and catches its own exceptions, so its
                // failures arrive here as response codes, not as exceptions.
                ResponseComponent oResponseComponent = goPutComponent(oClientInfo, oNewComponent);

                oResponse.ResponseCode = oResponseComponent.ResponseCode;
                oResponse.ErrMsg = oResponseComponent.ErrMsg;
                oResponse.ErrCode = oResponseComponent.ErrCode;
                oResponse.ResponseTime = oResponseComponent.ResponseTime;
            }
            catch (ProcessException oException)
            {
                // A ProcessException supplies its own error code; any other exception is reported
                // with code 0.
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", ex.Message);
            }
            finally
            {

            }

            return oResponse;
        }

        /// <summary>
        /// Removes every top-level position that references a given product from another product's
        /// component list, with both products given by number. The numbers are validated and
        /// resolved exactly as in goPutFastComponentPos. No transaction is opened here, and on
        /// success the response is returned without setting an error.
        /// </summary>
        public static ResponseFastComponentPos goRemoveFastComponentPos(ClientInfo oClientInfo, FastComponentPos oFastComponentPos)
        {
            ResponseFastComponentPos oResponse = new ResponseFastComponentPos();

            try
            {
                if (oFastComponentPos.ComponentProductNumber == "")
                {
                    throw new ProcessException("Artikelnummer für Stückliste fehlt", "226");
                }

                if (oFastComponentPos.ComponentPosProductNumber == "")
                {
                    throw new ProcessException("Artikelnummer für Position fehlt", "227");
                }

                // Stückliste laden.
                int lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + oFastComponentPos.ComponentProductNumber.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);

                if (lProductID == 0)
                {
                    throw new ProcessException("Artikelnummer für Stückliste unbekannt", "228");
                }

                int lComponentProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + oFastComponentPos.ComponentPosProductNumber.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);

                if (lComponentProductID == 0)
                {
                    throw new ProcessException("Artikelnummer für Stückliste unbekannt", "229");
                }

                // Takes the ComponentID of a tdComponents row for the head product; if the product
                // has no component the lookup yields 0 and no ProcessException is raised for that
                // case.
                int lComponentID = DataMethods.glGetDBValue(oClientInfo, "ComponentID", "tdComponents", "ProductID=" + lProductID, 0, wfEnumDataSources.wfDataSourceClient);

                // Stücklistenposition mindestens am gefunden Stammartikel vorhanden?
                string sClause = "ComponentID=" + lComponentID +
                    " AND ReferenceKeyID=" + lComponentProductID +
                    " AND ComponentPosTypeID IN (1,2)" +
                    " AND ParentID=0";

                // Limits the deletion to top-level rows (ParentID=0) of position types 1 and 2,
                // the numbers bAddComponentPos passes to gbNew for component-list and product
                // positions, whose ReferenceKeyID is the referenced product.
                Recordset rsRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "ComponentPosID", "tdComponentPos", sClause, "", "", wfEnumDataSources.wfDataSourceClient);
                // Each matching row is deleted with the ComponentSelf delete type before the
                // recordset moves on, until EOF.
                while (!rsRecordset.EOF)
                {
                    Functions.gbDeleteComponentPos(oClientInfo, lComponentID, rsRecordset["ComponentPosID"].lValue, Manufacturing.Components.PublicEnums.wfEnumComponentDeleteTypes.ComponentSelf);
                    rsRecordset.MoveNext();
                }
            }
            catch (ProcessException oException)
            {
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", ex.Message);
            }
            finally
            {

            }

            return oResponse;
        }

        /// <summary>
        /// Creates or updates a component list from the SOAP data and returns it with ComponentID
        /// and ComponentNumber filled in on success. The component is identified by ComponentID or
        /// ProductID, and the missing one is looked up. A stored row with the same ComponentID and
        /// VersionID is loaded and updated; otherwise a new component is created. On any failure
        /// the transaction is rolled back, the error goes into the response and the returned
        /// Component has ProductID 0.
        /// </summary>
        public static ResponseComponent goPutComponent(ClientInfo oClientInfo, Component oComponent)
        {
            ResponseComponent oResponse = new ResponseComponent();

            try
            {
                // Becomes true only when tdComponents holds this exact ComponentID and VersionID;
                // it decides between load-and-update and create, and whether old positions may be
                // deleted.
                bool bFoundComponent = false;

                if (oComponent == null)
                {
                    throw new ProcessException("Stücklistendaten existieren nicht", "200");
                }

                // A VersionID of 0 or below is treated as version 1, so a call without a version
                // always addresses version 1.
                if (oComponent.VersionID <= 0)
                {
                    oComponent.VersionID = 1;
                }

                // From here on, both catch blocks roll the transaction back; it is committed only
                // after the save and the log-ID updates have succeeded.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);


                // Prüfung, ob die Stammdaten für die Stückliste vollständig übergeben wurden.
                if (oComponent.ProductID == 0 & oComponent.ComponentID == 0)
                {
                    throw new ProcessException("kein Artikel oder Stückliste zugewiesen", "201");
                }

                // With ComponentID 0, the component is looked up by product; if the product has
                // none, ComponentID stays 0 and a new component is created below.
                if (oComponent.ComponentID == 0 & oComponent.ProductID > 0)
                {
                    oComponent.ComponentID = DataMethods.glGetDBValue(oClientInfo, "ComponentID", "tdComponents", "ProductID=" + oComponent.ProductID, 0, wfEnumDataSources.wfDataSourceClient);
                }

                // With only ComponentID given, the product is read from tdComponents; an unknown
                // ComponentID gives ProductID 0 and ends the call with code 224.
                if (oComponent.ComponentID > 0 & oComponent.ProductID == 0)
                {
                    oComponent.ProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdComponents", "ComponentID=" + oComponent.ComponentID, 0, wfEnumDataSources.wfDataSourceClient);
                    if (oComponent.ProductID == 0)
                    {
                        throw new ProcessException("zu gewählter ComponentID konnte keine Stückliste gefunden werden", "224");
                    }
                }

                // Prüfung, ob der Artikel, der zugewiesen werden soll, ein Stücklistenartikel ist
                int lProductType = DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts", "ProductID=" + oComponent.ProductID, 0, wfEnumDataSources.wfDataSourceClient);
                // The head product's ProductType must have a tdProductTypes row with
                // IsResourceList=-1; otherwise the call fails with code 202.
                if (!DataMethods.gbDBExists(oClientInfo, "ProductTypeID", "tdProductTypes", "ProductTypeID=" + lProductType + " AND IsResourceList=-1", wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Basisartikel ist nicht vom Typ Stückliste", "202");
                }

                // An update needs the exact pair. Example: ComponentID 5 with VersionID 2 while
                // only version 1 is stored sets no flag, so a new component is created with
                // VersionID 2 for the same product.
                if (oComponent.ComponentID > 0 && DataMethods.gbDBExists(oClientInfo, "ComponentID", "tdComponents", "ComponentID=" + oComponent.ComponentID + " AND VersionID=" + oComponent.VersionID, wfEnumDataSources.wfDataSourceClient))
                {
                    bFoundComponent = true;
                }

                Manufacturing.Components.Component oNewComponent = new Manufacturing.Components.Component();
                if (bFoundComponent)
                {


                    // Change fields are stamped only on the update path and create fields only on
                    // the create path; a failed load of an existing ID ends the call with code
                    // 225.
                    if (!oNewComponent.gbLoad(oClientInfo, oComponent.ComponentID))
                    {
                        throw new ProcessException("Stückliste für Update konnte nicht geladen werden", "225");
                    }

                    oNewComponent.oMember["ChangeDate"] = DateTime.Now;
                    oNewComponent.oMember["ChangeUser"] = oClientInfo.oClientProperties.sCurrentUser;
                    // The reason text joins the current date-time text with the milliseconds
                    // formatted to at least two digits, e.g. 7 ms becomes "07" and 123 ms stays
                    // "123".
                    oNewComponent.oMember["ChangeReason"] = "Geändert am " + DateTime.Now + ":" + DateTime.Now.Millisecond.ToString("00") + " über die Schnittstelle";
                }
                else
                {
                    if (!oNewComponent.gbNew(oClientInfo))
                    {
                        throw new ProcessException("Stückliste konnte nicht angelegt werden", "203");
                    }
                    oNewComponent.oMember["CreateDate"] = DateTime.Now;
                    oNewComponent.oMember["CreateUser"] = oClientInfo.oClientProperties.sCurrentUser;

                    // Für neue Stücklisten geben wir hier die ProductID direkt mit.
                    oNewComponent.oMember["ProductID"] = oComponent.ProductID;
                }

                // Status and VersionID are written on both paths, so an update can also change the
                // status of the loaded component.
                oNewComponent.oMember["Status"] = oComponent.Status;
                oNewComponent.oMember["VersionID"] = oComponent.VersionID;

                // Empty header texts are filled from the product: BaseUnit from
                // tdProducts.BaseUnit, DescriptionText from Matchcode and ComponentNumber from
                // ProductNumber. The filled values are also written back into oComponent, which is
                // returned to the caller.
                if (oComponent.BaseUnit == "")
                {
                    oComponent.BaseUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + oComponent.ProductID, "", wfEnumDataSources.wfDataSourceClient);
                }

                oNewComponent.oMember["BaseUnit"] = oComponent.BaseUnit;

                if (oComponent.ComponentUnit == "")
                {
                    // Falls back to the BaseUnit member written just above, so ComponentUnit
                    // equals the product's base unit when neither unit is supplied.
                    oComponent.ComponentUnit = oNewComponent.oMember.sProp("BaseUnit");
                }

                oNewComponent.oMember["ComponentUnit"] = oComponent.ComponentUnit;

                if (oComponent.DescriptionText.Length == 0)
                {
                    oComponent.DescriptionText = DataMethods.gsGetDBValue(oClientInfo, "Matchcode", "tdProducts", "ProductID=" + oComponent.ProductID, "", wfEnumDataSources.wfDataSourceClient);
                }

                oNewComponent.oMember["DescriptionText"] = oComponent.DescriptionText;

                if (oComponent.ComponentNumber.Length == 0)
                {
                    oComponent.ComponentNumber = DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + oComponent.ProductID, "", wfEnumDataSources.wfDataSourceClient);
                }

                oNewComponent.oMember["ComponentNumber"] = oComponent.ComponentNumber;

                // Without append mode, the top-level positions of a found component are deleted
                // before the new ones are added, so the list is replaced; a newly created
                // component has nothing to delete.
                if (!oComponent.AppendComponentPos)
                {
                    if (bFoundComponent)
                    {
                        string lookup = "ComponentID=" + oComponent.ComponentID + " AND ParentID=0";
                        // When the CompDeleteOnlyInterfacePos setting is on, positions whose
                        // SoapAPILogID is null or 0 are kept and only those with a nonzero log ID
                        // are deleted.
                        if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.CompDeleteOnlyInterfacePos))
                            lookup = DataTools.gsClauseAnd(lookup, "ISNULL(SoapAPILogID,0)<>0");
                        //Alle PositionenIDs holen
                        Recordset rsRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "ComponentPosID", "tdComponentPos", lookup, "", "", wfEnumDataSources.wfDataSourceClient);
                        while (!rsRecordset.EOF)
                        {
                            //Alle Direktuntergeordnete, unter dieser ComponentID, eine Komponentposoition ebenfalls löschen...
                            Functions.gbDeleteComponentPos(oClientInfo, oComponent.ComponentID, rsRecordset["ComponentPosID"].lValue, Manufacturing.Components.PublicEnums.wfEnumComponentDeleteTypes.ComponentSelf);
                            rsRecordset.MoveNext();
                        }
                    }
                }
                // bAddComponentPos throws on invalid input; the exception reaches the catch blocks
                // here, so one bad position rolls back the whole call, including any deletions
                // above.
                foreach (ComponentPos oPosition in oComponent.ComponentPositions)
                {
                    bAddComponentPos(oClientInfo, oNewComponent, oPosition);
                }

                // Success needs gbSave to return true and the error text in oClientInfo.oErrors to
                // be empty; otherwise code 204 carries that error text.
                if ((oNewComponent.gbSave(oClientInfo, true)) && (oClientInfo.oErrors.sErrText().Length == 0))
                {
                    // Copying the saved ID and number back lets the caller see the ID of a newly
                    // created component.
                    oComponent.ComponentID = oNewComponent.lComponentID;
                    oComponent.ComponentNumber = oNewComponent.oMember.sProp("ComponentNumber");

                    // Überschreiben der gerade gespeicherten StueckPos aus dem SOAP-Log mit Bezug auf Component
                    foreach (object oCompPos in oNewComponent.Positions)
                    {
                        // Positions can hold nested Component objects as well as ComponentPos
                        // objects; only ComponentPos entries are examined, told apart by their
                        // runtime type name.
                        bool componentposlogentry = false;
                        int compositionid = 0;
                        if (oCompPos.GetType().Name == "Component")
                        {
                            //immer false
                        }
                        else
                        {
                            componentposlogentry = ((Manufacturing.Components.ComponentPos)oCompPos).oMember.bProp("SoapAPILogID");
                            compositionid = ((Manufacturing.Components.ComponentPos)oCompPos).oMember.lProp("ComponentPosID");
                        }
                        // For each ComponentPos whose SoapAPILogID reads as true through bProp,
                        // the current log entry ID is written directly into its tdComponentPos row
                        // after the save.
                        if (componentposlogentry)
                        {
                            // miese aber schnelle Inserter Anpassung der letzten Transaktion: 
                            // mit LogID 
                            DataMethods2.glDBUpdate(oClientInfo, "tdComponentPos", "SoapAPILogID=" + SoapAPITools.glGetCurrentLogEntry(oClientInfo), "ComponentID=" + oNewComponent.lComponentID + " AND ComponentPosID=" + compositionid);
                        }
                    }
                }
                else
                {
                    throw new ProcessException("StücklistenPos konnte nicht gespeichert werden:" + oClientInfo.oErrors.sErrText(), "204");
                }

                // Punkt wurde vollständig ausgeführt. Transaktion kann beendet werden
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
            }
            catch (ProcessException oException)
            {
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);

                // Both catch blocks clear ProductID in the returned Component, so a failed call
                // does not return the head product ID.
                oComponent.ProductID = 0;

                // Transaktion zurückrollen
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", ex.Message);

                // Transaktion zurückrollen
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oComponent.ProductID = 0;
            }
            finally
            {

            }

            // The Component is returned on success and on failure; on success it carries the
            // filled-in defaults and the saved ID and number.
            oResponse.Component = oComponent;
            return oResponse;
        }

        /// <summary>
        /// Builds one manufacturing position from a SOAP position and adds it to the component's
        /// Positions, throwing ProcessException for invalid input rather than returning false.
        /// Product positions use gbNew type 2 and need a tdProducts row. Component-list positions
        /// use type 1 and need a tdComponents row for the referenced product as well. Any other
        /// position type adds nothing. The result of Positions.bAdd is returned but goPutComponent
        /// does not check it.
        /// </summary>
        private static bool bAddComponentPos(ClientInfo oClientInfo, Manufacturing.Components.Component oNewComponent, ComponentPos oCompPos)
        {
            // Zero and negative quantities are rejected with code 206 before any database lookup.
            if (oCompPos.Quantity <= decimal.Zero)
            {
                throw new ProcessException("Menge von ArtikelID " + oCompPos.ReferenceKeyID + " ungültig", "206");
            }

            ComponentPos.wfEnumComponentPosType lPosType = oCompPos.ComponentPosType;

            Manufacturing.Components.ComponentPos oNewPos = new Manufacturing.Components.ComponentPos();
            // rsPositionData supplies Matchcode and BaseUnit as defaults for the description and
            // unit below; it stays null only on the path that returns early.
            Recordset rsPositionData = null;
            if (lPosType == ComponentPos.wfEnumComponentPosType.Product)
            {
                rsPositionData = DataMethods.grsGetDBRecordset(oClientInfo, "Matchcode,BaseUnit", "tdProducts", "ProductID=" + oCompPos.ReferenceKeyID, "", "", wfEnumDataSources.wfDataSourceClient);

                if (rsPositionData.EOF)
                {
                    throw new ProcessException("Artikel mit ArtikelID " + oCompPos.ReferenceKeyID + " konnte nicht gefunden werden", "204");
                }

                oNewPos.gbNew(oClientInfo, 2);
            }
            else if (lPosType == ComponentPos.wfEnumComponentPosType.ComponentList)
            {
                // A nested list must have at least one tdComponents row for the referenced
                // product, checked before the product row itself.
                if (!DataMethods.gbDBExists(oClientInfo, "ComponentID", "tdComponents", "ProductID=" + oCompPos.ReferenceKeyID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Stückliste mit ArtikelID " + oCompPos.ReferenceKeyID + " konnte nicht gefunden werden", "205");
                }

                rsPositionData = DataMethods.grsGetDBRecordset(oClientInfo, "Matchcode,BaseUnit", "tdProducts", "ProductID=" + oCompPos.ReferenceKeyID, "", "", wfEnumDataSources.wfDataSourceClient);

                if (rsPositionData.EOF)
                {
                    throw new ProcessException("Artikel mit ArtikelID " + oCompPos.ReferenceKeyID + " konnte nicht gefunden werden", "204");
                }

                oNewPos.gbNew(oClientInfo, 1);
            }
            else
            {
                // Unrecognised position types are skipped and still reported as success.
                return true;
            }

            oNewPos.oMember["ReferenceKeyID"] = oCompPos.ReferenceKeyID;

            // A nested list without a version takes the highest version with Status 1, else the
            // highest with Status 0. Example: versions 1 and 3 with Status 1 and version 4 with
            // Status 0 give 3. If both lookups yield 0, 0 is stored.
            if (lPosType == ComponentPos.wfEnumComponentPosType.ComponentList)
            {
                if (oCompPos.ReferenceKeyVersionID == 0)
                {
                    oCompPos.ReferenceKeyVersionID = DataMethods.glGetDBValue(oClientInfo, "MAX(VersionID)", "tdComponents", "ProductID=" + oCompPos.ReferenceKeyID + " AND Status=1", 0, wfEnumDataSources.wfDataSourceClient);
                }

                if (oCompPos.ReferenceKeyVersionID == 0)
                {
                    oCompPos.ReferenceKeyVersionID = DataMethods.glGetDBValue(oClientInfo, "MAX(VersionID)", "tdComponents", "ProductID=" + oCompPos.ReferenceKeyID + " AND Status=0", 0, wfEnumDataSources.wfDataSourceClient);
                }

                oNewPos.oMember["ReferenceKeyVersionID"] = oCompPos.ReferenceKeyVersionID;
                // ReferenceIsFixed is stored only for component-list positions; product positions
                // do not use it.
                oNewPos.oMember["ReferenceIsFixed"] = oCompPos.ReferenceIsFixed;
            }


            // An empty description falls back to the referenced product's Matchcode; both handled
            // types read the same column, and other types have already returned before this point.
            if (oCompPos.DescriptionText.Length == 0)
            {
                switch (lPosType)
                {
                    case ComponentPos.wfEnumComponentPosType.Product:
                        oNewPos.oMember["DescriptionText"] = rsPositionData["Matchcode"].sValue;
                        break;
                    case ComponentPos.wfEnumComponentPosType.ComponentList:
                        oNewPos.oMember["DescriptionText"] = rsPositionData["Matchcode"].sValue;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                oNewPos.oMember["DescriptionText"] = oCompPos.DescriptionText;
            }

            oNewPos.oMember["Quantity"] = oCompPos.Quantity;

            // Einheit ermitteln
            if (oCompPos.ComponentPosUnit == "")
            {
                // An empty ComponentPosUnit likewise falls back to the referenced product's
                // BaseUnit.
                switch (lPosType)
                {
                    case ComponentPos.wfEnumComponentPosType.Product:
                        oNewPos.oMember["ComponentPosUnit"] = rsPositionData["BaseUnit"].sValue;
                        break;
                    case ComponentPos.wfEnumComponentPosType.ComponentList:
                        oNewPos.oMember["ComponentPosUnit"] = rsPositionData["BaseUnit"].sValue;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                oNewPos.oMember["ComponentPosUnit"] = oCompPos.ComponentPosUnit;
            }
            oNewPos.oMember["ComponentPosDecimals"] = oCompPos.ComponentPosDecimals;
            // Every position added here is tagged with the current SOAP log entry ID, which the
            // CompDeleteOnlyInterfacePos filter and RemoveType 2 later select on.
            oNewPos.oMember["SoapAPILogID"] = SoapAPITools.glGetCurrentLogEntry(oClientInfo);

            return oNewComponent.Positions.bAdd(oNewPos);
        }

        /// <summary>
        /// Reads the state of a product's component list. It checks that the product exists (code
        /// 207), looks up the product's ComponentID and delegates with version 0, which the
        /// delegate resolves to the highest version.
        /// </summary>
        public static ResponseComponentState goGetComponentStateByProductID(ClientInfo oClientInfo, int lProductID)
        {
            ResponseComponentState oResponse = new ResponseComponentState();
            try
            {
                if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts", "ProductID=" + lProductID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Artikel nicht vorhanden", "207");
                }

                int lComponentID = DataMethods.glGetDBValue(oClientInfo, "ComponentID", "tdComponents", "ProductID=" + lProductID, 0, wfEnumDataSources.wfDataSourceClient);

                // The delegate's response is returned as it is; the delegate handles its own
                // errors, so the catch blocks here only see failures from the lookups above.
                return goGetComponentStateByComponenttID(oClientInfo, lComponentID, 0);
            }
            catch (ProcessException oException)
            {
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", "Fehler beim Lesen des Status:" + ex.Message);
            }
            return oResponse;
        }

        /// <summary>
        /// Checks that the component exists (code 205), resolves version 0 to the highest VersionID
        /// and checks that this version exists (code 206). It then casts the stored Status integer
        /// directly to wfEnumComponentState.
        /// </summary>
        public static ResponseComponentState goGetComponentStateByComponenttID(dorrador.Sys.Data.ClientInfo oClientInfo, int lComponentID, int lVersionID)
        {
            ResponseComponentState oResponse = new ResponseComponentState();
            try
            {
                if (!DataMethods.gbDBExists(oClientInfo, "ComponentID", "tdComponents", "ComponentID=" + lComponentID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Stückliste nicht vorhanden", "205");
                }

                // Example: ComponentID 12 with VersionID 0 and stored versions 1 and 2 resolves to
                // 2, and the check below confirms that pair.
                if (lVersionID == 0)
                {
                    lVersionID = DataMethods.glGetDBValue(oClientInfo, "MAX(VersionID)", "tdComponents", "ComponentID=" + lComponentID, 0, wfEnumDataSources.wfDataSourceClient);
                }

                if (!DataMethods.gbDBExists(oClientInfo, "ComponentID", "tdComponents", "ComponentID=" + lComponentID + " AND VersionID=" + lVersionID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Stückliste mit dieser Version existiert nicht", "206");
                }

                oResponse.ComponentState = (Component.wfEnumComponentState)DataMethods.glGetDBValue(oClientInfo, "Status", "tdComponents", "ComponentID=" + lComponentID, 0, wfEnumDataSources.wfDataSourceClient);
            }
            catch (ProcessException oException)
            {
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", "Fehler beim Lesen des Status:" + ex.Message);
            }
            return oResponse;
        }

        /// <summary>
        /// Sets the state of a product's component list by resolving the product to a ComponentID,
        /// like goGetComponentStateByProductID, and delegating with version 0.
        /// </summary>
        public static ResponseComponentState goSetComponentStateByProductID(ClientInfo oClientInfo, int lProductID, Component.wfEnumComponentState oComponentState)
        {
            ResponseComponentState oResponse = new ResponseComponentState();
            try
            {
                if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts", "ProductID=" + lProductID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Artikel nicht vorhanden", "207");
                }

                int lComponentID = DataMethods.glGetDBValue(oClientInfo, "ComponentID", "tdComponents", "ProductID=" + lProductID, 0, wfEnumDataSources.wfDataSourceClient);

                return goSetComponentStateByComponenttID(oClientInfo, lComponentID, 0, oComponentState);
            }
            catch (ProcessException oException)
            {
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", "Fehler beim Setzen des Status:" + ex.Message);
            }
            return oResponse;
        }

        /// <summary>
        /// Runs the same existence and version checks as goGetComponentStateByComponenttID, then
        /// writes the enum's integer value to Status and echoes the requested state in the
        /// response.
        /// </summary>
        public static ResponseComponentState goSetComponentStateByComponenttID(dorrador.Sys.Data.ClientInfo oClientInfo, int lComponentID, int lVersionID, Component.wfEnumComponentState oComponentState)
        {
            ResponseComponentState oResponse = new ResponseComponentState();
            try
            {
                if (!DataMethods.gbDBExists(oClientInfo, "ComponentID", "tdComponents", "ComponentID=" + lComponentID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Stückliste nicht vorhanden", "205");
                }

                if (lVersionID == 0)
                {
                    lVersionID = DataMethods.glGetDBValue(oClientInfo, "MAX(VersionID)", "tdComponents", "ComponentID=" + lComponentID, 0, wfEnumDataSources.wfDataSourceClient);
                }

                if (!DataMethods.gbDBExists(oClientInfo, "ComponentID", "tdComponents", "ComponentID=" + lComponentID + " AND VersionID=" + lVersionID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Stückliste mit dieser Version existiert nicht", "206");
                }

                // The update clause names only ComponentID, so every tdComponents row with that ID
                // receives the new Status, whichever version was checked.
                DataMethods2.glDBUpdate(oClientInfo, "tdComponents", "Status=" + (int)oComponentState, "ComponentID=" + lComponentID);

                oResponse.ComponentState = oComponentState;
            }
            catch (ProcessException oException)
            {
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", "Fehler beim Setzen des Status:" + ex.Message);
            }


            return oResponse;
        }
        /// <summary>
        /// Deletes top-level positions from the component list of a product given by ProductID or,
        /// when that is 0, by ProductNumber. The product must be type 8 (code 232), and a version
        /// of 0 or below means the highest version stored for the product. On success the response
        /// is returned without a Component or error set.
        /// </summary>
        public static ResponseComponent goRemoveComponentPos(ClientInfo oClientInfo, Product oProduct, int lVersionID, int lRemoveType)
        {
            ResponseComponent oResponse = new ResponseComponent();

            // Removetype:
            // 1: Alle Positionen entfernen
            // 2: Alle Positionen entfernen, die im Prozess erstellt wurden (SoapAPILogID <> 0)

            try
            {
                if (oProduct.ProductID == 0 && oProduct.ProductNumber.Length == 0)
                {
                    throw new ProcessException("Es wurde kein Artikel übergeben. Bitte überprüfen Sie die Parameter.", "230");
                }

                // Stückliste laden.
                string sClause = null;

                // ProductID takes precedence when both are given; ProductNumber is quoted through
                // gsStr2Sql.
                if (oProduct.ProductID > 0)
                    sClause = "ProductID=" + oProduct.ProductID;
                else if (oProduct.ProductNumber.Length > 0)
                    sClause = "ProductNumber=" + DataTools.gsStr2Sql(oProduct.ProductNumber);

                int lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", sClause, 0, wfEnumDataSources.wfDataSourceClient);

                if (lProductID == 0)
                {
                    throw new ProcessException("Der übergebene Artikel existiert nicht. Bitte überprüfen Sie die Parameter.", "231");
                }

                // Prüfung, ob der Artikel, der zugewiesen werden soll, ein Stücklistenartikel ist
                int lProductType = DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts", "ProductID=" + lProductID, 0, wfEnumDataSources.wfDataSourceClient);
                if (lProductType != 8)
                {
                    throw new ProcessException("Der übergebene Artikel ist nicht als Stückliste definiert (Artikeltyp).", "232");
                }

                // Version finden
                if (lVersionID <= 0)
                {
                    // Example: versions 1 and 3 stored for the product resolve to 3.
                    lVersionID = DataMethods.glGetDBValue(oClientInfo, "MAX(VersionID)", "tdComponents", "ProductID=" + lProductID, 0, wfEnumDataSources.wfDataSourceClient);
                }

                // If no row matches both product and version, lComponentID becomes 0 and is then
                // checked against tdComponents, which normally ends the call with code 233.
                int lComponentID = DataMethods.glGetDBValue(oClientInfo, "ComponentID", "tdComponents", "ProductID=" + lProductID + " AND VersionID=" + lVersionID, 0, wfEnumDataSources.wfDataSourceClient);

                // StücklisteID mindestens am gefunden Stammartikel vorhanden?
                if (!DataMethods.gbDBExists(oClientInfo, "ComponentID", "tdComponents", "ComponentID=" + lComponentID, wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Die Stückliste mit der Version " + lVersionID + " existiert nicht", "233");
                }

                // RemoveType is validated only after the product and version lookups, so an
                // invalid type combined with an unknown product is reported as code 231.
                if (lRemoveType < 1 | lRemoveType > 2)
                {
                    throw new ProcessException("RemoveType " + lRemoveType + " ist ungültig", "234");
                }

                // Es werden nur die Positionen gelöscht, die genau diesem Artikel zugeordnet sind.
                string lookup = "ComponentID=" + lComponentID + " AND ComponentPosTypeID IN (1,2) AND ParentID=0";
                if (lRemoveType == 2)
                    lookup = DataTools.gsClauseAnd(lookup, "ISNULL(SoapAPILogID,0)<>0");
                //Alle PositionenIDs dieses Artikels holen
                Recordset rsRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "ComponentPosID", "tdComponentPos", lookup, "", "", wfEnumDataSources.wfDataSourceClient);
                // Each selected position is deleted with the ComponentSelf delete type; no
                // transaction is opened here around the loop.
                while (!rsRecordset.EOF)
                {
                    Functions.gbDeleteComponentPos(oClientInfo, lComponentID, rsRecordset["ComponentPosID"].lValue, Manufacturing.Components.PublicEnums.wfEnumComponentDeleteTypes.ComponentSelf);
                    rsRecordset.MoveNext();
                }

            }

            catch (ProcessException oException)
            {
                oClientInfo.LogSysEvent(oException.Message);
                oResponse.SetError(oException.sErrorCode, oException.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("0", ex.Message);
            }
            finally
            {

            }

            return oResponse;
        }
    }
}
