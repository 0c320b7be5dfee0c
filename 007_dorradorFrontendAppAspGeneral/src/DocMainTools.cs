/*
 * Builds the document-browser tree nodes, works out where a document sits in that tree, lists
 * shared personal folders and drives bulk image conversion for webshop product documents. The four
 * tree builders follow the same steps: strip the caller's ID prefix, raise a cancellable
 * before-event, build a SQL clause, read one level of folders or reference types, turn each row
 * into an AspTreeViewNode whose ID carries the prefix back, then raise the after-event. Folder
 * nesting is stored as a dotted path string in which each level adds four characters plus a dot,
 * so child and root levels are found with LIKE patterns and LEN checks. The image-clause builder
 * and the converter are separate helpers: one fills a document filter from menu XML, the other
 * resizes a given list of documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

using dorrador.FrontendSystem.AspTools;

namespace dorrador.FrontendApp.AspGeneral
{
	/// <summary>
	/// Static helpers only; no state is kept between calls, everything is read from or written to
	/// the database through the ClientInfo passed in.
	/// </summary>
	public class DocMainTools
	{
		/// <summary>
		/// Overload for a tree whose node IDs carry no prefix; passes an empty prefix, so the
		/// parent ID is used unchanged.
		/// </summary>
		public static Collection goGetDocMainTreeNodes(ClientInfo oClientInfo, string sParentNodeID, string sParentNodeData, string sUserData)
		{
			return goGetDocMainTreeNodes(oClientInfo, sParentNodeID, sParentNodeData, sUserData, "");
		}

		/// <summary>
		/// Returns the child folders of one team document group, or the root folders when the
		/// parent ID is empty; nodes are keyed by DocumentGroupName.
		/// </summary>
		public static Collection goGetDocMainTreeNodes(ClientInfo oClientInfo, string sParentNodeID, string sParentNodeData, string sUserData, string sPrefix)
		{
			AspTreeViewNode oNode;
			Collection oNodes = new Collection();
			Recordset rs;
			string sClause;
			bool bParent;
			string sDocumentGroupDesc;
			DynamicObject oEventObject = new DynamicObject();
			string sCurrentFolder;
			string sTmpParentNodeID;
			// Node IDs handed to the client are the prefix plus the key, so the prefix is removed
			// here to get back the bare key used in SQL and in the event object.
			if(Extensions.bIsNullOrEmpty(sPrefix)) sTmpParentNodeID=sParentNodeID; else sTmpParentNodeID=StringFunctions.Replace(sParentNodeID, sPrefix, "", true);

			// The same Nodes collection that is returned is placed on the event object, so before-
			// and after-event handlers can add or change nodes.
			oEventObject.set_Prop("ParentNodeID", sTmpParentNodeID);
			oEventObject.set_Prop("ParentNodeData", sParentNodeData);
			oEventObject.set_Prop("UserData", sUserData);
			oEventObject.set_Prop("Nodes", oNodes);
			// A handler that vetoes the before-event makes the method return the empty collection
			// without touching the database.
			if(!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject)) return oNodes;

			// Looks up the parent's dotted tree path; an unknown parent yields an empty path and
			// drops to the root-level clause below.
			sCurrentFolder=DataMethods.gsGetDBValue(oClientInfo, "DocumentGroupTree", "tdDocumentGroups", "DocumentGroupName =" + DataTools.gsStr2Sql(sTmpParentNodeID), "");

			// Children are exactly one level deeper: for parent path "0001." the pattern matches
			// "0001.____." such as "0001.0003.", but not grandchildren like "0001.0003.0002.".
			// Without a usable parent the root level is chosen, meaning rows with no path or a
			// five-character path.
			if(Extensions.bIsNotNullOrEmpty(sTmpParentNodeID) && Extensions.bIsNotNullOrEmpty(sCurrentFolder))
				sClause="tdDocumentGroups.DocumentGroupTree LIKE " + Extensions.gs2Sql(sCurrentFolder + "____.");
			else if(Extensions.bIsNullOrEmpty(sTmpParentNodeID))
				sClause="tdDocumentGroups.DocumentGroupTree IS NULL OR LEN(DocumentGroupTree)=5";
			else
				sClause="tdDocumentGroups.DocumentGroupTree IS NULL OR LEN(DocumentGroupTree)=5";
			//---------------------------------------------------------
			User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", sUserData, true);
			//---------------------------------------------------------
			sClause=Extensions.gsClauseAnd(sClause, EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "DocumentGroups", ""));
			// Ordering by tree path then description keeps siblings in path order, with the
			// description deciding ties.
			rs=DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDocumentGroups", sClause, "", "DocumentGroupTree,DocumentGroupDesc " );
			// Each row becomes one node; the recordset is closed only after the loop, so an
			// exception inside it leaves it open.
			while(!rs.EOF) {
				bParent=false;
				// A node gets an expand marker only if at least one row exists one level below its
				// own path; rows with an empty path are always shown as leaves.
				if(Extensions.bIsNotNullOrEmpty(rs["DocumentGroupTree"].sValue) && DataMethods.glGetDBCount(oClientInfo, "tdDocumentGroups", "DocumentGroupTree Like " + Extensions.gs2Sql(rs["DocumentGroupTree"].sValue + "____.")) > 0)
					bParent=true;

				// The stored description is a dictionary key translated for the current client's
				// language.
				sDocumentGroupDesc=Dictionary.gsTranslate(oClientInfo, rs["DocumentGroupDesc"].sValue);
				// The prefix is added back so the ID matches the client's naming and can be
				// stripped again when this node is expanded.
				oNode = new AspTreeViewNode(sPrefix+rs["DocumentGroupName"].sValue ,
					sDocumentGroupDesc, bParent, true);
				oNode.sData=rs["DocumentGroupName"].sValue;
				// sData is XML-encoded because the folder name may contain characters that are
				// special in XML.
				oNode.sData=XmlFunctions.gsXMLEncode(oNode.sData);

				oNodes.Add(oNode);
				rs.MoveNext();
			}
			rs.Close();

			//---------------------------------------------------------
			User.gbSetUserPreference(oClientInfo,"Entity_Documents_TreeParent", "0", true);
			//---------------------------------------------------------

			SysEvents.gbRaiseAfterEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject);

			// Returns the same collection instance that event handlers saw, including any nodes
			// they added.
			return oNodes;
		}

		/// <summary>
		/// Like the team tree, but reads the current user's personal folders, keyed by numeric
		/// GroupID instead of by name.
		/// </summary>
		public static Collection goGetDocMainOwnTreeNodes(ClientInfo oClientInfo, string sParentNodeID, string sParentNodeData, string sUserData, string sPrefix)
		{
			AspTreeViewNode oNode;
			Collection oNodes=new Collection();
			Recordset rs;
			string sClause="";
			bool bParent;
			string sDocumentGroupDesc;
			DynamicObject oEventObject=new DynamicObject();
			string sCurrentFolder;
			string sTmpParentNodeID;
			if(Extensions.bIsNullOrEmpty(sPrefix)) sTmpParentNodeID=sParentNodeID; else sTmpParentNodeID=StringFunctions.Replace(sParentNodeID, sPrefix, "", true);

			oEventObject.set_Prop("ParentNodeID", sTmpParentNodeID);
			oEventObject.set_Prop("ParentNodeData", sParentNodeData);
			oEventObject.set_Prop("UserData", sUserData);
			oEventObject.set_Prop("Nodes", oNodes);
			if(!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject)) return oNodes;

			// The parent ID is converted to an integer before building the clause, so a
			// non-numeric ID becomes whatever glCInt returns for it rather than text in the SQL.
			sCurrentFolder=DataMethods.gsGetDBValue(oClientInfo, "DocumentGroupTree", "tdDocumentGroupsPersonal", "GroupID =" + DataTypeFunctions.glCInt(sTmpParentNodeID).ToString());

			// Same one-level LIKE and root-level rules as the team tree, applied to the personal
			// folder table.
			if(Extensions.bIsNotNullOrEmpty(sTmpParentNodeID) && Extensions.bIsNotNullOrEmpty(sCurrentFolder))
				sClause="tdDocumentGroupsPersonal.DocumentGroupTree LIKE " + Extensions.gs2Sql(sCurrentFolder + "____.");
			else if(Extensions.bIsNullOrEmpty(sTmpParentNodeID))
				sClause="(tdDocumentGroupsPersonal.DocumentGroupTree  IS NULL OR LEN(DocumentGroupTree) = 5)";
			else
				sClause="(tdDocumentGroupsPersonal.DocumentGroupTree  IS NULL OR LEN(DocumentGroupTree) = 5)";

			//---------------------------------------------------
			sClause=DataTools.gsClauseAnd(sClause, "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
			// The preference is set to the caller's user data before the query and reset to "0"
			// after it.
			User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", sUserData, true);
			//--------------------------------------------------------
			rs=DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDocumentGroupsPersonal", sClause, "", "DocumentGroupTree,DocumentGroupDesc");
			while(!rs.EOF) {
				bParent=false;
				// The child test counts rows across the whole personal table, without the owner
				// filter used for the listing.
				if(Extensions.bIsNotNullOrEmpty(rs["DocumentGroupTree"].sValue) && DataMethods.glGetDBCount(oClientInfo, "tdDocumentGroupsPersonal", "DocumentGroupTree Like " + Extensions.gs2Sql(rs["DocumentGroupTree"].sValue + "____.")) > 0)
					bParent=true;

				//---------------------------------------
				sDocumentGroupDesc=Dictionary.gsTranslate(oClientInfo, rs["DocumentGroupDesc"].sValue);

				// Node ID is prefix plus GroupID; sData holds the bare GroupID, XML-encoded.
				oNode = new AspTreeViewNode(sPrefix+rs["GroupID"].sValue,
					sDocumentGroupDesc, bParent, true);

				oNode.sData=rs["GroupID"].sValue;
				oNode.sData = XmlFunctions.gsXMLEncode(oNode.sData);

				oNodes.Add(oNode);
				rs.MoveNext();
			}
			rs.Close();
			//---------------------------------------------------------
			User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", "0", true);
			//---------------------------------------------------------
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject);

			return oNodes;
		}


		/// <summary>
		/// Lists personal folders owned by other users, filtered per row by folder permission, with
		/// the owner's name put before each description.
		/// </summary>
		public static Collection goGetDocMainSharedTreeNodes(ClientInfo oClientInfo, string sParentNodeID, string sParentNodeData, string sUserData, string sPrefix)
		{
			AspTreeViewNode oNode;
			Collection oNodes=new Collection();
			Recordset rs;
			string sClause="";
			bool bParent;
			string sDocumentGroupDesc;
			DynamicObject oEventObject=new DynamicObject();
			string sCurrentFolder;
			string sTmpParentNodeID;
			if(Extensions.bIsNullOrEmpty(sPrefix)) sTmpParentNodeID=sParentNodeID; else sTmpParentNodeID=StringFunctions.Replace(sParentNodeID, sPrefix, "", true);

			oEventObject.set_Prop("ParentNodeID", sTmpParentNodeID);
			oEventObject.set_Prop("ParentNodeData", sParentNodeData);
			oEventObject.set_Prop("UserData", sUserData);
			oEventObject.set_Prop("Nodes", oNodes);
			if(!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject)) return oNodes;

			sCurrentFolder=DataMethods.gsGetDBValue(oClientInfo, "DocumentGroupTree", "tdDocumentGroupsPersonal", "GroupID =" + DataTypeFunctions.glCInt(sTmpParentNodeID).ToString());

			// When there is no parent or its path is empty, this step adds no tree filter, so the
			// query is limited only by the owner filter.
			if(Extensions.bIsNotNullOrEmpty(sTmpParentNodeID) && Extensions.bIsNotNullOrEmpty(sCurrentFolder))
				sClause="tdDocumentGroupsPersonal.DocumentGroupTree LIKE " + Extensions.gs2Sql(sCurrentFolder + "____.");
			//--------------------------------------------------
			sClause=DataTools.gsClauseAnd(sClause, "UserInitials<>" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
			User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", sUserData, true);
			//---------------------------------------------------------
			rs=DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDocumentGroupsPersonal", sClause, "", "UserInitials, DocumentGroupTree, DocumentGroupDesc");
			while(!rs.EOF) {
				// bParent is never set to true in this loop, so every shared node is created as a
				// leaf.
				bParent=false;

				string sUserInititals, sUserDesc;
				sUserInititals=rs["UserInitials"].sValue;
				// One extra lookup per row fetches the owner's display name from tsUsers.
				sUserDesc=DataMethods.gsGetDBValue(oClientInfo, "UserDesc", "tsUsers", " UserInitials=" + sUserInititals.gs2Sql());
				// Example: owner name "Smith" and translated description "Offers" give the node
				// text "Smith - Offers".
				sDocumentGroupDesc=sUserDesc + " - " + Dictionary.gsTranslate(oClientInfo, rs["DocumentGroupDesc"].sValue);

				//---------------------------------------
				bool bIsOwnOrReadFolder=sUserInititals==oClientInfo.oClientProperties.sCurrentUser;
				// A row is shown when its owner equals the current user or the Write permission
				// check on its GroupID succeeds; other rows are skipped but still advanced past.
				bIsOwnOrReadFolder=bIsOwnOrReadFolder ||
					DocPermissions.gbCheckFolderPermission(oClientInfo, rs["GroupID"].lValue, DocPermissions.AccessRightsEnum.Write);

				if(bIsOwnOrReadFolder==true)
				{
					oNode=new AspTreeViewNode(sPrefix+rs["GroupID"].sValue,
						sDocumentGroupDesc, bParent, true);

					oNode.sData=rs["GroupID"].sValue;
					oNode.sData = XmlFunctions.gsXMLEncode(oNode.sData);

					oNodes.Add(oNode);
				}
				rs.MoveNext();
			}
			rs.Close();

			//---------------------------------------------------------
			User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", "0", true);
			//---------------------------------------------------------
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject);

			return oNodes;
		}

		/// <summary>
		/// Builds the two-level tree of document reference types: main groups at the root, their
		/// type entries below.
		/// </summary>
		public static Collection goGetDocMainLinkTreeNodes(ClientInfo oClientInfo, string sParentNodeID, string sParentNodeData, string sUserData, string sPrefix)
		{
			AspTreeViewNode oNode;
			Collection oNodes=new Collection();
			Recordset rs;
			string sClause;
			bool bParent;
			string sTypeDesc;
			DynamicObject oEventObject=new DynamicObject();
			string sTmpParentNodeID;
			if(Extensions.bIsNullOrEmpty(sPrefix)) sTmpParentNodeID=sParentNodeID; else sTmpParentNodeID=StringFunctions.Replace(sParentNodeID, sPrefix, "", true);

			oEventObject.set_Prop("ParentNodeID", sTmpParentNodeID);
			oEventObject.set_Prop("ParentNodeData", sParentNodeData);
			oEventObject.set_Prop("UserData", sUserData);
			oEventObject.set_Prop("Nodes", oNodes);
			if(!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject)) return oNodes;

			// An empty parent ID means the root level is requested; any other value is taken as a
			// MainGroupID.
			if(Extensions.bIsNullOrEmpty(sTmpParentNodeID))
			{
				sClause="LEN(MainGroupID)>0";
				// DISTINCT yields each non-empty MainGroupID once; rows with an empty main group
				// are excluded by the LEN test.
				rs=DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT MainGroupID", "tsDocumentReferenceTypes", sClause, "", "MainGroupID");
				while(!rs.EOF) {
					// Main groups are always marked expandable, without checking whether they have
					// types.
					bParent=true;
					sTypeDesc=Dictionary.gsTranslate(oClientInfo, rs["MainGroupID"].sValue );

					oNode = new AspTreeViewNode(sPrefix+rs["MainGroupID"].sValue,
						sTypeDesc, bParent, true);

					oNode.sData=rs["MainGroupID"].sValue;
					oNode.sData=XmlFunctions.gsXMLEncode(oNode.sData); // Wegen Sonderzeichen

					oNodes.Add(oNode);
					rs.MoveNext();
				}
			}
			else
			{
				sClause="MainGroupID=" + DataTools.gsStr2Sql(sTmpParentNodeID);
				// Second level: the types inside the chosen main group, as leaf nodes keyed by
				// TypeID.
				rs=DataMethods.grsGetDBRecordset(oClientInfo, "TypeID,TypeDesc", "tsDocumentReferenceTypes", sClause, "", "MainGroupID");
				while(!rs.EOF) {
					bParent=false;
					sTypeDesc=Dictionary.gsTranslate(oClientInfo, rs["TypeDesc"].sValue );

					oNode = new AspTreeViewNode(sPrefix+rs["TypeID"].sValue,
						sTypeDesc, bParent, true);

					oNode.sData=rs["TypeID"].sValue;
					oNode.sData=XmlFunctions.gsXMLEncode(oNode.sData); // Wegen Sonderzeichen


					oNodes.Add(oNode);
					rs.MoveNext();
				}
			}
			// Both branches assign rs, so a single Close covers either level.
			rs.Close();
			//---------------------------------------------------------
			User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", "0", true);
			//---------------------------------------------------------
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oEventObject);

			return oNodes;
		}


		/// <summary>
		/// Works out which tree node a document should be shown under, by checking a fixed order of
		/// sources and stopping at the first match.
		/// </summary>
		public static string gsGetDocumentTreeNode(ClientInfo oClientInfo, int lDocumentID)
		{
			string sNodeID="";
			int lGroupID;
			string sDocGroup;

			bool bFound=false;
			
			// Zuerst in den eigenen Verweisen suchen:
			lGroupID=DataMethods.glGetDBValue(oClientInfo, "GroupID", "tdDocumentGroupsPersonalReferences INNER JOIN tdDocumentGroupsPersonal ON tdDocumentGroupsPersonalReferences.DocumentGroupID = tdDocumentGroupsPersonal.GroupID", "tdDocumentGroupsPersonalReferences.DocumentID=" + lDocumentID.ToString() + " AND tdDocumentGroupsPersonalReferences.UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
			if(lGroupID>0)
			{
				// Example: GroupID 42 gives "Own_Docs42", the personal-tree prefix followed by the
				// folder key.
				sNodeID="Own_Docs" + lGroupID.ToString();
				bFound=true;
			}

			if(bFound==false)
			{
				// Ansonsten in den Teamverweisen suchen:
				sDocGroup=DataMethods.gsGetDBValue(oClientInfo, "DocumentGroup", "tdDocuments", "DocumentID=" + lDocumentID.ToString());
				if(Extensions.bIsNotNullOrEmpty(sDocGroup))
				{
					sNodeID="TeamDocs" + sDocGroup;
					bFound=true;
				}
			}

			if(bFound==false)
			{
				// Prüfen ob es eigenes Dokument ist:
				string sUserName=DataMethods.gsGetDBValue(oClientInfo, "UserName", "tdDocuments", "DocumentID=" + lDocumentID.ToString());
				if(sUserName==oClientInfo.oClientProperties.sCurrentUser)
				{
					sNodeID="Own_Docs";
					bFound=true;
				}
			}

			// Anything else falls back to the root of the team tree.
			if(bFound==false) sNodeID="TeamDocs";

			return sNodeID;
		}

		/// <summary>
		/// Returns a comma-separated GroupID list of other users' personal folders that pass the
		/// permission check.
		/// </summary>
		public static string gsGetSharedFolders(ClientInfo oClientInfo)
		{
			// Liefert alle freigegebenen Ordner
			string sSharedFolders="0";
			int lGroupID;
			Recordset oFS=DataMethods.grsGetDBRecordset(oClientInfo, "GroupID", "tdDocumentGroupsPersonal", "UserInitials <> " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));

			while(!oFS.EOF)
			{
				// Prüfen ob Dokumentegruppenberechtigung vorhanden ist:
				lGroupID=oFS.get_Fields("GroupID").lValue;
				if(DocPermissions.gbCheckFolderPermission(oClientInfo, lGroupID))
					sSharedFolders += "," + lGroupID.ToString();

				oFS.MoveNext();
			}
			oFS.Close();

			return sSharedFolders;
		}

		/// <summary>
		/// Narrows the document query for image conversion from the filter values in the menu XML.
		/// sClause is extended with AND, while sTables is replaced by a fixed join of documents,
		/// product links, document types and products.
		/// </summary>
		public static void gGetImageConvertDocumentClause(ClientInfo oClientInfo, XmlDocument oXmlDoc, ref string sClause, ref string sTables)
		{
			XmlNode oXMLDocMenu;
			//--------------------------------------------------
			string sDocumentGroup = string.Empty;
			string sProductGroup = string.Empty;
			int lProductCatalog = 0;
			int lBulkImportRun = 0;
			bool bSubFolders = false;
			bool bProductSubGroups = false;
			bool bSubCatalogs = false;

			//--------------------------------------------------
			sTables =
				"tdDocuments " +
				" INNER JOIN tdWebshopProductDocuments ON tdWebshopProductDocuments.DocumentID = tdDocuments.DocumentID " +
				" INNER JOIN tsDocumentTypes ON tsDocumentTypes.DocumentTypeID = tdDocuments.DocumentType " +
				" INNER JOIN tdProducts ON tdProducts.ProductID = tdWebshopProductDocuments.ProductID ";

			// Private documents are excluded: only rows whose PrivateDocID is zero, negative or
			// NULL pass.
			sClause = Extensions.gsClauseAnd(sClause, "(tdDocuments.PrivateDocID <= 0 OR tdDocuments.PrivateDocID IS NULL)");
			sClause = Extensions.gsClauseAnd(sClause, "tsDocumentTypes.DocumentType = 'Image'"); // Only documents of type Image

			// Document Group
			XmlNode oXmlMenu = oXmlDoc.documentElement;
			
			// The "//" XPath finds the control anywhere in the document; a missing control leaves
			// the default value.
			oXMLDocMenu = oXmlMenu.selectSingleNode("//cboDocumentGroup");
			if(oXMLDocMenu != null) sDocumentGroup = oXMLDocMenu.text;
			
			oXMLDocMenu = oXmlMenu.selectSingleNode("//chkDocumentSubGroups");
			// A checkbox counts as checked only when its text is exactly "-1".
			if(oXMLDocMenu != null) bSubFolders = oXMLDocMenu.text=="-1";
			if(!string.IsNullOrEmpty(sDocumentGroup))
			{
				if(bSubFolders)
				{
					// Include group and sub groups:
					string sDocumentTree = DataMethods.gsGetDBValue(oClientInfo, "DocumentGroupTree", "tdDocumentGroups", "DocumentGroupName=" + Extensions.gs2Sql(sDocumentGroup));
					// With sub-groups requested but no stored tree path, the filter falls back to
					// the exact group; otherwise every group whose path starts with the chosen one
					// is included, itself among them.
					if(string.IsNullOrEmpty(sDocumentTree))
						sClause = Extensions.gsClauseAnd(sClause, "tdDocuments.DocumentGroup=" + Extensions.gs2Sql(sDocumentGroup));
					else
						sClause = Extensions.gsClauseAnd(sClause, "tdDocuments.DocumentGroup IN (SELECT DocumentGroupName from tdDocumentGroups WHERE DocumentGroupTree like " + Extensions.gs2Sql(sDocumentTree + "%") + ") ");
				}
				else
				{
					// Include group only:
					sClause = Extensions.gsClauseAnd(sClause, "tdDocuments.DocumentGroup=" + Extensions.gs2Sql(sDocumentGroup));
				}
			}
			
			// #################################################################
			// Product Group
			oXMLDocMenu = oXmlMenu.selectSingleNode("//cboProductGroup");
			if(oXMLDocMenu != null) sProductGroup = oXMLDocMenu.text;

			oXMLDocMenu = oXmlMenu.selectSingleNode("//chkProductSubGroups");
			if(oXMLDocMenu != null) bProductSubGroups = (oXMLDocMenu.text == "-1");
			// Product group filtering follows the same exact-or-subtree rule, applied to the
			// products' group and the product group tree.
			if(!string.IsNullOrEmpty(sProductGroup))
			{
				if(bProductSubGroups)
				{
					// Include Products and SubProducts:
					string sProductTree = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + Extensions.gs2Sql(sProductGroup));
					if(string.IsNullOrEmpty(sProductTree))
						sClause = Extensions.gsClauseAnd(sClause, "tdPRoducts.ProductGroup=" + Extensions.gs2Sql(sProductGroup));
					else
						sClause = Extensions.gsClauseAnd(sClause, "tdPRoducts.ProductGroup IN (SELECT ProductGroupName from tdProductGroups WHERE ProductGroupTree like " + Extensions.gs2Sql(sProductTree + "%") + ") ");
				}
				else
				{
					// Include Products only:
					sClause = Extensions.gsClauseAnd(sClause, "tdPRoducts.ProductGroup=" + Extensions.gs2Sql(sProductGroup));
				}
			}

			// #################################################################
			// Product Catalog
			oXMLDocMenu = oXmlMenu.selectSingleNode("//cboProductCatalog");
			if(oXMLDocMenu != null) lProductCatalog = DataTypeFunctions.glCInt(oXMLDocMenu.text);

			oXMLDocMenu = oXmlMenu.selectSingleNode("//chkSubCatalogs");
			if(oXMLDocMenu != null) bSubCatalogs = oXMLDocMenu.text == "-1";
			// A catalog value of zero or below, or a missing control, adds no catalog filter.
			if(lProductCatalog>0)
			{
				if(bSubCatalogs)
				{
					// Include catalog and sub catalogs:
					string sCatalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lProductCatalog.ToString());
					// With a tree path, products in the catalog or any catalog below it qualify;
					// without one, only direct members of the catalog.
					if(!string.IsNullOrEmpty(sCatalogTree))
						sClause = Extensions.gsClauseAnd(sClause, "tdProducts.ProductID IN (SELECT CP.ProductID FROM tdProductCatalogProducts CP INNER JOIN tdPRoductCatalogs C ON C.CatalogID=CP.CatalogID WHERE C.CatalogTree like " + Extensions.gs2Sql(sCatalogTree + "%") + ")");
					else
						sClause = Extensions.gsClauseAnd(sClause, "tdProducts.ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE CatalogID=" + lProductCatalog.ToString() + ")");
				}
				else
				{
					// Include catalog only:
					sClause = Extensions.gsClauseAnd(sClause, "tdProducts.ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE CatalogID=" + lProductCatalog.ToString() + ")");
				}
			}

			// #################################################################
			// Bulk Import Run
			oXMLDocMenu = oXmlMenu.selectSingleNode("//cboBulkImportRun");
			if(oXMLDocMenu != null) lBulkImportRun = DataTypeFunctions.glCInt(oXMLDocMenu.text);
			// A bulk import run is applied as an extra inner join rather than a WHERE condition,
			// so only documents created by that import run remain.
			if(lBulkImportRun>0)
			{
				sTables = sTables + 
					" INNER JOIN tdProductDocumentImportPos ON tdProductDocumentImportPos.NewDocumentID = tdDocuments.DocumentID " +
					"AND tdProductDocumentImportPos.ImportID=" + lBulkImportRun.ToString();
			}
		}

		/// <summary>
		/// Converts each listed document into each requested webshop image size; returns false only
		/// when either list is null or empty.
		/// </summary>
		public static bool bConvertWebshopImages(ClientInfo oClientInfo, List<int> oListSourceDocumentIDs, 
			ImageDocuments.ImageConverterActionType oImageConverterActionType, 
			List<string> oTargetImageSizes, string sKeepResolutionSizes, string sNoEnlargeSizes)
		{
			if(oListSourceDocumentIDs == null || oListSourceDocumentIDs.Count == 0) return false;
			if(oTargetImageSizes == null || oTargetImageSizes.Count == 0) return false;

			// Resize string list
			for (int i = oTargetImageSizes.Count - 1; i > -1; i--) oTargetImageSizes[i] = oTargetImageSizes[i].gs2Sql();

			// Joins the quoted names with commas; for sizes Thumb and Large this gives a clause of
			// the form SizeName IN ('Thumb','Large'). Aggregate is safe here because the empty
			// list was rejected above.
			string sClause="SizeName IN (" + oTargetImageSizes.Aggregate((current, next) => current + "," + next) + ")";

			FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "SizeName,SizeDesc,Width,Height", "tdWPImageSizes", sClause);

			List<ImageDocuments.ImageSize> listImageSizes = new List<ImageDocuments.ImageSize>();
			while(!rs.EOF) {
				// The two flag strings are matched with semicolons on both sides, so they must be
				// written like ";Thumb;Large;"; a name at either end without its outer semicolon
				// is not found.
				listImageSizes.Add(new ImageDocuments.ImageSize(){
					sName = rs[0].sValue,
					sDesc = rs[1].sValue,
					lWidthInPx = rs[2].lValue,
					lHeightInPx = rs[3].lValue,
					bKeepResolution = sKeepResolutionSizes.Contains(";" + rs[0].sValue + ";"),
					bNoEnlarge = sNoEnlargeSizes.Contains(";" + rs[0].sValue + ";")
				});
				rs.MoveNext();
			}

			// Every document is converted into every size found; names with no row in
			// tdWPImageSizes are skipped.
			foreach (int i in oListSourceDocumentIDs)
			{
				foreach (ImageDocuments.ImageSize imgSize in listImageSizes)
				{
					ImageDocuments.ImageConverter ic = new ImageDocuments.ImageConverter(oClientInfo, i, imgSize, oImageConverterActionType);
					// The converter's return value is not checked, so the method returns true even
					// if single conversions fail.
					ic.bConvert();
				}
			}

			return true;
		}
	}
}
