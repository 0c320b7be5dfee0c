/*
 * Reads reference data from the database and turns it into API data objects: countries, shipment
 * conditions with their per-country and per-country-group price scales, payment conditions, units,
 * the list values of an attribute, tax categories, tax rules and users. Every public method is
 * static, takes a ClientInfo that it hands to each DataMethods query, and keeps no state between
 * calls, so the methods can be called in any order. Most follow one pattern: open a recordset,
 * loop until EOF reading typed column values (sValue, lValue, cValue, bValue, dtValue), build an
 * object, call MoveNext and return the collected list. Shipment conditions are the deepest path,
 * because every condition row triggers further queries for its countries, country prices, country
 * groups and group prices.
 */
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Holds no fields; all its members are static and work only with the ClientInfo passed in.
    /// </summary>
    public class GeneralData
    {
        /// <summary>
        /// Returns countries with Webshop=-1, sorted by CountryDesc, each optionally carrying its
        /// default customer.
        /// </summary>
        public static List<Country> glstListCountries(ClientInfo oClientInfo)
        {
            List<Country> lstCountry = new List<Country>();
            // The LEFT JOIN keeps countries that have no matching default customer, so they still
            // appear in the result.
            Recordset rstCountries = DataMethods.grsGetDBRecordset(oClientInfo, "CountryID, CountryDesc, cu.CustomerID, cu.CustomerNumber", "tdCountries c LEFT JOIN tdCustomers cu ON cu.CustomerID=c.DefaultCustomer", "Webshop=-1", "", "CountryDesc");
            while (!rstCountries.EOF)
            {   // Wiederholung bis alle in Tabelle ausgewählte Datensätze durchgearbeitet sind
                string sCountryID = rstCountries["CountryID"].sValue;
                string sCountryDesc = rstCountries["CountryDesc"].sValue;
                int lCustomerID = rstCountries["CustomerID"].lValue;
                string CustomerNumber = rstCountries["CustomerNumber"].sValue;
                Country objCountry = new Country(sCountryID, sCountryDesc);
                // Customer is attached only when the joined CustomerID reads above 0; otherwise
                // the Country stays as the constructor left it.
                if (lCustomerID > 0)
                {
                    objCountry.Customer = new Customer { CustomerID = lCustomerID, CustomerNumber = CustomerNumber };
                }
                lstCountry.Add(objCountry);
                // Advancing the cursor is what lets the loop reach EOF; without it the same row
                // would be read forever.
                rstCountries.MoveNext();      // nächsten Datensatz holen
            }
            return lstCountry;
        }

        /// <summary>
        /// Builds a tree per Webshop condition: condition, then countries with quantity/price rows,
        /// then country groups with a base price plus scale prices, issuing several queries per
        /// condition row.
        /// </summary>
        public static List<ShipmentCondition> glstListShipmentConditions(ClientInfo oClientInfo)
        {
            List<ShipmentCondition> lstShipmentConditions = new List<ShipmentCondition>();
            Recordset rstShipmentConditions = DataMethods.grsGetDBRecordset(oClientInfo, "sc.ShipmentCondName, sc.ShipmentCondDesc, sc.CalculationBase, p.ProductID, p.ProductNumber", 
                "tdShipmentConditions sc LEFT JOIN tdProducts p ON p.ProductID=sc.ShipmentCondProductID", "Webshop=-1", "", "ShipmentCondDesc");
            while (!rstShipmentConditions.EOF)
            {   // Wiederholung bis alle in Tabelle ausgewählte Datensätze durchgearbeitet sind
                string sShipmentCondName = rstShipmentConditions["ShipmentCondName"].sValue;
                string sShipmentCondDesc = rstShipmentConditions["ShipmentCondDesc"].sValue;
                // CalculationBase is read as an integer and copied into the condition's
                // CalculationBase, despite the local name Quantity.
                int Quantity = rstShipmentConditions["CalculationBase"].lValue;
                ShipmentCondition objShipmentCondition = new ShipmentCondition(sShipmentCondName, sShipmentCondDesc);
                objShipmentCondition.CalculationBase = Quantity;
                // A shipment product is attached only when the LEFT JOIN found a product with
                // ProductID above 0.
                if (rstShipmentConditions["ProductID"].lValue > 0)
                {
                    Product objProduct = new Product { ProductID = rstShipmentConditions["ProductID"].lValue, ProductNumber = rstShipmentConditions["ProductNumber"].sValue };
                    objShipmentCondition.ShipmentCondProduct = objProduct;
                }

                // Versandbedingungen pro Land abfragen
                Recordset rstShipmentCountries = DataMethods.grsGetDBRecordset(oClientInfo, "CountryID, ExemptAmount", "tdShipmentCountries",
                    "ShipmentCondName=" + DataTools.gsStr2Sql(sShipmentCondName), "", "");
                // Each country row linked to this condition name becomes a ShipmentCountry
                // carrying its own ExemptAmount.
                while (!rstShipmentCountries.EOF)
                {   // Wiederholung bis alle in Tabelle ausgewählte Datensätze durchgearbeitet sind
                    string sCountryID = rstShipmentCountries["CountryID"].sValue;
                    decimal cExemptAmount = rstShipmentCountries["ExemptAmount"].cValue;
                    ShipmentCountry objShipmentCountry = new ShipmentCountry(sCountryID, cExemptAmount);

                    // Menge-Preis für Land holen
                    Recordset rstShipmentCountryPrices = DataMethods.grsGetDBRecordsetDirect(oClientInfo, gsGetShipmentCountryPriceQuery(oClientInfo, sShipmentCondName, sCountryID));
                    while (!rstShipmentCountryPrices.EOF)
                    {
                        // Quantity and Price are the aliases set in the helper, so rows from both
                        // price tables are read the same way.
                        decimal Quantity2 = rstShipmentCountryPrices["Quantity"].cValue;
                        decimal cSalesAmount = rstShipmentCountryPrices["Price"].cValue;
                        ShipmentCountryPrice objShipmentCountryPrice = new ShipmentCountryPrice(Quantity2, cSalesAmount);
                        objShipmentCountry.ShipmentCountryPrices.Add(objShipmentCountryPrice);
                        rstShipmentCountryPrices.MoveNext();      // nächsten Datensatz holen    
                    }
                    // The country is added only after all its price rows have been collected.
                    objShipmentCondition.ShipmentCountries.Add(objShipmentCountry);
                    rstShipmentCountries.MoveNext();      // nächsten Datensatz holen
                }

                // Versandbedingungen pro Ländergruppe abfragen
                Recordset rstShipmentCountryGroups = DataMethods.grsGetDBRecordset(oClientInfo, "CountryGroupName, ExemptAmount, SalesAmount", "tdShipmentCountryGroups",
                    "ShipmentCondName=" + DataTools.gsStr2Sql(sShipmentCondName), "", "");
                // Country groups are processed after countries; both lists are filled for the same
                // condition and do not depend on each other.
                while (!rstShipmentCountryGroups.EOF)
                {   // Wiederholung bis alle in Tabelle ausgewählte Datensätze durchgearbeitet sind
                    string sCountryGroupName = rstShipmentCountryGroups["CountryGroupName"].sValue;
                    decimal cExemptAmount = rstShipmentCountryGroups["ExemptAmount"].cValue;
                    ShipmentCountryGroup objShipmentCountryGroup = new ShipmentCountryGroup(sCountryGroupName, cExemptAmount);
                    // Grundpreis
                    ShipmentCountryGroupPrice objBasePrice = new ShipmentCountryGroupPrice(0, rstShipmentCountryGroups["SalesAmount"].cValue);
                    objShipmentCountryGroup.ShipmentCountryGroupPrices.Add(objBasePrice);
                    // Menge-Preis für Ländergruppe holen
                    Recordset rstShipmentCountryGroupPrices = DataMethods.grsGetDBRecordset(oClientInfo, "ScaleAmount, SalesAmount", "tdShipmentCountryGroupPrices",
                        "CountryGroupName=" + DataTools.gsStr2Sql(sCountryGroupName) + " AND ShipmentCondName=" + DataTools.gsStr2Sql(sShipmentCondName), "", "");
                    // No sort order is requested, so scale prices keep whatever order the database
                    // returns.
                    while (!rstShipmentCountryGroupPrices.EOF)
                    {
                        decimal cScaleAmount = rstShipmentCountryGroupPrices["ScaleAmount"].cValue;
                        decimal cSalesAmount = rstShipmentCountryGroupPrices["SalesAmount"].cValue;
                        ShipmentCountryGroupPrice objShipmentCountryPrice = new ShipmentCountryGroupPrice(cScaleAmount, cSalesAmount);
                        objShipmentCountryGroup.ShipmentCountryGroupPrices.Add(objShipmentCountryPrice);
                        rstShipmentCountryGroupPrices.MoveNext();      // nächsten Datensatz holen
                    }
                    // The group is added to the condition only after its base price and scale
                    // prices are in place.
                    objShipmentCondition.ShipmentCountryGroups.Add(objShipmentCountryGroup);
                    rstShipmentCountryGroups.MoveNext();      // nächsten Datensatz holen
                }
                lstShipmentConditions.Add(objShipmentCondition);
                rstShipmentConditions.MoveNext();      // nächsten Datensatz holen
            }
            return lstShipmentConditions;
        }
        /// <summary>
        /// Builds one SELECT joining tdShipmentCountryPrices and tdShipmentCountryScalePrices with
        /// UNION ALL, using the same filter on both sides and quoting both values through
        /// gsStr2Sql.
        /// </summary>
        private static string gsGetShipmentCountryPriceQuery(ClientInfo oClientInfo, string sShipmentCondName, string sCountryID)
        {   // Menge-Preisquery für Land zusammenbauen
            string sWhere = "ShipmentCondName=" + DataTools.gsStr2Sql(sShipmentCondName) + " AND CountryID=" + DataTools.gsStr2Sql(sCountryID);
            string sSQL = "";

            // Aliasing both columns lets the caller read every row by the names Quantity and
            // Price, whichever table it came from.
            sSQL += "SELECT Quantity AS Quantity, Price AS Price FROM tdShipmentCountryPrices WHERE " + sWhere;
            // UNION ALL keeps duplicate rows, so a quantity present in both tables yields two
            // price entries.
            sSQL += " UNION ALL ";
            sSQL += "SELECT ScaleAmount AS Quantity, SalesAmount AS Price FROM tdShipmentCountryScalePrices WHERE " + sWhere;

            return sSQL;
        }

        /// <summary>
        /// Applies no filter, so inactive conditions are returned too; the InActive and
        /// WebshopDefault flags are handed to the caller unchanged, sorted by description.
        /// </summary>
        public static List<PaymentCondition> glstListPaymentConditions(ClientInfo oClientInfo)
        {
            List<PaymentCondition> lstPaymentConditions = new List<PaymentCondition>();
            Recordset rstPaymentConditions = DataMethods.grsGetDBRecordset(oClientInfo, "pc.ConditionID, pc.ConditionDesc, pc.WebshopDefault, pc.InActive", "tdPaymentConditions pc",
                "", "", "pc.ConditionDesc");
            while (!rstPaymentConditions.EOF)
            {   // Wiederholung bis alle in Tabelle ausgewählte Datensätze durchgearbeitet sind
                int ConditionID = rstPaymentConditions["ConditionID"].lValue;
                string ConditionDesc = rstPaymentConditions["ConditionDesc"].sValue;
                bool bWebshopDefault = rstPaymentConditions["WebshopDefault"].bValue;
                bool bInActive = rstPaymentConditions["InActive"].bValue;
                PaymentCondition objPaymentCondition = new PaymentCondition(ConditionID, ConditionDesc, bWebshopDefault, bInActive);
                lstPaymentConditions.Add(objPaymentCondition);
                rstPaymentConditions.MoveNext();      // nächsten Datensatz holen
            }
            return lstPaymentConditions;
        }

        /// <summary>
        /// Returns every unit sorted by UnitName, with no filter.
        /// </summary>
        public static List<Unit> glstListUnits(ClientInfo oClientInfo)
        {   // gibt alle Mengeneinheiten aus
            List<Unit> lstUnits = new List<Unit>();
            Recordset rstUnit = DataMethods.grsGetDBRecordset(oClientInfo, "UnitName,UnitDesc", "tdUnits", "", "", "UnitName");
            while (!rstUnit.EOF)
            {
                lstUnits.Add(new Unit { UnitName = rstUnit["UnitName"].sValue, UnitDesc = rstUnit["UnitDesc"].sValue });
                rstUnit.MoveNext();
            }
            return lstUnits;
        }
        /// <summary>
        /// Returns the selectable values of an attribute, or an error result instead of throwing.
        /// </summary>
        public static ResponseAttributeItems glstListAttributeItems(ClientInfo oClientInfo, string sAttributeName)
        {   // gibt alle Auswahlwerte eines Kennzeichens aus
            // Result Item Class erzeugen
            ResponseAttributeItems objResult = new ResponseAttributeItems();
            // Prüfung des Übergabeparameters
            if (sAttributeName.Length == 0)
            {   // wenn leere Parameter
                // Error 1001 is returned at once for an empty name, before any database access.
                objResult.SetError("1001", "kein Kennzeichenname angegeben");
                return objResult;
            }
            // prüfe Existenz des Kennzeichens
            if (DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributes", "AttributeName =" + sAttributeName.gs2Sql() + " AND AttributeType=1"))
            {   // wenn Kennzeichen existiert
                // Items is created only on this path, so an existing selection attribute with no
                // list values yields an empty list rather than an error.
                objResult.Items = new List<string>();
                // Values come back sorted by ListValue.
                Recordset rstAttributesList = DataMethods.grsGetDBRecordset(oClientInfo, "ListValue", "tdAttributesLists", "AttributeName=" + sAttributeName.gs2Sql(), "", "ListValue");
                while (!rstAttributesList.EOF)
                {
                    objResult.Items.Add(rstAttributesList["ListValue"].sValue);
                    rstAttributesList.MoveNext();
                }
            }
            else
            {   // Error "Attribute existiert nicht", oder vom falschen Typ
                // Error 1002 covers both an attribute that does not exist and one whose
                // AttributeType is not 1.
                objResult.SetError("1002", "Kennzeichen ist nicht vom Typ Auswahl");
            }
            return objResult;
        }
        /// <summary>
        /// Returns only tax categories with SalesTax=-1; no sort order is given.
        /// </summary>
        public static List<TaxBusinessPartner> glstGetTaxBusinessPartner(ClientInfo oClientInfo)
        {   // gibt alle Umsatzsteuer-Kategorien des Geschäftspartners aus
            List<TaxBusinessPartner> lstTaxBusinessPartners = new List<TaxBusinessPartner>();
            // This call passes only field list, table and filter, unlike the five-argument calls
            // elsewhere.
            Recordset rstTaxBusinessPartners = DataMethods.grsGetDBRecordset(oClientInfo, "TaxID, TaxDesc, PrintText", "tdTaxBusinessPartners", "SalesTax=-1");
            while (!rstTaxBusinessPartners.EOF)
            {
                int TaxID = rstTaxBusinessPartners["TaxID"].lValue;
                string TaxDesc = rstTaxBusinessPartners["TaxDesc"].sValue;
                string PrintText = rstTaxBusinessPartners["PrintText"].sValue;
                lstTaxBusinessPartners.Add(new TaxBusinessPartner(TaxID, TaxDesc, PrintText));
                rstTaxBusinessPartners.MoveNext();
            }
            return lstTaxBusinessPartners;
        }
        /// <summary>
        /// Because of the INNER JOINs, a tax key appears once for every matrix row of its group,
        /// and keys whose group has no matrix rows are left out; a group with 2 matrix rows and 3
        /// keys gives 6 Taxation objects.
        /// </summary>
        public static List<Taxation> glstGetTaxation(ClientInfo oClientInfo)
        {   // gibt alle Umsatzsteuer-Regelungen aus
            List<Taxation> lstTaxation = new List<Taxation>();
            Recordset rstTaxation = DataMethods.grsGetDBRecordset(oClientInfo, "tm.TaxProduct, tm.TaxBusinessPartner, tg.TaxGroup, tk.TaxKey, tk.TaxRate, tk.StartDate",
                "tdTaxKeys tk INNER JOIN tdTaxGroups tg ON tg.TaxGroup=tk.TaxGroup INNER JOIN tdTaxMatrix tm ON tm.TaxGroup=tg.TaxGroup");
            while (!rstTaxation.EOF)
            {
                int TaxProduct = rstTaxation["TaxProduct"].lValue;
                int TaxBusinessPartner = rstTaxation["TaxBusinessPartner"].lValue;
                int TaxGroup = rstTaxation["TaxGroup"].lValue;
                int TaxKey = rstTaxation["TaxKey"].lValue;
                decimal TaxRate = rstTaxation["TaxRate"].cValue;
                DateTime StartDate = rstTaxation["StartDate"].dtValue;
                lstTaxation.Add(new Taxation(TaxProduct, TaxBusinessPartner, TaxGroup, TaxKey, TaxRate, StartDate));
                rstTaxation.MoveNext();
            }
            return lstTaxation;
        }

        /// <summary>
        /// Returns users other than the one with initials 'Shop', sorted by initials, keeping those
        /// linked to the current database and not marked inactive.
        /// </summary>
        public static List<User> glstGetUsers(ClientInfo oClientInfo)
        {   // gibt alle Benutzer zurück
            List<User> lstUsers = new List<User>();
            Recordset rstUsers = DataMethods.grsGetDBRecordset(oClientInfo, "UserInitials, UserName", "tsDatabaseUsers", "UserInitials<>'Shop'", "", "UserInitials");
            while (!rstUsers.EOF)
            {
                QueryParams oParams = new QueryParams();
                // Column 0 is UserInitials, so the parameter named UserName actually carries the
                // initials.
                oParams.AddParamString("UserName", rstUsers[0].sValue);
                // Both parameters go into one QueryParams object, which the inactive check below
                // reuses.
                oParams.AddParamString("DatabaseName", oClientInfo.oClientProperties.sCurrentDatabase);

                string sWhere = "UserID=@UserName AND DatabaseName=@DatabaseName";
                // The first check needs a tsUserDatabases row matching the initials as UserID and
                // the current database name.
                bool bResult = DataMethods.gbDBExistsPQ(oClientInfo, "UserID", "tsUserDatabases", sWhere, oParams);
                if (bResult)
                {
                    sWhere = "UserInitials=@UserName";
                    // Runs only for users linked to the database; the result is negated, so the
                    // user is kept only when InActive reads false.
                    bResult = !DataMethods.gbGetDBValuePQ(oClientInfo, "InActive", "tsUsers", sWhere, oParams, false);
                }
                if (bResult)
                {
                    User Users = new User();
                    // gbInit receives the recordset while it is still on the current user row, so
                    // this must happen before MoveNext.
                    DynamicObjectTools.gbInit(Users.oDyn, rstUsers);
                    lstUsers.Add(Users);
                }
                // The cursor advances whether or not the user was added, so skipped users do not
                // stall the loop.
                rstUsers.MoveNext();
            }

            return lstUsers;
        }
    }
}
