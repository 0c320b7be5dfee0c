/*
 * Holds a stock session header as a DynamicObject, plus its loaded positions. bInit fills in
 * defaults for a new session. bCreateSessionDirect updates an existing row or inserts one under a
 * new ID. bLoad reads the header and then its positions ordered by PosID. bRemoveSessionDirect
 * reverses every position inside one transaction before deleting the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Stock.StockMain
{
    /// <summary>Lagersitzung (tdStockSessions): Kopf einer Gruppe von Lagerbewegungen (StockSessionPos).</summary>
    public class StockSession
    {
        public DynamicObject oProperties { get; } = new DynamicObject();
        /// <summary>
        /// Filled only by bLoad. The save and remove methods do not read this list.
        /// </summary>
        public List<StockSessionPos> oSessionPositions { get; } = new List<StockSessionPos>();

        /// <summary>Enum-Werte als Zahl, damit sie in int-Spalten geschrieben werden können.</summary>
        internal static void gNormalize(DynamicObject oDyn)
        {
            // The enum properties are collected into a list first, so set_Prop does not change the
            // sequence being enumerated.
            foreach (var oProp in oDyn.Where(o => o.vntValue is Enum).ToList()) oDyn.set_Prop(oProp.sName, Convert.ToInt32(oProp.vntValue));
        }

        /// <summary>Vorbelegung einer neuen Sitzung (Buchungsdatum, Benutzer, Filiale).</summary>
        public bool bInit(ClientInfo oClientInfo)
        {
            // Clearing first keeps no values from an earlier session. SessionID 0 marks the
            // session as new for bCreateSessionDirect.
            oProperties.gbClear();
            oProperties.set_Prop("SessionID", 0);
            oProperties.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
            oProperties.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
            oProperties.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oProperties.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            return true;
        }

        /// <summary>Schreibt die Sitzung; ohne (vorhandene) SessionID wird sie mit neuer ID angelegt.</summary>
        public bool bCreateSessionDirect(ClientInfo oClientInfo)
        {
            // Enum values become ints before the properties are written to the table.
            gNormalize(oProperties);
            int lSessionID = oProperties.get_lProp("SessionID", 0);
            // The existing row is updated only when the ID is nonzero and actually present. An
            // unknown ID is replaced by a new one.
            if (lSessionID != 0 && DataMethods.gbDBExistsPQ(oClientInfo, "SessionID", "tdStockSessions", "SessionID=@SessionID", new QueryParams("SessionID", lSessionID)))
                return DynamicObjectTools.gbUpdateTable(oClientInfo, oProperties, "tdStockSessions", "SessionID=" + lSessionID, "SessionID");
            oProperties.set_Prop("SessionID", RecordID.glGetNextRecordID(oClientInfo, "tdStockSessions"));
            // Covers sessions built without bInit.
            if (!oProperties.bPropExists("MovementDate")) oProperties.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
            if (DynamicObjectTools.gbInsertTable(oClientInfo, oProperties, "tdStockSessions", "")) return true;
            // After a failed insert the previous ID is restored, so the object does not point at a
            // row that was never written.
            oProperties.set_Prop("SessionID", lSessionID);
            return false;
        }

        /// <summary>Lädt Sitzung und Positionen.</summary>
        public bool bLoad(ClientInfo oClientInfo, int lSessionID)
        {
            var qp = new QueryParams("SessionID", lSessionID);
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdStockSessions", "SessionID=@SessionID", qp);
            // Positions are cleared even when the session is not found.
            oSessionPositions.Clear();
            if (rs.EOF) return false;
            oProperties.gbClear();
            oProperties.gbInit(rs);
            for (rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdStockSessionPos", "SessionID=@SessionID", qp, "", "PosID"); !rs.EOF; rs.MoveNext())
            {
                var oPos = new StockSessionPos();
                oPos.oProperties.gbInit(rs);
                oSessionPositions.Add(oPos);
            }
            return true;
        }

        /// <summary>Storniert alle Bewegungen der Sitzung und löscht sie.</summary>
        public bool bRemoveSessionDirect(ClientInfo oClientInfo, int lSessionID)
        {
            var qp = new QueryParams("SessionID", lSessionID);
            if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo)) return false;
            // Positions are removed newest PosID first. The first failure rolls back everything
            // and returns false.
            for (Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PosID", "tdStockSessionPos", "SessionID=@SessionID", qp, "", "PosID DESC"); !rs.EOF; rs.MoveNext())
            {
                var oPos = new StockSessionPos();
                oPos.oProperties.set_Prop("PosID", rs["PosID"].lValue);
                if (!oPos.bRemovePositionDirect(oClientInfo))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }
            }
            // The header is deleted only after every position has been reversed and removed.
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdStockSessions WHERE SessionID=@SessionID", qp);
            return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
        }
    }
}
