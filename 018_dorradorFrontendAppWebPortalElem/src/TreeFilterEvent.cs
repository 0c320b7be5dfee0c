using System;
using System.Linq;
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
/// <summary>
/// Class which builds a clause that can be used for filtering, based on all saved filter criterias that were selected in the web portal TreeFilter.
///</summary>
public class TreeFilterEvent : ISysEvents2
{

	/// <summary>
	/// A tree filter is applied to a web portal. 
	/// The dynamic object containing infos about the filter criterion is extracted.
	/// A loop goes through all filter criterions.
	/// At first the filters are clustered into filter containers. 
	/// In the second step the filter groups are processed for each container.
	/// The third step loops through all filters of each group of a container and combines the filter values into a filter clause.
	/// </summary>
	public void OnBefore
	(
		ClientInfo oClientInfo,
		string sPublisher,
		string sEventName,
		string sParams,
		object oParam,
		ref bool bCancel,
		ref string sMsg
	)
	{
		//Make sure Event is for the correct publisher
        if (sPublisher != "WebPortal" || sEventName != "DataSourceGeneralClause")
        {
            // Only the WebPortal DataSourceGeneralClause event is handled; every other event
            // passes through untouched.
            return;
        }

		DynamicObject oPortalInfoContainer = (DynamicObject)oParam;
		
		if(oPortalInfoContainer == null)
		{
			return;
		}

		PortalInfo oPortalInfo = (PortalInfo)oPortalInfoContainer.get_oProp("PortalInfo", null);

		if(oPortalInfo == null)
		{
			return;
		}

		int lFilterEntity = oPortalInfoContainer.get_lProp("FilterEntity", 0);
		
		// FilterEntity 0 means no tree filter applies, so neither the clause nor the paging is
		// touched.
		if (lFilterEntity == 0)
		{
			//no filter entity selected
			return;
		}

		// Value names follow
		// WebPortalParams_FilterTreeValue_<entity>_<container>_<group>_<element...>, so the LIKE
		// picks only this entity's saved selections.
		FastRecordset oSelectedFilters = DataMethods.gfrsGetFastRecordset(oClientInfo, "ValueName, ClientValue", "tsClientValues", 
			"ClientID=" + oClientInfo.sClientID.gs2Sql() + " AND ValueName LIKE 'WebPortalParams_FilterTreeValue_" + lFilterEntity + "_%'", "", "",
			PublicEnums.wfEnumDataSources.wfDataSourceCache);

		// The previous clause is read before it is overwritten so a change can reset paging
		// afterwards.
		string sPreviousClause = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "FilterTreeClause_" + lFilterEntity);
		int lElementID = oPortalInfoContainer.get_lProp("ElementID", 0);

		//check if there are filters selected
		if(oSelectedFilters.EOF)
		{
			//set page to first page if filters were previously selected
			//no paging in tree and web calendar possible
			if(!string.IsNullOrWhiteSpace(sPreviousClause))
			{
				// Clearing existing filters changes the result set, so the list returns to page 1.
				Toolfunctions.gbSetWebPortalParam(oPortalInfo, "ListPage_" + lElementID, 1);
			}
			
			Toolfunctions.gbSetWebPortalParam(oPortalInfo, "FilterTreeClause_" + lFilterEntity, string.Empty);

			return;
		}
		

		FastString sbClause = new FastString();
		List<TreeFilter> oFilterList = new List<TreeFilter>();
		List<int> oFilterContainers = new List<int>();
		List<int> oFilterGroups = new List<int>();
		
		//get the selected filters and save them in the List oFilterList with a structure defined from class TreeFilter
		while(!oSelectedFilters.EOF)
		{
			TreeFilter oTreeFilter = new TreeFilter(oSelectedFilters[0].sValue, oSelectedFilters[1].sValue);
			oFilterList.Add(oTreeFilter);
			oSelectedFilters.MoveNext();
		}

		// From/To pairs must be merged before grouping, otherwise the To value would be ORed as a
		// separate condition.
		mCombineFromToValues(ref oFilterList);

		// get unique filter container IDs
		oFilterContainers = oFilterList.Select(oFltContainer => oFltContainer.lFilterContainerID).Distinct().ToList();

		//Loop through filterContainers, beginning with the first one.
		foreach(int lFilterContainerID in oFilterContainers)
		{
			// get unique filter group IDs within current container
			oFilterGroups = oFilterList.Where(oFltGrp => oFltGrp.lFilterContainerID == lFilterContainerID).Select(oFltGrp => oFltGrp.lFilterGroupID).Distinct().ToList();

			//Loop through filterGroups within filterContainer, beginning with the first one.
			foreach(int lFilterGroupID in oFilterGroups)
			{
				// Values within a group are ORed; groups and containers are joined with AND.
				// Example: container 1 with groups 1 {a,b} and 2 {c} gives "( a OR b)  AND ( c) ".
				IEnumerable<string> oFilterValues = oFilterList.Where(oFlt => oFlt.lFilterEntityID == lFilterEntity 
					&& oFlt.lFilterContainerID == lFilterContainerID && oFlt.lFilterGroupID == lFilterGroupID).Select(oFlt => oFlt.sFilterValue).Distinct();

				// Groups whose values belong to another entity are skipped so no empty parentheses
				// are written.
				if(oFilterValues.Count() == 0) { continue; }

				sbClause.bAppend("( ");

				//Loop through the filter values of the current filter group.
				foreach(string sFilterValue in oFilterValues)
				{
					sbClause.bAppend(sFilterValue);

					//If oFilterValue is not the last value for the current filter group, append a " OR "
					if(sFilterValue != oFilterValues.Last())
					{
						sbClause.bAppend(" OR ");
					}
				}

				sbClause.bAppend(") ");


				// A skipped last group would leave a trailing AND here when earlier groups were
				// written.
				if(lFilterGroupID != oFilterGroups.Last())
				{
					sbClause.bAppend(" AND ");
				}
			}
			
			//If the currently processed container is not the last container, append " AND "
			//Otherwise no operator is applied, because that is the end of the clause
			if(lFilterContainerID != oFilterContainers.Last())
			{
				sbClause.bAppend(" AND ");
			}
		}

