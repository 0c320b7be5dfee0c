/*
 * Produces e-invoice content for an order. The order is loaded as a SalesOrder, a document class
 * is chosen by schema number and order documents may be attached. A Zugferd/GetContent after-event
 * then lets subscribers read or replace the content before it is returned from the event
 * parameters. The shorter overloads take the schema from the ZUGFeRD_Schema general property
 * (default 0) and never attach documents. Failures are logged and added to oClientInfo.oErrors
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.OrderTools
{
    public class ZUGFeRDExport
    {
        public static string gsGetZUGFeRDContent(ClientInfo oClientInfo, int lOrderID, ZUGFeRDEnums.wfOrderType lOrderType)
        {
            int lSchema = GeneralProperties.glGetGeneralProperty(oClientInfo, "ZUGFeRD_Schema", null, 0, 0);
            return gsGetZUGFeRDContent(oClientInfo, lOrderID, lOrderType, lSchema, false);
        }

        public static string gsGetZUGFeRDContent(ClientInfo oClientInfo, int lOrderID, ZUGFeRDEnums.wfOrderType lOrderType, int lSchema)
        {
            return gsGetZUGFeRDContent(oClientInfo, lOrderID, lOrderType, lSchema, false);
        }

        /// <summary>
        /// lOrderType does not change what is loaded: the order is always loaded as a SalesOrder,
        /// and the type only reaches the event parameters.
        /// </summary>
        public static string gsGetZUGFeRDContent(ClientInfo oClientInfo, int lOrderID, ZUGFeRDEnums.wfOrderType lOrderType, int lSchema, bool bAddOrderDocuments)
        {
            bool bLoadOrder = false;
            SalesOrder oSalesOrder = new SalesOrder();
            string sErrorMessage = null;
            IDocument oDocument = null;

            try
            {
                // An exception during loading is logged and then handled like a failed load.
                bLoadOrder = oSalesOrder.gbLoad(oClientInfo, lOrderID, false);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.Message);
            }

            if (bLoadOrder)
            {
                try
                {
                    // Schemas 0, 4, 6 and 7 each select a dedicated class, and 5 selects one of
                    // two XRechnung classes. Every other value goes to ZUGFeRD2.Document, which
                    // receives the schema number itself.
                    if (lSchema == 0)
                    {
                        oDocument = new ZUGFeRD1.Document(oClientInfo, oSalesOrder);
                    }
					else if (lSchema == 4)
                    {
						oDocument = new ZUGFeRD21.Document(oClientInfo, oSalesOrder);
                    }
					else if (lSchema == 5)
                    {
                        // For schema 5, XRechnung30 is used from a fixed cutoff date onward and
                        // XRechnung23 before it, judged by the local date of the machine running
                        // the code.
                        DateTime dXRechnung30ValidFrom = new DateTime(2024, 02, 01);
                        if (DateTime.Today >= dXRechnung30ValidFrom)
                        {
                            oDocument = new XRechnung30.Document(oClientInfo, oSalesOrder);
                        }
                        else
                        {
                            oDocument = new XRechnung23.Document(oClientInfo, oSalesOrder);
                        }
                    }
					else if (lSchema == 6)
                    {
						oDocument = new ZUGFeRD211.Document(oClientInfo, oSalesOrder);
                    }
                    else if (lSchema == 7)
                    {
                        oDocument = new ZUGFeRD220.Document(oClientInfo, oSalesOrder);
                    }
                    else
                    {
						oDocument = new ZUGFeRD2.Document(oClientInfo, oSalesOrder, lSchema);
                    }
                }
                catch (Exception ex)
                {
                    // If a constructor throws, oDocument stays null, so the caller gets empty
                    // content unless an event subscriber supplies some.
                    sErrorMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Parameter");
                    oClientInfo.oErrors.bAdd(0, sErrorMessage, "");
                    oClientInfo.LogSysEvent(sErrorMessage + " (ZUGFeRDExport):" + ex.ToString());
                }
            }
            else
            {
                sErrorMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs");
                oClientInfo.oErrors.bAdd(0, sErrorMessage, "");
            }

            if (oDocument != null)
            {
                if (!String.IsNullOrEmpty(sErrorMessage))
                {
                    oDocument.AddHeaderNote(sErrorMessage);
                }

                if (bAddOrderDocuments)
                {
                    try
                    {
                        // Failures while attaching documents are only logged, and the content is
                        // still produced without them.
                        oDocument.AddOrderDocuments(oClientInfo, lOrderID);
                    }
                    catch (Exception ex)
                    {
                        oClientInfo.LogSysEvent(ex.ToString());
                    }
                }
            }

            DynamicObject oEventParams = new DynamicObject();
            oEventParams.set_Prop("OrderID", lOrderID);
            oEventParams.set_Prop("OrderType", lOrderType);
            if (oDocument != null)
            {
                // Content is generated once here, before subscribers run. Without a document the
                // ZugferdContent key is never set, and the return value falls back to an empty
                // string unless a subscriber sets it.
                oEventParams.set_Prop("ZugferdContent", oDocument.sGetContent());
            }
            // The document object is passed as well, null on failure, so subscribers can inspect
            // it or rebuild the content.
            oEventParams.set_Prop("ZugferdDocument", oDocument);

            SysEvents.gbRaiseAfterEventObject(oClientInfo, "Zugferd", "GetContent", "", oEventParams);
        	return oEventParams.get_sProp("ZugferdContent", "");
        }
    }
}
