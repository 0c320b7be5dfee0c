/*
 * Keeps an ordered hierarchy for the rows of one entity table by storing a dotted path of
 * four-digit segments in a tree column, where each segment plus its dot takes five characters
 * (e.g. "0002.0003." is the third child of the second top-level entry). The constructor calls
 * gbInitTableValues to read the table, key, tree field, default clause and data source from
 * tsEntities, and every instance method returns false if that failed. Insertion rereads all rows
 * in path order and renumbers them while slotting the new group in. Deletion and moves rewrite
 * paths with T-SQL string expressions and then close the vacated slot through
 * mUpdateSourceParentSubTree. mbCanMove checks the projected path length against the column size
 * before a branch is moved deeper. The static overloads build a throwaway instance for each call,
 * so tsEntities is read every time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.General
{
    /// <summary>
    /// Verwaltung von Hierarchien für Stamm-Entitäten mit Gruppieren-Felder.
    /// Folgende Feldtypen / Funktionen bzw. Eigenschaften werden unterstützt
    /// - 4 stellige Zahlen: es können pro Ebene bis zu 9999 Gruppen angelegt werden
    /// </summary>
    public class GroupTreesT
    {
        /// <summary>
        /// Upper bound for the per-level counters in gbInsertGroupTree; levels are indexed from 1,
        /// so lPathPos is sized MAXDEPTH + 1.
        /// </summary>
        private const int MAXDEPTH = 20;
        private ClientInfo moClientInfo;
        private string msEntityTable;
        private string msNameField;
        private string msTreeField;
        private string msDescField;
        /// <summary>
        /// Set from DBIndexFieldType == 0. It decides whether key values are quoted in WHERE
        /// clauses or converted with glCInt and written unquoted.
        /// </summary>
        private bool mbStringType; //true wenn Name und not numerish
        /// <summary>
        /// After gbInitTableValues has replaced the $Database$, $User$, $Division$ and $Language$
        /// placeholders, this clause is ANDed onto the queries and updates of this class.
        /// </summary>
        private string msDBDefaultClause;
        private bool mbInitialized;
        /// <summary>
        /// Never holds wfDataSourceDefault after initialisation, because gbInitTableValues maps
        /// that value to wfDataSourceClient.
        /// </summary>
        private PublicEnums.wfEnumDataSources mlDataSource;

        public bool bInitialized
        {
            get { return mbInitialized; }
        }

        public string sEntityTable
        {
            get { return msEntityTable; }
        }

        public string sNameField
        {
            get { return msNameField; }
        }

        public string sTreeField
        {
            get { return msTreeField; }
        }

        public string sDescField
        {
            get { return msDescField; }
        }

        public string sDBDefaultClause
        {
            get { return msDBDefaultClause; }
        }

        public bool bStringType
        {
            get { return mbStringType; }
        }

        public PublicEnums.wfEnumDataSources lDataSource
        {
            get { return mlDataSource; }
        }

        /// <summary>
        /// Instanciert die Klasse für die angegebene Entität.
        /// Ist kein gültiger Eintrag vorhanden, bleibt die Instanz uninitialisiert (bInitialized = false).
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="sEntity">Entität deren Gruppierungsfunktion verwaltet werden soll.</param>
        public GroupTreesT(ClientInfo oClientInfo, String sEntity)
        {
            moClientInfo = oClientInfo;
            // The result is kept because every instance method checks it first and returns false
            // when the entity has no tsEntities row.
            mbInitialized = this.gbInitTableValues(oClientInfo, sEntity);
        }

        /// <summary>
        /// Einfügen einer Gruppe in die Hierarchie. Während dieser Methode darf nicht in -GROUP_TREE editiert werden.
        /// Methoden:
        /// 1- Einfügen als Schwester-Ast
        /// 2- Einfügen als Unter-Ast
        /// 3- Einfügen als Ast hinter ein bastehenden, sortieren: dabei wird eine Ebene hinzugefügt
        /// gbInsertGroupTree "", NewGroup
        /// gbInsertGroupTree Group, NewGroup
        /// gbInsertGroupTree Group, NewGroup, 1
        /// gbInsertGroupTree Group, NewGroup, 2
        /// 
        /// Fügt ein neues Element in den Baum ein.
        /// Bei den Modi lMethod =1 und lMethod=2 werden alle Bäume aktualisiert, die groesser bzw. gleich einfügepunkt sind.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="sEntity">Entität deren Gruppierungsfunktion verwaltet werden soll.</param>
        /// <param name="sGroup"> Name (Primärschlüssel) der Gruppe zu der etwas hinzugefügt werden soll, wenn leer dann wird hinzugefügt bei unterster Gruppen-Ebene (Methode 3)</param>
        /// <param name="sNewGroup"> Name (Primärschlüssel)  des neuen Eintrags </param>
        /// <param name="lMethod"> 1 = Einfügen als Schwester-Ast (in der selben Ebene),
        ///  2 = Einfügen als Unter-Ast,
        ///  3 = Einfügen als Ast hinter ein bestehenden, sortieren: dabei wird eine Ebene hinzugefügt </param>
        /// <param name="sErrorMsg">Return Parameter mit einer entsprechenden Fehlermeldung, falls Maximale Anzahl    (9999) von Einträgen in dieser Ebene erreicht ist</param>
        /// <returns> true wenn erfolgreich,falsch wenn Fehler, Max Anzahl erreicht, Verschachtelung zu tief </returns>
        public static Boolean gbInsertGroupTree(ClientInfo oClientInfo, String sEntity, String sGroup, String sNewGroup, int lMethod, ref String sErrorMsg)
        {
            // Passes an empty additional clause, which the inner method does not AND on because
            // its flag is false for empty text.
            return gbInsertGroupTree(oClientInfo, sEntity, sGroup, sNewGroup, lMethod, ref sErrorMsg, "");
        }

        /// <remarks> sAdditionalClause für Details z.B. "BusUnitGrp = $bu$" 
        /// bzw. für tsOnlineDevices "UserName = '$user$' AND NetServerGroup = '$ns$' AND wfDatabase_Name = '$db$'" </remarks>
        public static Boolean gbInsertGroupTree(ClientInfo oClientInfo, String sEntity, String sGroup, String sNewGroup, int lMethod, ref String sErrorMsg, string sAdditionalClause)
        {
            // A new helper is created per call, so the entity metadata is loaded again each time.
            GroupTreesT oTreeHelper = new GroupTreesT(oClientInfo, sEntity);
            return oTreeHelper.gbInsertGroupTree(sGroup, sNewGroup, lMethod, ref sErrorMsg, sAdditionalClause);
        }

        /// <summary>
        /// Instanz-Methode vgl. Klassen-Methode
        /// </summary>
        public Boolean gbInsertGroupTree(String sGroup, String sNewGroup, int lMethod, ref String sErrorMsg, string sAdditionalClause)
        {
            // Uninitialised instances fail without setting sErrorMsg.
            if (!mbInitialized) return false;
            try
            {
                string sWhere;
                // lPathPos[n] is the running segment number at depth n while rows are walked in
                // path order. lTempPos remembers the depth of sGroup for methods 2 and 3, so the
                // new group can be placed once sGroup's subtree has been passed.
                int[] lPathPos = new int[MAXDEPTH + 1];
                int lTempPos = 0;
                int l;

                // The WHERE template uses the placeholder $1, which is later replaced by sGroup,
                // sNewGroup or the current row's name.
                if (this.bStringType) sWhere = this.sNameField + " = '$1' ";
                else
                {
                    sWhere = this.sNameField + " = $1 ";
                    // For numeric keys an empty group becomes "0", which matches no row. glCInt
                    // then normalises both keys, e.g. "007" becomes "7", so they compare equal to
                    // the names read back from the table.
                    if (sGroup.bIsNullOrEmpty()) sGroup = "0"; //use 0 instead of root, is no row with 0 so we can use it in subselects as root-id
                    sGroup = DataTypeFunctions.glCInt(sGroup).ToString();
                    sNewGroup = DataTypeFunctions.glCInt(sNewGroup).ToString();
                }

                //Bugfix fur Apostroph in Namen 
                sGroup = StringFunctions.Replace(sGroup, "'", "''", true);
                // Both values are now escaped, and the row names read in the loop are escaped the
                // same way, so the equality test against sGroup compares like with like.
                sNewGroup = StringFunctions.Replace(sNewGroup, "'", "''", true);

                sWhere = DataTools.gsClauseAnd(sWhere, this.sDBDefaultClause);
                // The additional clause is only ANDed when it is non-empty.
                sWhere = DataTools.gsClauseAnd(sWhere, sAdditionalClause, sAdditionalClause.bIsNotNullOrEmpty());

                // This unfiltered recordset is only used to read the defined size of the tree
                // column, which is the longest path that can be stored.
                Recordset ors = DataMethods.grsGetDBRecordset(this.moClientInfo, this.sTreeField, this.sEntityTable, "", "", "", this.lDataSource);
                // sPathMax here is the current path of sGroup. It is empty when sGroup has no path
                // or is the "0" root, and then both limit checks below are skipped.
                string sPathMax = DataMethods.gsGetDBValue(this.moClientInfo, this.sTreeField, this.sEntityTable, StringFunctions.Replace(sWhere, "$1", sGroup, true), "", this.lDataSource); //nicht ok für root node
                if (sPathMax.bIsNotNullOrEmpty())
                {
                    // With method 3 a level is added below sGroup, so a path already filling the
                    // column (e.g. 100 characters in a 100-character column) cannot grow.
                    if (lMethod == 3 && StringFunctions.Len(sPathMax) > ors.get_Fields(0).Size - 1)
                    {
                        sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Maximale Verschachtelungstiefe erreicht!");
                        return false;
                    }
                    if (lMethod == 1 || lMethod == 2)
                    {
                        // Counts every row whose path has the same length as sGroup's, which means
                        // every row at that depth under any parent. At 9999 a four-digit segment
                        // would overflow.
                        string sFilter = "LEN(" + this.sTreeField + ")=" + StringFunctions.Len(sPathMax).ToString();
                        sFilter = DataTools.gsClauseAnd(sFilter, this.sDBDefaultClause);
                        sFilter = DataTools.gsClauseAnd(sFilter, sAdditionalClause, sAdditionalClause.bIsNotNullOrEmpty());
                        if (DataMethods.glGetDBCount(this.moClientInfo, this.sEntityTable, sFilter, "*", this.lDataSource) > 9998)
                        {
                            sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Maximale Anzahl von Einträgen in dieser Ebene erreicht!");
                            return false;
                        }
                    }
                }

                //BeginTrans
                moClientInfo.oDataConn.gbBeginTrans(moClientInfo);
                //Prüfen ob schon eintrag vorhanden, dann zu diesem Refreshen, falls nicht dann Eintrag direkt einfügen
                string sTreeFilter = this.sTreeField + " IS NOT NULL";
                // Only rows that already have a path take part in the renumbering; the default and
                // additional clauses limit it to the same scope as the update.
                sTreeFilter = DataTools.gsClauseAnd(sTreeFilter, this.sDBDefaultClause);
                sTreeFilter = DataTools.gsClauseAnd(sTreeFilter, sAdditionalClause, sAdditionalClause.bIsNotNullOrEmpty());
                // Ordering by the zero-padded path string gives depth-first pre-order. For
                // example, "0001." comes before "0001.0001.", which comes before "0002.", so
                // counters can be assigned in one pass.
                Recordset oChildRecordset = DataMethods.grsGetDBRecordset(this.moClientInfo, this.sNameField + " AS GroupName," + this.sTreeField + " AS GroupTree", this.sEntityTable, sTreeFilter, "", this.sTreeField, this.lDataSource);

                // With no tree at all, the new group becomes the first top-level entry "0001.",
                // whatever sGroup and lMethod are.
                if (oChildRecordset.EOF)
                {
                    DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, this.sTreeField + "='0001.'", StringFunctions.Replace(sWhere, "$1", sNewGroup, true), this.lDataSource);
                    moClientInfo.oDataConn.gbCommitTrans(moClientInfo);
                    return true;
                }

                while (!oChildRecordset.EOF)
                {
                    // Depth of the row, e.g. "0001.0003." has 10 characters, giving level 2.
                    int lPos = StringFunctions.Len(oChildRecordset.get_Fields("GroupTree").sValue) / 5;
                    // A pending placement fires at the first row that is not deeper than sGroup,
                    // i.e. just after sGroup's subtree ends. Example with sGroup "0002." having
                    // children "0002.0001." and "0002.0002.", followed by "0003.": method 3 raises
                    // the level to 2 and gives "0002.0003."; method 2 gives "0003.", and the old
                    // "0003." row then becomes "0004.".
                    if (lTempPos != 0 && lPos <= lTempPos)
                    {
                        if (lMethod == 3) lTempPos += 1;
                        lPathPos[lTempPos] += 1;

                        sPathMax = "";
                        for (l = 1; l <= lTempPos; l++) sPathMax += StringFunctions.Format(lPathPos[l], "0000") + ".";
                        // The new group must be exactly one row; any other count rolls back the
                        // whole renumbering.
                        if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, this.sTreeField + "=" + sPathMax.gs2Sql(), StringFunctions.Replace(sWhere, "$1", sNewGroup, true), this.lDataSource) != 1)
                        {
                            sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Fehler beim Speichern der Daten!");
                            moClientInfo.oDataConn.gbRollbackTrans(moClientInfo);
                            return false;
                        }
                        // Cleared so the placement happens only once.
                        lTempPos = 0;
                    }
                    // The escaped name is used both for the comparison with sGroup and inside the
                    // WHERE template for this row's own update.
                    string sRowGroup = StringFunctions.Replace(oChildRecordset.get_Fields("GroupName").sValue, "'", "''", true);
                    //Ist die Gruppe schon vorhanden? Dann alle nachfolgenden Gruppen verschieben
                    if (sRowGroup == sGroup)
                    {
                        //einfügen als Schwester-Ast (in der selben Ebene sortiert)
                        if (lMethod == 1)
                        {
                            // For method 1 the new group takes the slot before sGroup's increment.
                            // If the previous sibling is "0002.", the new group becomes "0003."
                            // and sGroup itself becomes "0004." below, so the new group lands
                            // directly in front of sGroup.
                            lPathPos[lPos] += 1;

                            sPathMax = "";
                            for (l = 1; l <= lPos; l++) sPathMax += StringFunctions.Format(lPathPos[l], "0000") + ".";
                            if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, this.sTreeField + "=" + sPathMax.gs2Sql(), StringFunctions.Replace(sWhere, "$1", sNewGroup, true), this.lDataSource) != 1)
                            {
                                sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Fehler beim Speichern der Daten!");
                                moClientInfo.oDataConn.gbRollbackTrans(moClientInfo);
                                return false;
                            }
                        }
                        //einfügen als Unter-Ast (sortiert wenn eine Ebene folgt)
                        else lTempPos = lPos;
                    }

                    // The counter at this row's depth is advanced, and all deeper counters are
                    // reset so the next child starts again at "0001.". This also closes any gaps
                    // left by earlier deletes.
                    lPathPos[lPos] += 1;
                    for (l = (lPos + 1); l <= MAXDEPTH; l++) lPathPos[l] = 0;

                    sPathMax = "";
                    for (l = 1; l <= lPos; l++) sPathMax += StringFunctions.Format(lPathPos[l], "0000") + ".";
                    // Rows already at their computed path are not written, which keeps the update
                    // count down on large trees.
                    if (sPathMax != oChildRecordset.get_Fields("GroupTree").sValue)
                    {
                        // Each row is addressed by its own name; if it does not update exactly one
                        // row, the transaction is rolled back.
                        if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, this.sTreeField + "=" + sPathMax.gs2Sql(), StringFunctions.Replace(sWhere, "$1", sRowGroup, true), this.lDataSource) != 1)
                        {
                            sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Fehler beim Speichern der Daten!");
                            moClientInfo.oDataConn.gbRollbackTrans(moClientInfo);
                            return false;
                        }
                    }
                    oChildRecordset.MoveNext();
                }
                oChildRecordset.Close();
                oChildRecordset = null;

                // This runs when sGroup's subtree reached the end of the rows, or when a method 3
                // insert has no group. In the root case lTempPos becomes 1 and lPathPos[1] holds
                // the number of top-level rows, so after "0005." the new group gets "0006.".
                if (lTempPos != 0 || ((sGroup.bIsNullOrEmpty() || sGroup == "0") && lMethod == 3))
                {
                    if (lMethod == 3) lTempPos += 1;
                    lPathPos[lTempPos] += 1;
                    sPathMax = "";
                    for (l = 1; l <= lTempPos; l++) sPathMax += StringFunctions.Format(lPathPos[l], "0000") + ".";
                    if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, this.sTreeField + "=" + sPathMax.gs2Sql(), StringFunctions.Replace(sWhere, "$1", sNewGroup, true), this.lDataSource) != 1)
                    {
                        sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Fehler beim Speichern der Daten!");
                        moClientInfo.oDataConn.gbRollbackTrans(moClientInfo);
                        return false;
                    }
                    lTempPos = 0;
                }

                // The method's result is the commit result.
                return moClientInfo.oDataConn.gbCommitTrans(moClientInfo);
            }
            catch (Exception ex)
            {
                // The error is logged and the transaction rolled back before the exception is
                // rethrown to the caller.
                moClientInfo.LogSysEvent("Error in gbInsertGroupTree: " + ex.Message);
                moClientInfo.oDataConn.gbRollbackTrans(moClientInfo);
                throw ex;
            }
        }


        /// <summary>
        /// Löschen der Gruppe und verschieben der Kinder an die Stelle die ihr Vorgänger eingenommen hätte.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="sEntity">Entität deren Gruppierungsfunktion verwaltet werden soll.</param>
        /// <param name="sGroup">Name (Primärschlüssel)  des Eintrages</param>
        /// <param name="sErrorMsg">Return Parameter mit einer entsprechenden Fehlermeldung, falls Verwaltung für sEntity , Fehler beim Löschen</param>
        /// <returns>True wenn erfolgreich, false wenn Fehler</returns>
        public static Boolean gbDeleteGroupTree(ClientInfo oClientInfo, String sEntity, String sGroup, ref String sErrorMsg)
        {
            // Forwards with an empty additional clause.
            return gbDeleteGroupTree(oClientInfo, sEntity, sGroup, ref sErrorMsg, string.Empty);
        }

        /// <remarks> sAdditionalClause für Details z.B. "BusUnitGrp = $bu$" </remarks>
        public static Boolean gbDeleteGroupTree(ClientInfo oClientInfo, String sEntity, String sGroup, ref String sErrorMsg, string sAdditionalClause)
        {
            // By default sGroup is treated as a key value, not as a path.
            return gbDeleteGroupTree(oClientInfo, sEntity, sGroup, ref sErrorMsg, sAdditionalClause, false);
        }

        /// <remarks>sAdditionalClause für Details z.B. "BusUnitGrp = $bu$" </remarks>
        public static Boolean gbDeleteGroupTree(ClientInfo oClientInfo, String sEntity, String sGroup, ref String sErrorMsg, string sAdditionalClause, bool bGroupIsTreeValue)
        {
            // A helper is built per call, as with the insert.
            GroupTreesT oTreeHelper = new GroupTreesT(oClientInfo, sEntity);
            return oTreeHelper.gbDeleteGroupTree(sGroup, ref sErrorMsg, sAdditionalClause, bGroupIsTreeValue);
        }

        /// <summary>
        /// Instanz-Methode vgl. Klassen-Methode
        /// </summary>
        public Boolean gbDeleteGroupTree(String sGroup, ref String sErrorMsg, string sAdditionalClause, bool bGroupIsTreeValue)
        {
            // Uninitialised instances fail without a message.
            if (!mbInitialized) return false;
            try
            {
                string sWhere;
                string sTreeValue;
                // When bGroupIsTreeValue is true, sGroup is already the path to remove and no key
                // lookup is needed.
                if (!bGroupIsTreeValue)
                {
                    // String keys are quoted with gs2Sql, while numeric keys go through glCInt and
                    // are written unquoted.
                    if (this.bStringType) sWhere = this.sNameField + "=" + sGroup.gs2Sql();
                    else sWhere = this.sNameField + "=" + DataTypeFunctions.glCInt(sGroup).ToString();
                    sWhere = DataTools.gsClauseAnd(sWhere, this.sDBDefaultClause);
                    sWhere = DataTools.gsClauseAnd(sWhere, sAdditionalClause);
                    // The lookup is the node's current path; it is empty when the row has no path
                    // or does not exist.
                    sTreeValue = DataMethods.gsGetDBValue(this.moClientInfo, this.sTreeField, this.sEntityTable, sWhere, "", this.lDataSource);
                }
                else
                    sTreeValue = sGroup;

                // Without a path there is nothing to remove, and false is returned with no
                // message.
                if (sTreeValue.bIsNotNullOrEmpty())
                {
                    // LIKE 'path%' matches the node and every descendant, because each descendant
                    // path starts with its ancestor's path. For example, "0002." matches
                    // "0002.0001." but not "0012.".
                    string sSQLWhere = this.sTreeField + " like " + (sTreeValue + "%").gs2Sql();
                    sSQLWhere = DataTools.gsClauseAnd(sSQLWhere, this.sDBDefaultClause);
                    sSQLWhere = DataTools.gsClauseAnd(sSQLWhere, sAdditionalClause);
                    // The whole subtree's paths are set to NULL, while the rows themselves stay in
                    // the table. Only if something was cleared are the later siblings shifted up
                    // one slot to close the gap.
                    if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, this.sTreeField + " = Null", sSQLWhere, this.lDataSource) > 0)
                        GroupTreesT.mUpdateSourceParentSubTree(this.moClientInfo, this.sEntityTable, DataTools.gsClauseAnd(this.sDBDefaultClause, sAdditionalClause), this.lDataSource, this.sTreeField, sTreeValue);
                    // True is also returned when the update touched no rows.
                    return true;
                }
                else return false;
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Error in gbDeleteGroupTree: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Verschieben der Quell-Gruppe so, dass sie in der Hierarchie unter bzw. hinter der Ziel-Gruppe hängt
        /// </summary>
        /// <param name="sEntity">Entität deren Gruppierungsfunktion verwaltet werden soll.</param>
        /// <param name="sTargetId">Name des Zieleintrages</param>
        /// <param name="sSourceId">Name des zu verschiebenden Eintrages</param>
        /// <param name="lMethod">3 = unter ein Element, sortieren,
        ///  sonst hinter ein Element, sortieren</param>
        /// <param name="sErrorMsg">Return Parameter mit einer entsprechenden Fehlermeldung, falls Verwaltung für sEntity , Fehler  beim verschieben  (z.B. Maximale Anzahl von Einträgen in dieser Ebene erreicht, oder Quell-Baum ist im Werden-Baum enthalten)</param>
        /// <returns>True wenn erfolgreich, false wenn Fehler.</returns>
        public static Boolean gbMoveGroupTree(ClientInfo oClientInfo, String sEntity, String sTargetId, String sSourceId, int lMethod, ref String sErrorMsg)
        {
            // A helper is built per call; this path takes no additional clause.
            GroupTreesT oTreeHelper = new GroupTreesT(oClientInfo, sEntity);
            return oTreeHelper.gbMoveGroupTree(sTargetId, sSourceId, lMethod, ref sErrorMsg);
        }

        /// <summary>
        /// Instanz-Methode vgl. Klassen-Methode
        /// </summary>
        public Boolean gbMoveGroupTree(String sTargetId, String sSourceId, int lMethod, ref String sErrorMsg)
        {
            // Uninitialised instances fail without a message.
            if (!mbInitialized) return false;
            try
            {
                string sWhere;
                string sWhereID;
                // Both keys are built the same way as in delete: quoted for string keys, or glCInt
                // values for numeric keys.
                if (this.bStringType)
                {
                    sWhere = this.sNameField + "=" + sTargetId.gs2Sql();
                    sWhereID = this.sNameField + "=" + sSourceId.gs2Sql();
                }
                else
                {
                    sWhere = this.sNameField + "=" + DataTypeFunctions.glCInt(sTargetId).ToString();
                    sWhereID = this.sNameField + "=" + DataTypeFunctions.glCInt(sSourceId).ToString();
                }
                sWhere = DataTools.gsClauseAnd(sWhere, this.sDBDefaultClause);
                sWhereID = DataTools.gsClauseAnd(sWhereID, this.sDBDefaultClause);

                // The target recordset provides both the tree column's defined size, used as the
                // depth limit, and the target's path.
                Recordset oTargetSet = DataMethods.grsGetDBRecordset(this.moClientInfo, this.sTreeField, this.sEntityTable, sWhere, "", "", this.lDataSource);
                int lTreeFieldSize = oTargetSet[0].Size;
                string sPathTarget = oTargetSet[0].sValue;
                string sPathSource = DataMethods.gsGetDBValue(this.moClientInfo, this.sTreeField, this.sEntityTable, sWhereID, "", this.lDataSource);
                // A missing path on either side, or a move onto itself, fails without a message.
                if (!(sPathTarget.bIsNotNullOrEmpty() && sPathSource.bIsNotNullOrEmpty()) || sPathTarget == sPathSource)
                    return false;

                // Moving a node under its own descendant is rejected. For example, source "0002."
                // and target "0002.0001." would make the path refer to itself.
                if (sPathTarget.StartsWith(sPathSource))
                {
                    sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Ein Ast kann nicht in einen eigenen Unter-Ast verschoben werden.");
                    return false;
                }

                // The values hold these things: lTargetPathSize and sTargetParentPath come from
                // the source path, lSourceSize and sSourceParentPath from the target path.
                // sTargetKey is the target's last segment and sSourceKey is the source's. Example:
                // source "0001.0003." and target "0002.0001." give 10, 10, parents "0001." and
                // "0002.", and keys "0001" and "0003".
                int lTargetPathSize = sPathSource.Length;
                int lSourceSize = sPathTarget.Length;
                int lTargetParentSize = lTargetPathSize - 5;
                int lSourcePathParentSize = lSourceSize - 5;
                string sTargetParentPath = StringFunctions.Left(sPathSource, lTargetParentSize);
                string sSourceParentPath = StringFunctions.Left(sPathTarget, lSourcePathParentSize);
                string sTargetKey = StringFunctions.Right(sPathTarget, 5).TrimEnd(new char[] { '.' });
                string sSourceKey = StringFunctions.Right(sPathSource, 5).TrimEnd(new char[] { '.' });
                int sUpdate;
                // The target's numeric segment; the moved branch later gets this number plus one
                // in the different-parent case.
                Int32.TryParse(sTargetKey, out sUpdate);
                // Keys are compared as quoted strings in SQL. Because they are zero-padded to four
                // digits, string order equals numeric order.
                sTargetKey = sTargetKey.gs2Sql();
                sSourceKey = sSourceKey.gs2Sql();
                // A top-level node has an empty parent, which is written as the literal ''.
                if (String.IsNullOrEmpty(sSourceParentPath)) sSourceParentPath = "''";
                else sSourceParentPath = sSourceParentPath.gs2Sql();
                if (String.IsNullOrEmpty(sTargetParentPath)) sTargetParentPath = "''";
                else sTargetParentPath = sTargetParentPath.gs2Sql();
                // Method 3 makes the source the last child of the target.
                if (lMethod == 3)
                {
                    // The arguments passed are the target length, the source's parent length and
                    // the column size. The check is whether the source's deepest descendant still
                    // fits once it is re-rooted under the target.
                    if (!mbCanMove(this.moClientInfo, this.sEntityTable, this.sTreeField, sPathSource, lSourceSize, lTargetParentSize, lTreeFieldSize, this.lDataSource, ref sErrorMsg))
                        return false;

                    // This finds the highest child segment under the target. The target row itself
                    // yields an empty substring. With no children, TryParse leaves 0, so the first
                    // child becomes "0001". This query always reads the client data source and
                    // does not apply the default clause.
                    string sNewChildIndex = DataMethods.gsGetDBValue(this.moClientInfo, "MAX(SUBSTRING(" + this.sTreeField + "," + (lSourceSize + 1) + ",4))", this.sEntityTable, this.sTreeField + " LIKE " + (sPathTarget + "%").gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    int lChildIndex;
                    Int32.TryParse(sNewChildIndex, out lChildIndex);
                    // At 9999 the next child number would need five digits.
                    if (lChildIndex > 9998)
                    {
                        sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Maximale Anzahl von Einträgen in dieser Ebene erreicht!");
                        return false;
                    }

                    // Builds the new path as target path, then the next child number and a dot,
                    // then the part of each path below the source node. Example: target "0002."
                    // with highest child "0003", source "0001.0003.": descendant "0001.0003.0001."
                    // becomes "0002.0004.0001.".
                    StringBuilder sSetText = new StringBuilder(this.sTreeField);
                    sSetText.Append("=");
                    sSetText.Append(sPathTarget.gs2Sql());
                    sSetText.Append("+'");
                    sSetText.Append((lChildIndex + 1).ToString("0000"));
                    sSetText.Append(".'");
                    sSetText.Append("+ RIGHT(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",LEN(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(")-");
                    sSetText.Append(lTargetPathSize);
                    sSetText.Append(")");

                    // The update is limited to the source node and its whole subtree.
                    StringBuilder sWherePerson = new StringBuilder(this.sTreeField);
                    sWherePerson.Append(" LIKE ");
                    sWherePerson.Append((sPathSource + "%").gs2Sql());

                    // If no row moved, the method reports a save error.
                    if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, sSetText.ToString(), DataTools.gsClauseAnd(sWherePerson.ToString(), this.sDBDefaultClause), this.lDataSource) == 0)
                    {
                        sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Fehler beim Speichern der Daten!");
                        return false;
                    }

                    // The source's old path is now unused, so its later siblings under the old
                    // parent shift down one slot.
                    mUpdateSourceParentSubTree(this.moClientInfo, this.sEntityTable, this.sDBDefaultClause, this.lDataSource, this.sTreeField, sPathSource);
                    return true;
                }
                else if (sSourceParentPath == sTargetParentPath)
                {
                    //relativ einfach, Werte verschieben, Path, des neuen, erniedrigen, der im raster zwischen source und target , erhoehen
                    StringBuilder sSetText = new StringBuilder(this.sTreeField);
                    // Same parent, so the siblings are reordered with one CASE update. Rows under
                    // the source key get the target's path prefix, and the other rows in the key
                    // range shift by one toward the source's old slot. RIGHT('000'+...,4) pads the
                    // number back to four digits, and the kept tail starts with the dot after the
                    // segment.
                    sSetText.Append("=CASE SUBSTRING(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",");
                    sSetText.Append(lSourcePathParentSize + 1);
                    sSetText.Append(",4) WHEN ");
                    sSetText.Append(sSourceKey);
                    sSetText.Append(" THEN ");
                    sSetText.Append(sPathTarget.gs2Sql());
                    sSetText.Append("+ RIGHT(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",LEN(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(")-");
                    sSetText.Append(lSourceSize);
                    sSetText.Append(") ELSE ");
                    sSetText.Append(sSourceParentPath);
                    sSetText.Append("+RIGHT('000'+CAST(CAST(SUBSTRING(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",");
                    sSetText.Append(lSourcePathParentSize + 1);
                    // When moving up (target key < source key) the rows in between move down the
                    // list with +1; when moving down they move up with -1. Example under "0001.":
                    // source 0004 and target 0002 gives 0004→0002, 0002→0003, 0003→0004.
                    if (String.Compare(sTargetKey, sSourceKey) < 0) sSetText.Append(",4) AS INT)+1 AS VARCHAR),4)+RIGHT(");
                    else sSetText.Append(",4) AS INT)-1 AS VARCHAR),4)+RIGHT(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",LEN(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(")-");
                    sSetText.Append(lSourceSize - 1);
                    sSetText.Append(") END");

                    StringBuilder sWherePerson = new StringBuilder();
                    // For top-level nodes the parent length is 0, so no prefix filter is added and
                    // the segment is read from position 1.
                    if (lSourcePathParentSize > 0)
                    {
                        sWherePerson.Append("LEFT(");
                        sWherePerson.Append(this.sTreeField);
                        sWherePerson.Append(",");
                        sWherePerson.Append(lSourcePathParentSize);
                        sWherePerson.Append(")=");
                        sWherePerson.Append(sSourceParentPath);
                        sWherePerson.Append(" AND LEN(");
                        sWherePerson.Append(this.sTreeField);
                        sWherePerson.Append(")>");
                        sWherePerson.Append(lSourcePathParentSize);
                        sWherePerson.Append(" AND ");
                    }
                    // BETWEEN is inclusive, so both the source and the target rows, with their
                    // descendants, take part in the update.
                    sWherePerson.Append("SUBSTRING(");
                    sWherePerson.Append(this.sTreeField);
                    sWherePerson.Append(",");
                    sWherePerson.Append(lSourcePathParentSize + 1);
                    sWherePerson.Append(",4) BETWEEN ");
                    if (String.Compare(sTargetKey, sSourceKey) < 0)
                    {
                        sWherePerson.Append(sTargetKey);
                        sWherePerson.Append(" AND ");
                        sWherePerson.Append(sSourceKey);
                    }
                    else
                    {
                        sWherePerson.Append(sSourceKey);
                        sWherePerson.Append(" AND ");
                        sWherePerson.Append(sTargetKey);
                    }

                    // The reorder is a single statement, so no explicit transaction is opened
                    // here.
                    if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, sSetText.ToString(), DataTools.gsClauseAnd(sWherePerson.ToString(), this.sDBDefaultClause), this.lDataSource) == 0)
                    {
                        sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Fehler beim Speichern der Daten!");
                        return false;
                    }
                    return true;
                }
                else
                {
                    // Checks that the deepest descendant of the source fits after re-rooting
                    // before anything is changed.
                    if (!mbCanMove(this.moClientInfo, this.sEntityTable, this.sTreeField, sPathSource, lSourceSize, lTargetParentSize, lTreeFieldSize, this.lDataSource, ref sErrorMsg))
                        return false;

                    // Counts the target's siblings, i.e. paths of the target's length under the
                    // target's parent. At 9999 no further slot can be opened.
                    if (DataMethods.glGetDBCount(this.moClientInfo, this.sEntityTable, "LEN(" + this.sTreeField + ")=" + lSourceSize + " AND LEFT(" + this.sTreeField + "," + (lSourcePathParentSize).ToString() + ")=" + sSourceParentPath, "*", this.lDataSource) > 9998)
                    {
                        sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Maximale Anzahl von Einträgen in dieser Ebene erreicht!");
                        return false;
                    }

                    //relativ einfach, Path des neuen, erhoehen, Werte verschieben
                    StringBuilder sSetText = new StringBuilder(this.sTreeField);
                    sSetText.Append("=");
                    sSetText.Append(sSourceParentPath);
                    sSetText.Append("+RIGHT('000'+CAST(CAST(SUBSTRING(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",");
                    sSetText.Append(lSourcePathParentSize + 1);
                    sSetText.Append(",4) AS INT)+1 AS VARCHAR),4)+RIGHT(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",LEN(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(")-");
                    sSetText.Append(lSourceSize - 1);
                    sSetText.Append(")");

                    StringBuilder sWherePerson = new StringBuilder();
                    if (lSourcePathParentSize > 0)
                    {
                        sWherePerson.Append("LEFT(");
                        sWherePerson.Append(this.sTreeField);
                        sWherePerson.Append(",");
                        sWherePerson.Append(lSourcePathParentSize);
                        sWherePerson.Append(")=");
                        sWherePerson.Append(sSourceParentPath);
                        sWherePerson.Append(" AND LEN(");
                        sWherePerson.Append(this.sTreeField);
                        sWherePerson.Append(")>");
                        sWherePerson.Append(lSourcePathParentSize);
                        sWherePerson.Append(" AND ");
                    }
                    sWherePerson.Append("SUBSTRING(");
                    sWherePerson.Append(this.sTreeField);
                    sWherePerson.Append(",");
                    sWherePerson.Append(lSourcePathParentSize + 1);
                    sWherePerson.Append(",4) >");
                    sWherePerson.Append(sTargetKey);
                    sWherePerson.Append(" AND ");
                    sWherePerson.Append(this.sTreeField);
                    sWherePerson.Append(" NOT LIKE ");
                    sWherePerson.Append((sPathSource + "%").gs2Sql());

                    //Erst werden die nachfolgenden Einträge umgelegt, danach wird der verschobene Ast aktualisiert, so 
                    //kann es keine Verstösse mit gleichen Einträgen bei unterschiedlichen Trees geben
                    bool bOnError = false;
                    // Only this branch opens a transaction, which is why the catch block checks
                    // get_gbInTrans before rolling back.
                    this.moClientInfo.oDataConn.gbBeginTrans(this.moClientInfo);
                    // The row count of this shift is not checked; a target that is the last
                    // sibling legitimately shifts nothing.
                    DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, sSetText.ToString(), DataTools.gsClauseAnd(sWherePerson.ToString(), this.sDBDefaultClause), this.lDataSource);
                    //verschobenen Ast aktualisieren
                    sSetText = new StringBuilder(this.sTreeField);
                    sSetText.Append("=");
                    sSetText.Append(sSourceParentPath);
                    sSetText.Append("+'");
                    sSetText.Append((sUpdate + 1).ToString("0000"));
                    sSetText.Append(".'");
                    sSetText.Append("+ RIGHT(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(",LEN(");
                    sSetText.Append(this.sTreeField);
                    sSetText.Append(")-");
                    sSetText.Append(lTargetPathSize);
                    sSetText.Append(")");

                    sWherePerson = new StringBuilder(this.sTreeField);
                    sWherePerson.Append(" LIKE ");
                    sWherePerson.Append((sPathSource + "%").gs2Sql());

                    // Only when the branch actually moved is the gap at the source's old position
                    // closed.
                    if (DataMethods2.glDBUpdate(this.moClientInfo, this.sEntityTable, sSetText.ToString(), DataTools.gsClauseAnd(sWherePerson.ToString(), this.sDBDefaultClause), this.lDataSource) == 0)
                        bOnError = true;
                    else
                        mUpdateSourceParentSubTree(this.moClientInfo, this.sEntityTable, this.sDBDefaultClause, this.lDataSource, this.sTreeField, sPathSource);

                    // Any failure rolls back both updates together.
                    if (bOnError)
                    {
                        sErrorMsg = Dictionary.gsTranslate(this.moClientInfo, "Fehler beim Speichern der Daten!");
                        this.moClientInfo.oDataConn.gbRollbackTrans(this.moClientInfo);
                        return false;
                    }
                    else
                        return this.moClientInfo.oDataConn.gbCommitTrans(this.moClientInfo);

                }
            }
            catch (Exception ex)
            {
                moClientInfo.LogSysEvent("Error in gbMoveGroupTree: " + ex.Message);
                // The rollback is conditional because only the different-parent move opens a
                // transaction.
                if (moClientInfo.oDataConn.get_gbInTrans(moClientInfo)) moClientInfo.oDataConn.gbRollbackTrans(moClientInfo);
                throw ex;
            }
        }

        /// <summary>
        /// Schiebt alle nachfolgenden Einträge derselben Ebene des Knotens samt Unterknoten um eine Position nach vorne
        /// </summary>
        private static void mUpdateSourceParentSubTree(ClientInfo oClientInfo, string sEntityTable, string sDefaultClause, PublicEnums.wfEnumDataSources lDatasource, string sTreeField, string sNode)
        {
            // sNode is a path that has just been vacated; the parent and the key are derived from
            // it using the fixed five-character segment width.
            int lTargetNodeSize = sNode.Length;
            int lTargetParentSize = lTargetNodeSize - 5;
            string sTargetParentPath = StringFunctions.Left(sNode, lTargetParentSize);
            // The key is quoted so the SQL comparison below is a string comparison on zero-padded
            // segments.
            string sTargetKey = StringFunctions.Right(sNode, 5).TrimEnd(new char[] { '.' }).gs2Sql();

            // For a top-level node the parent becomes the literal '', and the prefix filter below
            // is skipped.
            if (String.IsNullOrEmpty(sTargetParentPath)) sTargetParentPath = "''";
            else sTargetParentPath = sTargetParentPath.gs2Sql();

            //relativ einfach, Path des neuen, um eins vermindern, alle die in der selben Kategorie größer als der Source-Eintrag sind, einen verlegen
            StringBuilder sSetText = new StringBuilder(sTreeField);
            sSetText.Append("=");
            sSetText.Append(sTargetParentPath);
            sSetText.Append("+RIGHT('000'+CAST(CAST(SUBSTRING(");
            sSetText.Append(sTreeField);
            sSetText.Append(",");
            sSetText.Append(lTargetParentSize + 1);
            sSetText.Append(",4) AS INT)-1 AS VARCHAR),4)+RIGHT(");
            sSetText.Append(sTreeField);
            sSetText.Append(",LEN(");
            sSetText.Append(sTreeField);
            sSetText.Append(")-");
            sSetText.Append(lTargetNodeSize - 1);
            sSetText.Append(")");

            StringBuilder sWherePerson = new StringBuilder();
            // LEN > parent length limits the match to descendants of the parent, excluding the
            // parent row itself.
            if (lTargetParentSize > 0)
            {
                sWherePerson.Append("LEFT(");
                sWherePerson.Append(sTreeField);
                sWherePerson.Append(",");
                sWherePerson.Append(lTargetParentSize);
                sWherePerson.Append(")=");
                sWherePerson.Append(sTargetParentPath);
                sWherePerson.Append(" AND LEN(");
                sWherePerson.Append(sTreeField);
                sWherePerson.Append(")>");
                sWherePerson.Append(lTargetParentSize);
                sWherePerson.Append(" AND ");
            }
            sWherePerson.Append("SUBSTRING(");
            sWherePerson.Append(sTreeField);
            sWherePerson.Append(",");
            sWherePerson.Append(lTargetParentSize + 1);
            sWherePerson.Append(",4) >");
            sWherePerson.Append(sTargetKey);

            // The default clause is ANDed in front; the number of affected rows is not used.
            DataMethods2.glDBUpdate(oClientInfo, sEntityTable, sSetText.ToString(), DataTools.gsClauseAnd(sDefaultClause, sWherePerson.ToString()), lDatasource);
        }

        ///<summary>Get all required Data from tsEntities
        ///</summary>
        ///<param name="sEntity">The entity for which the name and tree field should be retrieved.</param>
        ///<returns>Wird False falls die Gruppenverwaltung für diese Tabelle nicht Zulässig ist, bzw. die Felder nicht ermittelt werden konnten.</returns>
        public bool gbInitTableValues(ClientInfo oClientInfo, String sEntity)
        {
            // Metadata comes from the system data source, matched by entity name; only the first
            // row found is used.
            Recordset oTableInfo = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsEntities", "EntityName=" + sEntity.gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // With no row, the method returns false and the fields keep their previous values.
            if (oTableInfo.EOF) return false;
            int lDatasource = oTableInfo["Datasource"].lValue;
            // A default data source means the client database.
            if (lDatasource == (int)PublicEnums.wfEnumDataSources.wfDataSourceDefault) mlDataSource = PublicEnums.wfEnumDataSources.wfDataSourceClient; //nothing means dbo
            else mlDataSource = (PublicEnums.wfEnumDataSources)lDatasource;
            this.msEntityTable = oTableInfo["DBTableName"].sValue;
            this.msNameField = oTableInfo["DBIndexField"].sValue;
            this.msDescField = oTableInfo["DescriptionField"].sValue;
            this.msTreeField = oTableInfo["GroupTreeField"].sValue;
            this.msDBDefaultClause = oTableInfo["DBDefaultClause"].sValue;
            // The placeholders are replaced with the current client's database, user, division and
            // language, so the clause is fixed per instance.
            msDBDefaultClause = StringFunctions.Replace(msDBDefaultClause, "$Database$", oClientInfo.oClientProperties.get_sCurrentDatabase(false), true);
            msDBDefaultClause = StringFunctions.Replace(msDBDefaultClause, "$User$", oClientInfo.oClientProperties.sCurrentUser, true);
            msDBDefaultClause = StringFunctions.Replace(msDBDefaultClause, "$Division$", oClientInfo.oClientProperties.lDivisionNr, true);
            msDBDefaultClause = StringFunctions.Replace(msDBDefaultClause, "$Language$", oClientInfo.oClientProperties.sCurrentLanguage, true);
            // Without a configured tree field, the name is derived by dropping the entity's last
            // character and appending "Tree", e.g. "Articles" becomes "ArticleTree".
            if (msTreeField.bIsNullOrEmpty()) msTreeField = StringFunctions.Left(sEntity, (StringFunctions.Len(sEntity) - 1)) + "Tree";
            // Type 0 marks a string key; any other value is handled as numeric.
            this.mbStringType = oTableInfo["DBIndexFieldType"].lValue == 0;
            return true;
        }

        /// <summary>
        /// Überprüft ob das Verschieben des kompletten TreeNode so möglich ist
        /// </summary>
        /// <param name="oClientInfo">Aktueller ClientInfo</param>
        /// <param name="sEntityTable">Aktuelle TableInfo</param>
        /// <param name="lTargetNodeLength">Target KeyNode</param>
        /// <param name="lSourceParentLength">Source Node Pfadlänge</param>
        /// <param name="sSourceNode">Source KeyNode</param>
        /// <param name="lMaxSize">Maximale Größe eines Knoten</param>
        /// <param name="sTreeField">Tree-Feld</param>
        /// <param name="lDatasource">Datasource</param>
        /// <param name="sErrorMsg">Fehlermeldung</param>
        /// <returns>true wenn möglich</returns>
        private static bool mbCanMove(ClientInfo oClientInfo, string sEntityTable, string sTreeField, string sSourceNode, int lTargetNodeLength, int lSourceParentLength, int lMaxSize, PublicEnums.wfEnumDataSources lDatasource, ref string sErrorMsg)
        {
            // Finds the longest path in the source subtree, or 0 when nothing matches.
            int iMaxSub = DataMethods.glGetDBValue(oClientInfo, "MAX(LEN(" + sTreeField + "))", sEntityTable, sTreeField + " LIKE " + (sSourceNode + "%").gs2Sql(), 0, lDatasource);
            // The projected longest path is the target length plus the deepest source path minus
            // the source's parent length. Example: target 10, source parent 5, deepest 20 gives
            // 25, which is allowed only if the column holds at least 25 characters.
            if (lTargetNodeLength + iMaxSub - lSourceParentLength > lMaxSize)
            {
                sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Maximale Verschachtelungstiefe erreicht!");
                return false;
            }
            else
                return true;
        }
    }
}
