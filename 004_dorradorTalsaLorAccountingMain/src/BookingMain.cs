/*
 * Books one session position into the accounting journal. The public entry point loads the
 * position by ID, recalculates and validates it, and then hands it to the internal routine. The
 * internal routine resolves and checks the session's booking journal and replaces text
 * placeholders. It then opens a database transaction and runs a fixed chain of journal-writing
 * steps, each sharing one ref string that records where processing stopped. Any failure sets the
 * position's PosState to error with a message, persists it through bUpdatePosState and returns
 * false. Success marks the position processed and commits.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
  public partial class BookingMain
  {
    /// <summary>
    /// Returns true only if the position was loaded, recalculated, validated and booked. Every
    /// failure path returns false; the reason is stored on the position where one exists, and
    /// always in oClientInfo.oErrors for the load and recalc cases.
    /// </summary>
    public static bool gbBookSessionPos(ClientInfo oClientInfo, int lSessionPosID)
    {
      dorrador.TalsaLor.Accounting.Main.SessionPos oSessionPos;
      // Die SessionPos aus der Datenbank laden
      oSessionPos = new dorrador.TalsaLor.Accounting.Main.SessionPos();
      // A failed load or recalc returns false without touching PosState. The error state is
      // therefore only written once a loaded position exists to carry it.
      if (!oSessionPos.bLoad(oClientInfo, lSessionPosID, true)) { return false; }

      // Die SessionPos neu aufbauen .. Summen, Flags usw.
      if (!oSessionPos.bRecalc(oClientInfo)) { return false; }
      
      // Die SessionPos prüfen
      if (!oSessionPos.bValidate(oClientInfo))
      {
        // Fehler verarbeiten
        oSessionPos.oMember.set_Prop("PosStateText", oClientInfo.oErrors.sErrText());
        // The validation message comes from oClientInfo.oErrors.sErrText(), so it reflects
        // whatever bValidate reported. The state is persisted immediately so the caller sees the
        // error even though nothing is booked.
        oSessionPos.oMember.set_Prop("PosState",(int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }
      // innere Funktion aufrufen
      return mbBookSessionPos(oClientInfo, oSessionPos);
    }

    /// <summary>
    /// Books an already loaded SessionPos. All checks and placeholder replacement run before the
    /// transaction, so their failures need no rollback. From gbBeginTrans onward, every failure
    /// first rolls back and then records the error state. Steps run in a fixed order and stop at
    /// the first failure, so later journal lines are never attempted after an earlier one fails.
    /// </summary>
    internal static bool mbBookSessionPos(ClientInfo oClientInfo, dorrador.TalsaLor.Accounting.Main.SessionPos oSessionPos)
    {
      int lSessionJournalID;
      // sLastProcID is passed by ref through every write step and starts empty. When a step fails,
      // its current value is placed between the translated message and the error text, separated
      // by CRLF. The resulting PosStateText has three lines: the message, sLastProcID and
      // sErrText().
      string sLastProcID = "";

      // Testen, ob die SessionPos buchbar ist
      if (!oSessionPos.bValidate(oClientInfo))
      {
        // Fehler verarbeiten
        oSessionPos.oMember.set_Prop("PosStateText", oClientInfo.oErrors.sErrText());
        // Validation runs again here so a position passed in directly still gets checked; called
        // through gbBookSessionPos, bValidate runs twice. Error handling matches the public
        // method: text from oErrors, error state, persisted.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // die Journal-ID der Sitzung bestimmen
      lSessionJournalID = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo, "BookingJournalID", "tdBookingSessions", "SessionID=" + oSessionPos.oMember.get_lProp("SessionID"));
      // A result of 0 is treated as "no journal assigned to the session". The position is marked
      // with a translated message instead of the oErrors text.
      if (lSessionJournalID == 0)
      {
        // Fehler melden
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Kein Buchungsjournal für die Sitzung angegeben.") );
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }
      // prüfen, ob das Journal existiert
      if (!dorrador.Sys.Data.DataMethods.gbDBExists(oClientInfo, "JournalID", "tdBookingJournals", "JournalID=" + lSessionJournalID))
      {
        // Fehler melden
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ungültiges Buchungsjournal für die Sitzung angegeben."));
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }
      // die Journal-ID an die SessionPos weitergeben
      oSessionPos.oMember.set_Prop("JournalID", lSessionJournalID);

      // Platzhalter im Freitext der SessionPos ersetzen
      if (!oSessionPos.bReplaceBookingTextPlaceholders(oClientInfo))
      {
        // Fehler verarbeiten
        oSessionPos.oMember.set_Prop("PosStateText", oClientInfo.oErrors.sErrText());
        // Placeholder replacement happens before the transaction begins, so a failure here leaves
        // nothing to roll back.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // DB-Transaktion starten
      if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
      {
        // If the transaction cannot start, no journal line has been written, so only the error
        // state is recorded.
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Starten der Datenbank-Transaktion."));
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsätze der Sammelkonten-Soll-Positionen schreiben
      if (!mbWriteDebtCredDebitLine(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Sammelkonten-Soll-Journalposition.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText() );
        // This shows the pattern every write step uses. The rollback runs first, so the error
        // state set and persisted afterwards is not part of the discarded transaction. The
        // collective-account debit lines are the first writes.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsätze der Sammelkonten-Haben-Positionen schreiben
      if (!mbWriteDebtCredCreditLine(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Sammelkonten-Haben-Journalposition.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText() );
        // The collective-account credit lines follow the debit lines, with the same
        // rollback-then-mark handling.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsatz mit Sollbuchungen der Sitzungsposition schreiben
      if (!mbWriteMainDebitLine(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Soll-Journalposition.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // The position's own debit journal line is written after both collective-account steps.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsatz mit Habenbuchungen der Sitzungsposition schreiben
      if (!mbWriteMainCreditLine(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Haben-Journalposition.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // The position's own credit journal line comes next.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsatz mit Steuerbuchungen der Sitzungsposition schreiben
      if (!mbWriteMainTaxLine(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Steuer-Journalposition.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // Tax journal line of the position.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsatz mit EU-Steuerbuchungen der Sitzungsposition schreiben
      if (!mbWriteEUTaxLine(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der EU-Steuer-Journalposition.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // EU tax journal line, written after the regular tax line.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsätze für die Kursverluste und Kursgewinne in der Sitzungsposition schreiben
      if (!mbWriteCurrRateWinLoss(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Kursdifferenz-Positionen.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // Lines for exchange-rate gains and losses.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Journalsätze für die Offenen Posten schreiben
      if (!mbWriteOpenItems(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Offenen Posten.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // Open item journal lines.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      // Skontopositionen verarbeiten
      if (!mbWriteCashDiscountItems(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Skonto-Positionen.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // Cash discount lines are written after the open items.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      //  Ausbuchungen für OPs in der Sitzung schreiben
      if (!mbWriteOpenItemCompleted(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der OP-Ausbuchungs-Positionen.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // Write-off lines for open items in the session.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      //  IST-Versteuerung-USt.-Sätze schreiben
      if (!mbWriteNotDueTaxation(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der IST-Versteuerung-Umsatzsteuer.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // VAT lines for cash-basis taxation.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      //  USt.-Fälligkeiten schreiben
      if (!mbWritePaymentTaxation(oClientInfo, oSessionPos, ref sLastProcID))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Umsatzsteuerfälligkeiten.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
        // VAT due entries; this is the last step that always runs.
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      //  Buchen der Kostenjournalpositionen (wenn vorhanden)
      if (!oSessionPos.oMember.get_bProp("BalanceCarry") )
      {
        // The cost journal is only written when BalanceCarry is false. For a balance-carry
        // position this step is skipped entirely and the chain goes straight to the closing event.
        if (!mbWriteCostJournal(oClientInfo, oSessionPos, ref sLastProcID))
        {
          // Transaktion zurückrollen
          oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
          // Fehler melden und zurückspringen
          oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Verarbeiten der Kosten-Journalposition.") + dorrador.Sys.Tools.StringFunctions.vbCrLf() + sLastProcID + dorrador.Sys.Tools.StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText());
          // A cost journal failure gets the same rollback and error marking as the other steps.
          oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
          oSessionPos.bUpdatePosState(oClientInfo);
          return false;
        }
      }

      // Abschluss Event für externe Erweiterungen
      DynamicObject oDynobj = new DynamicObject();
      // A DynamicObject carrying the position is raised as an "after" event for
      // AccountingMain/Booking while the transaction is still open. Handlers therefore run before
      // the commit and can still stop the booking.
      oDynobj.set_Prop("SessionPos", oSessionPos);
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "AccountingMain", "Booking", "", oDynobj);
      // A handler can veto by setting Exit on the object. The transaction is then rolled back, and
      // the handler's ErrText becomes PosStateText without translation.
      if (oDynobj.get_bProp("Exit"))
      {
        // Transaktion zurückrollen
        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
        // Fehler melden und zurückspringen
        oSessionPos.oMember.set_Prop("PosStateText", oDynobj.get_sProp("ErrText"));
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      //  Fehlerstatus auf „Buchung OK“ setzen
      oSessionPos.oMember.set_Prop("PosStateText", "");
      // The processed state is written inside the transaction, before the commit, and PosStateText
      // is cleared.
      oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateProcessed);
      oSessionPos.bUpdatePosState(oClientInfo);
      
      //  DB-Transaktion abschließen
      if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
      {
        // If the commit fails, the processed state set just above is overwritten with an error
        // state and a translated message. No rollback call follows the failed commit.
        oSessionPos.oMember.set_Prop("PosStateText", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Abschließen der Datenbank-Transaktion"));
        oSessionPos.oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateError);
        oSessionPos.bUpdatePosState(oClientInfo);
        return false;
      }

      //  Alles okay
      return true;
    }
  }
}
