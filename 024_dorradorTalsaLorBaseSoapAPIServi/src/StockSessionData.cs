/*
 * Stores stock movement positions received by the SOAP service in a stock session for each user
 * and day, and lists the movement types a caller may use. A single position is checked and
 * completed in place: movement type, product, warehouses, unit and variant are validated or
 * resolved from descriptions. The position is then saved through the stock module, and failures
 * are reported as error codes in the response rather than thrown. The batch method feeds each
 * position through the single-position method and collects one result per position. The session
 * lookup and the variant XML helper are reached only from the single-position path.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockMovement.PublicEnums;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    public class StockSessionData
    {
        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. Each ProcessException carries
        /// its own code, starting at 2, and any other exception is reported as code 1. The passed
        /// object is changed in place as IDs and the unit are resolved, and on success that same
        /// object is returned in the response.
        /// </summary>
        public static ResponseStockSessionPos goAddStockSessionPosition(ClientInfo oClientInfo, string sUserName, dorrador.TalsaLor.Base.SoapAPI.DataTypes.StockSessionPos oStockSessionPos)
        {
            var oResponse = new ResponseStockSessionPos();

            try
            {
                var bStockImportManufacturerNumber = GeneralProperties.gbGetGeneralProperty(oClientInfo, "StockImportManufacturerNumber", false);
                var bStockImportEANNumber = GeneralProperties.gbGetGeneralProperty(oClientInfo, "StockImportEANNumber", false);

                if (oStockSessionPos is null)
                {
                    throw new Exception("Ungültige Lagerbewegungsdaten");
                }

                // Only movement types with a non-zero MenuPosition are accepted, which is the same
                // set that glstGetStockMovementTypes returns.
                if (oStockSessionPos.MovementType == 0 || (!DataMethods.gbDBExists(oClientInfo, "MovementID", "tdStockMovementTypes", "MenuPosition<>0 AND " + "MovementID=" + oStockSessionPos.MovementType.ToString(), wfEnumDataSources.wfDataSourceClient)))
                {
                    throw new ProcessException("Bewegungsart existiert nicht", "2");
                }

                // ProductID kann auch über ProductNumber ermittelt werden
                if (oStockSessionPos.ProductID == 0 && oStockSessionPos.ProductNumber.Length > 0)
                {
                    oStockSessionPos.ProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + DataTools.gsStr2Sql(oStockSessionPos.ProductNumber), 0);
                }

                // A ProductNumber that matches no product leaves ProductID at 0, so an unknown
                // number ends here with code 3.
                if (oStockSessionPos.ProductID == 0 || !DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProducts", "ProductID=" + oStockSessionPos.ProductID.ToString(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Artikel existiert nicht", "3");
                }

                // SourceWarehouseID kann auch über SourceWarehouseDesc ermittelt werden
                if (oStockSessionPos.SourceWarehouseID == 0 && oStockSessionPos.SourceWarehouseDesc.Length > 0)
                {
                    oStockSessionPos.SourceWarehouseID = DataMethods.glGetDBValue(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseDesc=" + oStockSessionPos.SourceWarehouseDesc.gs2Sql(), 0);
                }

                // Warehouses are optional: 0 means none and skips the existence check. A
                // description that matches no warehouse also resolves to 0, so it is treated as no
                // warehouse rather than as an error.
                if (oStockSessionPos.SourceWarehouseID > 0 && !DataMethods.gbDBExists(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseID=" + oStockSessionPos.SourceWarehouseID.ToString(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Quelllager existiert nicht", "4");
                }

                // TargetWarehouseID kann auch über TargetWarehouseDesc ermittelt werden
                if (oStockSessionPos.TargetWarehouseID == 0 && oStockSessionPos.TargetWarehouseDesc.Length > 0)
                {
                    oStockSessionPos.TargetWarehouseID = DataMethods.glGetDBValue(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseDesc=" + oStockSessionPos.TargetWarehouseDesc.gs2Sql(), 0);
                }

                if (oStockSessionPos.TargetWarehouseID > 0 && !DataMethods.gbDBExists(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseID=" + oStockSessionPos.TargetWarehouseID.ToString(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Ziellager existiert nicht", "5");
                }

                // A unit that is given must be registered for this product in tdProductUnits. This
                // check needs the resolved ProductID, so it must come after the product steps.
                if (oStockSessionPos.Unit.Length > 0 && !DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductUnits", "ProductID=" + oStockSessionPos.ProductID.ToString() + " AND Unit=" + oStockSessionPos.Unit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
                {
                    throw new ProcessException("Einheit wurde beim Artikel nicht hinterlegt", "6");
                }

                if (oStockSessionPos.Unit.Trim().Length == 0)
                {
                    // Unit wird ermittelt, falls nicht angegeben
                    oStockSessionPos.Unit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + oStockSessionPos.ProductID.ToString());
                }

                int lSoapAPILogID = SoapAPITools.glGetCurrentLogEntry(oClientInfo);
                // A missing log entry is stored as -1 rather than 0.
                if (lSoapAPILogID == 0) lSoapAPILogID = -1;

                // The session is fetched or created only after all input checks have passed, so an
                // invalid position never creates a session.
                int lSessionID = mlGetStockSessionID(oClientInfo, sUserName);

                var oInv = new dorrador.TalsaLor.Stock.StockMain.StockSessionPos();
                oInv.oProperties.set_Prop("SessionID", lSessionID);
                oInv.oProperties.set_Prop("ProductID", oStockSessionPos.ProductID);
                oInv.oProperties.set_Prop("SourceWarehouseID", oStockSessionPos.SourceWarehouseID);
                oInv.oProperties.set_Prop("TargetWarehouseID", oStockSessionPos.TargetWarehouseID);
                oInv.oProperties.set_Prop("Quantity", oStockSessionPos.Quantity);
                oInv.oProperties.set_Prop("Unit", oStockSessionPos.Unit);
                oInv.oProperties.set_Prop("MovementType", oStockSessionPos.MovementType);
                // ReferenceInfo is cut to its first 100 characters. Both dates come from the
                // client's booking date, not the current time.
                oInv.oProperties.set_Prop("ReferenceInfo", StringFunctions.Left(oStockSessionPos.ReferenceInfo, 100));
                oInv.oProperties.set_Prop("PosState", 0);
                oInv.oProperties.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
                oInv.oProperties.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
                oInv.oProperties.set_Prop("SoapAPILogID", lSoapAPILogID);

                // VariantID kann auch über VariantDesc und ProductID ermittelt werden
                if (oStockSessionPos.VariantID == 0 && oStockSessionPos.VariantDesc.Length > 0)
                {
                    // Runs after ProductID is resolved because the description lookup is limited
                    // to this product. No match leaves VariantID at 0.
                    oStockSessionPos.VariantID = DataMethods.glGetDBValue(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + oStockSessionPos.ProductID.ToString() + " AND VariantDesc=" + DataTools.gsStr2Sql(oStockSessionPos.VariantDesc), 0);
                }

                // ProductInfo is set only when there is a variant or there are serial numbers to
                // describe. Otherwise the position is saved without it.
                if (oStockSessionPos.VariantID != 0 || oStockSessionPos.SerialNumbers != "")
                {
                    oInv.oProperties.set_Prop("ProductInfo", msGetVariantXml(oClientInfo, oStockSessionPos.ProductID, oStockSessionPos.VariantID, oStockSessionPos.Quantity, oStockSessionPos.SerialNumbers));
                }

                // A failed save takes its message from the errors collected on oClientInfo and is
                // reported as code 7.
                if (!oInv.bSavePositionDirect(oClientInfo, lSessionID, wfEnumStockProcessModes.StockWithCorrection))
                {
                    throw new ProcessException("Fehler beim Speichern der Lagerbewegung: " + oClientInfo.oErrors.sErrText(), "7");
                }

                // StockSessionPos-Objekt muss auch im Response übergeben werden
                oResponse.StockSessionPos = oStockSessionPos;
            }
            catch (ProcessException pex)
            {
                // The errors collected on oClientInfo are cleared after they are reported, so a
                // later call on the same client, such as the next position of a batch, starts
                // without them.
                oClientInfo.LogSysEvent(pex.Message);

                oResponse.SetError(pex.sErrorCode, pex.Message);
                oClientInfo.oErrors.bClear();
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            return oResponse;
        }

        /// <summary>
        /// Positions are processed one at a time in input order, and a failed position does not
        /// stop the rest. A null or empty list fails as a whole with code 1 and no results. Each
        /// failed position adds to ErrPositionCount: three positions with the second one failing
        /// give three results and an ErrPositionCount of 1.
        /// </summary>
        public static ResponseStockSessionPositions goAddStockSessionPositions(ClientInfo oClientInfo, string sUserName, List<dorrador.TalsaLor.Base.SoapAPI.DataTypes.StockSessionPos> lstStockSessionPos)
        {
            var oResponse = new ResponseStockSessionPositions();

            try
            {
                if (lstStockSessionPos is null || lstStockSessionPos.Count == 0)
                {
                    throw new Exception("Keine Positionen übergeben");
                }

                var lstResult = new List<StockSessionPosResult>();

                foreach (dorrador.TalsaLor.Base.SoapAPI.DataTypes.StockSessionPos vStockSessionPos in lstStockSessionPos)
                {
                    var vRes = StockSessionData.goAddStockSessionPosition(oClientInfo, sUserName, vStockSessionPos);

                    var vPosResult = new StockSessionPosResult();

                    // A position counts as failed when its ResponseCode equals ERROR in any letter
                    // case. Its result carries the input object, which may already hold IDs that
                    // were resolved before the failure.
                    if (vRes.ResponseCode.ToUpper() == "ERROR")
                    {
                        // Übergebenes StockSessionPos-Objekt übernehmen, falls ein Fehler vorliegt
                        vPosResult.oDyn = vStockSessionPos.oDyn;
                        vPosResult.ErrCode = vRes.ErrCode;
                        vPosResult.ErrMsg = vRes.ErrMsg;
                        oResponse.ErrPositionCount++;
                    }
                    else
                    {
                        // StockSessionPos aus Response-Objekt verwenden, falls kein Fehler vorliegt
                        vPosResult.oDyn = vRes.StockSessionPos.oDyn;
                    }

                    lstResult.Add(vPosResult);
                    SoapAPITools.gProcessDelay(oClientInfo);
                }

                oResponse.StockSessionPosResults = lstResult;
            }
            catch (ProcessException pex)
            {
                oClientInfo.LogSysEvent(pex.Message);

                oResponse.SetError(pex.sErrorCode, pex.Message);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
                oResponse.SetError("1", ex.Message);
            }

            return oResponse;
        }

        /// <summary>
        /// Returns only movement types with a non-zero MenuPosition, ordered by MenuPosition. On an
        /// exception the error is logged and the types read so far are returned.
        /// </summary>
        public static List<StockMovementType> glstGetStockMovementTypes(ClientInfo oClientInfo)
        {
            var result = new List<StockMovementType>();

            try
            {
                const string sFields = "smt.MovementID, smt.MovementDesc";
                const string sTables = "tdStockMovementTypes smt";
                const string sClause = "smt.MenuPosition<>0";

                var oRsRecordset = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "smt.MenuPosition", wfEnumDataSources.wfDataSourceClient);

                while (!oRsRecordset.EOF)
                {
                    var oStockMovementType = new StockMovementType();
                    oStockMovementType.oDyn.gbInit(oRsRecordset);
                    SoapAPITools.gProcessDelay(oClientInfo);
                    result.Add(oStockMovementType);
                    oRsRecordset.MoveNext();
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("SoapAPI - glstGetStockMovementTypes: Exception: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// A session is identified by its description, built from the current system date and the
        /// user's description. It is cut to 50 characters for both the lookup and the insert, so
        /// calls for the same user on the same day reuse one session. Descriptions that agree in
        /// their first 50 characters share a session. The date in the description comes from
        /// DateTime.Now, while the session's own dates use the booking date.
        /// </summary>
        private static int mlGetStockSessionID(ClientInfo oClientInfo, string sUserName)
        {
            int lSessionID;
            string sSessionDesc = "Lagersitzung " + DateTime.Now.ToShortDateString() + " " + dorrador.Sys.Main.User.gsGetUserDesc(oClientInfo, sUserName);

            // Prüfen, ob es schon eine Lagersitzung gibt
            lSessionID = DataMethods.glGetDBValue(oClientInfo, "SessionID", "tdStockSessions", "SessionDesc=" + DataTools.gsStr2Sql(StringFunctions.Left(sSessionDesc, 50)), 0);

            if (lSessionID != 0)
            {
                return lSessionID;
            }

            var oStockSession = new StockSession();
            var oProps = oStockSession.oProperties;

            oProps.set_Prop("SessionID", 0);
            oProps.set_Prop("SessionDesc", StringFunctions.Left(sSessionDesc, 50));
            oProps.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
            oProps.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
            oProps.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oProps.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            oProps.set_Prop("MovementType", 2);
            oProps.set_Prop("ProcessMode", wfEnumStockProcessModes.StockWithCorrection);

            var bCreateSession = oStockSession.bCreateSessionDirect(oClientInfo);

            if (!bCreateSession)
            {
                throw new ProcessException("Fehler beim Anlegen der Lagersitzung", "6");
            }

            // Returns the SessionID held by the session properties after a successful create, or 0
            // if it is absent. A failed create has already thrown with code 6.
            return oStockSession.oProperties.get_lProp("SessionID", 0);
        }

        /// <summary>
        /// Builds the ProductInfo XML for one position: a Variant element with the quantity, the
        /// variant ID and the ident groups derived from the serial numbers, followed by fixed
        /// DividingExpected and MainVariantID values and the selected quantity. It returns an empty
        /// string only when there is neither a variant nor any serial numbers.
        /// </summary>
        private static string msGetVariantXml(ClientInfo oClientInfo, int lProductID, int lVariantID, decimal cQuantity, string sSerialNumbers)
        {
            var fsVariant = new FastString();

            if (lVariantID == 0 & string.IsNullOrEmpty(sSerialNumbers))
            {
                return "";
            }
            else
            {
                var lstIdentGroups = SoapAPITools.glstGetIdentGroupsFromSerialNumbers(oClientInfo, lProductID, lVariantID, sSerialNumbers);
                // Ident groups are joined with semicolons, so for groups A and B the IdentGroups
                // element reads A;B.
                var sSerialNumberGroups = string.Join(";", lstIdentGroups.ToArray());

                fsVariant.bAppend("<Configs>" + StringFunctions.vbCrLf());
                fsVariant.bAppend("<Variant>" + StringFunctions.vbCrLf());
                // Quantities are written with decimal.ToString(), so the number format follows the
                // current culture.
                fsVariant.bAppend("<Quantity>" + cQuantity.ToString() + "</Quantity>" + StringFunctions.vbCrLf());
                fsVariant.bAppend("<VariantID>" + lVariantID.ToString() + "</VariantID>" + StringFunctions.vbCrLf());
                fsVariant.bAppend("<IdentGroups>" + sSerialNumberGroups + "</IdentGroups>" + StringFunctions.vbCrLf());
                fsVariant.bAppend("</Variant>" + StringFunctions.vbCrLf());
                fsVariant.bAppend("<DividingExpected>0</DividingExpected>");
                fsVariant.bAppend("<MainVariantID>-1</MainVariantID>");
                fsVariant.bAppend("<QuantitySelected>" + cQuantity.ToString() + "</QuantitySelected>");
                fsVariant.bAppend("</Configs>" + StringFunctions.vbCrLf());
                return fsVariant.sString;
            }
        }
    }
}
