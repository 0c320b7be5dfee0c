using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Document;
using System.Collections.Generic;
using System;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Accounting.Main;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
	/// <summary>
	/// Helpers shared by the booking import for finding or creating booking sessions, checking
	/// booking periods and resolving payment terms.
	/// </summary>
	public static class Methods
	{
		/// <summary>
		/// Looks for an open session in the given period and division; a session that is already
		/// fixed is skipped by retrying with " (n)" appended, so "Sales (202401)" becomes "Sales
		/// (202401) (1)", then "(2)". Returns 0 once no session with the current name exists.
		/// </summary>
		internal static int mlGetSessionId(ClientInfo oClientInfo, int lDivisionNr, string sSessionDesc, int lCount, int lBookingPeriod, int lJournalID)
		{
			//Selektion um DivisionNr ergänzt, da diese in der Session enthalten sein muss
			string sSql = "BookingPeriod=" + lBookingPeriod.ToString() + " AND DivisionNr=" + lDivisionNr.ToString();
			// A count of 0 searches the plain name; only retries add the counter suffix.
			if (lCount > 0)
				sSql += " AND SessionDesc=" + Extensions.gs2Sql(string.Format(sSessionDesc + " ({0})", lCount));
			else
				sSql += " AND SessionDesc=" + Extensions.gs2Sql(sSessionDesc);
			// A journal ID of 0 matches sessions of any journal.
			if (lJournalID != 0)
				sSql += " AND BookingJournalID=" + lJournalID.ToString();

			if (DataMethods.gbDBExists(oClientInfo, "1", "tdBookingSessions", sSql))
			{
				// The name exists but may only belong to fixed sessions; those must not take new
				// bookings.
				int lSessionId = DataMethods.glGetDBValue(oClientInfo, "SessionID", "tdBookingSessions", sSql + " AND IsFixed=0");
				if (lSessionId > 0)
					return lSessionId;
				else
				{
					//wenn die Session bereits fertig gestellt ist, neue Anlegen mit höherem Count
					lCount++;
					// Recursion ends because each step tests a new name and some suffix will be
					// missing from the table.
					return mlGetSessionId(oClientInfo, lDivisionNr, sSessionDesc, lCount, lBookingPeriod, lJournalID);
				}
			}
			else
				return 0;
		}

		/// <summary>
		/// Es wird eine neue Session mit dem angegebenen Namen angelegt bzw. der Name einer vorhandenen Session zurückgegeben.
		/// </summary>
		/// <param name="oClientInfo">ClientInformation</param>
		/// <param name="sSessionDesc">Name der Session</param>
		/// <param name="dtBookingDate">Datum der Session zur Ermittlung der Buchungsperiode</param>
		/// <param name="lBookingJournalID">Journal der Buchungssession (0: standardJournalID)</param>
		/// <param name="lBookingPeriod">Buchungsperiode</param>
		/// <returns>Id der Session</returns>
		public static int glGetSessionId(ClientInfo oClientInfo, string sSessionDesc, DateTime dtBookingDate, int lBookingJournalID, ref int lBookingPeriod, int lSessionType)
		{
			// Uses the division of the current client.
			return glGetSessionId(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, sSessionDesc, dtBookingDate, lBookingJournalID, ref lBookingPeriod, lSessionType);
		}

		 /// <summary>
		 /// Es wird eine neue Session mit dem angegebenen Namen angelegt bzw. der Name einer vorhandenen Session zurückgegeben.
		 /// </summary>
		 /// <param name="oClientInfo"></param>
		 /// <param name="lDivisionId">Buchungskreis</param>
		 /// <param name="sSessionDesc">Name der Session (! je Buchungsperiode ein Name!)</param>
		 /// <param name="dtBookingDate">Datum der Session zur Ermittlung der Buchungsperiode</param>
		 /// <param name="lBookingJournalID">Buchungsjournal</param>
		 /// <param name="lSessionType"></param>
		 /// <returns>Id der Session</returns>
		public static int glGetSessionId(ClientInfo oClientInfo, int lDivisionId, string sSessionDesc, DateTime dtBookingDate, int lBookingJournalID, ref int lBookingPeriod, int lSessionType = 0)
		{
			// The period is derived from the booking date and returned through the ref parameter
			// even when the check below fails.
			lBookingPeriod = Period.glDate2Period(oClientInfo, dtBookingDate);
			
			if (gbCheckBookingPeriod(oClientInfo, lBookingPeriod) == false)
				return 0;

			// The period is part of the name, so each period gets its own session.
			sSessionDesc += " (" + lBookingPeriod.ToString() + ")";

			int lSessionId = mlGetSessionId(oClientInfo, lDivisionId, sSessionDesc, 0, lBookingPeriod, lBookingJournalID);

			// No open session exists, so a new one is created for this division, period and date.
			if (lSessionId == 0)
			{
				Session oSession = SessionMethods.goCreateNewSession(oClientInfo, lDivisionId, sSessionDesc, lSessionType);
				oSession.oMember.set_Prop("BookingDate", dtBookingDate);
				oSession.oMember.set_Prop("BookingPeriod", lBookingPeriod);
				if (lBookingJournalID != 0)
				{
					oSession.oMember.set_Prop("BookingJournalID", lBookingJournalID);
				}

				// A failed insert gives 0, which callers treat like a locked period.
				if (oSession.bInsert(oClientInfo))
					lSessionId = oSession.oMember.get_lProp("SessionID");
				else
					lSessionId = 0;
			}
			return lSessionId;
		}

		/// <summary>
		/// Returns false and records a translated error when the period is 0, locked or closed; a
		/// locked period is reported before a closed one.
		/// </summary>
		public static bool gbCheckBookingPeriod(ClientInfo oClientInfo, int lBookingPeriod)
		{
			if (lBookingPeriod != 0)
			{
				if (Period.gbPeriodLocked(oClientInfo, lBookingPeriod))
				{
					oClientInfo.oErrors.bAdd(string.Format(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode '{0}' ist gesperrt."), Period.gsGetPeriodCaption(oClientInfo, lBookingPeriod)));
					return false;
				}
				else if (Period.gbPeriodClosed(oClientInfo, lBookingPeriod))
				{
					oClientInfo.oErrors.bAdd(string.Format(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode '{0}' ist bereits abgeschlossen."), Period.gsGetPeriodCaption(oClientInfo, lBookingPeriod)));
					return false;
				}
				else
					return true;
			}
			else
			{
				// Period 0 means no period covers the date.
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode " + lBookingPeriod.ToString() + " existiert nicht. Bitte legen Sie zunächst die entsprechenden Buchungsperioden an."));
				return false;
			}
		}

		/// <summary>
		/// Finds a payment condition by description, then by external ID, then by short
		/// description; returns 0 when none matches.
		/// </summary>
		public static int glGetPaymentCondition(ClientInfo oClientInfo, string sDesc)
		{
			int lConditionID = DataMethods.glGetDBValue(oClientInfo, "ConditionID", "tdPaymentConditions", "ConditionDesc=" + Extensions.gs2Sql(sDesc));
			if (lConditionID != 0)
				return lConditionID;
			else
			{
				lConditionID = DataMethods.glGetDBValue(oClientInfo, "ConditionID", "tdPaymentConditions", "ExternalID=" + Extensions.gs2Sql(sDesc));
				if (lConditionID != 0)
					return lConditionID;
				else
				{
					lConditionID = DataMethods.glGetDBValue(oClientInfo, "ConditionID", "tdPaymentConditions", "ConditionShortDesc=" + Extensions.gs2Sql(sDesc));
					return lConditionID;
				}
			}
		}
	}
}