		string sClause = sbClause.sString;

		// The container only gets a Clause when one was built, so an existing clause is not
		// replaced by an empty one.
		if(!string.IsNullOrEmpty(sClause))
		{
			oPortalInfoContainer.set_Prop("Clause", sClause);
		}

		Toolfunctions.gbSetWebPortalParam(oPortalInfo, "FilterTreeClause_" + lFilterEntity, sClause);

		//If the new clause is different to the CLause that was previously set for the currently selected entity, the list page for this element will be set to 1
		if(sClause != sPreviousClause)
		{
			// Any change to the clause resets this element's list to page 1, since the old page
			// may no longer exist.
			Toolfunctions.gbSetWebPortalParam(oPortalInfo, "ListPage_" + lElementID, 1);
		}
	}

	public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
	{ }

	public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
	{ }


	/// <summary>
	/// Combines From & To filters to filter with between condition
	/// </summary>
	/// <param name="oFilterList">List of filters that should be processed</param>
	private void mCombineFromToValues(ref List<TreeFilter> oFilterList) {
		// Pairs each From filter with the To filters sharing its element ID and folds the To value
		// into it as "(from AND to)".
		IEnumerable<TreeFilter> oFltFromList = oFilterList.Where(oFltFrom => oFltFrom.nbValueFrom == true);

		var oFilterListCollector = (from oFltTo in oFilterList
			join oFltFrom in oFltFromList on oFltTo.lFilterElementID equals oFltFrom.lFilterElementID
			where oFltTo.nbValueFrom == false
			select new { oFltTo, oFltFrom });

		// From-Filters for which To-Filters are existing
		var detectedFilters = (from oFlt in oFilterListCollector
			where oFlt.oFltFrom.nbValueFrom == true
			select new
			{
				oFltFrom = oFlt.oFltFrom,
				oFltTo = oFlt.oFltTo
			}).ToList();

		// Combine From- and To-values in reverse order and remove the To-Filters from filterList
		for (int i = detectedFilters.Count - 1; i >= 0; i += -1)
		{
			// Example: From "x>=1" and To "x<=5" become "(x>=1 AND x<=5)".
			detectedFilters[i].oFltFrom.sFilterValue =
				"(" + detectedFilters[i].oFltFrom.sFilterValue + " AND " +
				detectedFilters[i].oFltTo.sFilterValue + ")";

			oFilterList.Remove(detectedFilters[i].oFltTo);
		}
	}

	/// <summary>
	/// Parsed form of one saved selection; the IDs come from the underscore-separated value name.
	/// </summary>
	private class TreeFilter
	{
		public int lFilterContainerID { get { return mlFilterContainerID; } }
		public int lFilterGroupID { get { return mlFilterGroupID; } }
		public int lFilterElementID { get { return mlFilterElementID; } }
		public int lFilterEntityID { get { return mlFilterEntityID; } }

		/// <summary>
		/// Null for names ending in neither _FROM nor _TO; such filters take part in no From/To
		/// pairing.
		/// </summary>
		public bool? nbValueFrom { get { return mbValueFrom; } }

		public string sFilterValue { get { return msFilterValue; } set { msFilterValue = value; } }

		private int mlFilterContainerID;
		private int mlFilterGroupID;
		private int mlFilterEntityID;
		private int mlFilterElementID;

		private string msFilterName;
		private string msFilterValue;

		private bool? mbValueFrom = null;

		public TreeFilter(string sFilterName, string sFilterValue)
		{
			msFilterValue = sFilterValue;
			msFilterName = sFilterName;

			InitParameter();
		}

		private void InitParameter()
		{
			string[] asValueNames = msFilterName.Split('_');

			// Index 2 onward follows the prefix WebPortalParams_FilterTreeValue, which splits into
			// indexes 0 and 1.
			mlFilterEntityID = DataTypeFunctions.glCInt(asValueNames[2]);
			mlFilterContainerID = DataTypeFunctions.glCInt(asValueNames[3]);
			mlFilterGroupID = DataTypeFunctions.glCInt(asValueNames[4]);

			// strip info from FilterValue
			if(asValueNames[5].Contains("|"))
			{
				// Only the part before "|" is the element ID.
				mlFilterElementID = DataTypeFunctions.glCInt(asValueNames[5].Split('|')[0]) ;
			}
			else
			{
				mlFilterElementID = DataTypeFunctions.glCInt(asValueNames[5]);
			}

			if(msFilterName.EndsWith("_FROM"))
			{
				mbValueFrom = true;
			}
			
			if(msFilterName.EndsWith("_TO"))
			{
				mbValueFrom = false;
			}
		}
	}

}
}
