/*
 * Saves form values posted as an XML document into the database: default header and footer texts
 * for each sales or purchase order type, and up to ten bank-account rows for a customer or
 * supplier. Each public method first parses the XML, and if that fails it logs the parse error and
 * returns false. The text methods walk every order type. For each one they either point a
 * tdOrderTextDefaults row at the chosen text, creating that row through mInsertTextDefaults first,
 * or clear an existing default. The bank methods work inside a transaction, decide per posted row
 * between update, delete, insert or skip, log each change, and return the commit result.
 */
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.Updates.General;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Base.General
{
	/// <summary>
	/// Holds only static methods, so calls share no state except the database reached through the
	/// ClientInfo passed in.
	/// </summary>
	public class UpdateBaseDataT
	{

		/// <summary>
		/// Sets or clears the sales-order default texts (IsSales=-1) for every order type in
		/// tdSalesOrderTypes, using the combo values cboHead_&lt;type&gt; and cboFoot_&lt;type&gt;
		/// from the XML.
		/// </summary>
		public static bool gbUpdateOrderTexts(ClientInfo oClientInfo, string sXmlValues)
		{
			XmlDocument oXmlDoc = new XmlDocument();
			// On a parse failure nothing is written and the caller gets false.
			if(!oXmlDoc.loadXML(sXmlValues))
			{
				oClientInfo.LogSysEvent("UpdateOrdertTextsT: error parsing Values: " + oXmlDoc.parseError.reason);
				return false;
			}

			// Only the OrderType column is read, ordered by OrderType, so rsOrderTypes[0] below is
			// that column.
			Recordset rsOrderTypes = DataMethods.grsGetDBRecordset(oClientInfo, "OrderType", "tdSalesOrderTypes", "", "", "OrderType");
			while(!rsOrderTypes.EOF)
			{
				int lOrderType = rsOrderTypes[0].lValue;
				// The field name carries the order type, e.g. type 3 reads cboHead_3. A value of 0
				// counts as no selection and takes the clearing branch.
				int lDefaultHeadText = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlDoc.documentElement, "cboHead_" + lOrderType, ""));
				if(lDefaultHeadText != 0)
				{
					// The row to update is chosen by the division stored with the selected text in
					// tdOrderTexts, not by the client's division.
					int lHeadTextDivision = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdOrderTexts", "TextID=" + lDefaultHeadText);
					// Makes sure a default row exists for this type and division, because the
					// UPDATE that follows cannot create one.
					mInsertTextDefaults(oClientInfo, lOrderType, lHeadTextDivision, -1);
					string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=-1 AND DivisionNr=" + lHeadTextDivision.ToString();
					DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "HeaderText=" + lDefaultHeadText, sWHERE);
				}
				else
				{
					int lValue;
					// Clearing looks first at the client's own division and then at division 0.
					// Example: client division 5, type 2, HeaderText 0 in the division-5 row but
					// 17 in the division-0 row, so the division-0 row is the one set to NULL.
					int lDivision = oClientInfo.oClientProperties.lDivisionNr;
					string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=-1 AND DivisionNr=" + lDivision.ToString();
					lValue = DataMethods.glGetDBValue(oClientInfo, "HeaderText", "tdOrderTextDefaults", sWHERE);
					if(lValue == 0)
					{
						lDivision = 0;
						sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=-1 AND DivisionNr=" + lDivision.ToString();
						lValue = DataMethods.glGetDBValue(oClientInfo, "HeaderText", "tdOrderTextDefaults", sWHERE);
					}

					// sWHERE still holds the condition of whichever lookup found the value, so the
					// NULL update hits that row. If both lookups return 0, nothing is written.
					if(lValue != 0)
						DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "HeaderText=NULL", sWHERE);
				}

                // check footer
				int lDefaultFootText = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlDoc.documentElement, "cboFoot_" + lOrderType, ""));
				// The footer follows the same rules as the header, using cboFoot_<type> and the
				// FooterText column.
				if(lDefaultFootText != 0)
				{
					int lFootTextDivision = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdOrderTexts", "TextID=" + lDefaultFootText);
					mInsertTextDefaults(oClientInfo, lOrderType, lFootTextDivision, -1);
					string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=-1 AND DivisionNr=" + lFootTextDivision.ToString();
					DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "FooterText=" + lDefaultFootText, sWHERE);
				}
				else
				{
					int lValue;
					int lDivision = oClientInfo.oClientProperties.lDivisionNr;
					string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=-1 AND DivisionNr=" + lDivision.ToString();
					lValue = DataMethods.glGetDBValue(oClientInfo, "FooterText", "tdOrderTextDefaults", sWHERE);
					if(lValue == 0)
					{
						lDivision = 0;
						sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=-1 AND DivisionNr=" + lDivision.ToString();
						lValue = DataMethods.glGetDBValue(oClientInfo, "FooterText", "tdOrderTextDefaults", sWHERE);
					}

					if(lValue != 0)
						DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "FooterText=NULL", sWHERE);
				}

				// Advancing the recordset is what ends the loop at EOF; without it the same type
				// would repeat forever.
				rsOrderTypes.MoveNext();
			}

			// Returns true once the XML parsed, whatever the individual updates returned.
			return true;
		}

		/// <summary>
		/// Purchase-order version of gbUpdateOrderTexts. It reads types from tdPurchaseOrderTypes
		/// and targets rows with IsSales=0, with the same header and footer rules and the same log
		/// text.
		/// </summary>
		public static bool gbUpdatePurchaseOrderTexts(ClientInfo oClientInfo, string sXmlValues)
		{
            XmlDocument oXmlDoc = new XmlDocument();
            if(!oXmlDoc.loadXML(sXmlValues))
            {
                oClientInfo.LogSysEvent("UpdateOrdertTextsT: error parsing Values: " + oXmlDoc.parseError.reason);
                return false;
            }

            Recordset rsOrderTypes = DataMethods.grsGetDBRecordset(oClientInfo, "OrderType", "tdPurchaseOrderTypes", "", "", "OrderType");
            while(!rsOrderTypes.EOF)
            {
                int lOrderType = rsOrderTypes[0].lValue;
                int lDefaultHeadText = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlDoc.documentElement, "cboHead_" + lOrderType, ""));
                if(lDefaultHeadText != 0)
                {
                    int lHeadTextDivision = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdOrderTexts", "TextID=" + lDefaultHeadText);
                    // Passes 0 as lSales, so the created row matches the IsSales=0 condition used
                    // in the update below.
                    mInsertTextDefaults(oClientInfo, lOrderType, lHeadTextDivision, 0);
                    string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=0 AND DivisionNr=" + lHeadTextDivision.ToString();
                    DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "HeaderText=" + lDefaultHeadText, sWHERE);
                }
                else
                {
                    int lValue;
                    int lDivision = oClientInfo.oClientProperties.lDivisionNr;
                    string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=0 AND DivisionNr=" + lDivision.ToString();
                    lValue = DataMethods.glGetDBValue(oClientInfo, "HeaderText", "tdOrderTextDefaults", sWHERE);
                    if(lValue == 0)
                    {
                        lDivision = 0;
                        sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=0 AND DivisionNr=" + lDivision.ToString();
                        lValue = DataMethods.glGetDBValue(oClientInfo, "HeaderText", "tdOrderTextDefaults", sWHERE);
                    }

                    if(lValue != 0)
                        DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "HeaderText=NULL", sWHERE);
                }

                // check footer
                int lDefaultFootText = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlDoc.documentElement, "cboFoot_" + lOrderType, ""));
                if(lDefaultFootText != 0)
                {
                    int lFootTextDivision = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdOrderTexts", "TextID=" + lDefaultFootText);
                    mInsertTextDefaults(oClientInfo, lOrderType, lFootTextDivision, 0);
                    string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=0 AND DivisionNr=" + lFootTextDivision.ToString();
                    DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "FooterText=" + lDefaultFootText, sWHERE);
                }
                else
                {
                    int lValue;
                    int lDivision = oClientInfo.oClientProperties.lDivisionNr;
                    string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=0 AND DivisionNr=" + lDivision.ToString();
                    lValue = DataMethods.glGetDBValue(oClientInfo, "FooterText", "tdOrderTextDefaults", sWHERE);
                    if(lValue == 0)
                    {
                        lDivision = 0;
                        sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=0 AND DivisionNr=" + lDivision.ToString();
                        lValue = DataMethods.glGetDBValue(oClientInfo, "FooterText", "tdOrderTextDefaults", sWHERE);
                    }

                    if(lValue != 0)
                        DataMethods2.glDBUpdate(oClientInfo, "tdOrderTextDefaults", "FooterText=NULL", sWHERE);
                }

                rsOrderTypes.MoveNext();
            }

            return true;
		}


		/// <summary>
		/// Syncs up to ten posted bank rows with tdBankData for one customer and writes a
		/// change-log entry for each insert, update or delete. The result is the commit result, or
		/// false for customer 0 or unparsable XML.
		/// </summary>
		public static bool gbUpdateCustomerBankData(ClientInfo oClientInfo, int lCustomer, string sXmlValues)
		{
			// Customer 0 is rejected before parsing, so no transaction is opened.
			if(lCustomer == 0) return false;
			XmlDocument oXmlDoc = new XmlDocument();
			if(!oXmlDoc.loadXML(sXmlValues))
			{
				oClientInfo.LogSysEvent("UpdateBaseDataT.CustomerBankData: error parsing Values: " + oXmlDoc.parseError.reason);
				return false;
			}

			// Column list for the before and after snapshots passed to the change log. It matches
			// the columns written below, including DebitAdviceAllowed.
			string sFIELDS = "Bank,BankNumber,BankAccountNumber,BankAccountOwner,BankCountry,BankCollection,DefaultBank,BankIBAN,BankBIC,DebitAdviceAllowed";
			// Begun only after a successful parse. Every write in the loop below belongs to this
			// transaction until the commit at the end.
			oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

			XmlNode oNode = oXmlDoc.documentElement;
			// The form always posts a fixed set of rows with suffixes _R0 to _R9, e.g. row 3 reads
			// txtBank_R3.
			for(int i=0; i<10; i++)
			{
				int lID = 0;
				string sBank = "";
				string sBankNumber = "";
				string sBankAccountNumber = "";
				string sBankAccountOwner = "";
				string sBankCountry = "";
				bool bBankCollection = false;
				bool bDefaultBank = false;
				bool bDebitAdviceAllowed = false;
				string sBankIBAN = "";
				string sBankBIC = "";

				// Any exception while reading a field leaves that field at its default, so an
				// absent or unreadable node counts as ID 0, an empty string or false.
				try{lID		       = DataTypeFunctions.glCInt(oNode.selectSingleNode("txtBankDataID_R"		+ i).text);}catch{}
				try{sBank	       = oNode.selectSingleNode("txtBank_R"					+ i).text;}catch{}
				try{sBankNumber	       = oNode.selectSingleNode("txtBankNumber_R"				+ i).text;}catch{}
				try{sBankAccountNumber = oNode.selectSingleNode("txtBankAccountNumber_R"			+ i).text;}catch{}
				try{sBankAccountOwner  = oNode.selectSingleNode("txtBankAccountOwner_R"				+ i).text;}catch{}
				try{sBankCountry       = oNode.selectSingleNode("cboBankCountry_R"				+ i).text;}catch{}
				try{bBankCollection    = DataTypeFunctions.gbCBool(oNode.selectSingleNode("chkBankCollection_R" + i).text);}catch{}
				try{bDefaultBank       = DataTypeFunctions.gbCBool(oNode.selectSingleNode("chkDefaultBank_R" + i).text);}catch{}
				try{sBankIBAN	       = oNode.selectSingleNode("txtBankIBAN_R"					+ i).text;}catch{}
				try{sBankBIC	       = oNode.selectSingleNode("txtBankBIC_R"					+ i).text;}catch{}
				try{bDebitAdviceAllowed    = DataTypeFunctions.gbCBool(oNode.selectSingleNode("chkDebitAdviceAllowed_R" + i).text);}catch{}
				// A non-empty bank name decides whether the row is kept. The other fields do not
				// affect this choice.
				bool bExists = sBank.bIsNotNullOrEmpty();

				// ID set and bank named means update; ID set and bank empty means delete; no ID
				// and bank named means insert; no ID and no bank means the row is ignored.
				if(lID != 0)
				{
					string sBankWHERE = "BankDataID=" + lID + " AND CustomerID=" + lCustomer.ToString();
					// Skips any ID that has no row for this customer, so a posted ID cannot change
					// another customer's bank data.
					if(!DataMethods.gbDBExists(oClientInfo, "BankDataID", "tdBankData", sBankWHERE)) continue;
					if(bExists)
					{
						// Snapshot taken before the update so the change log can compare old
						// values with new ones. If it were taken afterwards, both snapshots would
						// be identical.
						Recordset rsOldValues = DataMethods.grsGetDBRecordset(oClientInfo, sFIELDS, "tdBankData", sBankWHERE);
						// Boolean flags are stored as the integers produced by glCInt, and text
						// fields go through gsStr2Sql as they are built into the SET list.
						string sSQL = "Bank="					 + DataTools.gsStr2Sql(sBank) +
									    ",BankNumber="		 + DataTools.gsStr2Sql(sBankNumber) +
									    ",BankAccountNumber=" + DataTools.gsStr2Sql(sBankAccountNumber) +
									    ",BankAccountOwner="	 + DataTools.gsStr2Sql(sBankAccountOwner) +
									    ",BankCountry="		 + DataTools.gsStr2Sql(sBankCountry) +
										",BankIBAN="				 + DataTools.gsStr2Sql(sBankIBAN) +
										",BankBIC="					 + DataTools.gsStr2Sql(sBankBIC) + 
										",BankCollection="		 + DataTypeFunctions.glCInt(bBankCollection) +
										",DefaultBank="			 + DataTypeFunctions.glCInt(bDefaultBank) +
										",DebitAdviceAllowed="			 + DataTypeFunctions.glCInt(bDebitAdviceAllowed);
						DataMethods2.glDBUpdate(oClientInfo, "tdBankData", sSQL, sBankWHERE);
						Recordset rsNewValues = DataMethods.grsGetDBRecordset(oClientInfo, sFIELDS, "tdBankData", sBankWHERE);
						ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Customers", DataTypeFunctions.gsCStr(lCustomer), "BankData", rsOldValues, rsNewValues);
					}
					else
					{
						// The delete is logged before the row is removed, while it still exists.
						ChangeLogMethods.gbWriteChangeLogDelete(oClientInfo, "Customers", DataTypeFunctions.gsCStr(lCustomer), "BankData");
						DataMethods2.glDBDelete(oClientInfo, "tdBankData", sBankWHERE);
					}
				}
				else if(bExists)
				{
					// A new ID is taken from RecordID for this table, because a row posted with ID
					// 0 has none yet.
					lID = RecordID.glGetNextRecordID(oClientInfo, "tdBankData");
					string sSQL = "INSERT INTO tdBankData(BankDataID,CustomerID,Bank,BankNumber,BankAccountNumber,BankAccountOwner,BankCountry,BankIBAN,BankBIC,BankCollection,DefaultBank,DebitAdviceAllowed) VALUES (" +
							  lID.ToString()					+ "," +
							  lCustomer.ToString()		+ "," +
							  DataTools.gsStr2Sql(sBank)	+ "," +
							  DataTools.gsStr2Sql(sBankNumber) + "," +
							  DataTools.gsStr2Sql(sBankAccountNumber)	+ "," +
							  DataTools.gsStr2Sql(sBankAccountOwner)	+ "," +
							  DataTools.gsStr2Sql(sBankCountry)	+ "," +
							  DataTools.gsStr2Sql(sBankIBAN)	+ "," +
							  DataTools.gsStr2Sql(sBankBIC)		+ "," +
							  DataTypeFunctions.glCInt(bBankCollection)	+ "," +
							  DataTypeFunctions.glCInt(bDefaultBank)	+ "," +
								DataTypeFunctions.glCInt(bDebitAdviceAllowed)	+ ")";
					DataMethods2.glDBExecute(oClientInfo, sSQL);
					// The inserted row is read back by its new ID so the change log records the
					// values as stored.
					Recordset rsNewValues = DataMethods.grsGetDBRecordset(oClientInfo, sFIELDS, "tdBankData", "BankDataID=" + lID);
					ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Customers", DataTypeFunctions.gsCStr(lCustomer), "BankData", rsNewValues);
				}
			}

			// The method's result is whatever the commit reports.
			return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
		}

		/// <summary>
		/// Supplier version of gbUpdateCustomerBankData, working on tdBankDataS keyed by
		/// SupplierID. It has the same row rules and change logging but no DebitAdviceAllowed
		/// field.
		/// </summary>
		public static bool gbUpdateSupplierBankData(ClientInfo oClientInfo, int lSupplier, string sXmlValues)
		{
			if(lSupplier == 0) return false;
			XmlDocument oXmlDoc = new XmlDocument();
			if(!oXmlDoc.loadXML(sXmlValues))
			{
				oClientInfo.LogSysEvent("UpdateBaseDataT.SupplierBankData: error parsing Values: " + oXmlDoc.parseError.reason);
				return false;
			}

			// Has no DebitAdviceAllowed column, matching the fields this method reads and writes.
			string sFIELDS = "Bank,BankNumber,BankAccountNumber,BankAccountOwner,BankCountry,BankCollection,DefaultBank,BankIBAN,BankBIC";

			oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
			XmlNode oNode = oXmlDoc.documentElement;
			for(int i=0; i<10; i++)
			{
				int lID = 0;
				string sBank = "";
				string sBankNumber = "";
				string sBankAccountNumber = "";
				string sBankAccountOwner = "";
				string sBankCountry = "";
				bool bBankCollection = false;
				bool bDefaultBank = false;
				string sBankIBAN = "";
				string sBankBIC = "";

				try{lID		       = DataTypeFunctions.glCInt(oNode.selectSingleNode("txtBankDataID_R"		+ i).text);}catch{}
				try{sBank	       = oNode.selectSingleNode("txtBank_R"					+ i).text;}catch{}
				try{sBankNumber	       = oNode.selectSingleNode("txtBankNumber_R"				+ i).text;}catch{}
				try{sBankAccountNumber = oNode.selectSingleNode("txtBankAccountNumber_R"			+ i).text;}catch{}
				try{sBankAccountOwner  = oNode.selectSingleNode("txtBankAccountOwner_R"				+ i).text;}catch{}
				try{sBankCountry       = oNode.selectSingleNode("cboBankCountry_R"				+ i).text;}catch{}
				try{bBankCollection    = DataTypeFunctions.gbCBool(oNode.selectSingleNode("chkBankCollection_R" + i).text);}catch{}
				try{bDefaultBank       = DataTypeFunctions.gbCBool(oNode.selectSingleNode("chkDefaultBank_R" + i).text);}catch{}
				try{sBankIBAN	       = oNode.selectSingleNode("txtBankIBAN_R"					+ i).text;}catch{}
				try{sBankBIC	       = oNode.selectSingleNode("txtBankBIC_R"					+ i).text;}catch{}
                    

				bool bExists = sBank.bIsNotNullOrEmpty();
				if(lID != 0)
				{
					string sBankWHERE = "BankDataID=" + lID + " AND SupplierID=" + lSupplier.ToString();
					// Skips any ID that has no row for this supplier, so a posted ID cannot change
					// another supplier's bank data.
					if(!DataMethods.gbDBExists(oClientInfo, "BankDataID", "tdBankDataS", sBankWHERE)) continue;
					if(bExists)
					{
						Recordset rsOldValues = DataMethods.grsGetDBRecordset(oClientInfo, sFIELDS, "tdBankDataS", sBankWHERE);
						string sSQL = "Bank="					 + DataTools.gsStr2Sql(sBank) +
									    ",BankNumber="		 + DataTools.gsStr2Sql(sBankNumber) +
									    ",BankAccountNumber=" + DataTools.gsStr2Sql(sBankAccountNumber) +
									    ",BankAccountOwner="	 + DataTools.gsStr2Sql(sBankAccountOwner) +
									    ",BankCountry="		 + DataTools.gsStr2Sql(sBankCountry) +
										",BankIBAN="				 + DataTools.gsStr2Sql(sBankIBAN) +
										",BankBIC="					 + DataTools.gsStr2Sql(sBankBIC) + 
										",BankCollection="		 + DataTypeFunctions.glCInt(bBankCollection) +
										",DefaultBank="			 + DataTypeFunctions.glCInt(bDefaultBank);
						DataMethods2.glDBUpdate(oClientInfo, "tdBankDataS", sSQL, sBankWHERE);
						Recordset rsNewValues = DataMethods.grsGetDBRecordset(oClientInfo, sFIELDS, "tdBankDataS", sBankWHERE);
						ChangeLogMethods.gbWriteChangeLogChange(oClientInfo, "Suppliers", DataTypeFunctions.gsCStr(lSupplier), "BankData", rsOldValues, rsNewValues);
					}
					else
					{
						ChangeLogMethods.gbWriteChangeLogDelete(oClientInfo, "Suppliers", DataTypeFunctions.gsCStr(lSupplier), "BankData");
						DataMethods2.glDBDelete(oClientInfo, "tdBankDataS", sBankWHERE);
					}
				}
				else if(bExists)
				{
					lID = RecordID.glGetNextRecordID(oClientInfo, "tdBankDataS");
					string sSQL = "INSERT INTO tdBankDataS(BankDataID,SupplierID,Bank,BankNumber,BankAccountNumber,BankAccountOwner,BankCountry,BankIBAN,BankBIC,BankCollection,DefaultBank) VALUES (" +
							  lID.ToString()					+ "," +
							  lSupplier.ToString()		+ "," +
							  DataTools.gsStr2Sql(sBank)	+ "," +
							  DataTools.gsStr2Sql(sBankNumber) + "," +
							  DataTools.gsStr2Sql(sBankAccountNumber)	+ "," +
							  DataTools.gsStr2Sql(sBankAccountOwner)	+ "," +
							  DataTools.gsStr2Sql(sBankCountry)	+ "," +
							  DataTools.gsStr2Sql(sBankIBAN)	+ "," +
							  DataTools.gsStr2Sql(sBankBIC)		+ "," +
							  DataTypeFunctions.glCInt(bBankCollection)	+ "," +
							  DataTypeFunctions.glCInt(bDefaultBank)	+ ")";
					DataMethods2.glDBExecute(oClientInfo, sSQL);
					Recordset rsNewValues = DataMethods.grsGetDBRecordset(oClientInfo, sFIELDS, "tdBankDataS", "BankDataID=" + lID);
					ChangeLogMethods.gbWriteChangeLogNew(oClientInfo, "Suppliers", DataTypeFunctions.gsCStr(lSupplier), "BankData", rsNewValues);
				}
			}
			
			return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
		}

		/// <summary>
		/// Makes sure a tdOrderTextDefaults row exists for the given order type, division and
		/// IsSales value. lSales is -1 for sales and 0 for purchase.
		/// </summary>
		private static void mInsertTextDefaults(ClientInfo oClientInfo, int lOrderType, int lDivision, int lSales)
		{
			string sWHERE = "OrderType=" + lOrderType.ToString() + " AND IsSales=" + lSales.ToString() + " AND DivisionNr=" + lDivision.ToString();
			// An existing row is left as it is, so repeated calls do not create duplicates and
			// keep any texts already set.
			if(DataMethods.gbDBExists(oClientInfo, "OrderType", "tdOrderTextDefaults", sWHERE)) return;
			// The new row gets only its three key columns, and the caller then sets HeaderText or
			// FooterText with an UPDATE.
			string sSQL = "INSERT INTO tdOrderTextDefaults(OrderType,IsSales,DivisionNr) "
						+ " VALUES(" + lOrderType.ToString() + ", " + lSales.ToString() + ", " + lDivision.ToString() + ")";
			DataMethods2.glDBExecute(oClientInfo, sSQL);
		}

	}
}
