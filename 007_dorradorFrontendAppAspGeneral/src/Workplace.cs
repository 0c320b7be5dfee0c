/*
 * Builds the data for the user's workplace desktop. It produces the task-menu tree from
 * tsMenuTree, filtered by permissions, editions, modules and country. It renders the
 * edition-filtered info tabs as HTML. It also counts open tasks, appointments, unread mails,
 * unread info messages and work-step tasks per command. Every method is static and gets a
 * ClientInfo (or builds one), queries through the Sys.Data helpers and returns its result; the
 * class keeps no state beyond constants. grsGetTopNews refills a global news table from a web
 * service when its stored date is not today and returns the newest rows, which gsGetStartNewsHTML
 * turns into a widget.
 */
using System;
namespace dorrador.FrontendApp.AspGeneral
{
    public class Workplace
    {
        /// <summary>
        /// Key passed as the first argument to both top-news web service calls in grsGetTopNews.
        /// </summary>
        private const string msSecretKey = "<SECRET_KEY>";
        /// <summary>
        /// Values of the user preference WorkplaceTaskCountMode read in glGetOpenTasks. Mode 1
        /// keeps the one-day due window but also counts tasks the user has already read. Any value
        /// not listed, including 0, takes the one-day default branch.
        /// </summary>
        private const int cTaskCount_ShowUntilReady = 1;
        private const int cTaskCount_ShowAll = 2;
        private const int cTaskCount_ShowWeek = 3;
        /// <summary>
        /// TaskType value that goGetDetailTaskList restricts its count to.
        /// </summary>
        private const int cTaskType_WorkSteps = 2;

