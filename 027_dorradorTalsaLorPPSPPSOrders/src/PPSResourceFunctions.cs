using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
	/// <summary>
	/// Klasse zum Ermitteln der PPS-Ressourcen.
	/// </summary>
	public class PPSResourceFunctions
	{
		#region glGetFreeResourceFromGroup
		/// <summary>
		/// Bestimmt eine Ressource einer ResourceGruppe.
		/// </summary>
		/// <param name="oclientinfo">Datenbankzugriff</param>
		/// <param name="lResourceGroupID">ID der Ressourcengruppe</param>
		/// <param name="bForwardPlanning">Soll vorwärts geplant werden?</param>
		/// <param name="dtStartDate">Früheste Plantermin</param>
		/// <param name="dtEndDate">Spätester Plantermin</param>
		/// <param name="lAmount">Menge</param>
		/// <param name="oSchedulingParams">Plantermin-Steuerung</param>
		/// <returns>PPSResourceID oder 0</returns>
		public static int glGetFreeResourceFromGroup(dorrador.Sys.Data.ClientInfo oclientinfo, int lResourceGroupID, bool bForwardPlanning, DateTime dtStartDate, DateTime dtEndDate, int lAmount, DynamicObject oSchedulingParams)
		{
			// Returns 0 when the group has no active resources, when a resource fails to load, or
			// when an exception is logged, so callers cannot tell "none free" from an error.
			try
			{
				// Alle Ressourcen der Ressourcengruppe holen
				Recordset rsResources = DataMethods.grsGetDBRecordset(
					oclientinfo,
					"*",
					"tdResources",
					"ResourceGroupID=" + lResourceGroupID.ToString() + " and InActive=0",
					"",
					"",
					dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

				Collection oResources = new Collection();

				while (!rsResources.EOF)
				{
					PPSResource oResource = new PPSResource();
					// One resource that fails to load aborts the whole selection with 0 instead of
					// being skipped.
					if (!oResource.bLoad(oclientinfo, rsResources["ResourceID"].lValue))
						return 0;

					oResources.Add(oResource, "", -1, -1);


					rsResources.MoveNext();

				}

				// Test welche Ressource die freie ist

				DateTime dtMinimumEndTime = DataTypeFunctions.dtNull;
				DateTime dtMaximumStartTime = DataTypeFunctions.dtNull;


				PPSResource oBestForwardPlanningResource = null;
				PPSResource oBestBackPlanningResource = null;

				// Forward keeps the resource with the earliest end date, backward keeps the one
				// with the latest start date; on ties the resource that comes first in the
				// collection stays chosen.
				foreach (PPSResource oResource in oResources)
				{
					if (bForwardPlanning)
					{
						DateTime dtActualStart = oResource.gdtGetStartBlockDate(oclientinfo, dtStartDate, lAmount, oSchedulingParams);
						DateTime dtActualEnd = oResource.gdtGetStartEndDate(oclientinfo, dtActualStart, lAmount);

						// The first resource is taken as the initial best even if its end is
						// dtNull. Later candidates with a dtNull end are ignored, so only a valid
						// date replaces it.
						if (dtMinimumEndTime == DataTypeFunctions.dtNull)
						{
							//Es muss zuerst einmal die erste Ressource als die Ressource mit dem kleinsten Datum angenommen werden
							dtMinimumEndTime = dtActualEnd;
							oBestForwardPlanningResource = oResource;
						}

						if (dtMinimumEndTime > dtActualEnd && dtActualEnd != DataTypeFunctions.dtNull)
						{
							dtMinimumEndTime = dtActualEnd;
							oBestForwardPlanningResource = oResource;
						}
					}
					else
					{
						DateTime dtActualEnd = oResource.gdtGetEndBlockDate(oclientinfo, dtEndDate, lAmount, oSchedulingParams);
						DateTime dtActualStart = oResource.gdtGetEndStartDate(oclientinfo, dtActualEnd, lAmount);

						if (dtMaximumStartTime == DataTypeFunctions.dtNull)
						{
							//Es muss zuerst einmal die erste Ressource als die Ressource mit dem größten Datum angenommen werden
							dtMaximumStartTime = dtActualStart;
							oBestBackPlanningResource = oResource;
						}

						// Unlike the forward branch, a dtNull start is not filtered here; it only
						// wins if every start compared is dtNull.
						if (dtMaximumStartTime < dtActualStart)
						{
							dtMaximumStartTime = dtActualStart;
							oBestBackPlanningResource = oResource;
						}
					}

				}



				// Only the candidate for the requested direction is ever set, so the other one
				// stays null.
				if (bForwardPlanning)
				{
					if (oBestForwardPlanningResource != null)
						return oBestForwardPlanningResource.oMember.get_lProp("ResourceID", 0);

					return 0;
				}

				if (oBestBackPlanningResource != null)
					return oBestBackPlanningResource.oMember.get_lProp("ResourceID", 0);

				return 0;
			}
			catch (System.Exception ex)
			{
				oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Bestimmen der Ressourcen einer Gruppe:") + ex.Message);
				return 0;
			}
		}
		#endregion

		#region glGetFreeResourceFromCatalog
		/// <summary>
		/// Bestimmt eine Ressource einer ResourceCatalog.
		/// </summary>
		/// <param name="oClientInfo">Datenbankzugriff</param>
		/// <param name="lResourceCatalogID">ID der Ressourcengruppe</param>
		/// <param name="bForwardPlanning">Soll vorwärts geplant werden?</param>
		/// <param name="dtStartDate">Früheste Plantermin</param>
		/// <param name="dtEndDate">Spätester Plantermin</param>
		/// <param name="lAmount">Menge</param>
		/// <param name="oSchedulingParams">Plantermin-Steuerung</param>
		/// <returns>ResourceID oder 0</returns>
		public static int glGetFreeResourceFromCatalog(dorrador.Sys.Data.ClientInfo oClientInfo, int lResourceCatalogID, bool bForwardPlanning, DateTime dtStartDate, DateTime dtEndDate, int lAmount, DynamicObject oSchedulingParams)
		{
			// Same selection rule as glGetFreeResourceFromGroup, but the resources come from the
			// catalog link table joined to tdResources so inactive resources are excluded.
			try
			{
				String sFields = "rcm.ResourceID";
				String sTables = "tdResourceCatalogResources rcm INNER JOIN tdResources r oN rcm.ResourceID=r.ResourceID";
				// ResourceCatalogID and InActive are unqualified; each must exist in only one of
				// the joined tables or the query becomes ambiguous.
				String sCondition = "ResourceCatalogID=" + lResourceCatalogID.ToString() + " and InActive=0";

				// Alle Ressourcen aus dem Ressourcenkatalog holen
				FastRecordset rsResources = DataMethods.gfrsGetFastRecordset(
					oClientInfo,
					sFields,
					sTables,
					sCondition,
					"",
					"",
					dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

				Collection oResources = new Collection();

				while (!rsResources.EOF)
				{
					PPSResource oResource = new PPSResource();
					// Column 0 is rcm.ResourceID, the only selected field.
					if (!oResource.bLoad(oClientInfo, rsResources[0].lValue))
						return 0;

					oResources.Add(oResource, "", -1, -1);

					rsResources.MoveNext();

				}

				// Test welche Ressource die freie ist

				DateTime dtMinimumEndTime = DataTypeFunctions.dtNull;
				DateTime dtMaximumStartTime = DataTypeFunctions.dtNull;


				PPSResource oBestForwardPlanningResource = null;
				PPSResource oBestBackPlanningResource = null;

				foreach (PPSResource oResource in oResources)
				{
					if (bForwardPlanning)
					{
						DateTime dtActualStart = oResource.gdtGetStartBlockDate(oClientInfo, dtStartDate, lAmount, oSchedulingParams);
						DateTime dtActualEnd = oResource.gdtGetStartEndDate(oClientInfo, dtActualStart, lAmount);

						if (dtMinimumEndTime == DataTypeFunctions.dtNull)
						{
							//Es muss zuerst einmal die erste Ressource als die Ressource mit dem kleinsten Datum angenommen werden
							dtMinimumEndTime = dtActualEnd;
							oBestForwardPlanningResource = oResource;
						}

						if (dtMinimumEndTime > dtActualEnd && dtActualEnd != DataTypeFunctions.dtNull)
						{
							dtMinimumEndTime = dtActualEnd;
							oBestForwardPlanningResource = oResource;
						}
					}
					else
					{
						DateTime dtActualEnd = oResource.gdtGetEndBlockDate(oClientInfo, dtEndDate, lAmount, oSchedulingParams);
						DateTime dtActualStart = oResource.gdtGetEndStartDate(oClientInfo, dtActualEnd, lAmount);

						if (dtMaximumStartTime == DataTypeFunctions.dtNull)
						{
							//Es muss zuerst einmal die erste Ressource als die Ressource mit dem größten Datum angenommen werden
							dtMaximumStartTime = dtActualStart;
							oBestBackPlanningResource = oResource;
						}

						if (dtMaximumStartTime < dtActualStart)
						{
							dtMaximumStartTime = dtActualStart;
							oBestBackPlanningResource = oResource;
						}
					}

				}



				if (bForwardPlanning)
				{
					if (oBestForwardPlanningResource != null)
						return oBestForwardPlanningResource.oMember.get_lProp("ResourceID", 0);

					return 0;
				}

				if (oBestBackPlanningResource != null)
					return oBestBackPlanningResource.oMember.get_lProp("ResourceID", 0);

				return 0;
			}
			catch (System.Exception ex)
			{
				// The message text is shared with the group variant, so a catalog failure is
				// logged as a group failure.
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "unbekannter Fehler bei dem Bestimmen der Ressourcen einer Gruppe:") + ex.Message);
				return 0;
			}
		}
		#endregion

		#region gbGetPlannungDates
		/// <summary>
		/// Ermittelt die möglichen Planungsdaten für eine Ressource zwischen zwei Zeitpunkten
		/// </summary>
		/// <param name="oclientinfo">Datenbankzugriff</param>
		/// <param name="lResourceID">Ressource ID</param>
		/// <param name="bForwardPlanning">Soll nach vorn geplant werden?</param>
		/// <param name="dtCheckStartDate">Start Zeitpunkt</param>
		/// <param name="dtCheckEndDate">Ende Zeitpunkt</param>
		/// <param name="lAmount">Menge</param>
		/// <param name="dtStartDate">Ermittelter Planungsbeginn</param>
		/// <param name="dtEndDate">Ermittelter Planungsende</param>
		/// <param name="oSchedulingParams">Plantermin-Steuerung</param>
		/// <returns>True wenn erfolgreich ansonsten false.</returns>
		public static Boolean gbGetPlannungDates(dorrador.Sys.Data.ClientInfo oclientinfo, int lResourceID, bool bForwardPlanning, DateTime dtCheckStartDate, DateTime dtCheckEndDate, int lAmount, ref DateTime dtStartDate, ref DateTime dtEndDate, DynamicObject oSchedulingParams)
		{
			// The result of bLoad is not checked, so planning runs on whatever state the resource
			// has after a failed load, and the method always returns true.
			PPSResource oPPSResource = new PPSResource();
			oPPSResource.bLoad(oclientinfo, lResourceID);

			// Forward planning uses only dtCheckStartDate and backward planning only
			// dtCheckEndDate; the other bound is ignored.
			if (bForwardPlanning)
			{
				dtStartDate = oPPSResource.gdtGetStartBlockDate(oclientinfo, dtCheckStartDate, lAmount, oSchedulingParams);
				dtEndDate = oPPSResource.gdtGetStartEndDate(oclientinfo, dtStartDate, lAmount);
			}
			else
			{
				dtEndDate = oPPSResource.gdtGetEndBlockDate(oclientinfo, dtCheckEndDate, lAmount, oSchedulingParams);
				dtStartDate = oPPSResource.gdtGetEndStartDate(oclientinfo, dtEndDate, lAmount);
			}

			return true;

		}
		#endregion
	}
}
