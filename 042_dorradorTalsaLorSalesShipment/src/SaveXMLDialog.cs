/*
 * Loads a dialog's XML into a dynamic object and writes it back to an entity's table. bInit
 * resolves the entity's table, index field and data source from tsEntities, reads the target rows
 * and prepares an update expression. bSave then executes that expression. bSave relies on state
 * that only bInit sets, so bInit must succeed first.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Shipment
{
    /// <summary>
    /// SaveXMLDialog
    /// </summary>
    public class SaveXMLDialog
    {
        /// <summary>
        /// Holds the translated reason when bInit fails on one of its two lookups; other failures
        /// leave it unchanged.
        /// </summary>
        public string sErrorMsg { get; set; }
        public string sEntity { get; set; }
        public DynamicObject oDyn { get; set; }
        public ClientInfo oClient { get; set; }

        /// <summary>
        /// First holds the tsEntities row for the entity, then is replaced by the rows of the
        /// entity's table that the update expression is built from.
        /// </summary>
        public Recordset rs { get; set; }
        public Recordset rsEntity { get; set; }

        private string msUpdateQuery;
        private string sClause = "";
        private string sTable = "";
        private string sID;
        private int lID;

        /// <summary>
        /// oEntityIndexField must be a string or a boxed Int32; any other type makes the cast in
        /// the else branch throw InvalidCastException. A false return from loading the dialog XML
        /// sets no sErrorMsg.
        /// </summary>
        public bool bInit(ClientInfo oClientInfo, XmlNode oRoot, string sEntityName, object oEntityIndexField)
        {
            this.oClient = oClientInfo;
            this.sEntity = sEntityName;
            this.rs = DataMethods.grsGetDBRecordset(oClientInfo, "DBTableName,DBIndexField,DataSource", "tsEntities", "EntityName=" + sEntityName.gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (this.rs.EOF)
            {
                this.sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Das angegebene Entity" + sEntityName + " wurde nicht gefunden.");
                return false;
            }
            if (DynamicObjectTools.gbInit(oDyn, XmlFunctions.gsXmlConvertFromDialog(oRoot.xml)))
            {
                if (oEntityIndexField is string)
                {
                    sID = (string)oEntityIndexField;
                    this.rsEntity = DataMethods.grsGetDBRecordset(oClientInfo, "*", ((System.Object)(rs.Fields["DBTableName"])).ToString(), ((System.Object)(rs.Fields["DBIndexField"])).ToString() + "=" + sID.gs2Sql(), "", "", (PublicEnums.wfEnumDataSources)((System.Object)(this.rs.Fields["DataSource"])));
                }
                else
                {
                    lID = (Int32)oEntityIndexField;
                    this.rsEntity = DataMethods.grsGetDBRecordset(oClientInfo, "*", ((System.Object)(rs.Fields["DBTableName"])).ToString(), ((System.Object)(rs.Fields["DBIndexField"])).ToString() + "=" + lID.ToString(), "", "", (PublicEnums.wfEnumDataSources)((System.Object)(this.rs.Fields["DataSource"])));
                }
                sTable = this.rsEntity.get_Item("DBTableName").sValue;
                if (this.rsEntity.get_Item("DBDefaultClause").sValue.bIsNotNullOrEmpty())
                {
                    sClause = "WHERE + " + this.rsEntity.get_Item("DBDefaultClause").sValue;
                }
                // When DBDefaultClause is empty, sClause stays empty and the whole table is read.
                this.rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, sClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (this.rs.EOF)
                {
                    this.sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen des Entitys: " + sEntityName);
                    return false;
                }

                // msUpdateQuery is filled by reference; if it ends up equal to the empty string,
                // bSave returns false without executing anything.
                DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, this.rs, "", ref this.msUpdateQuery);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool bSave()
        {
            if (!this.msUpdateQuery.Equals(""))
            {
                // The row filter is sClause alone, so the ID passed to bInit does not restrict
                // this UPDATE.
                DataMethods2.glDBExecute(oClient, "Update " + sTable + " SET " + msUpdateQuery + " " + sClause);
                return true;
            }
            else
            {
                return false;
            }
        }




    }
}
