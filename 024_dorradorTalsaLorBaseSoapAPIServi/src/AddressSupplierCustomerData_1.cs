/*
 * Turns AddressCondition and CustomerCondition request objects into SQL WHERE fragments and uses
 * the address fragment to list addresses or address IDs. gsGetAddressConditionClause is the shared
 * builder. It is also ANDed into the customer clause and into the supplier clause, and its terms
 * use the alias a, so every query that uses it must join tdAddresses as a. The address lister
 * reuses mlstGetAddressAttributes and msAddressFields, and with WithSubData it also loads each
 * address's suppliers and customers. Both list methods catch exceptions, log them and return
 * whatever was collected up to that point.
 */
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    public partial class AddressSupplierCustomerData
    {
        /// <summary>
        /// Selects the address columns plus attribute columns for entity 1000, filtered by the
        /// condition and ordered by AddressNumber. Each row is mapped to an Address with its
        /// non-empty attributes. On an exception the partial list gathered so far is returned and
        /// the message is only logged.
        /// </summary>
        public static List<DataTypes.Address> glstGetAddresses(ClientInfo oClientInfo, AddressCondition oAddressCondition)
        {
            List<DataTypes.Address> lstAddresses = new List<DataTypes.Address>();
            try
            {
                string sClause = gsGetAddressConditionClause(oClientInfo, oAddressCondition);

                // Kennzeichen ermitteln und die Felder für die Query zusammenstellen
                string sFields = string.Empty;
                // As in the customer loader, the list and the field string are filled together and
                // stay in the same order.
                List<string> lstAttributes = new List<string>();
                mlstGetAddressAttributes(oClientInfo, ref lstAttributes, ref sFields);

                // The list starts from msAddressFields and gets the attribute fragments only if at
                // least one Attr_ column was found.
                string sSelect = msAddressFields;
                if (sFields.Length > 0 && sFields.Contains("Attr_"))
                    sSelect += sFields;

                // The LEFT JOIN to the entity-1000 attribute row keeps addresses that have no
                // attribute values.
                string sFrom = "tdAddresses a LEFT JOIN tdAttributeValues av ON av.EntityID=1000 And av.RecordID=a.AddressID";

                Recordset rsAddresses = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause, "", "a.AddressNumber");
                while (!rsAddresses.EOF)
                {
                    DataTypes.Address oAddress = new DataTypes.Address();
                    SoapAPITools.gbInit(oAddress.oDyn, rsAddresses);

                    // Kennzeichen zuordnen
                    if (lstAttributes.Count > 0)
                    {
                        foreach (string sAttribute in lstAttributes)
                        {
                            string sValue = rsAddresses["Attr_" + sAttribute].sValue;
                            if (sValue.Length > 0)
                            {
                                oAddress.Attributes.Add(new DataTypes.Attribute(sAttribute, sValue));
                            }
                        }
                    }

                    // Lieferanten und Kunden der Adresse
                    if (oAddressCondition != null && oAddressCondition.WithSubData)
                    {
                        // With WithSubData, each address runs two more loaders: active suppliers
                        // and active customers with that AddressID. Both load bank data, and
                        // customers also load delivery addresses, so the query count grows per
                        // address.
                        oAddress.Suppliers.AddRange(mlstGetSuppliers(oClientInfo, "s.AddressID=" + rsAddresses["AddressID"].lValue.ToString(), true));
                        oAddress.Customers.AddRange(glstGetCustomersEx(oClientInfo, "c.AddressID=" + rsAddresses["AddressID"].lValue.ToString(), true));
                    }

                    SoapAPITools.gProcessDelay(oClientInfo);
                    lstAddresses.Add(oAddress);
                    rsAddresses.MoveNext();
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("SoapAPI - glstGetAddresses, Exception: " + ex.Message);
            }
            return lstAddresses;
        }

        /// <summary>
        /// Uses the same filter and the same AddressNumber ordering as glstGetAddresses but returns
        /// only IDs, so the two results line up. Exceptions are logged and the partial list is
        /// returned.
        /// </summary>
        public static List<int> glstGetAddressIDs(ClientInfo oClientInfo, AddressCondition oAddressCondition)
        {
            List<int> lstAddressIDs = new List<int>();
            try
            {
                string sClause = gsGetAddressConditionClause(oClientInfo, oAddressCondition);
                string sSelect = "a.AddressID";
                string sFrom = "tdAddresses a";
                Recordset rsAddresses = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sClause, "", "a.AddressNumber");
                while (!rsAddresses.EOF)
                {
                    SoapAPITools.gProcessDelay(oClientInfo);
                    lstAddressIDs.Add(rsAddresses[0].lValue);
                    rsAddresses.MoveNext();
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("SoapAPI - glstGetAddressIDs, Exception: " + ex.Message);
            }
            return lstAddressIDs;
        }

        public static string gsGetAddressConditionClause(ClientInfo oClientInfo, AddressCondition oAddressCondition)
        {
            // A null condition returns an empty string, which means no filter at all, not even the
            // active-only default. Otherwise every supplied criterion is ANDed onto the clause.
            string sFilterClause = string.Empty;
            if (oAddressCondition == null)
                return sFilterClause;



            // Haupt Such- Ids
            if (oAddressCondition.AddressIDSpecified && oAddressCondition.AddressID > 0)
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.AddressID=" + oAddressCondition.AddressID.ToString());


            // An empty AddressNumber adds no term. A non-empty one is matched exactly, quoted with
            // gsStr2Sql.
            if (oAddressCondition.AddressNumber.Length > 0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.AddressNumber=" + oAddressCondition.AddressNumber.gsStr2Sql());
            }


            // SuchText
            // Text: Name eines Suchobjektes
            if (oAddressCondition.Name1.Length > 0)
            {
                String sText = oAddressCondition.Name1;
                // A '*' in the text turns into the SQL wildcard '%' and the match uses LIKE.
                // Without '*' the match is exact equality. Example: "Mei*" gives a.Name1 like
                // 'Mei%' after gs2Sql quoting. Name2 and Matchcode follow the same rule.
                if (sText.Contains("*"))
                {
                    sText = sText.Replace("*", "%");

                    sFilterClause = sFilterClause.gsClauseAnd("a.Name1 like " + sText.gs2Sql());
                }
                else
                    sFilterClause = sFilterClause.gsClauseAnd("a.Name1=" + sText.gs2Sql());
            }

            // Name 2
            if (oAddressCondition.Name2.Length > 0)
            {
                String sText = oAddressCondition.Name2;
                if (sText.Contains("*"))
                {
                    sText = sText.Replace("*", "%");
                    sFilterClause = sFilterClause.gsClauseAnd("a.Name2 like " + sText.gs2Sql());
                }
                else
                    sFilterClause = sFilterClause.gsClauseAnd("a.Name2=" + sText.gs2Sql());
            }

            if (oAddressCondition.Matchcode.Length > 0)
            {
                String sText = oAddressCondition.Matchcode;
                if (sText.Contains("*"))
                {
                    sText = sText.Replace("*", "%");

                    sFilterClause = sFilterClause.gsClauseAnd("a.Matchcode like " + sText.gs2Sql());
                }
                else
                    sFilterClause = sFilterClause.gsClauseAnd("a.Matchcode=" + sText.gs2Sql());
            }

            // Street, PostalCode, City, Country and EMail always match exactly. Wildcards work
            // only for Name1, Name2 and Matchcode.
            if(oAddressCondition.Street.Length>0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.Street=" + oAddressCondition.Street.gsStr2Sql());
            }
            
            if(oAddressCondition.PostalCode.Length>0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.PostalCode=" + oAddressCondition.PostalCode.gsStr2Sql());
            }

            if(oAddressCondition.City.Length>0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.City=" + oAddressCondition.City.gsStr2Sql());
            }

            if(oAddressCondition.Country.Length>0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.Country=" + oAddressCondition.Country.gsStr2Sql());
            }

            if(oAddressCondition.EMail.Length>0)
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.EMail=" + oAddressCondition.EMail.gsStr2Sql());
            }                

            // Each date filter is added only if gbDate accepts the value. All of them are lower
            // bounds using >=, formatted with gs2Sql(true).
            if (DataTypeFunctions.gbDate(oAddressCondition.ChangeDateFrom))
            {
                sFilterClause = sFilterClause.gsClauseAnd("a.ChangeDate>=" + ((DateTime)oAddressCondition.ChangeDateFrom).gs2Sql(true));
            }                        

            if(DataTypeFunctions.gbDate(oAddressCondition.CreationDateFrom))
            {
                sFilterClause = sFilterClause.gsClauseAnd("a.CreationDate>=" + ((DateTime)oAddressCondition.CreationDateFrom).gs2Sql(true));
            }

            if (DataTypeFunctions.gbDate(oAddressCondition.CreationOrChangeDateFrom))
            {
                // The term matches when either the creation date or the change date is on or after
                // the given value.
                sFilterClause = sFilterClause.gsClauseAnd("(a.CreationDate>=" + ((DateTime)oAddressCondition.CreationOrChangeDateFrom).gs2Sql(true) + " OR a.ChangeDate>=" + ((DateTime)oAddressCondition.CreationOrChangeDateFrom).gs2Sql(true) + ")");
            }

            // DateFrom is used only when it is a valid date, flagged as specified, and at least
            // one field is chosen. The chosen fields are ORed, then the whole group is ANDed.
            // Example: CreationDate and ContactDate give (a.CreationDate>=d OR EXISTS(...
            // sc.ContactDate>=d)).
            if (DataTypeFunctions.gbDate(oAddressCondition.DateFrom) && oAddressCondition.DateFromSpecified && oAddressCondition.DateFromFields.Count > 0)
            {
                string sDateFromClause = string.Empty;
                foreach (wfEnumAddressConditionDateFromFields oDateField in oAddressCondition.DateFromFields)
                {
                    switch (oDateField)
                    {
                        case wfEnumAddressConditionDateFromFields.CreationDate:
                            sDateFromClause = sDateFromClause.gsClauseOr("a.CreationDate>=" + ((DateTime)oAddressCondition.DateFrom).gs2Sql(true));
                            break;
                        case wfEnumAddressConditionDateFromFields.ChangeDate:
                            sDateFromClause = sDateFromClause.gsClauseOr("a.ChangeDate>=" + ((DateTime)oAddressCondition.DateFrom).gs2Sql(true));
                            break;
                        case wfEnumAddressConditionDateFromFields.ContactCreationDate:
                            sDateFromClause = sDateFromClause.gsClauseOr("EXISTS(SELECT sc.ContactID FROM tdSalesContacts sc WHERE sc.AddressID=a.AddressID AND sc.CreationDate>=" + ((DateTime)oAddressCondition.DateFrom).gs2Sql(true) + ")");
                            break;
                        case wfEnumAddressConditionDateFromFields.ContactChangeDate:
                            sDateFromClause = sDateFromClause.gsClauseOr("EXISTS(SELECT sc.ContactID FROM tdSalesContacts sc WHERE sc.AddressID=a.AddressID AND sc.ChangeDate>=" + ((DateTime)oAddressCondition.DateFrom).gs2Sql(true) + ")");
                            break;
                        case wfEnumAddressConditionDateFromFields.ContactDate:
                            sDateFromClause = sDateFromClause.gsClauseOr("EXISTS(SELECT sc.ContactID FROM tdSalesContacts sc WHERE sc.AddressID=a.AddressID AND sc.ContactDate>=" + ((DateTime)oAddressCondition.DateFrom).gs2Sql(true) + ")");
                            break;
                    }
                }
                if (sDateFromClause.bIsNotNullOrEmpty())
                    sFilterClause = sFilterClause.gsClauseAnd("(" + sDateFromClause + ")");
            }

            
            // Filter: Adresszustand
            if (oAddressCondition.AddressStateFilterSpecified)
            {
                // With the state filter specified, All adds nothing, ActiveOnly adds InActive=0
                // and InActiveOnly adds InActive=-1. When it is not specified, only active
                // addresses are matched.
                switch (oAddressCondition.AddressStateFilter)
                {
                    case wfEnumAddressStateFilter.All: 
                        break;
                    case wfEnumAddressStateFilter.ActiveOnly:
                        sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.InActive=0");
                        break;
                    case wfEnumAddressStateFilter.InActiveOnly:
                        sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.InActive=-1");
                        break;
                }
            }
            else
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.InActive=0");

            // Filter: Marketingkennzeichen
            if (oAddressCondition.MarketingAttribute.Length>0)
            {
                // The marketing attribute is truncated to 10 characters, the same length used when
                // it is written.
                sFilterClause = sFilterClause.gsClauseAnd("a.MarketingAttribute="+oAddressCondition.MarketingAttribute.Left(10).gs2Sql());
            }

            // Filter: Lead Result 
            if (oAddressCondition.LeadResultSpecified)
            {
                // Matches addresses that have at least one tdLeads row with that result, which is
                // converted to an integer with glCInt.
                sFilterClause = sFilterClause.gsClauseAnd("EXISTS(SELECT l.LeadID FROM tdLeads l WHERE l.AddressID=a.AddressID AND l.Result="+ DataTypeFunctions.glCInt(oAddressCondition.LeadResult).ToString()+")");
            }

            // Adressenliste
            if (oAddressCondition.Addresses.Count > 0)
            {
                // Each entry adds its ID if that is positive, otherwise its number. The ID list
                // and the number list are ORed, then ANDed. Example: {ID 5} and {ID 0, number
                // "A7"} give (a.AddressID IN (5) OR a.AddressNumber IN ('A7')). Entries with
                // neither add nothing, and if every entry is like that no list filter is added.
                List<int> lstAddressIDs = new List<int>();
                List<string> lstAddressNumbers= new List<string>();
                foreach (DataTypes.Address oAddress in oAddressCondition.Addresses)
                {
                    if (oAddress.AddressID > 0)
                        lstAddressIDs.Add(oAddress.AddressID);
                    else if (oAddress.AddressNumber.Length > 0)
                        lstAddressNumbers.Add(oAddress.AddressNumber.gs2Sql());
                }
                string sOrFilter = string.Empty;
                if (lstAddressIDs.Count > 0)
                    sOrFilter = sOrFilter.gsClauseOr("a.AddressID IN (" + string.Join(",", lstAddressIDs.ToArray()) + ")");
                if (lstAddressNumbers.Count > 0)
                    sOrFilter = sOrFilter.gsClauseOr("a.AddressNumber IN (" + string.Join(",", lstAddressNumbers.ToArray()) + ")");

                
                if(sOrFilter.Length>0)
                    sFilterClause = sFilterClause.gsClauseAnd(sOrFilter);

            }
            return sFilterClause;
        }

        public static string gsGetCustomerConditionClause(ClientInfo oClientInfo, CustomerCondition oCustomerCondition)
        {
            // oCustomerCondition is read without a null check, so callers must pass one. Customer
            // terms use the alias c and address terms use a. The From and To values give inclusive
            // ranges. The address clause is appended last, so its active-only default applies
            // whenever AddressCondition is set. A null AddressCondition adds no address filter.
            string sFilterClause = string.Empty;

            // Kundengruppe
            if (!string.IsNullOrEmpty(oCustomerCondition.CustomerGroup))
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.CustomerGroup=" + oCustomerCondition.CustomerGroup.gsStr2Sql());
            }
            // Adress-Gruppe
            if (!string.IsNullOrEmpty(oCustomerCondition.AddressGroup))
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "a.AddressGroup=" + oCustomerCondition.AddressGroup.gsStr2Sql());
            }
            // Kundennummer
            if (!string.IsNullOrEmpty(oCustomerCondition.CustomerNumber))
            {
                sFilterClause = DataTools.gsClauseAnd(sFilterClause, "c.CustomerNumber=" + oCustomerCondition.CustomerNumber.gsStr2Sql());
            }            
            // Datum
            if (DataTypeFunctions.gbDate(oCustomerCondition.ChangeDateFrom))
            {
                sFilterClause = sFilterClause.gsClauseAnd("c.ChangeDate >= " +  ((DateTime)oCustomerCondition.ChangeDateFrom).gs2Sql(true));
            }
            if (DataTypeFunctions.gbDate(oCustomerCondition.ChangeDateTo))
            {
                sFilterClause = sFilterClause.gsClauseAnd("c.ChangeDate <= " + ((DateTime)oCustomerCondition.ChangeDateTo).gs2Sql(true));
            }
            if (DataTypeFunctions.gbDate(oCustomerCondition.CreationDateFrom))
            {
                sFilterClause = sFilterClause.gsClauseAnd("c.CreationDate >= " + ((DateTime)oCustomerCondition.CreationDateFrom).gs2Sql(true));
            }
            if (DataTypeFunctions.gbDate(oCustomerCondition.CreationDateTo))
            {
                sFilterClause = sFilterClause.gsClauseAnd("c.CreationDate <= " + ((DateTime)oCustomerCondition.CreationDateTo).gs2Sql(true));
            }
            if (DataTypeFunctions.gbDate(oCustomerCondition.AddressOrCustomerChangeDateFrom))
            {
                // The term matches when either the customer's or the address's change date reaches
                // the bound. The To variant below likewise accepts either date being at or before
                // the bound.
                sFilterClause = sFilterClause.gsClauseAnd("(c.ChangeDate >= " + ((DateTime)oCustomerCondition.AddressOrCustomerChangeDateFrom ).gs2Sql(true) + " OR a.ChangeDate >= " + ((DateTime)oCustomerCondition.AddressOrCustomerChangeDateFrom).gs2Sql(true) + ")");
            }
            if (DataTypeFunctions.gbDate(oCustomerCondition.AddressOrCustomerChangeDateTo))
            {
                sFilterClause = sFilterClause.gsClauseAnd("(c.ChangeDate <= " + ((DateTime)oCustomerCondition.AddressOrCustomerChangeDateTo).gs2Sql(true) + " OR a.ChangeDate <= " + ((DateTime)oCustomerCondition.AddressOrCustomerChangeDateTo).gs2Sql(true) + ")");
            }

            // This joins the address clause with AND. Its terms use the alias a, which
            // glstGetCustomersEx and glstGetCustomerIDs both define.
            sFilterClause = sFilterClause.gsClauseAnd(gsGetAddressConditionClause(oClientInfo, oCustomerCondition.AddressCondition));
            return sFilterClause;
        }

    }
}
