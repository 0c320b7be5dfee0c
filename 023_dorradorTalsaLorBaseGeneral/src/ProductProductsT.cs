/*
 * Rewrites the related-product links of one main product in tdProductProducts from form values
 * passed as XML. gbUpdateProductProducts reads ten numbered rows, suffixes _R0 to _R9, each giving
 * an original and a new sub-product and relation type. For each row it deletes the original link,
 * then deletes and re-inserts the new one. All of this runs in one transaction, which is committed
 * at the end or rolled back and rethrown on any exception.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;


namespace dorrador.TalsaLor.Base.General
{
	public class ProductProductsT
	{


	public static bool gbUpdateProductProducts(ClientInfo oClientInfo, int lProductID, string sXmlValues)
	{


		try
		{

			// A zero main product ID returns false before any parsing or database work.
			if(lProductID == 0) return false;


			XmlDocument objXmlDoc;
			XmlNode objXmlNode;
			int i;

			// The number of form rows is fixed; nodes beyond _R9 are never read.
			int lMemberCount = 10;

			objXmlDoc = new XmlDocument();

			// A parse failure returns before the transaction begins, so there is nothing to roll
			// back.
			if(!objXmlDoc.loadXML(sXmlValues))
			{
				oClientInfo.LogSysEvent("ProductProductsT: error parsing Values: " + objXmlDoc.parseError.reason);
				return false;
			}

			oClientInfo.oDataConn.gbBeginTrans( oClientInfo);

			objXmlNode = objXmlDoc.documentElement;

			int lPDOrig1,lPD1,lRT1, lRTOrig1;

			for (i = 0; i <= lMemberCount - 1; i++)
			{

				lPDOrig1 = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLSubNodeText(objXmlNode, "txtProductIDOrig_R" + i.ToString(), ""));
				lPD1 = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLSubNodeText(objXmlNode, "txtProductID_R" + i.ToString(), ""));
				lRT1 = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLSubNodeText(objXmlNode, "cboRelationType_R" + i.ToString(), ""));
				lRTOrig1 = DataTypeFunctions.glCInt((object)XmlFunctions.gsGetXMLSubNodeText(objXmlNode, "txtRelationTypeOrig_R" + i.ToString(), ""));

				// An original sub-product of 0 means the row had no stored link, so nothing is
				// deleted for it.
				if(lPDOrig1 != 0) DataMethods2.glDBDelete(oClientInfo, "tdProductProducts", "MainProductID=" + lProductID.ToString() + " AND SubProductID=" + lPDOrig1.ToString() + " AND RelationType=" + lRTOrig1.ToString());

				if(lPD1 != 0)
				{
					// Deleting the new link first means an unchanged row is not inserted twice.
					// For example, original 7/type 1 and new 7/type 1 delete the same row and then
					// insert it once.
					DataMethods2.glDBDelete(oClientInfo, "tdProductProducts", "MainProductID=" + lProductID.ToString() + " AND SubProductID=" + lPD1.ToString() + " AND RelationType=" + lRT1.ToString());

					// A product is never linked to itself; such a row only deletes.
					if(lProductID != lPD1)
					{
						string sInsertFields = "MainProductID,SubProductID";
						string sInsertValues = lProductID.ToString() + "," + lPD1.ToString();

						sInsertFields = sInsertFields + ",RelationType";
						sInsertValues = sInsertValues + "," + lRT1.ToString();

						string sInsert = "INSERT INTO tdProductProducts(" + sInsertFields + ") VALUES (" + sInsertValues + ")";
						DataMethods2.glDBExecute(oClientInfo, sInsert);
						
					}
				}
			}



			return oClientInfo.oDataConn.gbCommitTrans( oClientInfo);
		}
		catch (System.Exception insert1)
		{

			// The error is logged and the transaction rolled back before the exception is passed
			// on to the caller.
			oClientInfo.LogSysEvent("Error in gbUpdateProductProducts: " + insert1.Message);
			oClientInfo.oDataConn.gbRollbackTrans( oClientInfo);
			throw insert1;
		}
	}

	
	}

}
