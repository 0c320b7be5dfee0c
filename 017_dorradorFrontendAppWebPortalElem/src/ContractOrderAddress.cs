/*
 * Renders the sales order address that belongs to the contract named by the portal parameter
 * ContractID, as an HTML label element with an optional leading label and trailing text. bDraw
 * reads the element's display properties and texts, then calls msGetAddress. msGetAddress goes
 * from the contract to its order and fills a placeholder format string from the order address row.
 * The result is optionally replaced by an empty text, shortened to a maximum length, and wrapped
 * in tags using the portal's label tag. bOnInsertNewElement seeds a default format when the
 * element is created.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Resources;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Email;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.FrontendApp.WebPortal.Elements.CRM
{
    public class ContractOrderAddress : WPElement
    {
        /// <summary>
        /// Returns false only when the element properties cannot be read. Every other path returns
        /// true, including the paths that write nothing.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {

            int lContractID = 0;
            string sClass, sClassLabel, sClassAfter, sLabelText, sAfterText;
            string sAddressFormat = "";
            string sFullAddress = "";
            bool bAddBR;
            bool bDontShowIfEmpty = false;

            // Without a contract in the portal parameters there is nothing to look up, so the
            // element draws nothing but still reports success.
            lContractID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ContractID");
            if (lContractID == 0)
                return true;

            if (!bReadProps())
                return false;

            // Sichtbarkeitseigenschaften ==================================================
            sClass = oProps.get_sProp("WPFormatExt", "");
            // Each class comes from its WPFormat…Ext property first and falls back to the older
            // Class, ClassLabel or ClassAfter property only when the Ext value is empty.
            if (sClass.bIsNullOrEmpty())
                sClass = oProps.get_sProp("Class");
            sClassLabel = oProps.get_sProp("WPFormatLabelExt", "");
            if (sClassLabel.bIsNullOrEmpty())
                sClassLabel = oProps.get_sProp("ClassLabel");
            sClassAfter = oProps.get_sProp("WPFormatAfterExt", "");
            if (sClassAfter.bIsNullOrEmpty())
                sClassAfter = oProps.get_sProp("ClassAfter");

            bAddBR = oProps.get_bProp("AddBR", false);
            // AddressFormat holds the $1 to $7 placeholders that msGetAddress replaces. An empty
            // format yields an empty address even when a row exists.
            sAddressFormat = oProps.get_sProp("AddressFormat", "");
            bDontShowIfEmpty = oProps.get_bProp("DontShowIfEmpty", false);

            sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "LabelText");
            sAfterText = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "AfterText");

            sFullAddress= msGetAddress(moPortalInfo, lContractID, sAddressFormat);
            // An empty address either suppresses the whole element (DontShowIfEmpty) or is
            // replaced by the element's EmptyText. If EmptyText is also empty, the tags are still
            // written around empty content.
            if (sFullAddress.bIsNullOrEmpty())
            {
                if (bDontShowIfEmpty)
                    return true;
                var sEmptyText = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "EmptyText");
                if (sEmptyText.bIsNotNullOrEmpty())
                    sFullAddress = sEmptyText;
            }

            // Example: with MaxTextLength 10 and dots on, a 25-character address becomes its first
            // 7 characters plus "...", 10 in total. A limit below 3 is clamped to 0, so the output
            // is just "...", which is 3 characters. Without dots it is cut to exactly the limit. A
            // limit of 0 or less disables shortening.
            int lMaxTextLength = oProps.get_lProp("MaxTextLength");
            if (lMaxTextLength > 0)
            {
                if (sFullAddress.Len() > lMaxTextLength)
                {
                    if (oProps.get_bProp("MaxTextLengthAddDots", false))
                    {            //mit Auslassungspunkten

                        lMaxTextLength = lMaxTextLength - 3;
                        if (lMaxTextLength < 0)
                            lMaxTextLength = 0;
                        sFullAddress = sFullAddress.Left(lMaxTextLength) + "...";
                    }
                    else
                        sFullAddress = sFullAddress.Left(lMaxTextLength);
                }
            }


            // Label of Element
            if (sClassLabel.bIsNotNullOrEmpty() && sLabelText.bIsNotNullOrEmpty())
            {
                // A separate label element with id "lbl" plus the element name is written only
                // when both a label class and a label text exist. Otherwise the label text goes
                // inline into the main element below.
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"lbl" + this.sElementName + "\"");
                if (sClassLabel.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassLabel + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sLabelText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // Text
            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">");

            // When no label class is set, the label text and the after text are written inside the
            // same tag as the address, so both texts always appear exactly once.
            if (sClassLabel.bIsNullOrEmpty())
                osHTML.bAppend(sLabelText);
            osHTML.bAppend(sFullAddress);
            if (sClassAfter.bIsNullOrEmpty())
                osHTML.bAppend(sAfterText);

            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());


            // Label after Element
            if (sClassAfter.bIsNotNullOrEmpty() && sAfterText.bIsNotNullOrEmpty())
            {
                // Mirrors the leading label, using the id prefix "lbl2". It is emitted only when
                // both an after class and an after text exist.
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"lbl2" + this.sElementName + "\"");
                if (sClassAfter.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sClassAfter + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sAfterText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }


            // AddBR appends a line break after the whole group, not after the main element alone.
            if (bAddBR)
                osHTML.bAppend("<br />" + StringFunctions.vbCrLf());



            return true;
        }






        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            // Default format on creation: Name1, Street, then postal code and city. For example,
            // "North Office, Main Road 4 in 12345 Springfield".
            EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "AddressFormat", "$1, $3 in $5 $6");
            return true;
        }





        /// <summary>
        /// Two queries: contract to OrderID, then OrderID to the order address row joined with its
        /// country description. It returns the filled format, or an empty string when no address
        /// row is found.
        /// </summary>
        private string msGetAddress(dorrador.FrontendApp.WebPortal.Base.PortalInfo oPortalInfo, int lContractID, string sAddressFormat)
        {
            int lOrderID;
            string sAddress = "";
            Recordset recAddress;
            // If the contract has no entry in tdSalesOrderContracts, the default 0 is used as the
            // OrderID.
            lOrderID = dorrador.Sys.Data.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "OrderID", "tdSalesOrderContracts", "ContractID=" + lContractID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // The LEFT JOIN keeps the address row even when SACountry has no match in tdCountries;
            // CountryDesc is then empty or null for $7.
            recAddress = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo,
       "SA.*, C.CountryDesc",
       "tdSalesOrderAddresses SA LEFT JOIN tdCountries C ON C.CountryID=SA.SACountry",
       "OrderID="+ lOrderID.ToString(),
       "",
       "",
       PublicEnums.wfEnumDataSources.wfDataSourceClient);


            // Only the row the recordset is positioned on is used. Any further address rows for
            // the same order are ignored.
            if (!recAddress.EOF)
            {
                sAddress = sAddressFormat;

                // Placeholders map to $1 Name1, $2 Name2, $3 Street, $4 Street2, $5 PostalCode, $6
                // City and $7 CountryDesc. A placeholder that is missing from the format simply
                // leaves its field out.
                sAddress = sAddress.Replace("$1", recAddress["SAName1"].sValue);
                sAddress = sAddress.Replace("$2", recAddress["SAName2"].sValue);
                sAddress = sAddress.Replace("$3", recAddress["SAStreet"].sValue);
                sAddress = sAddress.Replace("$4", recAddress["SAStreet2"].sValue);
                sAddress = sAddress.Replace("$5", recAddress["SAPostalCode"].sValue);
                sAddress = sAddress.Replace("$6", recAddress["SACity"].sValue);
                sAddress = sAddress.Replace("$7", recAddress["CountryDesc"].sValue);

             
            }


            // Stays empty when no address row exists, which triggers the empty handling in bDraw.
            return sAddress;

        }







    }
}