        ///<wfXMethod/>
        /// <summary>
        /// Gibt eine TreeView-Collection mit den Aufgaben aus der Tabelle tsMenuTree zurück
        /// </summary>
        public static Sys.Tools.Collection goGetMainTreeNodes(Sys.Data.ClientInfo oClientInfo, string sParentNodeID,
            string sParentNodeData, string sUserData)
        {
            FrontendSystem.AspTools.AspTreeViewNode oNode;
            Sys.Tools.Collection oNodes=new Sys.Tools.Collection();
            Sys.Data.Recordset oRecSet;
            string sFilter;
            bool bShowItem, bDoMenuIconMagic;
            string sItemDesc;
			// Carries the call parameters and the node collection to the before/after event
			// handlers. Handlers can therefore add or change nodes in the same collection that is
			// returned.
			Sys.Tools.DynamicObject obj = new Sys.Tools.DynamicObject() ;
			bool bKaufmannMenueRestr ;

            // IE?
			bool bIsIE= bool.Parse( FrontendSystem.AspTools.ToolFunctions.gbIsIE(oClientInfo).ToString());
            // New with 6.0R5: use svg images, always render a folder icon and a chevron for expandable host nodes, chevron only for work steps (or child-tasks as wiki calls them);
            int lUIVersion = dorrador.Sys.Main.Tools.glGetUIVersion(oClientInfo);

            obj["ParentNodeID"] = sParentNodeID;
            obj["ParentNodeData"] = sParentNodeData;
            obj["UserData"] = sUserData;
            obj["Nodes"] = oNodes;

            // A before-handler returning false ends the method here, returning whatever nodes the
            // handler put into obj["Nodes"].
            if (!dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Workplace", "MainTree", "", obj))
            {
                return oNodes;
            }

            #region 12, DIRTY, each time, add a special top menu entry: display a list of internet-links for the user as subnodes
            // The internet-links folder exists only for UI version 60 and up. At the root level,
            // and only when the user preference is non-zero, one expandable INTERNETLINKS node is
            // added. Expanding it calls this method again with sParentNodeID "INTERNETLINKS",
            // which lists the links themselves.
            if (lUIVersion >= 60)
            {
                if (Sys.Data.Extensions.bIsNullOrEmpty(sParentNodeID)
                    && Sys.Main.User.glGetUserPreference(oClientInfo, "ShowInternetLinksInTaskList") != 0)
                {
                    // Counts links that are public (IsPublic=-1) or belong to the current user,
                    // the same condition used when the links are listed below.
                    int lCount = Sys.Data.DataMethods.glGetDBCount(oClientInfo,
                        "tdInternetLinks",
                        "IsPublic=-1 OR UserName=" +
                        Sys.Data.Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser),
                        "*");
                    if (lCount > 0)
                    {
                        oNode = new FrontendSystem.AspTools.AspTreeViewNode("INTERNETLINKS",
                            Sys.Main.Dictionary.gsTranslate(oClientInfo, "Internet-Links"), true, true);

                        oNode.sImage = oClientInfo.sWebPageRoot + "/images/workplace60/maintree/ico118.svg";
                        oNode.sExpandedImage = oNode.sImage;

                        oNodes.Add(oNode, "INTERNETLINKS");
                    }
                }
                else if (sParentNodeID == "INTERNETLINKS")
                {
                    oRecSet = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo,
                        "*",
                        "tdInternetLinks",
                        "IsPublic=-1 OR UserName=" + Sys.Data.Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser),
                        "", "LinkDesc");

                    // Links are read ordered by LinkDesc, so child nodes appear alphabetically by
                    // their stored description.
                    while (!oRecSet.EOF)
                    {
                        bShowItem = true;
                        // DivisionNr 0 shows the link in every division; any other value must
                        // equal the user's current division.
                        if (oRecSet["DivisionNr"].lValue != 0 && oRecSet["DivisionNr"].lValue !=
                            oClientInfo.oClientProperties.lDivisionNr)
                        {
                            bShowItem = false;
                        }
                        string sLinkURL = oRecSet["LinkURL"].sValue;
                        // Füge wenn nötig das "http://" vorne an
                        if (
                            Sys.Tools.StringFunctions.LCase(Sys.Tools.StringFunctions.Left(sLinkURL, 4)) ==
                            "www.")
                        {
                            sLinkURL = "http://" + sLinkURL;
                        }

                        if (bShowItem)
                        {
                            // Link node ids are "INTERNETLINKS_" plus LinkID, which keeps them
                            // distinct from menu ItemIDs in the shared collection.
                            var sID = "INTERNETLINKS_" + oRecSet["LinkID"].lValue.ToString();
                            oNode = new FrontendSystem.AspTools.AspTreeViewNode(sID,
                                Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo,
                                    oRecSet["LinkDesc"].sValue), false, true);
                            oNode.sImage = oClientInfo.sWebPageRoot + "/images/tasks/task_main_0.gif";
                            // Same "$;$"-separated layout as menu commands (target, id, window
                            // mode), with the URL as the target and a fixed window mode of 3.
                            oNode.sData = sLinkURL + "$;$" + sID + "$;$3";
                            oNodes.Add(oNode, sID);
                        }
                        oRecSet.MoveNext();
                    }
                }
            }
            #endregion

            #region 12, DIRTY, create the menu tree query statement (just as in old program versions)
            // Chooses the parent whose children are listed. An explicit sParentNodeID wins.
            // Otherwise a non-empty sUserData other than "0" is used and remembered in the
            // Workplace_TreeParent preference. With neither, root items (ItemParent null) are
            // listed and the preference is reset to "0".
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sParentNodeID))
            {
                sFilter = "ItemParent = " + Sys.Data.DataTools.gsStr2Sql(sParentNodeID);
            }
            else if (Sys.Data.Extensions.bIsNotNullOrEmpty(sUserData) && sUserData != "0")
            {
                sFilter = "ItemParent = " + Sys.Data.DataTools.gsStr2Sql(sUserData);
                Sys.Main.User.gbSetUserPreference(oClientInfo, "Workplace_TreeParent", sUserData);
            }
            else
            {
                sFilter = "ItemParent is null";
                Sys.Main.User.gbSetUserPreference(oClientInfo, "Workplace_TreeParent", "0");
            }
            if (!bIsIE)
            {
                // Clients detected as non-IE never receive items flagged OnlyIE.
                sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "OnlyIE=0");
            } 
            #endregion
			
			// When this edition restriction is active, items are matched on the EditionGO column
			// instead of Edition. An empty EditionGO then hides the item.
			bKaufmannMenueRestr=  Sys.Permissions.EditionTools.bKaufmann( oClientInfo);
				
            #region 12, DIRTY, run the menu tree query, manually filter "under construction" tasks,
            //continue building the treeview while documenting the node relationships in list
            oRecSet = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo,"*","tsMenuTree",sFilter,"","ItemIndex", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            while (!oRecSet.EOF)
            {
                // An item starts hidden and only becomes visible when every check passes: edition,
                // task permission "WorkPlace_<ItemID>", NotEdition exclusion, add-in module, then
                // country.
                bShowItem = false;
				if ( bKaufmannMenueRestr )
				{
					if ( Sys.Data.Extensions.bIsNotNullOrEmpty(oRecSet["EditionGO"].sValue) && Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, oRecSet["EditionGO"].sValue) )
					{
						if (Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "WorkPlace_" + oRecSet["ItemID"].sValue))
						{
							bShowItem = true;
	
							// A NotEdition of "*" means no exclusion; any other value hides the
							// item when it matches the user's editions.
							if ( oRecSet["NotEdition"].sValue!="*" )
							{
								if (Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, oRecSet["NotEdition"].sValue))
								{
									bShowItem = false;
								}
							}
						}
					}
				}
				else
				{
					if (Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, oRecSet["Edition"].sValue))
					{
						if (Sys.Permissions.Permissions.gbCheckTaskPermission(oClientInfo, "WorkPlace_" + oRecSet["ItemID"].sValue))
						{
							bShowItem = true;
	
							if ( oRecSet["NotEdition"].sValue!="*" )
							{
								if (Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, oRecSet["NotEdition"].sValue))
								{
									bShowItem = false;
								}
							}
						}
					}
				}

				if (bShowItem)
				{
					// The module permission is only checked when the row names a partner or a
					// module; rows with both empty skip it.
					if ( Sys.Data.Extensions.bIsNotNullOrEmpty(oRecSet["PartnerID"].sValue) || Sys.Data.Extensions.bIsNotNullOrEmpty(oRecSet["ModuleID"].sValue)) 
						if (!Sys.Permissions.AddInModules.gbModulePermission(oClientInfo,oRecSet["PartnerID"].sValue,oRecSet["ModuleID"].sValue ,"")) bShowItem = false ;
				}

				// The country check runs last and only for items still visible.
				if ( bShowItem ) bShowItem = Sys.Permissions.Editions.gbCheckCountry(oClientInfo,oRecSet["Country"].sValue);
               
                    // Print the Task
                if (bShowItem)
                {
                    // An item without ItemCommand is treated as a folder node; an item with a
                    // command is a leaf that carries launch data in sData.
                    bDoMenuIconMagic = Sys.Data.Extensions.bIsNullOrEmpty(oRecSet["ItemCommand"].sValue);
                        
                    sItemDesc = Sys.Main.Dictionary.gsTranslate(oClientInfo, oRecSet["ItemDescription"].sValue);
                    // The fourth argument is true for every node built in this method.
                    oNode = new FrontendSystem.AspTools.AspTreeViewNode(oRecSet["ItemID"].sValue, sItemDesc,bDoMenuIconMagic, true);

                    // sImage depends on e.g. on the UI and the style of node. 
                    // sExpandedImage is (for svg triangle based UI) the svg-image for the arrow in the host node expanded state
                    #region 6.0. New <&&&SVG-image mapping&&&>
                    if (lUIVersion >= 60)
                    {
                        if (!bDoMenuIconMagic)
                        {

                            // Leaf data is "ItemCommand$;$ItemId$;$WindowMode". For example,
                            // command "X", item "T1" and mode 2 give "X$;$T1$;$2".
                            oNode.sData = oRecSet["ItemCommand"].sValue + "$;$" + oRecSet["ItemId"].sValue + "$;$" +
                                          oRecSet["WindowMode"].lValue.ToString();

                            // Leaf icons use the "w" variant of the gif for the 6.0 layout, for
                            // example IconID 7 gives task_main_7w.gif.
                            oNode.sImage = oClientInfo.sWebPageRoot + "/images/tasks/task_main_" +
                                           oRecSet["IconID"].lValue.ToString() + "w.gif";
                        }
                        else
                        {
                            if (Sys.Data.Extensions.bIsNullOrEmpty(sParentNodeID))
                            {
                                // Root folders use an svg icon numbered at least 101. IconID 5 is
                                // raised to 101 and gives ico101.svg, while IconID 118 stays
                                // ico118.svg. The same image is used for the expanded state.
                                int lIconID = (int)(oRecSet["IconID"].lValue);
                                if (lIconID < 101) lIconID = 101;
                                oNode.sImage = oClientInfo.sWebPageRoot + "/images/workplace60/maintree/ico" + lIconID.ToString() + ".svg";
                                oNode.sExpandedImage = oNode.sImage;
                            }
                            else
                            {
                                // Nested folders show no icon, only a right chevron that becomes a
                                // down chevron when expanded.
                                oNode.sImage = oClientInfo.sWebPageRoot + "/images/button/chevron-right.svg";
                                oNode.sExpandedImage = oClientInfo.sWebPageRoot + "/images/button/chevron-down.svg";
                            }
                        }
                    }
                    #endregion
                    #region pre 6.0. T.rex, CustomTree as maintree
                    else
                    {
                        // In the pre-6.0 layout only leaves get data and a plain gif icon; folders
                        // keep whatever image the node constructor sets.
                        if (!bDoMenuIconMagic)
                        {
                            oNode.sData = oRecSet["ItemCommand"].sValue + "$;$" + oRecSet["ItemId"].sValue + "$;$" +
                                          oRecSet["WindowMode"].lValue.ToString();
							if (bIsIE)
                            {
                                // For IE the launch data is XML-encoded, which the 6.0 branch does
                                // not do.
                                oNode.sData = Sys.Xml.XmlFunctions.gsXMLEncode(oNode.sData);
                            }
							oNode.sImage = oClientInfo.sWebPageRoot + "/images/tasks/task_main_" +
                                           oRecSet["IconID"].lValue.ToString() + ".gif";
                        }
                    } 
                    #endregion

                    // Nodes are keyed by ItemID, the same value used as sParentNodeID when the
                    // client expands that node.
                    oNodes.Add(oNode, oRecSet["ItemID"].sValue);
                }
                oRecSet.MoveNext();
            }
            // Close the tasks recordset
            oRecSet.Close();
            #endregion

            // The after event sees the finished collection through obj; its return value does not
            // change the result.
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "Workplace", "MainTree", "", obj);

            return oNodes;
        }
        ///<wfXMethod/>
        /// <summary>
        /// Die Funktion liefert die gewünschten Desktop-Register nach Editionen gefiltert in Form eines
        /// HTML-Stringswas beim lWriter in der HTMLPage mit StringFunctions.WriteHTML in das Response wegginkt
        /// wird und dann gleich ohne Umleit über den Browser drestring wird
        /// </summary>
        public static string gsWriteWorkplaceTabs(Sys.Data.ClientInfo oClientInfo)
        {
            // Everything is wrapped in one table row and cell that the last append closes again.
            Sys.Tools.FastString sHTMLString = new Sys.Tools.FastString();
            sHTMLString.bAppend("<tr height=\"*\"><td width=\"100%\">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

            Sys.Data.FastRecordset rsRowCol;
            bool bColumnPassed;
            bool bInformationAdded = false;
            string sTabIDs = "";
            string sTabDesc = "";
            #region  Information Tab
            bool bTabPageMode = true;
            if (bTabPageMode)
            {
                // All tabs are read ordered by TabID. Columns are accessed by position: 0 TabID, 1
                // TabDesc, 2 Edition, 3 NotEdition.
                rsRowCol = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo,
                    "TabID,TabDesc,Edition,NotEdition", "tsWorkplaceTabs",
                    "", "", "TabID");
                //Filter by Edition
                while (!rsRowCol.EOF)
                {
                    // Same filter rule used for tabs, rows and columns: Edition must match the
                    // user's editions, and a non-empty NotEdition must not match.
                    bColumnPassed = Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, rsRowCol[2].sValue);

                    if (bColumnPassed)
                    {
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(rsRowCol[3].sValue))
                        {
                            bColumnPassed = !Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, rsRowCol[3].sValue);
                        }
                    }
                    //When passed, add the Tabs
                    if (bColumnPassed)
                    {
                        // Builds two parallel semicolon lists. For example, if tabs 1 and 3 pass
                        // with descriptions "Info" and "Sales", sTabIDs becomes "1;3" and sTabDesc
                        // "Info;Sales". The separator is added only before the second and later
                        // entries.
                        if (bInformationAdded)
                        {
                            sTabIDs = sTabIDs + ";";
                            sTabDesc = sTabDesc + ";";
                        }
                        else
                        {
                            bInformationAdded = true;
                        }
                        sTabIDs = sTabIDs + rsRowCol[0].sValue;
                        sTabDesc = sTabDesc + rsRowCol[1].sValue;
                    }
                    rsRowCol.MoveNext();
                }

                // The dialog header receives all descriptions at once. The loop below must
                // therefore write one page per id, in the same order.
                sHTMLString.bAppend(FrontendSystem.AspDialog.TabDialog.gsWriteTabDialogHeader(oClientInfo, sTabDesc));
                for (int i = 0; i <= Sys.Tools.BasicFunctions.UBound(Sys.Tools.StringFunctions.Split(sTabIDs, ";")); i++)
                {
                    sHTMLString.bAppend(FrontendSystem.AspDialog.TabDialog.gsWriteTabPageHeader(oClientInfo, "", false, true));
                    sHTMLString.bAppend("<table style=\"background:white;width:100%;height:100%\" cellspacing=0 cellpadding=0>");

                    // Rows of the current tab, ordered by RowID. The id is converted to an integer
                    // with glCInt before it goes into the filter.
                    rsRowCol = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "RowID,RowHeight,Edition,NotEdition", "tsWorkplaceTabRows", "TabID=" + Sys.Tools.DataTypeFunctions.glCInt(Sys.Tools.StringFunctions.Split(sTabIDs, ";")[i]).ToString() + "", "", "RowID");

                    while (!rsRowCol.EOF)
                    {
                        bColumnPassed = Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, rsRowCol[2].sValue);

                        if (bColumnPassed)
                        {
                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(rsRowCol[3].sValue))
                            {
                                bColumnPassed = !Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, rsRowCol[3].sValue);
                            }
                        }

                        if (bColumnPassed)
                        {
                            // The row height is taken as stored text from RowHeight.
                            sHTMLString.bAppend("<tr height=\"" + rsRowCol[1].sValue + "\" s1tyle=\"position:relative;top=-4\" >" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                            // Columns of the current tab and row, ordered by ColID. Position 0 is
                            // ColWidth, 1 InfoViewName, 2 Edition, 3 NotEdition and 4 ColSpan.
                            Sys.Data.FastRecordset rsCol =
                            Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo,
                                "ColWidth,InfoViewName,Edition,NotEdition,ColSpan",
                                "tsWorkplaceTabCols",
                                "TabID=" + Sys.Tools.DataTypeFunctions.glCInt(Sys.Tools.StringFunctions.Split(sTabIDs, ";")[i]).ToString() +
                                " AND RowID=" + rsRowCol[0].lValue, "",
                                "ColID");

                            //Filter by Edition
                            while (!rsCol.EOF)
                            {
                                bColumnPassed = Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, rsCol[2].sValue);

                                if (bColumnPassed)
                                {
                                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(rsCol[3].sValue))
                                    {
                                        bColumnPassed = !Sys.Permissions.Editions.gbCheckUserEditions(oClientInfo, rsCol[3].sValue);
                                    }
                                }

                                if (bColumnPassed)
                                {
                                    sHTMLString.bAppend("<td width=\"" + rsCol[0].sValue + "\" ");
                                    // A ColSpan of 0 writes no colspan attribute; any other value
                                    // is written as is.
                                    if (rsCol[4].lValue != 0)
                                    {
                                        sHTMLString.bAppend(" colspan=\"" + rsCol[4].lValue + "\" ");
                                    }
                                    sHTMLString.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    // The cell content is the HTML of the info view named in
                                    // InfoViewName.
                                    sHTMLString.bAppend(FrontendSystem.AspSystem.InfoViewMethods.gsWriteInfoView(oClientInfo, rsCol[1].sValue, "", false, false));
                                    sHTMLString.bAppend("</td>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                }
                                rsCol.MoveNext();
                            }
                            sHTMLString.bAppend("</tr>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                        }
                        rsRowCol.MoveNext();
                    }
                    // A spacer row follows the last configured row, then the table and the tab
                    // page are closed.
                    sHTMLString.bAppend("<tr><td>&nbsp;</td></tr>");
                    sHTMLString.bAppend("</table>");
                    sHTMLString.bAppend(FrontendSystem.AspDialog.TabDialog.gsWriteTabPageFooter(oClientInfo));
                }
                sHTMLString.bAppend(FrontendSystem.AspDialog.TabDialog.gsWriteTabDialogFooter(oClientInfo));

            }
            #endregion
            // Closes the row and cell opened at the start.
            sHTMLString.bAppend("</td></tr>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            return sHTMLString.sString;
        }
        ///<wfXMethod/>
        /// <summary>
        /// Ermittelt die Zahl der unerledigten Aufgaben für den aktuellen Benutzer (Desktop)
        /// </summary>
        public static int glGetOpenTasks(Sys.Data.ClientInfo oClientInfo)
        {
            int lReturnValue;
            string sTable;
            string sFilter;
            DateTime DateDue = System.DateTime.Today;

            sTable = "tsTasks WITH(NOLOCK) ";
            string sCurrentUser;

            sCurrentUser = oClientInfo.oClientProperties.sCurrentUser;

            // Counts tasks assigned to the current user by name.
            sFilter = "UserName=" + Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
            string sUserTaskTeams = TalsaLor.Base.General.TaskTools.gsGetUserTaskTeams(oClientInfo);
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sUserTaskTeams))
            {
                // When the user belongs to task teams, tasks assigned to "*" within one of those
                // teams count as well. sUserTaskTeams is inserted as-is into the IN list.
                sFilter = "(" + sFilter + " OR (UserName='*' AND TaskTeam IN (" + sUserTaskTeams + "))) ";
            }

            // Tasks linked to resource planning are left out here; glGetOpenAppointments counts
            // those separately. Only tasks not marked done are counted.
            sFilter = sFilter + " AND ResourcePlanningID IS NULL ";
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "TaskDone=0");


            // The due date limit depends on the mode. Take today as the 10th: the default counts
            // tasks due before the 11th, which means today or overdue. Week mode counts tasks due
            // before the 17th. ShowAll adds no date limit.
            int lTaskCountMode = Sys.Main.User.glGetUserPreference(oClientInfo, "WorkplaceTaskCountMode");
            switch (lTaskCountMode)
            {
                case cTaskCount_ShowAll:
                    break;
                case cTaskCount_ShowWeek:
                    sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "TaskDueDate<" + Sys.Data.DataTools.gsDate2Sql(DateDue.AddDays(7)));
                    break;
                default:    // cTaskCount_ShowDay 
                    sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "TaskDueDate<" + Sys.Data.DataTools.gsDate2Sql(DateDue.AddDays(1)));
                    break;
            }
    
            // In every mode except ShowUntilReady, tasks with a tsTaskReads row for this user
            // whose ReadState is non-zero are excluded, so only unread ones count.
            if (lTaskCountMode != cTaskCount_ShowUntilReady) sFilter = Sys.Data.Extensions.gsClauseAnd(sFilter, " NOT EXISTS(SELECT ReadID FROM tsTaskReads WITH(NOLOCK) WHERE tsTaskReads.TaskID=tsTasks.TaskID AND tsTaskReads.ReadState<>0 AND tsTaskReads.UserName=" + Sys.Data.Extensions.gs2Sql(sCurrentUser) + " )");

            // Counts distinct TaskID values matching the combined filter.
            lReturnValue = Sys.Data.DataMethods.glGetDBCount(oClientInfo, sTable, sFilter, "DISTINCT TaskID");

            return lReturnValue;
        }
        ///<wfXMethod/>
        /// <summary>
        /// Ermittelt die Anzahl der Termine (Ressourcenplanung) für den aktuellen Benutzer
        /// </summary>
        public static int glGetOpenAppointments(Sys.Data.ClientInfo oClientInfo)
        {
            // Joins tasks to resource allocations through ResourcePlanningID, so only tasks booked
            // as resource appointments can match.
            string sTable =
                "tsTasks WITH(NOLOCK)  INNER JOIN tdResourceAllocation WITH(NOLOCK) ON tdResourceAllocation.AllocationPlanID=tsTasks.ResourcePlanningID";
            // The user's resource is the tdResources row whose UserInitials equal the current user
            // name.
            int lResourceID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ResourceID", "tdResources",
                "UserInitials=" + Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
            string sFilter = "ResourceID=" + lResourceID;
            // Counts appointments that have not ended yet and start before tomorrow. For example,
            // at 14:00 today an appointment from 09:00 to 16:00 counts, but one that ended at
            // 12:00 or starts tomorrow does not.
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter,
                "TaskDueDate>" + Sys.Data.Extensions.gs2Sql(System.DateTime.Now, true));
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter,
                "TaskDate<" + Sys.Data.DataTools.gsDate2Sql(System.DateTime.Today.AddDays(1)));

            int lReturnValue = Sys.Data.DataMethods.glGetDBCount(oClientInfo, sTable,
                sFilter, "DISTINCT TaskID");

            return lReturnValue;
        }
        ///<wfXMethod/>
        // Liefert die Anzahl der ungelesen aktuellne E-Mails für den aktuellen Benutzer
        public static int glGetUnreadEMails(Sys.Data.ClientInfo oClientInfo, ref int lFolderID)
        {
            // lFolderID is written back to the caller. It holds the preferred folder, otherwise
            // the user's POP3 or IMAP folder, otherwise 0.
            lFolderID = Sys.Main.User.glGetUserPreference(oClientInfo, "WorkplaceMailCountFolder");
            if (lFolderID == 0)
            {
                lFolderID =
                    Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MailFolderID", "tdMailFolders",
                        "MailFolderType IN ('mfPOP3','mfIMAP') AND Owner=" +
                        Sys.Data.Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser));
            }
            //Ungelesene Mails
            if (lFolderID == 0)
            {
                // With no folder found, the caller gets 0 both as the count and as lFolderID.
                return 0;
            }
            else
            {
                // The left join keeps every mail in the folder and matches only read entries of
                // this user that have a ReadDate. CountAll counts mails and CountRead counts
                // matched read entries.
                Sys.Data.Recordset oRecSet =
                    Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo,
                        "count(tdMailInfos.MailID) as CountAll, count(tdMailReads.MailID) as CountRead",
                           "tdMailInfos WITH(NOLOCK) left join tdMailReads WITH(NOLOCK) on tdMailInfos.MailID = tdMailReads.MailID AND UserInitials=" +
                        dorrador.Sys.Data.Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser) +
                        " AND ReadDate is not null", "FolderID=" + lFolderID);

                if (oRecSet.EOF)
                {
                    return 0;
                }
                else
                {
                    // Kann man/frau auch ohne Unterabfragen machen..
                    int lReturnValue = oRecSet[0].lValue - oRecSet[1].lValue;

                    return lReturnValue;
                }
            }

        }

        ///<wfXMethod/>
        // Liefert die Anzahl der ungelesenen aktuellen Info-Nachrichten
        public static int glGetUnreadInfoNews(Sys.Data.ClientInfo oClientInfo)
        {

            #region Erkennung aller für den aktuellen Benutzer gültigen, ungelesenen Infonachrichten

            string sUserName = oClientInfo.oClientProperties.sCurrentUser;
            // Aliases: m is the message and mr the current user's read/hide row. mr is null when
            // the user has no such row, and the null checks treat that as unread and not hidden.
            string sFilter = "m.InActive=0";

            // Ist die Nachricht noch zu verstecken?
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "(mr.HideMessage=0 OR mr.HideMessage IS NULL)");

            // Bereits gelesene Nachrichten auslassen
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "(mr.MessageRead=0 OR mr.MessageRead IS NULL)");

            string sTableFilter;

            // Zuerst alle Benutzergruppen für den aktuellen Benutzer ermitteln
            string sUserGroups = Sys.Permissions.PermissionInfos.gsGetUserGroups(oClientInfo, "", false, true);

            // Informationen für den aktuellen Benutzer selbst und alle Informationen für die zugehörigen Benutzergruppen
            // abfragen.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sUserGroups))
            {
                // A message counts when it is addressed to the user by name or to any of the
                // user's groups.
                sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "(EXISTS(SELECT * FROM tdInfoMessageUsers mu WHERE mu.MessageID=m.MessageID AND mu.UserName=" + Sys.Data.DataTools.gsStr2Sql(sUserName) + ") OR EXISTS(SELECT * FROM tdInfoMessageUserGroups mg WHERE mg.MessageID=m.MessageID AND mg.UserGroupName IN (" + sUserGroups + ")))");
            }
                // Information nur für den angemeldeten Benutzer, Benutzergruppe ist pure leer
            else sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "EXISTS(SELECT * FROM tdInfoMessageUsers mu WHERE mu.MessageID=m.MessageID AND mu.UserName=" + Sys.Data.DataTools.gsStr2Sql(sUserName) + ")");

            // Die Joins und die Anzahl der Informationen zurückliefern
            sTableFilter = "tdInfoMessages m WITH(NOLOCK)  LEFT JOIN tdInfoMessageReads mr WITH(NOLOCK) ON m.MessageID=mr.MessageID AND mr.UserName=" + Sys.Data.DataTools.gsStr2Sql(sUserName);




            // Counts the remaining active, visible, unread messages over the joined tables.
            int lReturnValue = Sys.Data.DataMethods.glGetDBCount(oClientInfo, sTableFilter, sFilter);
            #endregion

            return lReturnValue;

        }

        ///<wfXMethod/>
        /// <summary>
        /// Ermittelt die Anzahl der Aufgaben in Abhängigkeit von Untermenüeinträgen eines Tasks, z.B. Kommission
        /// </summary>
        public static Sys.Tools.DynamicObject goGetDetailTaskList(Sys.Data.ClientInfo oClientInfo)
        {
            string sTable;
            string sFilter = "";
            sTable = "tsTasks ";

            Sys.Tools.DynamicObject lReturnValue = new Sys.Tools.DynamicObject();
            Sys.Data.Recordset oRecSet;
            string sTaskCommand;
            string[] sCommandParts;

            System.DateTime DateDue = System.DateTime.Today;

            // Only the current user's own tasks are counted, with no task-team assignment. They
            // must be open, outside resource planning and due before tomorrow.
            sFilter = "UserName=" + Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND ResourcePlanningID IS NULL ";
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "TaskDone=0");
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "TaskDueDate<" + Sys.Data.DataTools.gsDate2Sql(DateDue.AddDays(1)));

            // Limited to work-step tasks (TaskType 2).
            sFilter = Sys.Data.DataTools.gsClauseAnd(sFilter, "TaskType=" + cTaskType_WorkSteps);
            oRecSet = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "TaskID,TaskCommand",
                sTable, sFilter, "TaskID,TaskCommand", "TaskCommand");
            while (!oRecSet.EOF)
            {
                sTaskCommand = oRecSet["TaskCommand"].sValue;
                // The command is split at ";". The text before the first ";" is the key, and its
                // count goes up by one per task. For example, tasks with commands "A;5" and "A;9"
                // give A = 2. A command without ";" has an upper bound of 0 and is skipped.
                sCommandParts = Sys.Tools.StringFunctions.Split(sTaskCommand, ";");
                if (Sys.Tools.BasicFunctions.UBound(sCommandParts) > 0)
                    lReturnValue[sCommandParts[0]] = lReturnValue.get_lProp(sCommandParts[0]) + 1;
                
                oRecSet.MoveNext();
            }

            return lReturnValue;
        }



        /// <summary>
        /// Gibt die neuesten dorrador-Nachriichten von dem OnlineHelp dorrador-Webservice aus.
        /// Hier soll im weiteren Verlauf der Entwicklung auch anderen Websrvices angesprochen werden können.
        /// </summary>
        /// <param name="oClientInfo">oClientInfo im web: oWebShopLogin externe app: oLogin</param>
        /// <returns> die Neuesten dorrador-Neuigkeiten als Recordset</returns>
        ///<wfXMethod ParameterDefinition="dorrador.application-startup.defaultdb">
        public static Sys.Data.Recordset grsGetTopNews(Sys.Data.ClientInfo oClientInfo)
        {
            // Uses news type 0.
            return grsGetTopNews(oClientInfo, 0);
        }
        /// <summary>
        /// Gibt die neuesten dorrador-Nachriichten von dem OnlineHelp dorrador-Webservice aus.
        /// Hier soll im weiteren Verlauf der Entwicklung auch anderen Websrvices angesprochen werden können.
        /// </summary>
        /// <param name="oClientInfo">oClientInfo im web: oWebShopLogin externe app: oLogin</param>
        /// <returns> die Neuesten dorrador-Neuigkeiten als Recordset</returns>
        public static Sys.Data.Recordset grsGetTopNews(Sys.Data.ClientInfo oClientInfo, int lNewsType)
        {
            Sys.Data.Recordset rsRes;
            string sFilter;

            Sys.Tools.DynamicObject oEventObject = new Sys.Tools.DynamicObject();
            // Lets event handlers see which news type is requested.
            oEventObject["NewsType"] = lNewsType;

            // A before-handler that returns false must store its result under TopNewsRecordset;
            // otherwise the default null is returned.
            if (!dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Workplace", "GetTopNews", "",
                oEventObject))
            {
                Sys.Data.Recordset rsTemp = (Sys.Data.Recordset)oEventObject.get_oProp("TopNewsRecordset", null);
                return rsTemp;
            }

            // Only released rows (Released=-1) of the requested type are returned from the stored
            // table.
            sFilter = "Released=-1 AND NewsType=" + lNewsType;
            string sLastNewsDateCheck = Sys.Main.Settings.gsGetSetting(oClientInfo, "LastNewsDate", "");
            bool bBlockNewsCache = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Main.Settings.gsGetSetting(oClientInfo, "StartNewsNoCache"));
            DateTime LastNewsDate = Sys.Tools.DataTypeFunctions.gdtCDate(sLastNewsDateCheck);

            // The web service is contacted when StartNewsNoCache is set or the stored LastNewsDate
            // is not today. Otherwise the rows stored earlier are returned.
            if (bBlockNewsCache || LastNewsDate != DateTime.Today)
            {
                // The date is stored before the call. Once it is saved, a failing call is not
                // retried the same day unless the no-cache setting is on.
                Sys.Main.Settings.gbSetSetting(oClientInfo, "LastNewsDate", DateTime.Today.ToShortDateString());

                //dorrador Nachrichten
                string sOnlineHelpURL = "http://portal.example/help/services/OnlineHelp.asmx";
                WebServiceOnlineHelp.OnlineHelp oWebService = new WebServiceOnlineHelp.OnlineHelp();
                // The timeout is in milliseconds, so 900000 allows 15 minutes.
                oWebService.Timeout = 900000;
                oWebService.Url = sOnlineHelpURL;

                string sResultado = "";
                Sys.Xml.XmlDocument xmlDoc = new Sys.Xml.XmlDocument();
                // Language code is the last two characters of the culture name, for example
                // "de-DE" gives "DE".
                string sLanguage = Sys.Tools.StringFunctions.Right(System.Threading.Thread.CurrentThread.CurrentCulture.Name,2);

                try
                {
                    // The newer call, which takes a language, is tried first. If it throws, the
                    // older call without a language is used. If that throws too, sResultado stays
                    // empty.
                    sResultado = oWebService.gsGetDorradorTopNews3(msSecretKey, "D", sLanguage);
                }
                catch
                {
                    // Falls System älter als T.rex SP3
                    try
                    {
                        sResultado = oWebService.gsGetDorradorTopNews2(msSecretKey, "D");
                    }
                    catch
                    {

                    }
                }

                string sFactoryNewsTable = "(NewsID, NewsText, NewsLink, NewsImage, NewsDate, Released, NewsType)";

                string sNewsText, sNewsLink, sNewsImage, sNewsDate;

                // The stored news are only replaced when the response loads as XML; otherwise the
                // existing rows stay.
                if (xmlDoc.loadXML(sResultado))
                {
                    bool bIsOnlineHelpServer = Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting='IsOnlineHelpServer'", false, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                    // Skips the rewrite when running as the "help" application on a server whose
                    // global IsOnlineHelpServer setting is true.
                    if (oClientInfo.sAppName != "help" || bIsOnlineHelpServer == false)
                    {
                        // All stored news are deleted first; each News element is then inserted as
                        // a new row.
                        Sys.Data.DataMethods2.glDBDelete(oClientInfo, "tsdorradorNews", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);                        

                        Sys.Xml.XmlNodeList docElem = xmlDoc.documentElement.selectNodes("//News");
                        foreach (Sys.Xml.XmlNode oXMLNode in docElem)
                        {

                            sNewsText = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oXMLNode, "Text", "");
                            sNewsLink = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oXMLNode, "Link", "");
                            sNewsImage = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oXMLNode, "Image", "");
                            sNewsDate = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oXMLNode, "Date", "");

                            // Each inserted row takes its news type from the XML element, not from
                            // lNewsType.
                            int lNewsType2 = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oXMLNode, "NewsType", ""));

                            // Each row gets its id from glGetNextRecordID on the global data
                            // source. Text fields are quoted with gs2Sql, Released is set to -1,
                            // and the type comes from the element.
                            string sFactoryNewsValues = "(" + dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tsdorradorNews", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal).ToString();
                            sFactoryNewsValues = sFactoryNewsValues + "," + Sys.Data.Extensions.gs2Sql(sNewsText);
                            sFactoryNewsValues = sFactoryNewsValues + "," + Sys.Data.Extensions.gs2Sql(sNewsLink);
                            sFactoryNewsValues = sFactoryNewsValues + "," + Sys.Data.Extensions.gs2Sql(sNewsImage);
                            sFactoryNewsValues = sFactoryNewsValues + "," + Sys.Data.Extensions.gs2Sql(sNewsDate);
                            sFactoryNewsValues = sFactoryNewsValues + ",-1," + lNewsType2;
                            sFactoryNewsValues = sFactoryNewsValues + ")";

                            Sys.Data.DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsdorradorNews " + sFactoryNewsTable +
                                     " VALUES " + sFactoryNewsValues, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                        }
                    }
                }
            }
            // Returns at most the seven newest matching rows, ordered by NewsDate descending.
            rsRes = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "TOP 7 *", "tsdorradorNews", sFilter, "", "NewsDate DESC", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);

            return rsRes;
        }
        ///<wfXMethod ParameterDefinition=""dorrador.application-startup.defaultdb"">	
        public static string gsGetStartNewsHTML( string sAppName, bool bSSLRequest)
        {
            // Uses the web shop login for the given application. Without one, an empty string is
            // returned and nothing has to be logged off.
            Sys.Data.ClientInfo oLogin = Sys.Main.Tools.goGetWebShopUserLogin(sAppName);
            if (oLogin == null) return "";
            Sys.Tools.FastString oFS = new Sys.Tools.FastString();
            string sNewsLInk = Sys.Main.Settings.gsGetSetting(oLogin, "StartPageNewsLink");
            // A configured StartPageNewsLink overrides the default news page link.
            if (Sys.Data.Extensions.bIsNullOrEmpty(sNewsLInk)) sNewsLInk = "https://www.portal.example/news.aspx";
            Sys.Data.Recordset oRecSet = grsGetTopNews(oLogin, 0);

            oFS.bAppend("<div class=\"white-box\">");
            oFS.bAppend("    <div class=\"white-box__header\">");
            oFS.bAppend("        <h2>" + Sys.Main.Dictionary.gsTranslate(oLogin, "Neuigkeiten") + "</h2>");
            oFS.bAppend("        <a target=\"_blank\" href=\"" + System.Web.HttpUtility.HtmlAttributeEncode(sNewsLInk) + "\" > " + Sys.Main.Dictionary.gsTranslate(oLogin, "Zur Website") + " </a>");
            oFS.bAppend("    </div>");

            oFS.bAppend("    <div class=\"news-widget\">");

            int lNewsCount = 0;
            string sNewsImageLink;
            string sNewsLink;

            while (!oRecSet.EOF)
            {
                lNewsCount++;
                // Stops after seven items, matching the TOP 7 limit of the query.
                if (lNewsCount > 7)
                {
                   break;
                }

                sNewsImageLink = oRecSet["NewsImage"].sValue;
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(sNewsImageLink))
                {
                    if (Sys.Tools.StringFunctions.LCase(Sys.Tools.StringFunctions.Left(sNewsImageLink, 4)) != "http")
                    {
                        sNewsImageLink = "http://" + sNewsImageLink;
                    }

                    if (bSSLRequest)
                    {
                        sNewsImageLink = Sys.Tools.StringFunctions.Replace(sNewsImageLink, "http://", "https://");
                    }
                }
                else
                {
                    // Without an image, "#" is written as the img source.
                    sNewsImageLink = "#";
                }

                sNewsLink = oRecSet["NewsLink"].sValue;
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(sNewsLink))
                {
                    if (Sys.Tools.StringFunctions.LCase(Sys.Tools.StringFunctions.Left(sNewsLink, 4)) != "http")
                    {
                        sNewsLink = "http://" + sNewsLink;
                    }
                }

                oFS.bAppend(
                    "<a target=\"_blank\"  href=\"" + System.Web.HttpUtility.HtmlAttributeEncode(sNewsLink) + "\" class=\"news-widget__item\">");
                oFS.bAppend("    <div class=\"image\">");
                oFS.bAppend(
                    "        <img src=\"" + System.Web.HttpUtility.HtmlAttributeEncode(sNewsImageLink) + "\" >");
                oFS.bAppend("    </div>");
                oFS.bAppend("    <div class=\"text\">");
                // The date is written with the short date format of the current culture, and the
                // news text is HTML-encoded.
                oFS.bAppend(
                    "        <span>" + oRecSet["NewsDate"].dtValue.ToShortDateString() +
                    "</span>");
                oFS.bAppend(
                    "        <p>" + System.Web.HttpUtility.HtmlEncode(oRecSet["NewsText"].sValue) + "</p>");
                oFS.bAppend("    </div>");
                oFS.bAppend("</a>");
                
                

                oRecSet.MoveNext();
               
            }
            oFS.bAppend("    </div>");
            oFS.bAppend("</div>");


            // Logs off the login opened at the start before the HTML is returned.
            Sys.Data.ClientLogin.gbLogoff(oLogin);

            return oFS.sString;
        }
    }
}
