/*
 * Removes the records that a data import created, either all at once or in part. The public entry
 * points read the import's type from tdBaseImports and pick which record kinds to remove. They
 * then call private helpers that select rows by their FromImport value and delete each one through
 * EntitiesT.gbDeleteEntity. The full-delete helpers each run in their own transaction and report
 * the first failure as "reason@recordNumber", which the callers split into a translated message.
 * The partial-delete helpers run without a transaction, skip records that cannot be deleted and
 * report a count. Both paths can also remove the import's bookkeeping rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


namespace dorrador.FrontendApp.ASPImport
{
    public class DeleteImport
    {
		/// <summary>
		/// Deletes by record kind rather than by import: each flagged helper is called through its
		/// one-argument overload, which passes -1, so only rows whose FromImport is -1 are
		/// selected. Customers and addresses share sTest, so when both flags are set the address
		/// result replaces the customer result. Returns "" when nothing failed.
		/// </summary>
		public string gsDeleteImport(  ClientInfo oClientInfo, bool bCustomer, bool bProducts, bool bAddresses)
		{
			var functionReturnValue = "";

			string sTest = "";
			string sTest1 = "";
			// $1$ takes the failure reason and $2$ the record number; the array is passed by ref
			// so the translated text replaces the template before it is used.
			string[] sMsgErrors = new string[] { "Der folgende Datensatz $2$ konnte nicht gelöscht werden. Grund: '$1$'. Das Löschen der Daten wird abgebrochen. Beheben Sie die Ursache und starten Sie die Löschfunktion erneut." };
			 Dictionary.gbTranslateArray( oClientInfo, ref sMsgErrors);
            if (bCustomer)
                sTest = msDeleteCustomers(  oClientInfo);
            if (bProducts)
                sTest1 = msDeleteProducts(  oClientInfo);
            if (bAddresses)
                sTest = msDeleteAddresses(  oClientInfo);

			if (sTest.bIsNotNullOrEmpty())
			{
				// For a helper result of "In use@K1001", sAfter is ["In use","K1001"], giving
				// reason 'In use' and record K1001. "Error@Unbekannt" from a caught exception
				// splits the same way.
				string[] sAfter = sTest.Split('@');
				string sMsg = sMsgErrors[0].Replace("$1$", sAfter[0]);
				sMsg = sMsg.Replace("$2$", sAfter[1]);
				functionReturnValue = sMsg;
			}

			if (sTest1.bIsNotNullOrEmpty())
			{
				string[] sAfter = sTest1.Split('@');
				string sMsg = sMsgErrors[0].Replace("$1$", sAfter[0]);
				sMsg = sMsg.Replace("$2$", sAfter[1]);
				// The product message is appended, so a customer or address failure and a product
				// failure can both be reported in one string.
				functionReturnValue = functionReturnValue + sMsg;
			}

			return functionReturnValue;
		}

		/// <summary>
		/// Deletes everything one import created. Each helper commits its own transaction, so when
		/// a later kind fails and the method returns early, the kinds deleted before it stay
		/// deleted.
		/// </summary>
		public string gsDeleteImport( ClientInfo oClientInfo, int lImportID)
		{
			var functionReturnValue = "";

			string sTest = "";
			string sTest1 = "";

			bool bCustomers = false;
			bool bSuppliers = false;
			bool bProspects = false;
			bool bProducts = false;
			bool bAddresses = false;

			string[] sMsgErrors = new string[] { "Der folgende Datensatz $2$ konnte nicht gelöscht werden. Grund: '$1$'. Das Löschen der Daten wird abgebrochen. Beheben Sie die Ursache und starten Sie die Löschfunktion erneut." };
			 Dictionary.gbTranslateArray( oClientInfo, ref sMsgErrors);

			// The import type sets the flags. Any other value, including an empty result, sets
			// none, so nothing is deleted, both results stay empty and the bookkeeping rows are
			// still removed at the end.
			string sImportType = DataMethods.gsGetDBValue(oClientInfo, "ImportType", "tdBaseImports", $"ImportID={lImportID.ToString()}");
			switch (sImportType)
			{
				// Customers, suppliers and prospects are selected through the AddressID of
				// imported addresses, and they are deleted before the addresses themselves further
				// down.
				case "Addresses":
					{
                        bCustomers = true;
						bProspects = true;
						bAddresses = true;
						bSuppliers = true;
						break;
					}
				case "Products":
					{
						bProducts = true;
						break;
					}
			}

			if (bCustomers)
			{
				sTest = msDeleteCustomers(  oClientInfo,  lImportID);

				if (sTest.bIsNotNullOrEmpty())
				{
					string[] sAfter = sTest.Split('@');
					string sMsg = sMsgErrors[0].Replace("$1$", sAfter[0]);
					sMsg = sMsg.Replace("$2$", sAfter[1]);
					return sMsg;
				}
			}

            if (bSuppliers)
            {
                sTest = msDeleteSuppliers(oClientInfo, lImportID);

                if (sTest.bIsNotNullOrEmpty())
                {
                    string[] sAfter = sTest.Split('@');
                    string sMsg = sMsgErrors[0].Replace("$1$", sAfter[0]);
                    sMsg = sMsg.Replace("$2$", sAfter[1]);
                    return sMsg;
                }
            }

            if (bProspects)
			{
				sTest = msDeleteProspects(oClientInfo,  lImportID);

				if (sTest.bIsNotNullOrEmpty())
				{
					string[] sAfter = sTest.Split('@');
					string sMsg = sMsgErrors[0].Replace("$1$", sAfter[0]);
					sMsg = sMsg.Replace("$2$", sAfter[1]);
					return sMsg;
				}
			}

			// Unlike the address group, a product failure does not return at once. It is kept in
			// sTest1, reported at the end, and it prevents the bookkeeping cleanup.
			if (bProducts)
				sTest1 = msDeleteProducts(  oClientInfo,  lImportID);

			if (bAddresses)
			{
				sTest = msDeleteAddresses(  oClientInfo,  lImportID);

				if (sTest.bIsNotNullOrEmpty())
				{
					string[] sAfter = sTest.Split('@');
					string sMsg = sMsgErrors[0].Replace("$1$", sAfter[0]);
					sMsg = sMsg.Replace("$2$", sAfter[1]);
					return sMsg;
				}
			}

			if (sTest1.bIsNotNullOrEmpty())
			{
				string[] sAfter = sTest1.Split('@');
				string sMsg = sMsgErrors[0].Replace("$1$", sAfter[0]);
				sMsg = sMsg.Replace("$2$", sAfter[1]);
				functionReturnValue = functionReturnValue + sMsg;
			}

			// This point is reached only if no address-group helper failed. The bookkeeping rows
			// are removed only when the product result is empty as well. The tdBaseImports row,
			// which holds the ImportType read above, goes last.
			if (sTest.bIsNullOrEmpty() & sTest1.bIsNullOrEmpty())
			{
				//kein Fehler passiert
				msDeleteImportErrorlines(  oClientInfo,  lImportID);
				gDeleteImportDuplicatelines(  oClientInfo,  lImportID);
				msDeleteImportBaseDataEntry(  oClientInfo,  lImportID);
				msDeleteImportBaseEntry(  oClientInfo,  lImportID);
			}

			return functionReturnValue;
		}

		/// <summary>
		/// Dispatches on the import type. Any type other than Products or Addresses returns a
		/// translated notice and deletes nothing.
		/// </summary>
		public string gsPartDeleteImport(  ClientInfo oClientInfo, int lImportID)
		{
            string sImportType = DataMethods.gsGetDBValue(oClientInfo, "ImportType", "tdBaseImports", $"ImportID={lImportID.ToString()}");
            switch (sImportType)
            {
                case "Products":
                    {
                        return msPartDeleteProducts(oClientInfo, lImportID);
                    }
                case "Addresses":
                    {
                        return msPartDeleteAddresses(oClientInfo, lImportID);
                    }
                default:
                    {
                        return Dictionary.gsTranslate(oClientInfo, "Das teilweise Löschen dieses Importtyps ist leider noch nicht möglich");
                    }
            }
		}

		private string msDeleteCustomers(  ClientInfo oClientInfo)
		{
			return msDeleteCustomers(  oClientInfo, -1);
		}

		/// <summary>
		/// Selects customers whose address carries this FromImport and deletes them one by one in a
		/// single transaction. The first refused delete rolls back every customer deleted so far
		/// and returns "reason@CustomerNumber". Any exception rolls back and returns
		/// "Error@Unbekannt".
		/// </summary>
		private string msDeleteCustomers(  ClientInfo oClientInfo, int lImportID)
		{
			string sSQL = "";
			Recordset rstDelete;
			string sMsg = "";

			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
				sSQL = "SELECT CustomerID,CustomerNumber FROM tdCustomers AS c, tdAddresses AS a WHERE c.AddressID = a.AddressID AND a.FromImport=" + lImportID.ToString();
				rstDelete = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

				while ( !(rstDelete.EOF) )
				{
					// gbDeleteEntity receives sMsg by ref; its content after a refused delete
					// becomes the reason part of the returned string.
					if ( !( EntitiesT.gbDeleteEntity( oClientInfo, "Customers", rstDelete.get_Fields("CustomerID").lValue, ref sMsg) ))
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return sMsg + "@" + rstDelete.get_Fields("CustomerNumber").sValue;
					}
					rstDelete.MoveNext();
				}

				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				return "";
			}
			catch
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return "Error@Unbekannt";
			}
		}

        /// <summary>
        /// Same transaction and error pattern as the customer helper, applied to tdSuppliers and
        /// keyed by SupplierNumber in the result.
        /// </summary>
        private string msDeleteSuppliers(ClientInfo oClientInfo, int lImportID)
        {
            string sSQL = "";
            Recordset rstDelete;
            string sMsg = "";

            try
            {
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                sSQL = "SELECT SupplierID,SupplierNumber FROM tdSuppliers AS c, tdAddresses AS a WHERE c.AddressID = a.AddressID AND a.FromImport=" + lImportID.ToString();
                rstDelete = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

                while (!(rstDelete.EOF))
                {
                    if (!(EntitiesT.gbDeleteEntity(oClientInfo, "Suppliers", rstDelete.get_Fields("SupplierID").lValue, ref sMsg)))
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return sMsg + "@" + rstDelete.get_Fields("SupplierNumber").sValue;
                    }
                    rstDelete.MoveNext();
                }

                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                return "";
            }
            catch
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                return "Error@Unbekannt";
            }
        }

        private string msDeleteProspects(  ClientInfo oClientInfo)
		{
			return msDeleteProspects(  oClientInfo, -1);
		}

		/// <summary>
		/// Same transaction and error pattern as the customer helper, applied to tdProspects and
		/// keyed by ProspectNumber.
		/// </summary>
		private string msDeleteProspects(  ClientInfo oClientInfo, int lImportID)
		{
			string sSQL = "";
			Recordset rstDelete;
			string sMsg = "";

			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
				sSQL = "SELECT ProspectID,ProspectNumber FROM tdProspects AS p, tdAddresses AS a WHERE p.AddressID = a.AddressID AND a.FromImport=" + lImportID.ToString();
				rstDelete = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

				while ( !(rstDelete.EOF) )
				{
					if ( !( EntitiesT.gbDeleteEntity( oClientInfo, "Prospects", rstDelete.get_Fields("ProspectID").lValue, ref sMsg) ))
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return sMsg + "@" + rstDelete.get_Fields("ProspectNumber").sValue;
					}
					rstDelete.MoveNext();
				}

				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				return "";
			}
			catch
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return "Error@Unbekannt";
			}
		}

		private string msDeleteProducts(  ClientInfo oClientInfo)
		{
			return msDeleteProducts(  oClientInfo, -1);
		}

		/// <summary>
		/// Products carry FromImport themselves, so no join with tdAddresses is needed.
		/// </summary>
		private string msDeleteProducts(  ClientInfo oClientInfo, int lImportID)
		{
			string sSQL = "";
			Recordset rstDelete;
			string sMsg = "";

			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
				sSQL = "select ProductID,ProductNumber from tdProducts Where fromImport=" + lImportID.ToString();
				rstDelete = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

				while ( !(rstDelete.EOF) )
				{
					if ( !( EntitiesT.gbDeleteEntity( oClientInfo, "Products", rstDelete.get_Fields("ProductID").lValue, ref sMsg) ))
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return sMsg + "@" + rstDelete.get_Fields("ProductNumber").sValue;
					}
					rstDelete.MoveNext();
				}

				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				return "";
			}
			catch
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return "Error@Unbekannt";
			}
		}

		private string msDeleteAddresses(  ClientInfo oClientInfo)
		{
			return msDeleteAddresses(  oClientInfo, -1);

		}

		/// <summary>
		/// Deletes imported addresses and, for a positive import ID, the imported contacts too, all
		/// in one transaction, so a contact failure also undoes the address deletes.
		/// </summary>
		private string msDeleteAddresses(  ClientInfo oClientInfo, int lImportID)
		{
			string sSQL = "";
			Recordset rstDelete;
			string sMsg = "";

			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
				sSQL = "select AddressID,AddressNumber from tdAddresses as a Where FromImport=" + lImportID.ToString();
				rstDelete = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

				while ( !(rstDelete.EOF) )
				{
					// get_Item(0) is AddressID, the first selected column. An address that already
					// has a sales contact is refused with a translated reason before
					// gbDeleteEntity is tried.
					if ( DataMethods.gbDBExists( oClientInfo, "ContactID", "tdSalesContacts", "AddressID=" + rstDelete.get_Item(0).lValue.ToString()) )
					{
						sMsg = Dictionary.gsTranslate( oClientInfo, "Die Adresse kann nicht gelöscht werden, da für sie bereits ein Kontakt angelegt wurde.");
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return sMsg + "@" + rstDelete.get_Fields("AddressNumber").sValue;
					}

					if ( !( EntitiesT.gbDeleteEntity( oClientInfo, "Addresses", rstDelete.get_Fields("AddressID").lValue, ref sMsg) ))
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return sMsg + "@" + rstDelete.get_Fields("AddressNumber").sValue;
					}
					rstDelete.MoveNext();
				}

				// The -1 overload never reaches this block, so contacts are only removed when
				// deleting a real import. get_Item(1) is ContactNumber.
				if (lImportID > 0)
				{
					sSQL = "select ContactID,ContactNumber from tdContacts Where FromImport=" + lImportID.ToString();
					rstDelete = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

					while ( !(rstDelete.EOF) )
					{
						if ( !( EntitiesT.gbDeleteEntity( oClientInfo, "Contacts", rstDelete.get_Item(0).lValue, ref sMsg) ))
						{
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return sMsg + "@" + rstDelete.get_Item(1).sValue;
						}
						rstDelete.MoveNext();
					}
				}

				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				return "";
			}
			catch
			{
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return "Error@Unbekannt";
			}
		}

		/// <summary>
		/// Removes the import's own row without a transaction. The glDBDelete result is ignored and
		/// "" is always returned.
		/// </summary>
		private string msDeleteImportBaseEntry(  ClientInfo oClientInfo,  int lImportID)
		{
			DataMethods2.glDBDelete( oClientInfo, "tdBaseImports", "ImportID=" + lImportID.ToString());
			return "";
		}

		private string msDeleteImportErrorlines(  ClientInfo oClientInfo, int lImportID)
		{
			DataMethods2.glDBDelete( oClientInfo, "tdBaseImportErrorLines", "ImportID=" + lImportID.ToString());
			return "";
		}

		/// <summary>
		/// Internal rather than private, so it can also be called from elsewhere in this assembly;
		/// the number of deleted lines is discarded.
		/// </summary>
		internal void gDeleteImportDuplicatelines(  ClientInfo oClientInfo, int lImportID)
		{
			DataMethods2.glDBDelete( oClientInfo, "tdBaseImportDuplicateLines", "ImportID=" + lImportID.ToString());
		}

		/// <summary>
		/// Removes every attribute value stored for one record, matched by both EntityID and
		/// RecordID.
		/// </summary>
		private string msDeleteAttributes(  ClientInfo oClientInfo,  int lEntityID, int lRecordID)
		{
			string sWhere = "EntityID=" + lEntityID.ToString() + " AND RecordID=" + lRecordID.ToString();
			DataMethods2.glDBDelete( oClientInfo, "tdAttributeValues", sWhere);
			return "";
		}

		private string msDeleteImportBaseDataEntry(  ClientInfo oClientInfo, int lImportID)
		{
			DataMethods2.glDBDelete( oClientInfo, "tdBaseImportBaseDataCreated", "ImportID=" + lImportID.ToString());
			return "";
		}

		/// <summary>
		/// Deletes each product of the import independently, with no transaction. Refused deletes
		/// are skipped silently and only successes are counted. For 10 products with 3 refused, the
		/// message reports 7, and the bookkeeping rows stay because 3 products still carry the
		/// FromImport value.
		/// </summary>
		private string msPartDeleteProducts(  ClientInfo oClientInfo, int lImportID)
		{
			FastRecordset rstDelete;
			string sMsg = "";
			int lCount = 0;

			rstDelete = DataMethods.gfrsGetFastRecordset( oClientInfo, "ProductID", "tdProducts","FromImport=" + lImportID.ToString(),"","");
			while ( !( rstDelete.EOF ) )
			{
				if ( EntitiesT.gbDeleteEntity( oClientInfo, "Products", rstDelete[0].lValue, ref sMsg ) )
					lCount++;
				rstDelete.MoveNext();
			}

			if (!DataMethods.gbDBExists( oClientInfo, "ProductID", "tdProducts", "FromImport=" + lImportID.ToString()))
            {
                msDeleteImportErrorlines(oClientInfo, lImportID);
                msDeleteImportBaseDataEntry(oClientInfo, lImportID);
                msDeleteImportBaseEntry(oClientInfo, lImportID);
            }

			// The template is translated first and $1 is replaced afterwards, so the translation
			// must keep the $1 placeholder.
			sMsg = Dictionary.gsTranslate( oClientInfo, "$1 Artikel wurden gelöscht");
			sMsg = sMsg.Replace("$1", lCount.ToString());

			return sMsg;
		}

        /// <summary>
        /// For each imported address, its prospects, customers, suppliers and contacts are deleted
        /// in that order, and bOK stops at the first refusal. The address itself is tried only if
        /// all of its dependents went. A refused address is skipped and the loop moves on, with
        /// lCount counting addresses removed.
        /// </summary>
        private string msPartDeleteAddresses(ClientInfo oClientInfo, int lImportID)
        {
            FastRecordset rstDelete, rstAdr;
            string sMsg = "";
            int lCount = 0;

            rstAdr = DataMethods.gfrsGetFastRecordset(oClientInfo, "AddressID", "tdAddresses", "FromImport=" + lImportID.ToString(), "", "");
            while (!(rstAdr.EOF))
            {
                int lAddressID = rstAdr[0].lValue;
                // bOK is reset to true for each address, so the prospect step always runs; the
                // later steps depend on the earlier ones succeeding.
                bool bOK = true;
                if (bOK)
                {
                    rstDelete = DataMethods.gfrsGetFastRecordset(oClientInfo, "ProspectID", "tdProspects", "AddressID=" + lAddressID.ToString(), "", "");
                    while (!(rstDelete.EOF))
                    {
                        if (!EntitiesT.gbDeleteEntity(oClientInfo, "Prospects", rstDelete[0].lValue, ref sMsg))
                        {
                            bOK = false;
                            break;
                        }
                        rstDelete.MoveNext();
                    }
                }

                if (bOK)
                {
                    rstDelete = DataMethods.gfrsGetFastRecordset(oClientInfo, "CustomerID", "tdCustomers", "AddressID=" + lAddressID.ToString(), "", "");
                    while (!(rstDelete.EOF))
                    {
                        if (!EntitiesT.gbDeleteEntity(oClientInfo, "Customers", rstDelete[0].lValue, ref sMsg))
                        {
                            bOK = false;
                            break;
                        }
                        rstDelete.MoveNext();
                    }
                }

                if (bOK)
                {
                    rstDelete = DataMethods.gfrsGetFastRecordset(oClientInfo, "SupplierID", "tdSuppliers", "AddressID=" + lAddressID.ToString(), "", "");
                    while (!(rstDelete.EOF))
                    {
                        if (!EntitiesT.gbDeleteEntity(oClientInfo, "Suppliers", rstDelete[0].lValue, ref sMsg))
                        {
                            bOK = false;
                            break;
                        }
                        rstDelete.MoveNext();
                    }
                }
                if (bOK)
				{
					rstDelete = DataMethods.gfrsGetFastRecordset( oClientInfo, "ContactID", "tdContacts", "AddressID=" + lAddressID.ToString(),"","");
					while ( !( rstDelete.EOF ) )
					{
						if ( !EntitiesT.gbDeleteEntity(oClientInfo, "Contacts", rstDelete[0].lValue, ref sMsg ) )
						{
							bOK = false;
							break;
						}
						rstDelete.MoveNext();
					}
				}

				if (bOK)
                {
                    if (EntitiesT.gbDeleteEntity(oClientInfo, "Addresses", lAddressID, ref sMsg))
                        lCount++;
                }
                rstAdr.MoveNext();
            }

            // Contacts tagged with this import are removed after the loop, whether or not their
            // addresses could be deleted.
            mDeleteContacts(oClientInfo, lImportID);

            // The bookkeeping rows are removed only when no address of this import remains.
            // Otherwise the import stays listed, so the partial delete can be run again.
            if (!DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", "FromImport=" + lImportID.ToString()))
            {
                msDeleteImportErrorlines(oClientInfo, lImportID);
                gDeleteImportDuplicatelines(oClientInfo, lImportID);
                msDeleteImportBaseDataEntry(oClientInfo, lImportID);
                msDeleteImportBaseEntry(oClientInfo, lImportID);
            }

            sMsg = Dictionary.gsTranslate(oClientInfo, "$1 Adressen wurden gelöscht");
            sMsg = sMsg.Replace("$1", lCount.ToString());

            return sMsg;
        }

        /// <summary>
        /// Does nothing for IDs of 0 or less. Refused contact deletes are ignored, so this never
        /// reports failures.
        /// </summary>
        private void mDeleteContacts(ClientInfo oClientInfo, int lImportID)
        {
            if (lImportID > 0)
            {
                FastRecordset rstDelete;
                string sMsg="";
                rstDelete = DataMethods.gfrsGetFastRecordset(oClientInfo, "ContactID", "tdContacts", "FromImport=" + lImportID.ToString(), "", "");
                while (!(rstDelete.EOF))
                {
                    EntitiesT.gbDeleteEntity(oClientInfo, "Contacts", rstDelete[0].lValue, ref sMsg);
                    rstDelete.MoveNext();
                }
            }
        }
	}
}
