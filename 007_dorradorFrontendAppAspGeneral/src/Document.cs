/*
 * Builds the child nodes of the document-group tree for one parent: a single "All" root, or the
 * groups one level below a parent. Groups are nested by their DocumentGroupTree path, and direct
 * children are found with a LIKE pattern made of the parent path plus four characters and a
 * period. The node collection is placed in a DynamicObject and passed to the
 * "Entity_Documents"/"MainTree" before and after events, so handlers can cancel the build or
 * change the nodes.
 */
using System.Data.SqlClient;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.FrontendSystem.AspTools;

namespace dorrador.FrontendApp.AspGeneral
{
	/// <summary>
	/// Klasse, die Methoden für die Anzeige des Baumes und der Zweige ("Komponenten") bereitstellt.
	/// </summary>
	public class Document
	{
        /// <summary>
        /// Liefert die Baumknoten des Dokumentengruppenbaums.
        /// </summary>
        /// <param name="oClientInfo">Struktur mit Informationen über den Benutzer, der eine Anzeigekomponente öffnet.</param>
        /// <param name="sParentNodeID">ID des Parent-Knotens der anzuzeige Knoten.</param>
        /// <param name="sParentNodeData">Von der Anzeigekomponenten geladene Informationen über den Parent-Knoten.</param>
        /// <param name="sUserData">Von der Anzeigekomponenten geladene Informationen über den anzuzeigenden Knoten.</param>
        /// <returns>Collection mit AspTreeViewNode-Objekten, die den (Unter-)Baum repräsentieren, der Unterknoten des Parent-Knotens ist.</returns>
        public static Collection goGetDocumentGroupTreeNodes(ClientInfo oClientInfo, string sParentNodeID, string sParentNodeData, string sUserData)
        {
            Collection colNodes = new Collection();
            AspTreeViewNode oNode;
            Recordset oRecordset;
            string sDocumentGroupTree;
            string sClause;
            bool bHasChild;
            string sNodeText;
            DynamicObject oDyn;

            //Event for GroupTree
            oDyn = new DynamicObject();
            oDyn.set_Prop("ParentNodeID", sParentNodeID);
            oDyn.set_Prop("ParentNodeData", sParentNodeData);
            oDyn.set_Prop("UserData", sUserData);
            oDyn.set_Prop("Nodes", colNodes);
            // If a before-handler returns false, the method returns the collection as the handlers
            // left it, without querying and without raising the after event.
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oDyn)) return colNodes;

            // Reads the tree path of the group whose DocumentGroupName equals the parent ID.
            sDocumentGroupTree = DataMethods.gsGetDBValue(oClientInfo, "DocumentGroupTree", "tdDocumentGroups", "DocumentGroupName =" + DataTools.gsStr2Sql(sParentNodeID), "", wfEnumDataSources.wfDataSourceSystem);

            if ((!sParentNodeID.bIsNullOrEmpty()) && (!sDocumentGroupTree.bIsNullOrEmpty()))
            {
                // Each underscore matches exactly one character, so a parent path "0001." matches
                // "0001.0002." but not "0001.0002.0003.", which gives direct children only.
                sClause = "tdDocumentGroups.DocumentGroupTree   Like " + (sDocumentGroupTree + "____.").gs2Sql();
            }
            else
            {
                if (sParentNodeID.bIsNullOrEmpty())
                {
                    // With no parent, only the "All" node is returned, flagged as having children.
                    oNode = new AspTreeViewNode("All", Dictionary.gsTranslate(oClientInfo, "Alle"), true, true);
                    oNode.sData = "All";
                    colNodes.Add(oNode);
                    // This clause matches no row, so the query below adds nothing after "All".
                    sClause = "0=1";
                }
                else
                {
                    // A parent with no tree path, such as "All", lists the top-level groups: those
                    // with no path or a five-character one like "0001.".
                    sClause = "tdDocumentGroups.DocumentGroupTree  IS NULL OR LEN(DocumentGroupTree) = 5";
                }
            }

            // The user data is stored as the "Entity_Documents_TreeParent" preference while the
            // permission clause and queries run, and is reset to "0" after the loop.
            User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", sUserData, true);

            sClause = DataTools.gsClauseAnd(sClause, Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "DocumentGroups"));

            oRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDocumentGroups", sClause, "", "DocumentGroupTree,DocumentGroupDesc", wfEnumDataSources.wfDataSourceSystem);

            while (!oRecordset.EOF)
            {
                bHasChild = false;
                // The child check costs one count query per row, and rows without a tree path are
                // never marked as having children.
                if (oRecordset.Fields["DocumentGroupTree"].sValue.bIsNotNullOrEmpty()
                    && DataMethods.glGetDBCount(oClientInfo, "tdDocumentGroups",
                                         "DocumentGroupTree Like " + (oRecordset.Fields["DocumentGroupTree"].sValue + "____.").gs2Sql(), "*", wfEnumDataSources.wfDataSourceSystem) > 0)
                {
                    bHasChild = true;
                }

                sNodeText = Dictionary.gsTranslateUserLanguage(oClientInfo, oRecordset.Fields["DocumentGroupDesc"].sValue);
                oNode = new AspTreeViewNode(oRecordset.Fields["DocumentGroupName"].sValue, sNodeText, bHasChild , true);
                oNode.sData = oRecordset.Fields["DocumentGroupName"].sValue;
                oNode.sData = XmlFunctions.gsXMLEncode(oNode.sData);
                colNodes.Add(oNode);
                oRecordset.MoveNext();
            }

            oRecordset.Close();

            User.gbSetUserPreference(oClientInfo, "Entity_Documents_TreeParent", "0", true);

            SysEvents.gbRaiseAfterEventObject(oClientInfo, "Entity_Documents", "MainTree", "", oDyn);

            return colNodes;
        }
	}
}
