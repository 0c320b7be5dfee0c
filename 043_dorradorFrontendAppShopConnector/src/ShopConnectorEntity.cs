/*
 * Base for the ShopConnector table wrappers. Each subclass names its table and key columns, and
 * this base loads one row into oMember. It then updates, inserts or deletes that row through a
 * WHERE clause built from the key columns' current values in oMember.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>Fassade einer Zeile einer ShopConnector-Tabelle: Spalten in oMember, Schlüssel msKeys.</summary>
    public abstract class ShopConnectorEntity
    {
        public DynamicObject oMember = new DynamicObject();
        protected abstract string msTable { get; }
        /// <summary>Schlüsselspalten (Komma-Liste); eine einzelne Zahl-ID wird beim Einfügen vergeben.</summary>
        protected abstract string msKeys { get; }

        protected bool mbLoadWhere(ClientInfo oClientInfo, string sWhere)
        {
            // Replaced first so that columns from an earlier load do not survive a query that
            // finds another row or none.
            oMember = new DynamicObject();
            return DynamicObjectTools.gbInit(oMember, DataMethods.grsGetDBRecordset(oClientInfo, "*", msTable, sWhere, "", ""));
        }

        private string msKeyWhere()
        {
            string sWhere = "";
            // Adds one condition per key column, taking the value from oMember. With keys
            // ShopID,ProductID,VariantID and values 2, 10 and 0, all three columns are tested.
            foreach (string sKey in msKeys.Split(','))
                sWhere = sWhere.gsClauseAnd(sKey + "=" + DataTools.gsValue2Sql(oMember.get_vntProp(sKey)));
            return sWhere;
        }

        public bool bInsert(ClientInfo oClientInfo)
        {
            // Only a single key column that is still 0 gets the next record ID; composite keys
            // must already be set by the caller.
            if (!msKeys.Contains(",") && oMember.get_lProp(msKeys, 0) == 0)
                oMember.set_Prop(msKeys, RecordID.glGetNextRecordID(oClientInfo, msTable));
            return DynamicObjectTools.gbInsertTable(oClientInfo, oMember, msTable, "");
        }

        /// <summary>Schreibt die Zeile zurück; gibt es sie noch nicht, wird sie eingefügt.</summary>
        public bool bSave(ClientInfo oClientInfo)
        {
            if (!msKeys.Contains(",") && oMember.get_lProp(msKeys, 0) == 0) return bInsert(oClientInfo);
            // Composite keys and single IDs that are already set: update when a row with these key
            // values exists, otherwise insert.
            if (DataMethods.gbDBExists(oClientInfo, "*", msTable, msKeyWhere()))
                return DynamicObjectTools.gbUpdateTable(oClientInfo, oMember, msTable, msKeyWhere(), msKeys);
            return bInsert(oClientInfo);
        }

        public bool bDelete(ClientInfo oClientInfo) => DataMethods2.glDBDelete(oClientInfo, msTable, msKeyWhere()) > 0;
    }
}
