/*
 * Holds one product list in oMember: the list's own fields as plain properties, plus one nested
 * DynamicObject per position keyed "Position_<ProductID>_<VariantID>". gbLoad fills it from
 * tdProductLists and tdProductListPosistions, or from the XML in the client value "ProductList"
 * when no stored list is found. gbAddProduct, gbDeleteProduct and gbDeletePosition change
 * positions in memory only. gbSave writes the tables when EntityRecordID is set and otherwise
 * writes the client value.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;


namespace dorrador.TalsaLor.Base.General
{
	public class ProductLists
	{
		/// <summary>
		/// Public, so callers can read and set list fields directly; each gbLoad replaces it with a
		/// fresh object.
		/// </summary>
		public DynamicObject oMember = new DynamicObject();

		public bool gbLoad(ClientInfo oClientInfo, int lProductListID)
		{
			// A zero ID means "not given", so this and the next overload pass 0 for the IDs they
			// lack.
			return gbLoad(oClientInfo, lProductListID, 0);
		}

		public bool gbLoad(ClientInfo oClientInfo, int lProductListID, int lProductListPosID)
		{
			return gbLoad(oClientInfo, lProductListID, lProductListPosID, 0, 0);
		}
		
		public bool gbLoad(ClientInfo oClientInfo, int lProductListID,
			                 				 			int lProductListPosID, int lEntityRecordID, int lEntityID)
		{

			Recordset rs;
			string sValues;
			XmlDocument oDocument = new XmlDocument();


			// IDs are resolved in order: the given list ID is re-read from tdProductLists, then if
			// it is 0 the position's list is used, then the entity pair. For example, gbLoad(c, 0,
			// 0, 12, 3) looks for the list with EntityID=3 and EntityRecordID=12.
			if(lProductListID != 0) lProductListID = DataMethods.glGetDBValue(oClientInfo,"ProductListID","tdProductLists","ProductListID=" + lProductListID.ToString());
			if(lProductListPosID != 0 && lProductListID == 0) lProductListID = DataMethods.glGetDBValue(oClientInfo,"ProductListID","tdProductListPosistions","ProductListPosID=" + lProductListPosID.ToString());
			if(lProductListID == 0) lProductListID = DataMethods.glGetDBValue(oClientInfo,"ProductListID","tdProductLists","EntityID=" + lEntityID.ToString() + " AND EntityRecordID=" + lEntityRecordID.ToString());


			// A fresh object ensures that no fields or positions from an earlier load survive into
			// this one.
			oMember = new DynamicObject();
			if(lProductListID != 0)
			{
				rs = DataMethods.grsGetDBRecordset(oClientInfo,"*","tdProductLists","ProductListID=" + lProductListID.ToString());
				DynamicObjectTools.gbInit(oMember, rs);

				// Positions are read with the ID taken back from the loaded row, not the argument.
				rs = DataMethods.grsGetDBRecordset(oClientInfo,"*","tdProductListPosistions","ProductListID=" + oMember.get_lProp("ProductListID").ToString());
				while(!rs.EOF)
				{
					DynamicObject oProp = new DynamicObject();
					DynamicObjectTools.gbInit(oProp, rs);

					// The key is built from the row's own values, so ProductID 42 with VariantID 0
					// is stored as "Position_42_0", the same form gbAddProduct and gbDeleteProduct
					// use.
					oMember.set_Prop("Position_" + oProp.get_sProp("ProductID") + "_" + oProp.get_sProp("VariantID"), oProp);
					rs.MoveNext();
				}


			}

			else
			{

				// With no stored list, the list is rebuilt from the XML kept in the client value
				// "ProductList", which is the form gbSave writes for lists without an entity
				// record.
				sValues = ClientValues.gsGetClientValue(oClientInfo, "ProductList");
				oDocument.loadXML(sValues);
				DynamicObjectTools.gbInit(oMember, sValues);
				// Position elements read as plain properties are dropped here, because they are
				// rebuilt below under per-product keys.
				foreach( DynamicObjectProperty oProp in oMember)
				{
					if(oProp.sName == "Position") oMember.gbRemoveProperty("Position");
				}

				// Each Values node under a Position element, at any depth, becomes one position
				// object.
				foreach(XmlNode oSubNode in oDocument.selectNodes("//*/Position/Values"))
				{
					DynamicObject oProp = new DynamicObject();
					DynamicObjectTools.gbInit(oProp,oSubNode.xml);

					oMember.set_Prop("Position_" + oProp.get_sProp("ProductID") + "_" + oProp.get_sProp("VariantID"), oProp);
				}

			}


			return true;
		}

		public bool gbSave(ClientInfo oClientInfo)
		{
			Recordset rs;
			string sInsertFields,sInsertValues,sUpdateExpression;
			bool bNewRecord;
			string sInsert;


			// A nonzero EntityRecordID stores the list in the tables. Otherwise the list is kept
			// only as XML in the client value.
			if(oMember.get_lProp("EntityRecordID") != 0)
			{
				if(oMember.get_lProp("ProductListID") == 0)
				{
					// A list without an ID gets the next record ID and is inserted. Because the ID
					// stays in oMember, a later save updates the same row.
					oMember.set_Prop("ProductListID",RecordID.glGetNextRecordID(oClientInfo, "tdProductLists"));
					bNewRecord = true;
				}
				else
					bNewRecord = false;

				rs = DataMethods.grsGetDBRecordset(oClientInfo,"*","tdProductLists","ProductListID=" + oMember.get_lProp("ProductListID").ToString());

				if(bNewRecord)
				{

					sInsertFields = "";
					sInsertValues = "";
					DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oMember, rs, "", ref sInsertFields, ref sInsertValues);


					// An empty field list means there is nothing to insert, so no statement runs.
					if(sInsertFields.bIsNotNullOrEmpty())
					{

						sInsert = "INSERT INTO tdProductLists(" + sInsertFields + ") VALUES (" + sInsertValues + ")";
						DataMethods2.glDBExecute(oClientInfo, sInsert);

					}
				}
				else
				{
					sUpdateExpression  = "";
					DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oMember, rs, "", ref sUpdateExpression);
					if(sUpdateExpression.bIsNotNullOrEmpty()) DataMethods2.glDBUpdate(oClientInfo,"tdProductLists",sUpdateExpression, "ProductListID=" + oMember.get_lProp("ProductListID").ToString());
				}

				// Positions are replaced wholesale. All rows for the list are deleted, then every
				// Position_ entry is inserted again, so positions removed in memory vanish from
				// the table.
				DataMethods2.glDBDelete(oClientInfo, "tdProductListPosistions", "ProductListID=" + oMember.get_lProp("ProductListID").ToString());

				rs = DataMethods.grsGetDBRecordset(oClientInfo,"*","tdProductListPosistions","ProductListID=" + oMember.get_lProp("ProductListID").ToString());

				foreach(DynamicObjectProperty oObj in oMember)
				{
					if(StringFunctions.Left(oObj.sName,9) == "Position_" )
					{
						DynamicObject oPosition =(DynamicObject)oObj.vntValue;
						// Stamping the list ID covers positions added by gbAddProduct before the
						// list had an ID, because they copied a ProductListID of 0.
						oPosition.set_Prop("ProductListID",oMember.get_lProp("ProductListID"));

						sInsertFields = "";
						sInsertValues = "";

						// A position that was loaded keeps its ProductListPosID when it is
						// reinserted. Only new positions draw a fresh ID.
						if(oPosition.get_lProp("ProductListPosID") == 0) oPosition.set_Prop("ProductListPosID", RecordID.glGetNextRecordID(oClientInfo, "tdProductListPosistions"));

						DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oPosition, rs, "", ref sInsertFields, ref sInsertValues);


						if(sInsertFields.bIsNotNullOrEmpty())
						{
							sInsert = "INSERT INTO tdProductListPosistions (" + sInsertFields + ") VALUES (" + sInsertValues + ")";
							DataMethods2.glDBExecute(oClientInfo, sInsert);

						}
					}
				}
			}
			else
			{
				// Without an entity record, the list is written as a <Values> element. Each
				// position is wrapped in a <Position> element around its own XML, and each other
				// property becomes an element with its formatted value, one per line.
				FastString osProductList = new FastString();
				osProductList.bAppend("<Values>" + StringFunctions.vbCrLf());

				foreach ( DynamicObjectProperty oProp in oMember)
				{
					if(StringFunctions.Left(oProp.sName,9) == "Position_")
					{
						string sPosition = "<Position>" + DynamicObjectTools.gsXml((DynamicObject)oProp.vntValue) + "</Position>";
						osProductList.bAppend(sPosition + StringFunctions.vbCrLf());
					}
					else
						osProductList.bAppend("<" + oProp.sName + ">" + msFormatVariantValue(oProp.vntValue) + "</" + oProp.sName + ">" + StringFunctions.vbCrLf());
				}

				osProductList.bAppend("</Values>" + StringFunctions.vbCrLf());

				ClientValues.gbSetClientValue(oClientInfo,"ProductList", osProductList.sString);

			}

			return true;
		}

		public bool gbAddProduct(ClientInfo oClientInfo, int lProductID, int lVariantID)
		{
			DynamicObject oNewValues = new  DynamicObject();

			// Adding a product and variant pair that is already listed does nothing and still
			// returns true.
			if(!oMember.bPropExists("Position_" + lProductID.ToString() + "_" + lVariantID.ToString()))
			{
				oNewValues.set_Prop("ProductID",lProductID);
				oNewValues.set_Prop("VariantID",lVariantID);
				// For a list that has not been saved, this copies 0; gbSave later overwrites it
				// with the real list ID.
				oNewValues.set_Prop("ProductListID",oMember.get_lProp("ProductListID"));

				oMember.set_Prop("Position_" + oNewValues.get_sProp("ProductID") + "_" + oNewValues.get_sProp("VariantID"), oNewValues);

			}
			return true;
		}

		public bool gbDeleteProduct(ClientInfo oClientInfo, int lProductID, int lVariantID)
		{
			// This removes the position in memory only. Because gbSave rewrites all positions, the
			// removal reaches the table on the next save.
			oMember.gbRemoveProperty("Position_" + lProductID.ToString() + "_" + lVariantID.ToString());
			return true;
		}

		public bool gbDeletePosition(ClientInfo oClientInfo, int lProductListPosID)
		{
			DynamicObject oPosition;
			// A matching position is removed through its product and variant key, so
			// gbDeleteProduct's key scheme must stay the same as the one gbLoad and gbAddProduct
			// use.
			foreach(DynamicObjectProperty oObj in oMember)
			{
				if(StringFunctions.Left(oObj.sName,9) == "Position_")
				{
					oPosition =(DynamicObject) oObj.vntValue;
					if(oPosition.get_lProp("ProductListPosID") == lProductListPosID)
						gbDeleteProduct(oClientInfo, oPosition.get_lProp("ProductID"), oPosition.get_lProp("VariantID"));
				}
			}
			return true;
		}


		/// <summary>
		/// Turns a property value into element text for the client-value XML. DBNull gives "". A
		/// date gives its converted string, or "" if it is not a valid date. A string is returned
		/// as it is. Other values are XML-encoded.
		/// </summary>
		private static string msFormatVariantValue(object vntValue)
		{
			DataTypeFunctions.wfEnumDataTypes enmType;
			string sValue = "";
			if(DataTypeFunctions.IsDBNull(vntValue)) return "";

			enmType = DataTypeFunctions.glGetDataType(vntValue);

			if(enmType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate)
			{
				if(DataTypeFunctions.gbDate(vntValue)) return DataTypeFunctions.gsCStr(DataTypeFunctions.gdtCDate(System.Convert.ToString(vntValue)));
				return sValue;
			}

			if(enmType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeString) return DataTypeFunctions.gsCStr(vntValue);

			if(enmType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency)
			{
				// A currency with at most two decimals is formatted with grouping, for example
				// 1234.5 gives "1,234.50" where comma is the group separator. A value such as
				// 1.2345 fails the comparison and is written as plain text.
				if(DataTypeFunctions.gcRound(System.Convert.ToDecimal(vntValue),2 ) == DataTypeFunctions.gcCCur(vntValue))
					sValue = StringFunctions.Format(System.Convert.ToDecimal(vntValue), "#,##0.00");
				else
					sValue = DataTypeFunctions.gsCStr(System.Convert.ToDecimal(vntValue));
			}
			else
			    sValue = XmlFunctions.gsXMLEncode(System.Convert.ToString(vntValue));
			return sValue;
		}
	}
}
