/*
 * Builds a server-rendered list view as HTML and as CSV, and reads and writes the per-user or
 * per-group view settings kept in the tsListViewSettings tables. sGetHTML emits the stylesheet and
 * script links and the context-menu script, then wraps sGetInnerHTML. sGetInnerHTML first calls
 * gSetSettings, which applies the stored setting to column visibility, width, captions and order,
 * and also restores or saves sort order and filters. It then assembles the header
 * (msGetHeaderHTML), the body (msGetBodyHTML) and the paging footer (msGetFooterHTML). These parts
 * share the lazily created column, row and filter collections, the display-order array malColPos
 * read through glGetCol, the cached setting IDs and the cached settings row from goGetSettings.
 * Static helpers change which setting is current or copy one, and the background-process methods
 * are optional wrappers used around CSV export.
 */
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// Callers configure the view through public fields and properties, fill oCols, oRows and
    /// oFilters, and then request markup or CSV. Several rendering steps change fields as a side
    /// effect, such as bEnablePrint, lPage and column bHidden flags, so the same instance renders
    /// differently if it is used twice.
    /// </summary>
    public class AspListView
    {
        /// <summary>
        /// Every element ID and every client callback built here includes this value, for example
        /// tblListView_, divListViewBody_ and tdListHead_, so two views on one page need different
        /// IDs.
        /// </summary>
        string msID;
        /// <summary>
        /// Die eindeutige Kennung des aktuellen ListViews.
        /// </summary>
        public string sID { get { return msID; } }

        /// <summary>
        /// Backing value for sSettingName, the key (ListViewName) under which settings rows are
        /// stored and looked up.
        /// </summary>
        string msSettingName;

        /// <summary>
        /// Name dieser Einstellungen. Über den Namen wird eine Setting-Gruppe identifiziert.
        /// Einstellungen haben immer einen User, wenn kein User angegeben wird, gelten folgende regeln:
        /// Von der UserGroup (AllUsers etc.) wird nach einer Einstellung gesucht, wenn keine gefunden wird,
        /// wird nach der Einstellung für ALLE gesucht.
        /// Wird keine Einstellung gefunden, werden die von Hand angegebenen Spalten und Parameter verwendet.
        /// Wird eine Einstellung gefunden, werden die Parameter und Spalteneinstellungen überschrieben.
        /// Die Liste (Anzahl angezeigter Datensätze, Überschrift...) ändert sich aber nicht.
        ///Ist diese Eigenschaft nicht gesetzt, werden weder Einstellungen gelesen, noch kann ein
        ///Benutzer select und Neue Einstellung auswählen.
        /// </summary>
        public string sSettingName
        {
            get
            {
                // The getter only returns the name; the lookups happen in the setter and in the
                // setting ID properties.
                return msSettingName;
            }
            set
            {
                // The name is stored first, because goGetSettings below resolves the setting
                // through lSettingIDUserGroup, which reads sSettingName. Whatever setting is found
                // here is cached in moSettings, so lCurrentSettingID, bPrintMode and the column
                // layout should already be set when the name is assigned.
                msSettingName = value;

                // A stored page size is read from the settings row; a missing row or column yields
                // 0 and keeps the constructor's default.
                var lPageSize = goGetSettings().get_lProp("PageSize", 0);
                // The stored size is capped by glMaxPageSize. For example, a stored 5000 with no
                // configured maximum becomes 1000.
                var lMaxPageSize = glMaxPageSize(moClientInfo);
                if (lPageSize > lMaxPageSize)
                    lPageSize = lMaxPageSize;
                // Only a positive value replaces lPageSize, so a setting without a page size
                // leaves the browser default in place.
                if (lPageSize > 0)
                    this.lPageSize = lPageSize;

                // For print and export the row limit comes from the general property
                // MaxListViewExportRows, then from the setting of the same name, and an event
                // handler may still change it.
                if (bPrintMode)
                {
                    // A result of 0 from the general property means it is not configured, which
                    // the next line treats as a cue to try the setting.
                    int lMaxListViewExportRows = dorrador.Sys.Main.GeneralProperties.glGetGeneralProperty(moClientInfo, "MaxListViewExportRows", null, 0, 0);
                    // glCInt converts the setting text, so an empty or absent setting also leaves
                    // 0.
                    if (lMaxListViewExportRows == 0)
                        lMaxListViewExportRows = glCInt(Settings.gsGetSetting(moClientInfo, "MaxListViewExportRows", ""));
                    // The dynamic object carries this list view and the current limit to the
                    // before-event handlers.
                    DynamicObject oDynamicObject = new DynamicObject();
                    oDynamicObject.set_Prop("ListView", this);
                    oDynamicObject.set_Prop("MaxListViewExportRows", lMaxListViewExportRows);
                    // Handlers of AspListViewSettingName / MaxListViewExportRows can overwrite the
                    // MaxListViewExportRows property, and the value is read back right after the
                    // call.
                    SysEvents.gbRaiseBeforeEventObject(moClientInfo, "AspListViewSettingName", "MaxListViewExportRows", "", oDynamicObject);
                    // The possibly changed limit is read back; a handler that clears the property
                    // yields 0, which turns the limit off.
                    lMaxListViewExportRows = oDynamicObject.get_lProp("MaxListViewExportRows", 0);
                    // With a non-zero limit, the export loads page 1 with a page size equal to the
                    // limit, so every exported row fits on one page. This page size is not capped
                    // by glMaxPageSize. The limit is also kept for the truncation notice in
                    // sGetInnerHTML and fsGetCSV.
                    if (lMaxListViewExportRows != 0)
                    {
                        this.mlMaxListViewExportRows = lMaxListViewExportRows;
                        lPage = 1;
                        this.lPageSize = lMaxListViewExportRows;
                    }
                }
            }
        }

        /// <summary>
        /// Without a data page the client cannot reload or page the list, so basic mode reports one
        /// page, draws no footer and offers no refresh or print entries.
        /// </summary>
        public bool bBasicMode { get { return string.IsNullOrEmpty(sListViewDataPage); } }

        /// <summary>
        /// Set by gbSetColPos. While true, gSetSettings keeps the caller's column order and also
        /// skips applying stored column settings.
        /// </summary>
        bool mbManualColPos;
        /// <summary>
        /// Export row limit set in the sSettingName setter; 0 means no limit and no truncation
        /// notice.
        /// </summary>
        int mlMaxListViewExportRows;
        /// <summary>
        /// Set to true by the constructor and not changed in this class. While true, header and
        /// body cells get no inline border style and the footer gets its icon cell.
        /// </summary>
        bool mb50;
        /// <summary>
        /// Explicit setting ID that goGetSettings uses instead of the user or group lookup, as long
        /// as it is positive.
        /// </summary>
        private int mlCurrentSettingID;
        /// <summary>
        /// Only takes effect if it is assigned before goGetSettings first builds and caches
        /// moSettings, which also happens when sSettingName is set.
        /// </summary>
        public int lCurrentSettingID
        {
            get
            {
                return mlCurrentSettingID;
            }
            set
            {
                // Changing the ID does not clear moSettings, so a settings row that is already
                // cached stays in use.
                mlCurrentSettingID = value;
            }
        }
        /// <summary>
        /// Client and request context passed to every database, permission, translation, setting
        /// and event call in this class.
        /// </summary>
        internal ClientInfo moClientInfo;

        /// <summary>
        /// Cache flag for lSettingID. Once set, the result is reused even if sSettingName changes
        /// afterwards.
        /// </summary>
        bool mbSettingsRead = false;
        /// <summary>
        /// Cached result of the user lookup; 0 is cached as well, so a user without a setting is
        /// not queried again.
        /// </summary>
        int mlSettingsRead = 0;
        /// <summary>
        /// Liest eine Einstellung für den aktuellen User
        /// </summary>
        public int lSettingID
        {
            // Resolves the current user's own setting in three steps and stops at the first
            // non-zero ID: the default-settings table, then the row marked IsCurrent, then any row
            // for this list and user. Group settings are not considered here.
            get
            {
                // Without a setting name, or with a multi-line column layout, there are no
                // settings and nothing is cached.
                if (!bSettings)
                    return 0;

                // Returns the cached value, so only the first call hits the database.
                if (mbSettingsRead)
                    return mlSettingsRead;

                // The clause pairs the list name with the logged-in user's name, both quoted for
                // SQL by gsStr2Sql. The first and the last two lookups use it.
                var sAddClause = "ListViewName=" + DataTools.gsStr2Sql(sSettingName) + " AND UserName=" + DataTools.gsStr2Sql(moClientInfo.oClientProperties.sCurrentUser);
                // tsListViewDefaultSettings maps list and user to a chosen setting and is
                // maintained by gbSetSettingCurrent.
                var id = DataMethods.glGetDBValue(moClientInfo, "DefaultSettingID", "tsListViewDefaultSettings", sAddClause, 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                // The default ID is looked up again in tsListViewSettings so that a default
                // pointing to a deleted setting becomes 0 and falls through to the next steps.
                if (id != 0)
                    id = DataMethods.glGetDBValue(moClientInfo, "SettingID", "tsListViewSettings", "SettingID=" + Conversions.ToString(id), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                // IsCurrent=-1 uses the -1-as-true convention that gbSetSettingCurrent writes.
                if (id == 0)
                    id = DataMethods.glGetDBValue(moClientInfo, "SettingID", "tsListViewSettings", sAddClause.gsClauseAnd("IsCurrent=-1"), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                // Last fallback: any setting of this user for the list. No order is given, so with
                // several rows the database decides which one is returned.
                if (id == 0)
                    id = DataMethods.glGetDBValue(moClientInfo, "SettingID", "tsListViewSettings", sAddClause, 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                // The result, including 0, is cached for later calls within this instance.
                mbSettingsRead = true;
                mlSettingsRead = id;

                return id;
            }
        }

        /// <summary>
        /// Cache flag for the group lookup; set once all groups have been tried or a match has been
        /// found.
        /// </summary>
        bool mbGroupSettingsRead = false;
        /// <summary>
        /// Cached group result; 0 after a search that found nothing.
        /// </summary>
        int mlGroupSettingsRead = 0;
        /// <summary>
        /// Liest eine Einstellung für die UserGroup des aktuellen Users
        /// oder für den User AllUsers.
        /// Wird eine Einstellung für den aktuellen User gelesen, wird
        /// die Einstellung für die Gruppe ignoriert.
        /// </summary>
        public int lSettingIDUserGroup
        {
            // Prefers the user's own setting from lSettingID. Otherwise it walks the user's groups
            // in the order given and, for each group, reads the pseudo-user stored in
            // tsUserGroups.ListViewSettingUser. It returns that pseudo-user's current setting, or
            // failing that any of its settings, and the first group with a match wins.
            get
            {
                // No settings means 0 for groups as well, without touching the cache.
                if (!bSettings) return 0;

                string sAddClause;
                // A user setting always overrides group settings and is returned without filling
                // the group cache.
                var ReturnValue = lSettingID;
                if (ReturnValue != 0)
                    return ReturnValue;

                // The group cache is only consulted after the user lookup has returned 0.
                if (mbGroupSettingsRead)
                    return mlGroupSettingsRead;

                // The groups come back as one semicolon-separated string. An empty result returns
                // 0 without caching, so it is checked again on the next call.
                string sUserGroups = PermissionInfos.gsGetUserGroups(moClientInfo, "");
                if (Operators.CompareString(sUserGroups, "", false) == 0)
                    return 0;

                // For example, "A;B" becomes ["A", "B"], which are tried in that order.
                string[] saUserGroups = StringFunctions.Split(sUserGroups, ";");

                int k;
                // UBound gives the last index, so the loop below covers every element.
                int t = BasicFunctions.UBound(saUserGroups);

                for (k = 0; k <= t; k++)
                {
                    var sUserGroup = saUserGroups[k];
                    // Groups without a ListViewSettingUser value are skipped; only groups that
                    // name a settings user can supply a setting.
                    var su = DataMethods.gsGetDBValue(moClientInfo, "ListViewSettingUser", "tsUserGroups", "UserGroupInitials=" + sUserGroup.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (Operators.CompareString(su, "", false) != 0)
                    {
                        // The same clause shape as lSettingID, but with the group's settings user
                        // instead of the logged-in user.
                        sAddClause = "ListViewName=" + DataTools.gsStr2Sql(sSettingName) + " AND UserName=" + su.gs2Sql();

                        // The group user's setting marked current is preferred over its other
                        // settings.
                        ReturnValue = DataMethods.glGetDBValue(moClientInfo, "SettingID", "tsListViewSettings", sAddClause.gsClauseAnd("IsCurrent=-1"), 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        if (ReturnValue != 0)
                        {
                            mbGroupSettingsRead = true;
                            mlGroupSettingsRead = ReturnValue;
                            return ReturnValue;
                        }
                        // Fallback to any setting of that group user; again the database picks one
                        // when there are several.
                        ReturnValue = DataMethods.glGetDBValue(moClientInfo, "SettingID", "tsListViewSettings", sAddClause, 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        if (ReturnValue != 0)
                        {
                            mbGroupSettingsRead = true;
                            mlGroupSettingsRead = ReturnValue;
                            return ReturnValue;
                        }
                    }
                }

                // Caching 0 after every group was tried avoids repeating the group queries on each
                // render.
                mbGroupSettingsRead = true;
                mlGroupSettingsRead = 0;

                return 0;
            }
        }

        /// <summary>
        /// True only if a setting name is set and the columns use a single line. Every settings
        /// read and write in this class is gated by it.
        /// </summary>
        public bool bSettings
        {
            get
            {
                // A missing name turns the whole settings feature off, as the setting-name
                // documentation describes.
                if (string.IsNullOrEmpty(sSettingName))
                    return false;

                // Mehrspaltig nicht möglich

                if (oCols.lLineCount() > 1)
                    return false;

                // Single-line layout with a name: settings may be read and created.
                return true;
            }
        }
        /// <summary>
        /// Backing flag for bNoRefreshMenu.
        /// </summary>
        bool mbNoRefreshMenu;
        /// <summary>
        /// When true, no refresh entry appears in the context menu, the header icon does not count
        /// reload as a reason to show itself, and the footer shows no refresh icon.
        /// </summary>
        public bool bNoRefreshMenu
        {
            get
            {
                if (mbNoRefreshMenu)
                    return true;
                return false;
            }
            set
            {
                mbNoRefreshMenu = value;
            }
        }
        /// <summary>
        /// Turns on the paging footer and makes lPageCount compute real pages instead of 1.
        /// </summary>
        public bool bPageNavigation;
        /// <summary>
        /// With navigation on, hides the footer when the total is strictly below the page size,
        /// unless bForceFooter is set. A total equal to the page size still shows it.
        /// </summary>
        public bool bAutoHideNavigation;
        /// <summary>
        /// Forces a short footer (count only, no navigation) in cases where it would otherwise be
        /// hidden or turned off.
        /// </summary>
        public bool bForceFooter;

        /// <summary>
        /// Written to the table as wfMultiSelect -1 or 0 for the client script.
        /// </summary>
        public bool bMultiselect;

        /// <summary>
        /// URL the client uses to reload the list. Paths starting with "/ie50" get the web root
        /// prefixed when rendered, and an empty value means basic mode.
        /// </summary>
        public string sListViewDataPage;
        /// <summary>
        /// Free data for the client script; it passes through gsRemoveXSS and quote escaping before
        /// being written as wfUserData.
        /// </summary>
        public string sUserData;
        /// <summary>
        /// ID of the sorted column. It is compared with each column's sID to choose the sort icon,
        /// HTML-escaped into wfOrderCol, and saved or restored by gHandleSettingFilters when the
        /// setting has SaveOrder.
        /// </summary>
        public string sOrderCol;
        /// <summary>
        /// Sort direction, written as its integer value to wfOrderType and stored as OrderType in
        /// the setting.
        /// </summary>
        public wfEnumAspListViewOrderTypes lOrderType;
        public bool bPreserveSelection;

        /// <summary>
        /// Stores named per-view values as client values under the key "ListViewProp_" + sGuid +
        /// "_" + name. The constructor generates a fresh sGuid, so a later request only finds the
        /// same values if sGuid is set back to the value emitted as wfGuid.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("sProperty")]
        public string this[string sProp]
        {
            get
            {
                // The GUID in the key keeps values of different list views, and of different
                // instances, apart.
                string sKey = "ListViewProp_" + sGuid + "_" + sProp;
                return ClientValues.gsGetClientValue(moClientInfo, sKey, "");
            }
            set
            {
                string sKey = "ListViewProp_" + sGuid + "_" + sProp;
                // Setting a value writes through to the client value store immediately; nothing is
                // cached on this object.
                ClientValues.gbSetClientValue(moClientInfo, sKey, value);
            }
        }

        /// <summary>
        /// Created on first access so that the row collection receives this view as its owner.
        /// </summary>
        AspListViewRows moRows;
        public AspListViewRows oRows
        {
            get
            {
                if (moRows == null)
                    moRows = new AspListViewRows(this);
                return moRows;
            }
        }

        /// <summary>
        /// Created lazily like the rows. msGetBodyHTML reads the backing field moCols directly,
        /// which is only set once oCols has been accessed.
        /// </summary>
        AspListViewCols moCols;
        public AspListViewCols oCols
        {
            get
            {
                if (moCols == null)
                    moCols = new AspListViewCols(this);
                return moCols;
            }
        }

        /// <summary>
        /// Filters are created lazily. They are serialised into wfFilter and restored from or saved
        /// to the setting's FilterXml.
        /// </summary>
        AspListViewFilters moFilters;
        public AspListViewFilters oFilters
        {
            get
            {
                if (moFilters == null)
                    moFilters = new AspListViewFilters(this);
                return moFilters;
            }
        }


        /// <summary>
        /// Maps each display position to an index into oCols, with one spare slot. gSetSettings
        /// fills it from the stored column order, gbSetColPos sets it by hand, and glGetCol reads
        /// it wherever columns are rendered or exported.
        /// </summary>
        int[] malColPos;

        /// <summary>
        /// Only when this is true does a postback write the current filter XML back into the
        /// setting.
        /// </summary>
        public bool bFilterChanged;
        /// <summary>
        /// Name of the row context menu handed to wfListViewContextMenuMulti. A row's own
        /// sContextMenu overrides it, and in print mode it is not emitted.
        /// </summary>
        public string sContextMenu;
        /// <summary>
        /// Second menu name passed alongside sContextMenu for the multi-selection case.
        /// </summary>
        public string sContextMenuMulti;
        /// <summary>
        /// Background colour applied to the scroll container and to rows that have no colour of
        /// their own.
        /// </summary>
        public string sBGColor;

        /// <summary>
        /// 1-based page number. msGetFooterHTML resets values of 1 or below to 1.
        /// </summary>
        public int lPage;
        /// <summary>
        /// Rows per page. lPageCount and the footer divide by it, so it must be non-zero when
        /// paging is shown.
        /// </summary>
        public int lPageSize;
        /// <summary>
        /// Total number of records across all pages, which is not the number of rows loaded into
        /// oRows.
        /// </summary>
        public int lRecordCountTotal;
        /// <summary>
        /// Number of pages for the wfPages attribute, computed as a ceiling division.
        /// </summary>
        public int lPageCount
        {
            get
            {
                // Basic mode and disabled navigation both report a single page.
                if (bBasicMode)
                    return 1;
                if (bPageNavigation == false)
                    return 1;
                // Integer division truncates toward zero. For example, 45 records with page size
                // 20 give 44/20+1 = 3, and 0 records give -1/20+1 = 0+1 = 1.
                return ((lRecordCountTotal - 1) / lPageSize + 1);
            }
        }
        /// <summary>
        /// Rows per printed page. 0 prints everything in one table, and a positive value makes
        /// sGetInnerHTML repeat the header for each page.
        /// </summary>
        public int lPrintPageSize;
        /// <summary>
        /// Number of printed pages, with the same ceiling division as lPageCount but using
        /// lPrintPageSize.
        /// </summary>
        public int lPrintPageCount
        {
            get
            {
                if (bBasicMode)
                    return 1;
                if (bPageNavigation == false)
                    return 1;
                // A print page size of 0 means one page and also avoids dividing by zero.
                if (lPrintPageSize == 0)
                    return 1;
                // For example, 50 records with 25 per page give 49/25+1 = 2 pages.
                return ((lRecordCountTotal - 1) / lPrintPageSize + 1);
            }
        }
        /// <summary>
        /// Page path used to derive the page-specific print permission: "LVPrint_" plus the path
        /// from its eighth character on, with .aspx turned into .asp and the result cut to 90
        /// characters.
        /// </summary>
        public string sPagePath;
        public string sHeaderText;
        /// <summary>
        /// When set, this text replaces the record-count text in the footer; it is written
        /// unescaped.
        /// </summary>
        public string sFooterText;
        public string sTranslatedHeaderText;
        /// <summary>
        /// Already-translated print title that takes precedence over sPrintHeader, which is passed
        /// through the dictionary instead.
        /// </summary>
        public string sTranslatedPrintHeader;

        /// <summary>
        /// The layout box is drawn only for UI version 60 or higher, outside print and tablet mode,
        /// and only when one of the two layout-box flags is set.
        /// </summary>
        private bool mbDrawLayoutBox()
        {
            // 0 means the UI version has not been determined yet, so it is read once and stored.
            if (mlUIVersion == 0)
                mlUIVersion = Sys.Main.Tools.glGetUIVersion(moClientInfo);

            // Older UI versions never get the wrapping layout table.
            if (mlUIVersion < 60)
                return false;

            if (this.bPrintMode || this.bTabletMode)
                return false;

            if (this.bLayoutBox || this.bLayoutBoxRight)
                return true;

            return false;
        }
        /// <summary>
        /// Cached UI version; 0 stands for unknown. The thresholds 60 and 80 choose stylesheets,
        /// icons, classes and width corrections throughout rendering.
        /// </summary>
        int mlUIVersion;
        /// <summary>
        /// Lets a caller preset the UI version so that glGetUIVersion is not called.
        /// </summary>
        public int lUIVersion
        {
            set
            {
                mlUIVersion = value;
            }

            get
            {
                return mlUIVersion;
            }
        }

        /// <summary>
        /// Produces the complete first render: stylesheet links, script includes, the header
        /// options menu, an optional layout table and the outer divListView_ container around
        /// sGetInnerHTML.
        /// </summary>
        public string sGetHTML()
        {
            // FastString collects the fragments, and its text is returned at the end.
            FastString oHTML = new FastString();

            // The UI version must be known before the stylesheet choice below.
            if (mlUIVersion == 0)
                mlUIVersion = Sys.Main.Tools.glGetUIVersion(moClientInfo);
            // Print output embeds its own CSS in sGetInnerHTML, and bNoStyleLink lets a page that
            // already links the sheets skip them.
            if (!this.bPrintMode && (!this.bNoStyleLink))
            {
                // Tablet mode uses the table stylesheet from the tab folder and no
                // version-specific sheets.
                if (this.bTabletMode)
                {
                    oHTML.bAppend("<LINK REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + moClientInfo.sWebPageRoot + "/tab/css/wfStyleBrowserTable.css\">" + StringFunctions.vbCrLf());
                }
                else
                {
                    oHTML.bAppend("<LINK REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + moClientInfo.sWebPageRoot + "/css/wfStyleBrowserTable.css\">" + StringFunctions.vbCrLf());

                    // The version sheets add up: version 80 receives both the 60 and the 80 list
                    // view sheet, in that order.
                    if (mlUIVersion >= 60)
                        oHTML.bAppend("<LINK REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + moClientInfo.sWebPageRoot + "/css/wfUIVersion60Listview.css\">" + StringFunctions.vbCrLf());
                    if (mlUIVersion >= 80)
                        oHTML.bAppend("<LINK REL=\"stylesheet\" TYPE=\"text/css\" HREF=\"" + moClientInfo.sWebPageRoot + "/css/wfUIVersion80Listview.css\">" + StringFunctions.vbCrLf());
                }
            }

            // The four client scripts are included in every mode, print included.
            oHTML.bAppend("<SCRIPT src=\"" + moClientInfo.sWebPageRoot + "/ie50/js/wfAspListView.js\"></SCRIPT>" + StringFunctions.vbCrLf());
            oHTML.bAppend("<SCRIPT src=\"" + moClientInfo.sWebPageRoot + "/ie50/js/wfStringTools.js\"></SCRIPT>" + StringFunctions.vbCrLf());
            oHTML.bAppend("<SCRIPT src=\"" + moClientInfo.sWebPageRoot + "/ie50/js/wfXmlTools.js\"></SCRIPT>" + StringFunctions.vbCrLf());
            oHTML.bAppend("<SCRIPT src=\"" + moClientInfo.sWebPageRoot + "/ie50/js/wfSysSearch.js\"></SCRIPT>" + StringFunctions.vbCrLf());

            // Browsers other than IE get a window resize listener here. For IE the body table
            // carries an onresize attribute instead, which msGetBodyHTML adds.
            if (!this.bPrintMode && !this.bTabletMode && !Sys.Main.Tools.gbIsIEAny(moClientInfo))
                oHTML.bAppend("<script>gAddEventListener(window,'resize',function(){gListViewResizeStart('" + this.sID + "');})</script>");

            // The context-menu script is emitted before the list markup.
            oHTML.bAppend(this.gsGetContextHTML());

            // With the layout box, the list sits in a full-size table cell with 26px left padding.
            bool bLayoutBox = mbDrawLayoutBox();
            if (bLayoutBox)
            {
                oHTML.bAppend("<table style=\"width:100%;height:100%;\">" + StringFunctions.vbCrLf());
                oHTML.bAppend("    <tr>" + StringFunctions.vbCrLf());
                oHTML.bAppend("        <td style=\"padding-left:26px;\">" + StringFunctions.vbCrLf());
            }

            // Attributes for the outer div; they start empty and are built up by mode.
            string sDivStyle = "";

            // Tablet pages use the pageitem class on the container.
            if (bTabletMode)
                sDivStyle += " class=\"pageitem\" ";

            // Scroll mode only fixes the width so the list can grow in height; the UseIEStyle
            // setting chooses between plain attributes and attributes plus an inline style.
            if (bTabletScrollMode)
            {
                sDivStyle += " width=\"100%\" style=\"width:100%;\" ";
            }
            else if (gbCBool(Settings.gsGetSetting(moClientInfo, "UseIEStyle", "")))
            {
                // UseIEStyle sets size attributes without an inline style attribute.
                sDivStyle += " width=\"100%\" height=\"100%\" ";
            }
            else
            {
                // Default: full width and height both as attributes and as inline style.
                sDivStyle += " width=\"100%\" height=\"100%\" style=\"width:100%;height:100%;\" ";
            }

            // From UI version 60 outside tablet mode, the outer div carries only the class
            // clsMainListViewDiv, replacing all attributes built above.
            if ((mlUIVersion > 59) && (bTabletMode == false))
            {
                sDivStyle = " class=\"clsMainListViewDiv";
                sDivStyle += "\" ";
            }

            // The container ID divListView_ plus sID gives the client a handle on the whole view.
            oHTML.bAppend("<DIV id=\"divListView_" + this.sID + "\"  " + sDivStyle + " >" + StringFunctions.vbCrLf());

            // Marks the render as a first call, so gHandleSettingFilters (run from gSetSettings
            // inside sGetInnerHTML) loads the stored order and filter instead of saving them.
            // Callers that use sGetInnerHTML directly for a reload keep whatever mbFirstCall they
            // have set.
            this.mbFirstCall = true;
            // The inner table is built after the first-call flag is set.
            oHTML.bAppend(this.sGetInnerHTML());

            oHTML.bAppend("</DIV>" + StringFunctions.vbCrLf());

            if (bLayoutBox)
            {
                oHTML.bAppend("        </td>" + StringFunctions.vbCrLf());
                oHTML.bAppend("    </tr>" + StringFunctions.vbCrLf());
                oHTML.bAppend("</table>" + StringFunctions.vbCrLf());
            }

            // Returns the whole fragment as one string.
            return oHTML.sString;
        }

        /// <summary>
        /// Default form, which wraps the menu in a script tag.
        /// </summary>
        public string gsGetContextHTML()
        {
            return gsGetContextHTML(false);
        }
        /// <summary>
        /// Builds the header options menu as parallel ';'-separated lists of command keys (sData)
        /// and captions (sDesc). Possible entries are refresh, options, CSV export with print, and
        /// the user's saved views. It returns an empty string in print and tablet mode or when the
        /// menu has no entries.
        /// </summary>
        public string gsGetContextHTML(bool bOnlyInnerCode)
        {
            FastString oHTML = new FastString();
            // Print and tablet output never get this menu.
            if (!this.bPrintMode & !this.bTabletMode)
            {
                // Kontextmenü mit Sortierfunktionen
                AspContextMenu oCM = new AspContextMenu();

                // Beim BasicMode keine PrintMenu Einträge

                if (string.IsNullOrEmpty(sListViewDataPage))
                    bEnablePrint = false;

                // The menu name includes sID, so each list view gets its own menu.
                oCM.sMenuName = "ListHeadOptions" + sID;
                // Refresh needs a data page to reload from and is left out when bNoRefreshMenu is
                // set.
                if (!string.IsNullOrEmpty(sListViewDataPage) && !this.bNoRefreshMenu)
                {
                    oCM.sData = "Refresh";
                    oCM.sDesc = "Aktualisieren";
                }

                // The options entry needs settings support and the ListView_Options task
                // permission.
                if (this.bSettings && Permissions.gbCheckTaskPermission(moClientInfo, "ListView_Options", "", "ListViews anpassen"))
                {
                    // Every entry adds a ';' only when something is already in the list, which
                    // keeps sData and sDesc aligned entry by entry.
                    if (!string.IsNullOrEmpty(oCM.sData)) oCM.sData += ";";
                    if (!string.IsNullOrEmpty(oCM.sDesc)) oCM.sDesc += ";";
                    oCM.sData += "Options"; oCM.sDesc += "Anpassen";
                }

                // Print entries require bEnablePrint, which was cleared above when there is no
                // data page.
                if (this.bEnablePrint)
                {
                    // The general ListView_Print permission is checked first.
                    var allowed = Permissions.gbCheckTaskPermission(moClientInfo, "ListView_Print", "");
                    // If per-page print permissions are enabled, the page-specific task must be
                    // granted as well.
                    if (allowed == true && Permissions.gbUseListViewPrintPermissions(this.moClientInfo))
                    {
                        // For example, a path "/ie50/x/list.aspx" yields "LVPrint_/list.aspx": the
                        // first seven characters are dropped.
                        var name = "LVPrint_" + StringFunctions.Mid(sPagePath, 8);
                        // The result then becomes "LVPrint_/list.asp", so .aspx and .asp pages
                        // share one task name.
                        name = StringFunctions.Replace(name, ".aspx", ".asp", false);
                        // The task name is cut to 90 characters.
                        name = StringFunctions.Left(name, 90);
                        allowed = Permissions.gbCheckTaskPermission(moClientInfo, name, "");
                    }
                    // CSV export and print are always added or refused together.
                    if (allowed)
                    {
                        if (!string.IsNullOrEmpty(oCM.sData)) oCM.sData += ";";
                        if (!string.IsNullOrEmpty(oCM.sDesc)) oCM.sDesc += ";";
                        oCM.sData += "CSV"; oCM.sDesc += "Export CSV";
                        if (!string.IsNullOrEmpty(oCM.sData)) oCM.sData += ";";
                        if (!string.IsNullOrEmpty(oCM.sDesc)) oCM.sDesc += ";";
                        oCM.sData += "Print"; oCM.sDesc += "Drucken";
                    }
                    else
                    {
                        // A refused permission clears bEnablePrint on the view, so the header icon
                        // and the footer print icon drawn later see the refusal as well.
                        bEnablePrint = false;
                    }
                }

                // Saved views are offered only when the user or its group has more than one, as
                // entries named "Setting_" plus the setting ID.
                if (this.bSettings)
                {
                    string sSettingIDs = "";
                    string sSettingDesc = "";
                    int lCount = 0;
                    // GetSettingList fills the IDs, descriptions and count through the ref
                    // parameters.
                    GetSettingList(ref sSettingIDs, ref sSettingDesc, ref lCount, "Setting_");

                    if (lCount > 1)
                    {
                        // Saved views are joined to the preceding entries with a doubled
                        // separator.
                        if (!string.IsNullOrEmpty(oCM.sData)) oCM.sData += ";;";
                        if (!string.IsNullOrEmpty(oCM.sDesc)) oCM.sDesc += ";;";
                        oCM.sData += sSettingIDs; oCM.sDesc += sSettingDesc;
                    }
                }

                // Event für angepasstes Kontextmenu
                {
                    // The dynamic object hands the list ID, the setting name and the menu itself
                    // to event handlers before the menu is written.
                    var withBlock = new DynamicObject();
                    withBlock.set_Prop("ID", sID);
                    withBlock.set_Prop("SettingName", sSettingName);
                    withBlock.set_Prop("ContextMenu", oCM);
                    withBlock.set_Prop("AdditionalScript", "");
                    // Handlers of ListViewGeneral / DrawContext can change the menu object and
                    // place extra script in AdditionalScript.
                    SysEvents.gbRaiseBeforeEventObject(moClientInfo, "ListViewGeneral", "DrawContext", "", withBlock);
                    // The extra script is emitted whether or not the menu ends up with any
                    // entries.
                    oHTML.bAppend(withBlock.get_sProp("AdditionalScript", ""));
                }

                // An empty command list produces no menu script at all.
                if (!string.IsNullOrEmpty(oCM.sData))
                {
                    // With bOnlyInnerCode the menu code is returned without the script tag, for
                    // callers that place it inside their own script.
                    if (bOnlyInnerCode)
                    {
                        // Nur der innere Code des Menüs, ohne Script-Tag
                        oCM.bWriteOnlyInnerCode = true;
                        // The menu is told to write only its inner code before it is rendered.
                        oHTML.bAppend(oCM.gsWriteContextMenu(moClientInfo));
                    }
                    else
                    {
                        {
                            // The full form wraps the menu and a forwarding function in one script
                            // block.
                            var withBlock1 = oHTML;
                            withBlock1.bAppend("<SCRIPT Language=\"Javascript\">" + StringFunctions.vbCrLf());
                            withBlock1.bAppend(oCM.gsWriteContextMenu(moClientInfo));
                            withBlock1.bAppend(StringFunctions.vbCrLf());

                            // OnContextMenu-Event wird von Context-Menu-Aufruf in Header ausgelöst
                            withBlock1.bAppend("function mOnContextMenuListHeadOptions" + sID + "(sCmd, sListView)" + StringFunctions.vbCrLf());
                            withBlock1.bAppend("{" + StringFunctions.vbCrLf());
                            withBlock1.bAppend("    mOnContextMenuListHeadOptions(sCmd, sListView)" + StringFunctions.vbCrLf());
                            withBlock1.bAppend("}" + StringFunctions.vbCrLf());
                            withBlock1.bAppend("</SCRIPT>" + StringFunctions.vbCrLf());
                        }
                    }
                }
            }
            return oHTML.sString;
        }

        /// <summary>
        /// Builds the table that holds the view. Its wf* attributes carry data page, sort, paging,
        /// filter and GUID to the client script. Then come an optional print title block, the
        /// header row, the body row (one table per print page when print paging is on), the footer
        /// row and, in print mode, an optional truncation notice.
        /// </summary>
        public string sGetInnerHTML()
        {
            FastString oRet = new FastString();

            if (mlUIVersion == 0)
                mlUIVersion = Sys.Main.Tools.glGetUIVersion(moClientInfo);

            // Applying settings first means that hidden columns, widths, column order, saved sort
            // order and saved filters are in place before any attribute or cell is written.
            this.gSetSettings();

            // Print mode with styles returns a standalone HTML document whose CSS is read from the
            // application's css folder on every call.
            if (bPrintMode && (!bPrintModeNoStyles))
            {
                oRet.bAppend("<HTML><HEAD><STYLE>");
                Sys.FileObjects.FileReader oFile;
                // The files are read from the server's application path, not fetched from the web
                // root.
                var sFile = moClientInfo.sAppPath + "\\css\\wfStyleDefault.css";
                oFile = Sys.FileObjects.FileSystem.OpenTextFile(sFile);
                oRet.bAppend(oFile.ReadAll());
                sFile = moClientInfo.sAppPath + "\\css\\wfStyleBrowserTable.css";
                oFile = Sys.FileObjects.FileSystem.OpenTextFile(sFile);
                oRet.bAppend(oFile.ReadAll());
                oRet.bAppend(StringFunctions.vbCrLf());


                // At UI version 60 or higher the version sheets are inlined, table cell borders
                // are removed, and the header line height is raised to at least 30px on the view
                // itself.
                if (mlUIVersion >= 60)
                {
                    sFile = moClientInfo.sAppPath + "\\css\\wfUIVersion60.css";
                    oFile = Sys.FileObjects.FileSystem.OpenTextFile(sFile);
                    oRet.bAppend(oFile.ReadAll());

                    sFile = moClientInfo.sAppPath + "\\css\\wfUIVersion60ListView.css";
                    oFile = Sys.FileObjects.FileSystem.OpenTextFile(sFile);
                    oRet.bAppend(oFile.ReadAll());

                    oRet.bAppend("td {border:0px;}");

                    // This assignment changes the field, so later renders of the same instance
                    // keep the raised height.
                    if (lHeaderLineHeight < 30) lHeaderLineHeight = 30;
                }
                // Version 80 adds its sheets on top of the version 60 ones already appended.
                if (mlUIVersion >= 80)
                {
                    sFile = moClientInfo.sAppPath + "\\css\\wfUIVersion80.css";
                    oFile = Sys.FileObjects.FileSystem.OpenTextFile(sFile);
                    oRet.bAppend(oFile.ReadAll());

                    sFile = moClientInfo.sAppPath + "\\css\\wfUIVersion80ListView.css";
                    oFile = Sys.FileObjects.FileSystem.OpenTextFile(sFile);
                    oRet.bAppend(oFile.ReadAll());

                    oRet.bAppend("td {border:0px;}");

                    if (lHeaderLineHeight < 30) lHeaderLineHeight = 30;
                }
                oRet.bAppend("</STYLE></HEAD><BODY>");
            }

            // In print mode with a print page size, the outer table, the title block and the
            // header row are skipped here; the page loop further down writes its own table with
            // title and header per page.
            bool bPrintPage = (this.bPrintMode & (lPrintPageSize > 0)) ? true : false;
            if (!bPrintPage)
            {
                // The outer table ID tblListView_ plus sID is what the client script looks up.
                oRet.bAppend("<TABLE id=\"tblListView_" + sID + "\" width=\"100%\" ");
                // In tablet scroll mode, browsers other than IE get no 100% height, so the table
                // can grow with its rows.
                if (!bTabletScrollMode || Sys.Main.Tools.gbIsIE(moClientInfo))
                    oRet.bAppend(" height=\"100%\"  ");
                oRet.bAppend(" CELLSPACING=\"0\" CELLPADDING=\"0\" ");
                {
                    // Data page paths starting with "/ie50" are made absolute with the web root.
                    // For example, "/ie50/data.aspx" becomes sWebPageRoot + "/ie50/data.aspx".
                    var sPath = sListViewDataPage;
                    // The comparison lowercases the first five characters, so the prefix match
                    // ignores case.
                    if (Operators.CompareString(LCase(StringFunctions.Left(sPath, 5)), "/ie50", false) == 0)
                        sPath = moClientInfo.sWebPageRoot + sPath;
                    oRet.bAppend(" wfListViewDataPage=\"" + sPath + "\" ");
                }

                {
                    // & is replaced first, so the entities added afterwards for quotes and angle
                    // brackets are not escaped a second time.
                    var sOrder = StringFunctions.Replace(sOrderCol, "&", "&amp;", true);
                    sOrder = StringFunctions.Replace(sOrder, "\"", "&quot;", true);
                    sOrder = StringFunctions.Replace(sOrder, "<", "&lt;", true);
                    sOrder = StringFunctions.Replace(sOrder, ">", "&gt;", true);
                    oRet.bAppend(" wfOrderCol=\"" + sOrder + "\" ");
                }
                // The enum is written as its integer value.
                oRet.bAppend(" wfOrderType=\"" + (int)lOrderType + "\" ");
                oRet.bAppend(" wfPage=\"" + lPage + "\" ");
                // lPageCount divides by lPageSize unless basic mode or disabled navigation
                // short-cut it.
                oRet.bAppend(" wfPages=\"" + lPageCount + "\" ");
                oRet.bAppend(" wfRecordCount=\"" + lRecordCountTotal + "\" ");
                {
                    // User data is passed through gsRemoveXSS, then double quotes become &quot; so
                    // the attribute value stays closed.
                    var sData = gsRemoveXSS(sUserData);
                    sData = StringFunctions.Replace(sData, "\"", "&quot;", true);
                    oRet.bAppend(" wfUserData=\"" + sData + "\" ");
                }

                {
                    // The filter XML is escaped only for & and double quotes, which are the
                    // characters that would end or corrupt the double-quoted attribute.
                    var sFilter = oFilters.sXmlFilter();
                    sFilter = StringFunctions.Replace(sFilter, "&", "&amp;", true);
                    sFilter = StringFunctions.Replace(sFilter, "\"", "&quot;", true);
                    oRet.bAppend(" wfFilter=\"" + sFilter + "\" ");
                }

                // Booleans use -1 for true and 0 for false, the same convention as the settings
                // tables.
                oRet.bAppend(" wfMultiSelect=\"" + (bMultiselect ? -1 : 0) + "\" ");
                oRet.bAppend(" wfLineCount=\"" + oCols.lLineCount() + "\" ");
                // wfGuid hands the instance GUID to the client; the string indexer's client-value
                // keys are built from it.
                oRet.bAppend(" wfGuid=\"" + sGuid + "\" ");
                // The copy-target and landscape flags are emitted only when set, as -1.
                if (bDragDropCopyTarget)
                    oRet.bAppend(" wfDragDropCopyTarget=\"-1\" ");


                if (bPrintLandscape)
                    oRet.bAppend(" wfPrintLandscape=\"-1\" ");

                // The general property ListViewCSVExportNoAsync adds wfNoAsync to the table for
                // the client.
                if (dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(moClientInfo, "ListViewCSVExportNoAsync", false, 0, 0))
                    oRet.bAppend(" wfNoAsync=\"-1\" ");

                oRet.bAppend(">" + StringFunctions.vbCrLf());
            }

            // Print without print paging: the title block is written once inside the outer table.
            if (bPrintMode && !bPrintPage)
            {
                // Überschrift
                string sHeader = "";
                // A pre-translated header wins; otherwise sPrintHeader is translated here. Without
                // either, no title block is written.
                if (!string.IsNullOrEmpty(sTranslatedPrintHeader))
                    sHeader = sTranslatedPrintHeader;
                else if (!string.IsNullOrEmpty(sPrintHeader))
                    sHeader = Dictionary.gsTranslate(moClientInfo, sPrintHeader);

                if (!string.IsNullOrEmpty(sHeader))
                {
                    oRet.bAppend("<TR><TD><B>" + sHeader + "</B></TD></TR>" + StringFunctions.vbCrLf());
                    // The "printed on" line uses the server's current date and time and the user's
                    // description.
                    oRet.bAppend("<TR><TD>" + Dictionary.gsTranslate(moClientInfo, "Gedruckt am") + " " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " " + Dictionary.gsTranslate(moClientInfo, "von") + " " + User.gsGetUserDesc(moClientInfo));

                    // sHeader is reused to hold the description of the client's current division,
                    // appended only when one is found.
                    sHeader = DataMethods.gsGetDBValue(moClientInfo, "DivisionDesc", "tdDivisions", "DivisionID=" + Conversions.ToString(moClientInfo.oClientProperties.lDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (!string.IsNullOrEmpty(sHeader))
                        oRet.bAppend(", " + Dictionary.gsTranslate(moClientInfo, "Betriebsstätte") + " " + sHeader);

                    oRet.bAppend("</TD></TR>" + StringFunctions.vbCrLf());

                    // With bPrintCompanyInfo, name, street, postal code and city come from the
                    // general properties.
                    if (bPrintCompanyInfo)
                    {
                        oRet.bAppend("<TR><TD>" + GeneralProperties.gsGetGeneralProperty(moClientInfo, "DatabaseDesc", null, 0, 0) + ", " + GeneralProperties.gsGetGeneralProperty(moClientInfo, "Street", null, 0, 0) + ", " + GeneralProperties.gsGetGeneralProperty(moClientInfo, "PostalCode", null, 0, 0) + " " + GeneralProperties.gsGetGeneralProperty(moClientInfo, "City", null, 0, 0));
                        oRet.bAppend("<BR></TD></TR>" + StringFunctions.vbCrLf());
                    }

                    oRet.bAppend("<TR><TD>&nbsp;</TD></TR>" + StringFunctions.vbCrLf());

                    // PrintTextAdd from the setting row is inserted into the cell as is, followed
                    // by an empty spacer row.
                    if (!string.IsNullOrEmpty(goGetSettings().get_sProp("PrintTextAdd", "")))
                    {
                        oRet.bAppend("<TR><TD>" + goGetSettings().get_sProp("PrintTextAdd", "") + "</TD></TR>" + StringFunctions.vbCrLf());
                        oRet.bAppend("<TR><TD>&nbsp;</TD></TR>" + StringFunctions.vbCrLf());
                    }
                }
            }

            // The single header row is skipped when the header is hidden or print paging draws its
            // own header per page.
            if (!bHideHeader && !bPrintPage)
            {
                // For layouts with several lines and bOnlyOneTitleLine unset, the height is
                // multiplied by the line count and then 1 is subtracted. For example, 19px with
                // two lines gives 19*2-1 = 37px.
                int lLineHeight = lHeaderLineHeight;
                if (oCols.lLineCount() > 1 && !bOnlyOneTitleLine)
                    lLineHeight = lLineHeight * oCols.lLineCount() - 1;

                // The header row gets its height in pixels.
                oRet.bAppend("<TR height=\"" + lLineHeight + "px\">" + StringFunctions.vbCrLf());
                // Tablet mode and mb50 (set by the constructor) both give a plain cell; only
                // otherwise is the grey border style applied.
                if (bTabletMode)
                    oRet.bAppend("<TD >" + StringFunctions.vbCrLf());
                else if (mb50)
                    oRet.bAppend("<TD>" + StringFunctions.vbCrLf());
                else
                {
                    // Bordered header cell, used when neither tablet mode nor mb50 applies.
                    oRet.bAppend("<TD style=\"border:1 solid;border-color: #B7B7B7;\">" + StringFunctions.vbCrLf());
                }

                // Outside print mode the header table sits in a div that hides overflow on both
                // axes.
                if (!bPrintMode) oRet.bAppend("<DIV class=\"divListViewHeaderMainDiv\" style = \"height:100%;width:100%;overflow-x:hidden;overflow-y:hidden;\">" + StringFunctions.vbCrLf());
                oRet.bAppend(msGetHeaderHTML());
                if (!bPrintMode) oRet.bAppend("</DIV>" + StringFunctions.vbCrLf());
                oRet.bAppend("</TD>" + StringFunctions.vbCrLf());
                oRet.bAppend("</TR>" + StringFunctions.vbCrLf());
            }

            // These locals shadow the fields of the same names. The local bForceFooter tells
            // msGetFooterHTML to use the short form.
            bool bForceFooter = false;
            bool bShowFooter = false;
            // With navigation on, the footer is shown by default.
            if (this.bPageNavigation)
            {
                bShowFooter = true;
                // Auto-hide only applies when the total is strictly below the page size.
                if (this.bAutoHideNavigation)
                {
                    // For example, a total of 5 with page size 20 hides the footer unless the
                    // bForceFooter field is set, which shows the short count footer instead.
                    if (this.lRecordCountTotal < this.lPageSize)
                    {
                        // The field version of bForceFooter decides between a forced short footer
                        // and no footer.
                        if (this.bForceFooter)
                        {
                            bShowFooter = true;
                            bForceFooter = true;
                        }
                        else
                        {
                            bShowFooter = false;
                        }
                    }
                }
            }
            else if (this.bForceFooter)
            {
                // Without navigation, the bForceFooter field alone yields a short footer.
                bShowFooter = true;
                bForceFooter = true;
            }

            // The body cell is written unless print paging writes its own tables.
            if (!bPrintPage)
            {
                // The body row takes 99% of the height, so it absorbs the space the header and
                // footer leave.
                oRet.bAppend("<TR valign=\"top\" height=\"99%\">" + StringFunctions.vbCrLf());

                oRet.bAppend("<TD valign=\"top\" ");
                // An inset border is used only outside print and tablet mode when mb50 is false;
                // tablet mode gets just a bottom border.
                if (!bPrintMode & !bTabletMode && !mb50)
                    oRet.bAppend(" style=\"border:1 inset;\" ");
                if (bTabletMode)
                    oRet.bAppend(" style=\"border-bottom-width: 1px; border-bottom-style: inset;\" ");
                oRet.bAppend(" >" + StringFunctions.vbCrLf());
            }
            // A list-level context menu on the body container, called with an empty row ID. Rows
            // have their own handler that passes the row ID.
            string sContextHTML = "";
            // No context menu is attached in print mode.
            if (!string.IsNullOrEmpty(sContextMenu) && !this.bPrintMode)
                sContextHTML = (" oncontextmenu='  wfListViewContextMenuMulti(\"" + sID + "\",\"" + sContextMenu + "\",\"" + sContextMenuMulti + "\",\"\");  event.cancelBubble=true;return(false);'");
            string evtDragDrop = "";
            // The drop-target flag registers drag handlers on the whole body with an empty item
            // ID. Per-row targets are handled in msGetBodyHTML.
            if (bDragDropTargetNew)
            {
                evtDragDrop = evtDragDrop + " ondragenter='wfListViewDragEnter(\"" + sID + "\",\"\");'";
                evtDragDrop = evtDragDrop + " ondragover='wfListViewDragOver(\"" + sID + "\",\"\");'";
                evtDragDrop = evtDragDrop + " ondrop='wfListViewDrop(\"" + sID + "\",\"\");'";
            }

            string sDivStyle;
            // Tablet scroll mode only limits the height, via sTabletScrollHeight when it is
            // non-empty.
            if (bTabletScrollMode)
            {
                sDivStyle = "width:100%;";
                // sTabletScrollHeight is used as a CSS length exactly as given, for example
                // "300px".
                if (sTabletScrollHeight.Length > 0) sDivStyle += "max-height:" + sTabletScrollHeight + ";";
            }
            else
            {
                // Default container: full size with horizontal scrolling.
                sDivStyle = "height:100%;width:100%;";

                sDivStyle += "overflow-x:auto;";

                {
                    // For these browsers the container is positioned relatively; msGetBodyHTML
                    // positions the body table absolutely for the same browsers outside tablet
                    // mode.
                    if (Sys.Main.Tools.gbIsIENew(moClientInfo) || Sys.Main.Tools.gbIsFireFox(moClientInfo) || Sys.Main.Tools.gbIsEdge(moClientInfo) || Sys.Main.Tools.gbIsSafariNew(moClientInfo))
                        sDivStyle += "position:relative;";
                }
            }

            // The list background colour is appended to the container style.
            if (!string.IsNullOrEmpty(sBGColor))
                sDivStyle = sDivStyle + ("Background-Color:" + sBGColor + ";");

            // Both UI branches add the same 90px minimum height.
            if (mlUIVersion >= 60)
            {
                if (mlUIVersion >= 80)
                    sDivStyle += "min-height:90px;";
                else
                    sDivStyle += "min-height:90px;";

                // Without a footer row below, the body container gets rounded bottom corners.
                if (bShowFooter == false)
                    sDivStyle += "border-bottom-left-radius:8px;border-bottom-right-radius:8px;";
            }

            // Non-empty style text is wrapped into a style attribute here, so the declarations
            // above are plain CSS.
            if (!string.IsNullOrEmpty(sDivStyle))
                sDivStyle = " style=\"" + sDivStyle + "\" ";

            // Print mode writes the body directly into the cell, without a scroll container or any
            // event handlers.
            if (bPrintMode)
            {
                // Print paging repeats the title, a page number line and the header for every
                // slice of rows.
                if (lPrintPageSize > 0)
                {
                    // nPP runs from 0 to lPrintPageCount-1, and each value is passed to
                    // msGetBodyHTML as the slice index.
                    for (int nPP = 0; nPP <= lPrintPageCount - 1; nPP++)
                    {
                        // From the second page on, the previous page's table is closed and a
                        // page-break div forces the next page onto a new sheet.
                        if (nPP > 0)
                        {
                            oRet.bAppend("<TR><TD>&nbsp;</TD></TR>" + StringFunctions.vbCrLf());
                            oRet.bAppend("</TABLE>" + StringFunctions.vbCrLf());
                            oRet.bAppend("<DIV style=\"page-break-after:always\">&nbsp</DIV>" + StringFunctions.vbCrLf());
                        }
                        // Every printed page opens a table with the same tblListView_ ID.
                        oRet.bAppend("<TABLE id=\"tblListView_" + sID + "\" width=\"100%\" ");
                        oRet.bAppend(" CELLSPACING=\"0\" CELLPADDING=\"0\" >");

                        // Überschrift
                        string sHeader = "";
                        if (!string.IsNullOrEmpty(sTranslatedPrintHeader))
                            sHeader = sTranslatedPrintHeader;
                        else if (!string.IsNullOrEmpty(sPrintHeader))
                            sHeader = Dictionary.gsTranslate(moClientInfo, sPrintHeader);

                        if (!string.IsNullOrEmpty(sHeader))
                        {
                            oRet.bAppend("<TR><TD><B>" + sHeader + "</B></TD></TR>" + StringFunctions.vbCrLf());
                            oRet.bAppend("<TR><TD>" + Dictionary.gsTranslate(moClientInfo, "Gedruckt am") + " " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " " + Dictionary.gsTranslate(moClientInfo, "von") + " " + User.gsGetUserDesc(moClientInfo));

                            // Texte
                            sHeader = DataMethods.gsGetDBValue(moClientInfo, "DivisionDesc", "tdDivisions", "DivisionID=" + Conversions.ToString(moClientInfo.oClientProperties.lDivisionNr), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                            if (!string.IsNullOrEmpty(sHeader))
                                oRet.bAppend(", " + Dictionary.gsTranslate(moClientInfo, "Betriebsstätte") + " " + sHeader);

                            oRet.bAppend("</TD></TR>" + StringFunctions.vbCrLf());

                            if (bPrintCompanyInfo)
                            {
                                oRet.bAppend("<TR><TD>" + GeneralProperties.gsGetGeneralProperty(moClientInfo, "DatabaseDesc", null, 0, 0) + ", " + GeneralProperties.gsGetGeneralProperty(moClientInfo, "Street", null, 0, 0) + ", " + GeneralProperties.gsGetGeneralProperty(moClientInfo, "PostalCode", null, 0, 0) + " " + GeneralProperties.gsGetGeneralProperty(moClientInfo, "City", null, 0, 0));
                                oRet.bAppend("<BR></TD></TR>" + StringFunctions.vbCrLf());
                            }

                            oRet.bAppend("<TR><TD>&nbsp;</TD></TR>" + StringFunctions.vbCrLf());



                            if (!string.IsNullOrEmpty(goGetSettings().get_sProp("PrintTextAdd", "")))
                            {
                                oRet.bAppend("<TR><TD>" + goGetSettings().get_sProp("PrintTextAdd", "") + "</TD></TR>" + StringFunctions.vbCrLf());
                                oRet.bAppend("<TR><TD>&nbsp;</TD></TR>" + StringFunctions.vbCrLf());
                            }
                        }

                        // Seiten
                        var sPagesText = Dictionary.gsTranslate(moClientInfo, "Seite $1 von $2");
                        // "$1" becomes the 1-based page and "$2" the page count. For example,
                        // index 0 of 3 pages gives "1" and "3" in the translated text.
                        sPagesText = StringFunctions.Replace(sPagesText, "$1", nPP + 1, true);
                        sPagesText = StringFunctions.Replace(sPagesText, "$2", lPrintPageCount, true);

                        // The page number line is right-aligned above that page's header.
                        oRet.bAppend("<TR><TD align=\"right\">" + sPagesText + "</TD></TR>" + StringFunctions.vbCrLf());

                        //Überschriften einfügen
                        if (!bHideHeader)
                        {
                            int lLineHeight = lHeaderLineHeight;
                            if (oCols.lLineCount() > 1 && !bOnlyOneTitleLine)
                                lLineHeight = lLineHeight * oCols.lLineCount() - 1;

                            oRet.bAppend("<TR height=\"" + lLineHeight + "px\">" + StringFunctions.vbCrLf());
                            oRet.bAppend("<TD style=\"border:1 solid;border-color: #B7B7B7;\">" + StringFunctions.vbCrLf());

                            if (!bPrintMode) oRet.bAppend("<DIV style = \"height:100%;width:100%;overflow-x:hidden;overflow-y:hidden;\">" + StringFunctions.vbCrLf());
                            oRet.bAppend(msGetHeaderHTML());
                            if (!bPrintMode) oRet.bAppend("</DIV>" + StringFunctions.vbCrLf());
                            oRet.bAppend("</TD>" + StringFunctions.vbCrLf());
                            oRet.bAppend("</TR>" + StringFunctions.vbCrLf());
                        }

                        // Only the rows of slice nPP are rendered into this page.
                        oRet.bAppend(msGetBodyHTML(nPP));

                    }
                }
                else
                {
                    // Print without paging renders all rows in one body table.
                    oRet.bAppend(msGetBodyHTML());
                }
            }
            else
            {
                // The keyboard handler on the scroll container lets wfListViewKeyDown react to
                // keys for this list.
                string evtKeyDown = " onkeydown=\"wfListViewKeyDown('" + sID + "')\" ";

                // Interactive body: scroll container with keyboard, context-menu and drag handlers
                // around the body table.
                oRet.bAppend("<DIV id=\"divListViewBody_" + sID + "\" class=\"clsContainer\" " + sDivStyle + evtKeyDown + sContextHTML + evtDragDrop + " >" + StringFunctions.vbCrLf());
                oRet.bAppend(msGetBodyHTML());
                oRet.bAppend("</DIV>" + StringFunctions.vbCrLf());
            }

            // Closes the body cell and row, or, in print paging, the last page's cell and row.
            oRet.bAppend("</TD>" + StringFunctions.vbCrLf());
            oRet.bAppend("</TR>" + StringFunctions.vbCrLf());

            // The footer needs navigation data, so it is never drawn in basic or print mode.
            if (bShowFooter && !this.bBasicMode && !this.bPrintMode)
            {
                // The footer row is 10px high, or 32px in tablet mode to fit the larger buttons.
                int lFootHeight = 10;
                if (bTabletMode)
                    lFootHeight = 32;
                oRet.bAppend("<TR height=\"" + lFootHeight + "px\" >" + StringFunctions.vbCrLf());
                oRet.bAppend("<TD height=\"" + lFootHeight + "px\" >" + StringFunctions.vbCrLf());
                oRet.bAppend(msGetFooterHTML(bForceFooter));
                oRet.bAppend("</TD>" + StringFunctions.vbCrLf());
                oRet.bAppend("</TR>" + StringFunctions.vbCrLf());
            }
            // In print mode with an export limit, a red notice row reports when output was cut off
            // at the limit.
            if (this.bPrintMode && mlMaxListViewExportRows > 0)
            {
                string sMax = "";
                // For example, with a limit of 500, 1200 records and 500 rows loaded, the notice
                // reads 500 of 1200.
                if (lRecordCountTotal > mlMaxListViewExportRows)
                {
                    //Imp: Hinweis für Programmierer wo er die Konstante ändern kann.
                    sMax = "Die Ausgabe wurde aufgrund der großen Anzahl bei $1 von $2 Datensätzen abgeschnitten. Bitten wenden Sie sich bei Bedarf an Ihren Implementierungspartner mit dem Hinweis: MaxListViewExportRows.";
                    sMax = Dictionary.gsTranslate(moClientInfo, sMax);
                    sMax = StringFunctions.Replace(sMax, "$1", oRows.lCount, true);
                    sMax = StringFunctions.Replace(sMax, "$2", lRecordCountTotal, true);
                }
                else if (oRows.lCount == mlMaxListViewExportRows && lRecordCountTotal < mlMaxListViewExportRows)
                {
                    //Imp: Hinweis für Programmierer wo er die Konstante ändern kann.
                    sMax = "Die Ausgabe wurde aufgrund der großen Anzahl bei $1 Datensätzen abgeschnitten, es gibt weitere Datensätze. Bitten wenden Sie sich bei Bedarf an Ihren Implementierungspartner mit dem Hinweis: MaxListViewExportRows.";
                    sMax = Dictionary.gsTranslate(moClientInfo, sMax);
                    sMax = StringFunctions.Replace(sMax, "$1", oRows.lCount, true);
                }
                // An empty notice means no truncation row is added.
                if (sMax != "")
                {
                    int lFootHeight = 10;
                    oRet.bAppend("<TR height=\"" + lFootHeight + "px\" >" + StringFunctions.vbCrLf());
                    oRet.bAppend("<TD height=\"" + lFootHeight + "px\" style=\"color:red\" >" + StringFunctions.vbCrLf());
                    oRet.bAppend(sMax);
                    oRet.bAppend("</TD>" + StringFunctions.vbCrLf());
                    oRet.bAppend("</TR>" + StringFunctions.vbCrLf());
                }
            }
            // Closes the outer table (or the last print page's table).
            oRet.bAppend("</TABLE>" + StringFunctions.vbCrLf());
            return oRet.sString;
        }

        /// <summary>
        /// Requests the layout box table; mbDrawLayoutBox only honours it at UI version 60 or
        /// higher outside print and tablet mode.
        /// </summary>
        public bool bLayoutBox;
        public bool bLayoutBoxRight;
        /// <summary>
        /// In CSV export, text cells are converted from HTML to plain text, with a space inserted
        /// before each &lt;/td&gt; so adjacent cell texts do not run together.
        /// </summary>
        public bool bCSVPlainText;
        public string sCSVEncoding;
        public bool bInCSVExportMode;
        public bool bInAsyncMode;
        /// <summary>
        /// When true, the header cells get the same top and bottom padding as body rows, resolved
        /// from the setting, lRowPadding or the user preference.
        /// </summary>
        public bool bUseRowPaddingInHeader;

        /// <summary>
        /// Creates a view for one client with ID sID. The page size comes from the browser
        /// page-size setting and the header line height starts at 19px. A new GUID is generated on
        /// every construction.
        /// </summary>
        public AspListView(ClientInfo oClientInfo, string sID)
        {
            mbManualColPos = false;
            mlMaxListViewExportRows = 0;
            msID = sID;
            moClientInfo = oClientInfo;
            // This default is overridden by the setter of sSettingName when the setting stores a
            // positive page size.
            lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeBrowser);
            // Default
            lHeaderLineHeight = 19;
            // Because the GUID is new for each instance, a reloading request has to restore sGuid
            // to reach client values stored earlier.
            sGuid = Guid.NewGuid().ToString();
            // Tablet mode is copied only when the client is in tablet mode; otherwise the field
            // keeps its default false.
            if (oClientInfo.bTabletMode)
                bTabletMode = oClientInfo.bTabletMode;

            // mb50 is always true after construction in this class.
            mb50 = true;
        }

        /// <summary>
        /// CSS max-height for the body in tablet scroll mode; empty means no limit.
        /// </summary>
        public string sTabletScrollHeight = "";
        /// <summary>
        /// Hides the header row, including the one repeated per print page.
        /// </summary>
        public bool bHideHeader;
        /// <summary>
        /// When false, rows get no click handler and buttons do not select the row first.
        /// </summary>
        public bool bSelectable = true;

        /// <summary>
        /// Print mode: no scripts on cells, inline CSS instead of classes in the header, optional
        /// standalone document, controls reduced to text, and bNoPrint columns hidden.
        /// </summary>
        public bool bPrintMode;
        /// <summary>
        /// Print mode without the standalone HTML document and inlined CSS.
        /// </summary>
        public bool bPrintModeNoStyles;
        /// <summary>
        /// Height in pixels of one header line; sGetInnerHTML multiplies it for multi-line headers.
        /// </summary>
        public int lHeaderLineHeight;
        /// <summary>
        /// Instance GUID written as wfGuid and used in the indexer's client-value keys.
        /// </summary>
        public string sGuid;
        /// <summary>
        /// For multi-line layouts, shows only the first header line (the others are hidden with
        /// display:none) and keeps the single-line height.
        /// </summary>
        public bool bOnlyOneTitleLine;

        public bool bTabletMode;
        public bool bTabletScrollMode;
        /// <summary>
        /// Draws the options cell even in tablet mode, but leaves it blank.
        /// </summary>
        public bool bTabletModeOnDesktop;
        /// <summary>
        /// Skips the stylesheet links in sGetHTML when the page provides them itself.
        /// </summary>
        public bool bNoStyleLink;

        /// <summary>
        /// Requested print and CSV support; rendering clears it when there is no data page or a
        /// print permission is missing.
        /// </summary>
        public bool bEnablePrint;
        /// <summary>
        /// Print title key, translated through the dictionary unless sTranslatedPrintHeader is set.
        /// </summary>
        public string sPrintHeader;
        /// <summary>
        /// Adds a company address line to the print title; the setting's PrintCompanyInfo can
        /// override it.
        /// </summary>
        public bool bPrintCompanyInfo;
        /// <summary>
        /// Emitted as wfPrintLandscape; the setting's PrintLandscape can override it.
        /// </summary>
        public bool bPrintLandscape;
        /// <summary>
        /// Rows become drag sources with drag-start and mouse-down handlers.
        /// </summary>
        public bool bDragDropSource;
        /// <summary>
        /// The whole body becomes a drop target with an empty item ID.
        /// </summary>
        public bool bDragDropTargetNew;
        /// <summary>
        /// Each row becomes a drop target that receives its own row ID.
        /// </summary>
        public bool bDragDropTargetItem;
        /// <summary>
        /// Emitted as wfDragDropCopyTarget for the client script.
        /// </summary>
        public bool bDragDropCopyTarget;

        public bool bInSettingMode;

        /// <summary>
        /// Uses the resolved user or group setting.
        /// </summary>
        public void gHandleSettingFilters()
        {
            gHandleSettingFilters(0);
        }

        /// <summary>
        /// On a first call it copies the stored sort order and filter into the view. On later calls
        /// it writes the current sort order, and the filter if bFilterChanged, back into the
        /// setting row. It does nothing when no setting exists.
        /// </summary>
        public void gHandleSettingFilters(int lSettID)
        {
            // Remembers whether the caller named a setting explicitly, because that decides
            // whether stored filters may replace filters set in code.
            int lOrgSettingID = lSettID;
            // 0 means use the setting resolved for the user or the user's group.
            if (lSettID == 0)
                lSettID = lSettingIDUserGroup;
            if (lSettID == 0)
                return;

            // SaveOrder and SaveFilter are flags on the settings row cached by goGetSettings.
            if (goGetSettings().get_bProp("SaveOrder", false))
            {
                // First call: the stored column and direction replace whatever the caller set.
                if (mbFirstCall)
                {
                    sOrderCol = goGetSettings().get_sProp("OrderCol", "");
                    lOrderType = (wfEnumAspListViewOrderTypes)(goGetSettings().get_lProp("OrderType", 0));
                }
                else
                {
                    // On every postback the current order is written, changed or not, into the
                    // setting identified by lSettID.
                    DataMethods2.glDBUpdate(moClientInfo, "tsListViewSettings", "OrderType=" + (glCInt(lOrderType)) + ",OrderCol=" + sOrderCol.gs2Sql(), "SettingID=" + lSettID);
                }
            }

            if (goGetSettings().get_bProp("SaveFilter", false))
            {
                // First call: a non-empty FilterXml is loaded into oFilters.
                if (mbFirstCall)
                {
                    string sXML = DataMethods.gsGetDBValue(moClientInfo, "FilterXml", "tsListViewSettings", "SettingID=" + lSettID, "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (!string.IsNullOrEmpty(sXML))
                    {
                        // Stored filters apply only when the code has set no filters, or when a
                        // setting was chosen explicitly, in which case they replace the code's
                        // filters.
                        if (oFilters.lCount == 0 || lOrgSettingID != 0)
                            oFilters.gbInitFromXml(sXML);
                    }
                }
                else if (bFilterChanged)
                {
                    // Filter XML is stored as a memo field, and only after a filter change.
                    DataMethods2.gbUpdateMemo(moClientInfo, "tsListViewSettings", "FilterXml", oFilters.sXmlFilter(), "SettingID=" + lSettID);
                }
            }
        }

        /// <summary>
        /// Ist das ListView ein neu erzeugtes Objekt oder handelt es sich um einen
        /// PostBack
        /// </summary>
        public bool mbFirstCall;
        /// <summary>
        /// Row padding in pixels, used when the setting's UserItemPadding is 0; if this is also 0,
        /// the user preference GeneralListViewItemPadding applies.
        /// </summary>
        public int lRowPadding;
        /// <summary>
        /// When true every row uses clsItem instead of alternating clsItem and clsItem1.
        /// </summary>
        public bool bNoLineColorChange;


        /// <summary>
        /// List-wide switch that lets text cells keep their HTML instead of escaping &lt; and &gt;.
        /// </summary>
        public bool bHTML;
        /// <summary>
        /// Cached settings row built by goGetSettings. It is never reset, so the first resolved
        /// setting, or an empty object, stays for the instance's lifetime.
        /// </summary>
        private DynamicObject moSettings;

        /// <summary>
        /// Applies the stored setting to the columns. It hides optional columns and widens narrow
        /// detail buttons, builds an identity column order, then loads filters and sort order. For
        /// each column it applies visibility, width, tooltip, caption and clipping, reorders
        /// malColPos to the stored ColPos order and reads the print options. Most steps are skipped
        /// when no setting exists.
        /// </summary>
        public void gSetSettings()
        {
            int lSettingID;
            int k;
            AspListViewCol oACol;
            dorrador.Sys.Data.FastRecordset oSettList;
            string sAddClause;
            int i;
            string sComb;
            string[] saCols;
            int ub;
            string sText;
            bool bFound;
            // lColCount stays 0 when the column order was set manually, which later stops the
            // method before any stored column data is applied.
            int lColCount = 0;

            {
                // These adjustments run even when no setting exists.
                var withBlock = oCols;
                int loopTo = withBlock.lCount - 1;
                for (k = 0; k <= loopTo; k++)
                {
                    oACol = withBlock[k];
                    // Optional columns start hidden; a stored ShowCol can make them visible again
                    // below.
                    if (oACol.bOptional)
                        oACol.bHidden = true;
                    if (oACol.lType == wfEnumAspListViewColTypes.wfColTypeButton)
                    {
                        // Detail buttons captioned "Det." get at least 25px. For example, a width
                        // of "18" becomes "25", while "30" stays.
                        if (oACol.sText == "Det.")
                        {
                            if (glCInt(oACol.sWidth) < 25)
                                oACol.sWidth = "25";
                        }
                    }
                }
            }

            // Without a manual order, malColPos is reset to identity, one slot per column plus one
            // spare.
            if (!mbManualColPos)
            {
                lColCount = oCols.lCount;
                malColPos = new int[lColCount + 1];
                var loopTo1 = lColCount - 1;
                for (i = 0; i <= loopTo1; i++)
                    malColPos[i] = i;
            }

            // No user or group setting: columns keep the code's defaults.
            lSettingID = lSettingIDUserGroup;
            if (lSettingID == 0)
                return;

            // Sort order and filters are handled before the column check, so they apply even with
            // a manual column order.
            gHandleSettingFilters();

            // A manual column order (lColCount still 0) skips all stored column data.
            if (lColCount == 0)
                return;

            {
                var withBlock1 = oCols;
                int loopTo2 = withBlock1.lCount - 1;
                for (i = 0; i <= loopTo2; i++)
                {
                    oACol = withBlock1[i];
                    // A column matches a stored row by its sID or, if set, by its sSettingID.
                    if (!string.IsNullOrEmpty(oACol.sSettingID))
                        sAddClause = "SettingID=" + lSettingID + " AND (ColumnName=" + DataTools.gsStr2Sql(oACol.sID) + " OR ColumnName=" + DataTools.gsStr2Sql(oACol.sSettingID) + ")";
                    else
                        sAddClause = "SettingID=" + lSettingID + " AND ColumnName=" + DataTools.gsStr2Sql(oACol.sID);
                    // The fields are read by position: 0 ShowCol, 1 ColWidth, 2 Tooltip, 3
                    // UserColumnDesc, 4 ForceClip.
                    oSettList = DataMethods.gfrsGetFastRecordset(moClientInfo, "ShowCol,ColWidth,Tooltip,UserColumnDesc,ForceClip", "tsListViewSettingCols", sAddClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (!oSettList.EOF)
                    {
                        // A column hidden in code that is not optional stays hidden whatever the
                        // setting says. Optional columns were hidden above, so they reach the else
                        // branch.
                        if (oACol.bHidden && !oACol.bOptional)
                        {
                            // Fest ausgeblendete Spalten bleiben ausgeblendet
                        }
                        else
                        {
                            // A false ShowCol hides the column, and a true one shows it.
                            oACol.bHidden = !oSettList.get_Item(0).bValue;
                            // The stored width replaces the code's width unconditionally, even
                            // when it is empty.
                            oACol.sWidth = oSettList.get_Item(1).sValue;
                            // Tooltip and user caption override the column only when stored
                            // non-empty; they are already-translated texts.
                            if (!string.IsNullOrEmpty(oSettList.get_Item(2).sValue))
                                oACol.sTranslatedToolTip = oSettList.get_Item(2).sValue;
                            if (!string.IsNullOrEmpty(oSettList.get_Item(3).sValue))
                                oACol.sTranslatedText = oSettList.get_Item(3).sValue;
                            // ForceClip -1 forces clipping, 2 forces no clipping, and any other
                            // value keeps the column's own setting.
                            if (oSettList.get_Item(4).lValue == -1)
                                oACol.bClip = true;
                            else if (oSettList.get_Item(4).lValue == 2)
                                oACol.bClip = false;
                        }
                    }
                }
            }

            // Builds ";A;B;C" from the stored column names in ColPos order; each name is preceded
            // by ';'.
            FastString oSave = new FastString();
            sAddClause = "SettingID=" + lSettingID;
            {
                // The recordset is ordered by ColPos, so the string follows the saved display
                // order.
                var withBlock2 = DataMethods.gfrsGetFastRecordset(moClientInfo, "ColumnName", "tsListViewSettingCols", sAddClause, "", "ColPos", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                while (!withBlock2.EOF)
                {
                    oSave.bAppend(";");
                    oSave.bAppend(withBlock2.get_Item(0).sValue);
                    withBlock2.MoveNext();
                }
            }
            // The trailing ';' added next lets every name, including the last, be searched as
            // ";name;".
            sComb = oSave.sString;
            sComb += ";";
            {
                var withBlock3 = oCols;
                int loopTo3 = withBlock3.lCount - 1;
                for (k = 0; k <= loopTo3; k++)
                {
                    oACol = withBlock3[k];
                    // Columns found neither by ID nor by setting ID are appended to the end and
                    // hidden, because the setting does not know them.
                    if (StringFunctions.InStr(-1, sComb, ";" + oACol.sID + ";", true) < 1)
                    {
                        if (string.IsNullOrEmpty(oACol.sSettingID) || StringFunctions.InStr(-1, sComb, ";" + oACol.sSettingID + ";", true) < 1)
                        {
                            oSave.bAppend(";");
                            oSave.bAppend(oACol.sID);
                            // The search string is rebuilt after each append so later columns also
                            // see the newly added name.
                            sComb = oSave.sString + ";";
                            oACol.bHidden = true;
                        }
                    }
                }
            }
            // The final list keeps its leading ';' and has no trailing one.
            sComb = oSave.sString;

            // Because of the leading ';', the first element of the split is empty.
            saCols = StringFunctions.Split(sComb, ";");

            int loopTo4 = BasicFunctions.UBound(saCols);
            // Stored names that match no current column are removed. For example, ";A;X;B" with
            // columns A and B becomes ";A;B".
            for (i = 0; i <= loopTo4; i++)
            {
                sText = saCols[i];
                bFound = false;
                var loopTo5 = lColCount - 1;
                for (k = 0; k <= loopTo5; k++)
                {
                    oACol = oCols[k];
                    if (Operators.CompareString(sText, oACol.sID, false) == 0 || (!string.IsNullOrEmpty(oACol.sSettingID) && Operators.CompareString(sText, oACol.sSettingID, false) == 0))
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    sComb = StringFunctions.Replace(sComb, ";" + sText + ";", ";", true);
                }
            }
            // The leading ';' is dropped, giving for example "A;B".
            if (Operators.CompareString(sComb, "", false) != 0)
                sComb = StringFunctions.Mid(sComb, 2);

            saCols = StringFunctions.Split(sComb, ";");

            // If the list has more names than the array can hold, a larger array is allocated.
            ub = BasicFunctions.UBound(saCols);
            if (ub > BasicFunctions.UBound(malColPos))
                malColPos = new int[ub + 1 + 1];

            var loopTo6 = ub;
            // Each display position i receives the index of the matching column. For example,
            // columns [A,B,C] with stored order C;A plus the appended B give malColPos = [2,0,1].
            for (i = 0; i <= loopTo6; i++)
            {
                sText = saCols[i];
                var loopTo7 = lColCount - 1;
                for (k = 0; k <= loopTo7; k++)
                {
                    oACol = oCols[k];
                    if (Operators.CompareString(sText, oACol.sID, false) == 0 || (!string.IsNullOrEmpty(oACol.sSettingID) && Operators.CompareString(sText, oACol.sSettingID, false) == 0))
                    {
                        malColPos[i] = k;
                        break;
                    }
                }
            }

            {
                // The print options use a tri-state code in the settings row: 0 keeps the code's
                // value, 1 and 2 set it off or on.
                var withBlock5 = goGetSettings();
                // PrintSettings
                int lT = withBlock5.get_lProp("PrintPageSize", 0);
                // Only a positive stored print page size replaces lPrintPageSize.
                if (lT > 0)
                    lPrintPageSize = lT;
                // PrintLandscape: 1 means portrait, 2 means landscape.
                lT = withBlock5.get_lProp("PrintLandscape", 0);
                if (lT == 1)
                {
                    // Portrait
                    bPrintLandscape = false;
                }
                else if (lT == 2)
                {
                    // Landscape
                    bPrintLandscape = true;
                }

                // PrintCompanyInfo: 1 includes the address line, 2 leaves it out.
                lT = withBlock5.get_lProp("PrintCompanyInfo", 0);
                if (lT == 1)
                {
                    // inkl.
                    bPrintCompanyInfo = true;
                }
                else if (lT == 2)
                {
                    // o.
                    bPrintCompanyInfo = false;
                }
            }
        }

        /// <summary>
        /// Tells whether a column is hidden under the resolved setting, querying the database per
        /// call.
        /// </summary>
        public bool gbSettingHidden(AspListViewCol oCol)
        {
            // Without a setting the column's own flags decide: hidden or optional columns count as
            // hidden.
            int lSettingID = lSettingIDUserGroup;
            if (lSettingID == 0)
            {
                if (oCol.bHidden)
                    return true;
                if (oCol.bOptional)
                    return true;
                return false;
            }
            string sAddClause;

            // The column row is matched by sID or sSettingID, as in gSetSettings.
            if (!string.IsNullOrEmpty(oCol.sSettingID))
                sAddClause = "SettingID=" + lSettingID + " AND (ColumnName=" + DataTools.gsStr2Sql(oCol.sID) + " OR ColumnName=" + DataTools.gsStr2Sql(oCol.sSettingID) + ")";
            else
                sAddClause = "SettingID=" + lSettingID + " AND ColumnName=" + DataTools.gsStr2Sql(oCol.sID);

            // ShowCol defaults to false when no row exists, so a column that is missing from the
            // setting counts as hidden.
            bool bHidden = !DataMethods.gbGetDBValue(moClientInfo, "ShowCol", "tsListViewSettingCols", sAddClause, false, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return bHidden;
        }

        /// <summary>
        /// Returns the stored width of a column, or the column's own width when there is no
        /// setting.
        /// </summary>
        public string gsSettingWidth(AspListViewCol oCol)
        {
            string sWidth;
            // Resolves the user or group setting on each call.
            int lSettingID = lSettingIDUserGroup;
            if (lSettingID == 0)
                return oCol.sWidth;

            string sAddClause;

            if (!string.IsNullOrEmpty(oCol.sSettingID))
                sAddClause = "SettingID=" + lSettingID + " AND (ColumnName=" + DataTools.gsStr2Sql(oCol.sID) + " OR ColumnName=" + DataTools.gsStr2Sql(oCol.sSettingID) + ")";
            else
                sAddClause = "SettingID=" + lSettingID + " AND ColumnName=" + DataTools.gsStr2Sql(oCol.sID);
            // An empty string comes back when the setting has no row for the column.
            sWidth = DataMethods.gsGetDBValue(moClientInfo, "ColWidth", "tsListViewSettingCols", sAddClause, "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            return sWidth;
        }

        /// <summary>
        /// Makes sure the current user owns a setting for this list and that it has rows for the
        /// visible columns, then returns the setting ID, or 0 when settings are off. A new setting
        /// is seeded from the group setting when that has column rows, and otherwise from the
        /// code's columns.
        /// </summary>
        public int glCreateSettings()
        {
            // Only the user's own setting counts here; a group setting is never modified.
            int lSetID = lSettingID;
            string sSQL = "";
            AspListViewCol oCol;
            int lColPos = 0;
            bool bNewSetting = false;

            // Nothing is created when there is no name or the layout has several lines.
            if (!bSettings)
                return 0;


            // The user has no own setting, so a new row is created.
            if (lSetID == 0)
            {
                // The next free ID comes from RecordID before the insert.
                lSetID = RecordID.glGetNextRecordID(moClientInfo, "tsListViewSettings");

                // The group setting, if any, is remembered as a template for the new one.
                int lSettingIDFrom = lSettingIDUserGroup;
                // The new setting row stores only the list name and the current user.
                sSQL = "INSERT INTO tsListViewSettings(SettingID, ListViewName, UserName) VALUES (" + lSetID + "," + DataTools.gsStr2Sql(sSettingName) + ", " + DataTools.gsStr2Sql(moClientInfo.oClientProperties.sCurrentUser) + ")";
                DataMethods2.glDBExecute(moClientInfo, sSQL);
                bNewSetting = true;

                //Spalten laden aus GruppenEinstellungen
                if (lSettingIDFrom != 0 && DataMethods.gbDBExists(moClientInfo, "SettingID", "tsListViewSettingCols", "SettingID=" + lSettingIDFrom, PublicEnums.wfEnumDataSources.wfDataSourceSystem))
                {
                    // Copies every column row of the group setting, including captions, tooltips
                    // and clipping, under the new ID.
                    sSQL = "INSERT INTO tsListViewSettingCols " + "(SettingID, ColumnName, ShowCol, ColWidth, ColPos, ColumnDesc, UserColumnDesc, Tooltip, ForceClip) SELECT";
                    sSQL += " " + lSetID + ", ColumnName, ShowCol, ColWidth, ColPos, ColumnDesc, UserColumnDesc, Tooltip, ForceClip";
                    sSQL += "  FROM  tsListViewSettingCols WHERE SettingID=" + lSettingIDFrom;
                    DataMethods2.glDBExecute(moClientInfo, sSQL);
                    // Returning here means columns of the code that the group setting lacks are
                    // not added at this point.
                    return lSetID;
                }
            }

            // New column rows are numbered after the highest existing ColPos, which is 0 for a
            // fresh setting.
            lColPos = DataMethods.glGetDBValue(moClientInfo, "MAX(ColPos)", "tsListViewSettingCols", "SettingID=" + lSetID, 0, PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            {
                var withBlock = oCols;
                int loopTo = withBlock.lCount - 1;
                for (int i = 0; i <= loopTo; i++)
                {
                    oCol = withBlock[i];
                    // The setting ID of a column is preferred as the stored column name; its sID
                    // is the fallback.
                    string sColID = oCol.sSettingID;
                    if (string.IsNullOrEmpty(sColID))
                        sColID = oCol.sID;
                    // Hidden columns are not written, so a new setting starts with the visible
                    // columns only.
                    if (!string.IsNullOrEmpty(sColID) && !oCol.bHidden)
                    {
                        sSQL = "SettingID=" + lSetID + " AND ColumnName=" + DataTools.gsStr2Sql(sColID);
                        // Existing column rows are left untouched; only missing ones are inserted.
                        if (!DataMethods.gbDBExists(moClientInfo, "SettingID", "tsListViewSettingCols", sSQL, PublicEnums.wfEnumDataSources.wfDataSourceSystem))
                        {
                            int lShow;
                            // In a new setting, optional columns start hidden (0) and others shown
                            // (-1).
                            if (oCol.bOptional)
                                lShow = 0;
                            else
                                lShow = -1;

                            // In an existing setting, newly added columns always start hidden.
                            if (!bNewSetting)
                                lShow = 0;
                            // The setting caption sSettingText, when present, replaces sText as
                            // the stored description.
                            string sText = oCol.sText;
                            if (!string.IsNullOrEmpty(oCol.sSettingText))
                                sText = oCol.sSettingText;
                            // Clipping is stored as ForceClip -1 or 0; gSetSettings reads -1 as
                            // forced clipping.
                            int lForceClip = 0;
                            if (oCol.bClip)
                                lForceClip = -1;

                            // Each inserted column takes the next position. For example, with
                            // MAX(ColPos) 4 the first new column gets 5.
                            lColPos = lColPos + 1;
                            sSQL = "INSERT INTO tsListViewSettingCols " + "(SettingID, ColumnName, ShowCol, ColWidth, ColPos, ColumnDesc, ForceClip) VALUES(";
                            sSQL += "" + lSetID + ", " + DataTools.gsStr2Sql(sColID) + ", " + lShow + ", ";
                            // The description is cut to 50 characters before insertion.
                            sSQL += DataTools.gsStr2Sql(oCol.sWidth) + ", " + lColPos + ", " + DataTools.gsStr2Sql(StringFunctions.Left(sText, 50)) + ", " + lForceClip + ")";
                            DataMethods2.glDBExecute(moClientInfo, sSQL);
                        }
                    }
                }
            }

            return lSetID;
        }

        /// <summary>
        /// Returns the column index shown at display position lColPos, going through malColPos.
        /// </summary>
        public int glGetCol(int lColPos)
        {
            int i;
            int lColCount = oCols.lCount;

            // A missing array is replaced by a single slot so the growth step below can copy it.
            if (malColPos == null)
                malColPos = new int[1];

            // If there are more columns than slots, the array grows with its old content kept.
            if ((malColPos.Length) < oCols.lCount)
            {
                // The new array has one slot more than there are columns.
                malColPos = (int[])Utils.CopyArray(malColPos, new int[lColCount + 1]);
                int loopTo = lColCount - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    // Any zero entry among the first lColCount slots is set to its own position,
                    // which turns the new slots into an identity order.
                    if (malColPos[i] == 0)
                        malColPos[i] = i;
                }
            }

            // Positions past the last column fall back to 0, the first column.
            if (lColPos >= lColCount)
                return 0;


            // A valid position returns the mapped column index.
            return malColPos[lColPos];
        }

        /// <summary>
        /// Sets the display order from a ';'-separated list of column indices. For example, "2;0;1"
        /// shows the third column first. It returns false when the list has more entries than there
        /// are columns.
        /// </summary>
        public bool gbSetColPos(string sCols)
        {
            int i;
            int lColCount = oCols.lCount;
            string[] saCols;

            // The same sizing as in glGetCol, so the array has at least one slot per column before
            // it is written.
            if (malColPos == null)
                malColPos = new int[1];

            if ((malColPos.Length) < oCols.lCount)
            {
                malColPos = (int[])Utils.CopyArray(malColPos, new int[lColCount + 1]);
                var loopTo = lColCount - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    if (malColPos[i] == 0)
                        malColPos[i] = i;
                }
            }

            // Each entry is converted with glCInt and stored at its position.
            saCols = StringFunctions.Split(sCols, ";");

            int ub = saCols.Length - 1;
            var loopTo1 = ub;
            for (i = 0; i <= loopTo1; i++)
            {
                // Entries written before the overflow stay in place; mbManualColPos stays unset in
                // that case.
                if (i >= lColCount)
                    return false;
                malColPos[i] = glCInt(saCols[i]);
            }
            // From now on gSetSettings keeps this order and skips stored column data.
            mbManualColPos = true;
            return true;
        }

        /// <summary>
        /// Builds the header table: one TR per layout line, cells in display order, each with its
        /// title, an ID, column data attributes, a sort icon or placeholder and a filter icon, plus
        /// a closing options cell outside print and tablet mode. Print mode uses inline styles from
        /// msGetStyle instead of CSS classes.
        /// </summary>
        public string msGetHeaderHTML()
        {
            FastString oHeader = new FastString();
            FastString oTd;
            AspListViewCol oCol;
            AspListViewFilter oFiTmp;
            bool bFirst = true;
            string Img;
            string sImgERR;
            string sFil;
            string sValue;
            int lOptSetting;
            int j;
            int lCurCol = 0;
            int k;
            string sStyle = "";
            string sStyle2 = "";
            string sStyle3 = "";
            string sStyle4 = "";

            // Enables the wfResize attribute on header cells when settings may be edited.
            bool bResizeColumns = false;

            // Header padding follows the same order as body rows: setting UserItemPadding, then
            // lRowPadding, then the user preference.
            if (bUseRowPaddingInHeader)
            {
                int lTopPadding = goGetSettings().get_lProp("UserItemPadding", 0);

                if (lTopPadding == 0)
                    lTopPadding = lRowPadding;
                if (lTopPadding == 0)
                    lTopPadding = User.glGetUserPreference(moClientInfo, "GeneralListViewItemPadding", false, false, 0);
                if (lTopPadding != 0)
                {
                    // Negative values become 0. For example, -3 yields "padding-top:0px;" and
                    // "padding-bottom:0px;".
                    if (lTopPadding < 0)
                        lTopPadding = 0;
                    sStyle2 = "padding-top:" + lTopPadding + "px;";
                    sStyle3 = "padding-bottom:" + lTopPadding + "px;";
                }
            }
            // sStyle4 holds the bare CSS declarations; sStyle wraps them in a style attribute.
            if (!string.IsNullOrEmpty(sStyle2))
                sStyle4 += sStyle2;
            if (!string.IsNullOrEmpty(sStyle3))
                sStyle4 += sStyle3;


            if (!string.IsNullOrEmpty(sStyle4))
                sStyle = " style=\"" + sStyle4 + "\" ";

            //Header
            if (!bPrintMode)
            {
                // The interactive header relies on the clsBrowserTableHead and clsListHead
                // classes.
                oHeader.bAppend("<TABLE id=\"tblListHead_" + sID + "\" class=\"clsBrowserTableHead\" cellspacing=0 cellpadding=0>" + StringFunctions.vbCrLf());
                oHeader.bAppend("<TR class=\"clsListHead\"" + sStyle + ">" + StringFunctions.vbCrLf());
            }
            else
            {
                // Printed output gets the styles inline, because the printed document's embedded
                // CSS may not carry these classes.
                oHeader.bAppend("<TABLE id=\"tblListHead_" + sID + "\" " + msGetStyle("clsBrowserTable") + " cellspacing=0 cellpadding=0>" + StringFunctions.vbCrLf());
                oHeader.bAppend("<TR " + msGetStyle("clsListHead", wfEnumAligns.wfAlignEmpty, sStyle4) + ">" + StringFunctions.vbCrLf());
            }

            // Column resizing needs settings support, UI version 60 or higher and the
            // ListView_Options permission.
            if (bSettings && (mlUIVersion >= 60))
            {
                if (Permissions.gbCheckTaskPermission(moClientInfo, "ListView_Options", "", "ListViews anpassen"))
                {
                    bResizeColumns = true;
                }
            }

            // The styles for the second and later header lines start as copies of the first line's
            // styles.
            string sStyleHeadsVersion2 = sStyle4;
            string sStyleHeadsVersion3 = sStyle;

            // bOnlyOneTitleLine collapses the second and later header lines with zero height and
            // display:none.
            if (bOnlyOneTitleLine == true)
            {
                sStyleHeadsVersion2 += "height:0px;display:none;";
                sStyleHeadsVersion3 = " style=\"" + sStyleHeadsVersion2 + "\" ";
            }

            // One pass per layout line k; each pass emits only the columns whose lLine equals k.
            for (k = 0; k <= oCols.lLineCount() - 1; k++)
            {
                // The first line's TR was already opened above the loop.
                if (k > 0)
                {
                    if (!bPrintMode)
                        oHeader.bAppend("<TR class=\"clsListHead\" " + sStyleHeadsVersion3);
                    else
                        oHeader.bAppend("<TR " + msGetStyle("clsListHead", wfEnumAligns.wfAlignEmpty, sStyleHeadsVersion2));

                    oHeader.bAppend(">" + StringFunctions.vbCrLf());
                }

                // Every column is visited per line; cells appear in display order through
                // glGetCol.
                for (j = 0; j <= oCols.lCount - 1; j++)
                {
                    oCol = oCols[glGetCol(j)];

                    // In print mode bNoPrint columns are hidden on the column object itself, so
                    // the body and later renders skip them too.
                    if (bPrintMode && oCol.bNoPrint)
                        oCol.bHidden = true;



                    if (!oCol.bHidden)
                    {
                        // Only columns that belong to the current line produce a cell.
                        if (oCol.lLine == k)
                        {
                            // hier nur die aktuelle Zeile

                            string myStyle = sStyle4;
                            // Hier nur StyleAttribute, in msGetStyle kommt class und width-Attribute
                            string myStyle2 = sStyle;

                            // Alignment is set both as text-align and as justify-content.
                            if (oCol.lAlign == wfEnumAligns.wfAlignCenter)
                            {
                                myStyle = myStyle + "text-align:center; justify-content: center;";
                            }
                            else if (oCol.lAlign == wfEnumAligns.wfAlignRight)
                            {
                                myStyle = myStyle + "text-align:right; justify-content: flex-end;";
                            }
                            // Alignment or padding, when present, becomes the cell's style
                            // attribute.
                            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(myStyle))
                                myStyle2 = " style=\"" + myStyle + "\" ";

                            // A user caption from the setting is used as is; otherwise the column
                            // text is translated.
                            string sTitle = oCol.sTranslatedText;
                            if (string.IsNullOrEmpty(sTitle))
                                sTitle = Dictionary.gsTranslateKeepApos(moClientInfo, oCol.sText);

                            oTd = new FastString();
                            // Multi-line layouts use clsHeadFieldA for all cells; single-line
                            // layouts use clsHeadFieldL for the first visible cell and
                            // clsHeadField for the rest.
                            if (oCols.lLineCount() > 1)
                            {
                                if (!bPrintMode)
                                    oTd.bAppend("<TD class='clsHeadFieldA' " + myStyle2);
                                else
                                    oTd.bAppend("<TD " + msGetStyle("clsHeadFieldA", oCol.lAlign, myStyle) + " ");
                            }
                            else if (bFirst)
                            {
                                if (!bPrintMode)
                                    oTd.bAppend("<TD class='clsHeadFieldL' " + myStyle2);
                                else
                                    oTd.bAppend("<TD " + msGetStyle("clsHeadFieldL", oCol.lAlign, myStyle) + " ");
                            }
                            else if (!bPrintMode)
                                oTd.bAppend("<TD class='clsHeadField' " + myStyle2);
                            else
                                oTd.bAppend("<TD " + msGetStyle("clsHeadField", oCol.lAlign, myStyle) + " ");

                            {
                                string width = oCol.sWidth;
                                // From UI version 61 on, a pixel width (not "*" and without "%")
                                // is reduced by 6. For example, "120" becomes "114", "5" stays
                                // "5", and "30%" is unchanged.
                                if (mlUIVersion > 59 && Operators.CompareString(width, "*", false) != 0 && StringFunctions.InStr(-1, width, "%", true) < 1)
                                {
                                    int nWidth = glCInt(width);
                                    if (nWidth > 6)
                                    {
                                        nWidth -= 6;
                                        width = nWidth.ToString();
                                    }
                                }
                                oTd.bAppend(" width='" + width + "' ");
                            }


                            // Cells spanning several columns get COLSPAN and no numbered ID.
                            if (oCol.lColSpan > 1)
                                oTd.bAppend(" COLSPAN=" + oCol.lColSpan);
                            else
                            {
                                // Only single cells are numbered, so tdListHead_ indices count
                                // single cells. wfWidth keeps the unadjusted width.
                                oTd.bAppend(" id=\"tdListHead_" + sID + "_" + lCurCol + "\" wfWidth='" + oCol.sWidth + "' ");
                                lCurCol = lCurCol + 1;
                            }
                            // Column ID and data type are exposed to the client, the type as its
                            // integer value.
                            oTd.bAppend(" wfColID=\"" + oCol.sID + "\"");
                            oTd.bAppend(" wfColDataType=\"" + (int)oCol.lDataType + "\"");
                            // Für SettingUser-Spalten ID und Setting-ID trennen:
                            string sSetID = oCol.sSettingID;
                            if (string.IsNullOrEmpty(sSetID))
                                sSetID = oCol.sID;
                            // The setting ID, or the column ID when it has none, lets client-side
                            // setting code match the stored column name.
                            oTd.bAppend(" wfColSettingID=\"" + sSetID + "\"");
                            if (bResizeColumns == true)
                                oTd.bAppend(" wfResize=\"h\" ");

                            // Column user data is written with double quotes escaped.
                            oTd.bAppend(" wfUserData=\"" + StringFunctions.Replace(oCol.sUserData, "\"", "&quot;", true) + "\" ");
                            oTd.bAppend(" >");

                            // The inner div's style attribute is left open here and closed by one
                            // of the two branches below.
                            oTd.bAppend("<DIV style=\"overflow:hidden;");
                            // Printed headers get a fixed width unless the column width is "*".
                            if (bPrintMode && (Operators.CompareString(oCol.sWidth, "*", false) != 0))
                                oTd.bAppend(";width=" + oCol.sWidth);


                            // Sorting is clickable only for sortable columns with a data page,
                            // outside print mode.
                            if (oCol.bOrder && !string.IsNullOrEmpty(sListViewDataPage) && !bPrintMode)
                            {
                                // lOptSetting is the direction requested by the next click: 2 when
                                // the column is already sorted with wfOrderTypeOrdered, otherwise
                                // 1.
                                if (Operators.CompareString(sOrderCol, oCol.sID, false) == 0)
                                {
                                    if (lOrderType == wfEnumAspListViewOrderTypes.wfOrderTypeOrdered)
                                        lOptSetting = 2;
                                    // OrderDown
                                    else
                                        lOptSetting = 1;
                                    // OrderUp
                                }
                                else
                                {
                                    // A column that is not the sorted one always starts with 1.
                                    lOptSetting = 1;
                                    // OrderUp
                                }
                                {
                                    // This closes the open style attribute and adds the pointer
                                    // cursor.
                                    oTd.bAppend(";cursor:pointer;\" ");

                                    // Clicking the title calls wfListViewOrder with list, column
                                    // and the requested direction.
                                    oTd.bAppend(" onclick=\"wfListViewOrder('" + sID + "','" + oCol.sID + "'," + lOptSetting + ")\" ");
                                    oTd.bAppend(" onmouseover=\"this.style.textDecoration='underline';\"  onmouseout=\"this.style.textDecoration='none';\" ");
                                }

                            }
                            else
                            {
                                // Non-sortable cells only close the open style attribute.
                                oTd.bAppend("\" ");
                            }

                            // The title goes inside NOBR and carries the alignment style so it
                            // stays on one line.
                            oTd.bAppend("><NOBR style=\"width: 100%; " + myStyle + "\"><div>" + sTitle + "</div>");

                            // Order Image

                            if (oCol.bOrder && !string.IsNullOrEmpty(sListViewDataPage) && !bPrintMode)
                            {
                                // The icon mirrors the sort state: up or down for the sorted
                                // column and a neutral selector for the others. UI version 60 or
                                // higher uses SVG chevrons instead of GIFs.
                                if (Operators.CompareString(sOrderCol, oCol.sID, false) == 0)
                                {
                                    if (lOrderType == wfEnumAspListViewOrderTypes.wfOrderTypeOrdered)
                                    {
                                        Img = moClientInfo.sWebPageRoot + "/images/listview/orderup.gif";
                                        if (mlUIVersion >= 60)
                                            Img = moClientInfo.sWebPageRoot + "/images/button/chevron-up.svg";

                                        lOptSetting = 2;
                                        // OrderDown
                                    }
                                    else
                                    {
                                        Img = moClientInfo.sWebPageRoot + "/images/listview/orderdown.gif";
                                        if (mlUIVersion >= 60)
                                            Img = moClientInfo.sWebPageRoot + "/images/button/chevron-down.svg";

                                        lOptSetting = 1;
                                        // OrderUp
                                    }
                                }
                                else
                                {
                                    // Unsorted sortable column: neutral icon, and the next click
                                    // asks for direction 1.
                                    Img = moClientInfo.sWebPageRoot + "/images/listview/order.gif";
                                    if (mlUIVersion >= 60)
                                        Img = moClientInfo.sWebPageRoot + "/images/button/chevron-selector-vertical.svg";

                                    lOptSetting = 1;
                                    // OrderUp
                                }
                                string html;
                                // SVG icons are styled by class; older GIFs swap to a "_s.gif"
                                // variant on hover.
                                if (mlUIVersion >= 60)
                                    html = "<img src=\"" + Img + "\" class=\"listviewImage\" onclick=\"wfListViewOrder('" + sID + "','" + oCol.sID + "'," + lOptSetting + ")\" \"/>";
                                else
                                {
                                    // For example, ".../order.gif" hovers as ".../order_s.gif".
                                    sImgERR = StringFunctions.Replace(Img, ".gif", "_s.gif", true);

                                    html = "<IMG src=\"" + Img + "\" onclick=\"wfListViewOrder('" + sID + "','" + oCol.sID + "'," + lOptSetting + ")\" onmouseover=\"this.src='" + sImgERR + "';\" onmouseout=\"this.src='" + Img + "';\" ></IMG>";
                                }

                                oTd.bAppend(html);
                            }
                            else
                            {
                                // Columns without a sort icon get a spacer: a 16px span in print,
                                // an empty GIF otherwise.
                                if (bPrintMode)
                                    oTd.bAppend("<span style=\"height:16px\">&nbsp;</span>");
                                else
                                {
                                    // The empty image takes the place of the sort icon outside
                                    // print mode.
                                    Img = moClientInfo.sWebPageRoot + "/images/listview/orderempty.gif";
                                    oTd.bAppend("<IMG src=\"" + Img + "\" ></IMG>");
                                }
                            }

                            // Filter

                            if (oCol.bFilter && !string.IsNullOrEmpty(sListViewDataPage) && !bPrintMode)
                            {
                                // The filter indexer may throw for columns without a filter. The
                                // exception is cleared, and a null oFiTmp then stands for "no
                                // active filter".
                                oFiTmp = null;
                                try
                                {
                                    oFiTmp = oFilters[oCol.sID];
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }

                                // sActiveClass marks the filter icon as active for the style sheet
                                // when a filter exists.
                                string sActiveClass = "";
                                // Without a filter the client receives the string "0;type;0;",
                                // meaning compare type 0, the column's data type, method 0 and an
                                // empty value.
                                if (oFiTmp == null)
                                {
                                    Img = moClientInfo.sWebPageRoot + "/images/listview/filter_dis.gif";
                                    sFil = "0;" + (int)oCol.lDataType + ";0;";
                                }
                                else
                                {
                                    // With a filter the string is "compare;type;method;value",
                                    // each enum as its integer.
                                    Img = moClientInfo.sWebPageRoot + "/images/listview/filter.gif";
                                    sValue = oFiTmp.sValue;
                                    // The value is placed inside a single-quoted JavaScript
                                    // argument within a double-quoted attribute, so ' becomes \'
                                    // and " becomes &quot;.
                                    sValue = StringFunctions.Replace(sValue, "'", "\\'", true);
                                    sValue = StringFunctions.Replace(sValue, "\"", "&quot;", true);
                                    sFil = (int)oFiTmp.lCompareType + ";" + (int)oCol.lDataType + ";" + (int)oFiTmp.lFilterMethod + ";" + sValue;
                                    sActiveClass = " listViewFilterActive";
                                }
                                // The title is escaped in the same way before being passed to
                                // wfListViewFilter.
                                sTitle = StringFunctions.Replace(sTitle, "'", "\\'", true);
                                sTitle = StringFunctions.Replace(sTitle, "\"", "\\\"", true);
                                // The select type is passed to the client as an integer.
                                int lFilterFieldSelectType = glCInt(oCol.lFilterFieldSelectType);
                                string click = "";
                                // UI version 60 or higher uses SVG funnel icons, with an active
                                // variant when a filter is set.
                                if (mlUIVersion >= 60)
                                {
                                    if (oFiTmp == null)
                                        Img = moClientInfo.sWebPageRoot + "/images/button/filter-funnel-02.svg";
                                    else
                                        Img = moClientInfo.sWebPageRoot + "/images/button/filter-funnel-active.svg";

                                    // gSetEventVariable(event) runs before wfListViewFilter is
                                    // called.
                                    click = "<img src=\"" + Img + "\" class=\"listviewImage listViewFilter" + sActiveClass + "\"onclick=\"gSetEventVariable(event);wfListViewFilter('" + sID + "','" + oCol.sID + "','" + sFil + "','" + sTitle + "','" + oCol.sFilterEntity + "'," + lFilterFieldSelectType + ")\" ></img>";
                                }
                                else
                                {
                                    var imgErr = StringFunctions.Replace(Img, ".gif", "_s.gif", true);

                                    click = "<IMG src=\"" + Img + "\" onclick=\"gSetEventVariable(event);wfListViewFilter('" + sID + "','" + oCol.sID + "','" + sFil + "','" + sTitle + "','" + oCol.sFilterEntity + "'," + lFilterFieldSelectType + ")\" onmouseover=\"this.src='" + imgErr + "';\" onmouseout=\"this.src='" + Img + "';\" ></IMG>";
                                }
                                oTd.bAppend(click);

                            }

                            oTd.bAppend("</NOBR></DIV></TD>");
                            // The finished cell is appended with a line break.
                            oHeader.bAppend(oTd.sString + StringFunctions.vbCrLf());
                            // After the first emitted cell, all further single-line cells use
                            // clsHeadField.
                            bFirst = false;
                        }
                    }
                }

                // & binds tighter than | here, so the options cell appears when neither print nor
                // tablet mode is on, or whenever bTabletModeOnDesktop is set.
                if (!bPrintMode & !bTabletMode | bTabletModeOnDesktop)
                {
                    // Permanent letzte Spalte mit Optionen
                    oHeader.bAppend("<TD class='clsHeadField' ");
                    // The options cell has a fixed 16px width attribute; UI version 60 or higher
                    // narrows it to 12px with browser-specific padding.
                    oHeader.bAppend(" id=\"tdListHeadOptions_" + sID + "\" Width='16px' ");

                    if (mlUIVersion > 59)
                    {
                        if (Sys.Main.Tools.gbIsIENew(moClientInfo))
                            oHeader.bAppend(" style=\"width:12px;padding:2px;\" ");
                        else
                            oHeader.bAppend(" style=\"width:12px;padding:0px;\" ");
                    }

                    oHeader.bAppend(">");

                    // Reload is offered unless bNoRefreshMenu is set.
                    bool bAddReload = !bNoRefreshMenu;
                    // With no data page, print is disabled on the view and reload is dropped.
                    if (Operators.CompareString(sListViewDataPage, "", false) == 0)
                    {
                        bEnablePrint = false;
                        bAddReload = false;
                    }

                    // The menu icon is drawn only if the menu can have an entry;
                    // bTabletModeOnDesktop always leaves the cell blank.
                    if (!bTabletModeOnDesktop && (bSettings || bEnablePrint || bAddReload))
                    {
                        Img = moClientInfo.sWebPageRoot + "/images/listview/settings.gif";
                        if (mlUIVersion >= 60)
                            Img = moClientInfo.sWebPageRoot + "/images/button/menu-01.svg";

                        // The hover image is the same file, so hovering does not change the icon.
                        var imgErr = Img;
                        var html = "<img src='" + Img + "' onclick='gSetEventVariable(event);mOpenContextMenuListHeadOptions" + sID + "(\"" + sID + "\")' onmouseover=\"this.src='" + imgErr + "';\"  onmouseout=\"this.src='" + Img + "';\"  />";
                        // UI version 60 or higher replaces the markup with a class-styled image
                        // without hover handlers.
                        if (mlUIVersion >= 60)
                            html = "<img src='" + Img + "' class='listviewImage listViewMenu' onclick='gSetEventVariable(event);mOpenContextMenuListHeadOptions" + sID + "(\"" + sID + "\")' />";
                        oHeader.bAppend("<div style=\"overflow-x:hidden;\"><NOBR>");
                        oHeader.bAppend(html);
                        oHeader.bAppend("</NOBR></div>");
                    }
                    else
                    {
                        // A non-breaking space keeps the empty cell's layout.
                        oHeader.bAppend("&nbsp;");
                    }
                    oHeader.bAppend("</TD>");
                }
                // Each header line's row is closed inside the line loop.
                oHeader.bAppend("</TR>" + StringFunctions.vbCrLf());
            }
            // The header table is closed after every line has been written.
            oHeader.bAppend("</TABLE>" + StringFunctions.vbCrLf());
            return oHeader.sString;
        }

        /// <summary>
        /// -1 renders every row in oRows.
        /// </summary>
        public string msGetBodyHTML()
        {
            return msGetBodyHTML(-1);
        }

        /// <summary>
        /// Builds the body table: COL elements for widths, then for each row one TR per layout
        /// line, each cell styled and filled according to its resolved column type. Row overrides
        /// take precedence over column values. lInternalPage of 0 or more restricts output to one
        /// print slice of lPrintPageSize rows.
        /// </summary>
        public string msGetBodyHTML(int lInternalPage)
        {
            FastString oRet = new FastString();
            AspListViewRow aRow;
            AspListViewCol oACol;
            int i;
            int j;
            int ii;
            string sStyle;
            string sAlignStyle;
            string sUserStyle;
            string sClass = "";
            string sBGClass;
            string sRow;
            wfEnumAspListViewColTypes lColType;
            string sCtlHTML;
            string sSourceRecords;
            string sOrigAddClause;
            string sCtlWidth;
            string sContextHTML;
            string sRowContextMenu;
            string sCtxMenuName;
            int lTdId = 0;
            string saData;
            string sCheckBoxChecked;
            string sEntityDesc;
            string tId;
            string sEntity = "";
            string sAddClause;
            int lEntityDescType;
            string sEntityUserFilter;
            string sTitle;
            string sTabStop;
            string sTdOnClick;
            string sBtnOnClick;
            string sOut;
            string sOut2;
            // Browser checks are done once per call and reused for every cell.
            bool bIsIE = Sys.Main.Tools.gbIsIE(moClientInfo);
            bool bIsIEAny = Sys.Main.Tools.gbIsIEAny(moClientInfo);
            bool bIsIENew = Sys.Main.Tools.gbIsIENew(moClientInfo); // IE 8+
            bool bIsFF = Sys.Main.Tools.gbIsFireFox(moClientInfo); // FF / Opera
            bool bIsEdge = Sys.Main.Tools.gbIsEdge(moClientInfo); // Edge - New
            bool bIsSafariNew = Sys.Main.Tools.gbIsSafariNew(moClientInfo); // Safari - New

            // The UI version is needed for the button and drag-attribute choices below.
            if (mlUIVersion == 0)
                mlUIVersion = Sys.Main.Tools.glGetUIVersion(moClientInfo);

            // ctxMenu collects the style of the body table.
            string ctxMenu = "";
            // Outside tablet mode these browsers position the table absolutely inside the
            // relatively positioned scroll container set up by sGetInnerHTML.
            if (!bTabletMode && (bIsIENew || bIsFF || bIsEdge || bIsSafariNew))
                ctxMenu = ctxMenu + "position:absolute;";
            // The outline is removed for browsers other than IE, which also receive tabindex below
            // for keyboard scrolling.
            if (!bIsIEAny)
                ctxMenu = ctxMenu + "outline:0;";

            // Print mode replaces all of the above with a plain full width.
            if (this.bPrintMode == true)
                ctxMenu = " width:100%;";

            // Non-empty declarations are wrapped into a style attribute.
            if (Operators.CompareString(ctxMenu, "", false) != 0)
                ctxMenu = " style=\"" + ctxMenu + "\" ";

            // The value of sContextMenu is appended directly inside the opening tag.
            oRet.bAppend("<TABLE id=\"tblListBody_" + sID + "\" class=\"clsBrowserTable\"  " +
                " cellspacing=0 cellpadding=0 " + ctxMenu + sContextMenu);

            // IE gets the resize hook as an attribute; other browsers got a window listener in
            // sGetHTML.
            if (!this.bPrintMode && !this.bTabletMode && bIsIEAny)
                oRet.bAppend(" onresize=\"gListViewResizeStart('" + this.sID + "');\"");

            // Scroll-fähig mit Keyboard machen
            if (!bIsIEAny)
                oRet.bAppend(" tabindex=\"0\" ");

            // The table's opening tag is closed here.
            oRet.bAppend(" >" + StringFunctions.vbCrLf());


            // Both arrays are indexed by column index (not display position) and have one spare
            // slot. saHeadStyles holds tablet align attributes, saHeadAlignStyles holds CSS
            // text-align; unset entries concatenate as empty text.
            string[] saHeadStyles = new string[moCols.lCount + 1];

            string[] saHeadAlignStyles = new string[moCols.lCount + 1];

            {
                var withBlock2 = oCols;
                int loopTo = withBlock2.lCount - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    oACol = withBlock2[i];
                    // Column alignment seeds the arrays; row cells may overwrite them later in the
                    // row loop.
                    if (oACol.lAlign == wfEnumAligns.wfAlignCenter)
                    {
                        saHeadAlignStyles[i] = "text-align:center;";
                        if (bTabletMode)
                            saHeadStyles[i] = "align=\"center\" ";
                    }
                    else if (oACol.lAlign == wfEnumAligns.wfAlignRight)
                    {
                        saHeadAlignStyles[i] = "text-align:right;";
                        if (bTabletMode)
                            saHeadStyles[i] = "align=\"right\" ";
                    }

                    // A column tooltip is translated once and kept on the column as
                    // sTranslatedToolTip.
                    if (Operators.CompareString(oACol.sTranslatedToolTip, "", false) == 0 && Operators.CompareString(oACol.sToolTip, "", false) != 0)
                        oACol.sTranslatedToolTip = Dictionary.gsTranslate(moClientInfo, oACol.sToolTip);
                }
            }

            //Breite der Spalten angeben
            var loopTo2 = oCols.lCount - 1;
            // COL elements are written in display order for visible first-line columns only.
            for (i = 0; i <= loopTo2; i++)
            {
                // j is the column index at display position i.
                j = glGetCol(i);
                oACol = oCols[j];
                if (!oACol.bHidden)
                {
                    // Columns on later lines get no COL element.
                    if (oACol.lLine == 0) // nur erste Zeile
                    {
                        {
                            var withBlock4 = oRet;
                            withBlock4.bAppend("<COL width='" + oACol.sWidth + "'" + saHeadStyles[j] + " valign='center' ");
                            // Spanning columns carry SPAN so the following widths line up.
                            if (oCols[j].lColSpan > 1)
                                withBlock4.bAppend(" SPAN=" + oACol.lColSpan);

                            withBlock4.bAppend("></COL>");
                        }
                    }
                }
            }
            // The per-column row counters start at 0; input and entity cells count up so client
            // dialogs can address the n-th control of a column.
            int loopTo3 = oCols.lCount - 1;
            for (i = 0; i <= loopTo3; i++)
                oCols[i].lRowIndex = 0;

            {
                // withBlock5 is the row collection for the rest of the method.
                var withBlock5 = oRows;
                // By default every row from the first to the last is rendered.
                int lFrom = 0;
                int lRow = withBlock5.lCount - 1;


                // A print slice covers lFrom to lFrom+size-1. For example, slice 1 with 25 rows
                // per page covers rows 25 to 49, capped at the last row.
                if (lInternalPage >= 0)
                {
                    // Print
                    lFrom = lInternalPage * lPrintPageSize;
                    lRow = lFrom + lPrintPageSize - 1;
                    if (lRow >= withBlock5.lCount)
                        lRow = withBlock5.lCount - 1;
                }
                sOut = "";
                sOut2 = "";
                // Default row padding is resolved in the same order as in the header: setting,
                // lRowPadding, user preference. Negative values are raised to 0.
                int lTopPadding = goGetSettings().get_lProp("UserItemPadding", 0);

                if (lTopPadding == 0)
                    lTopPadding = lRowPadding;
                if (lTopPadding == 0)
                    lTopPadding = User.glGetUserPreference(moClientInfo, "GeneralListViewItemPadding", false, false, 0);
                if (lTopPadding != 0)
                {
                    if (lTopPadding < 0)
                        lTopPadding = 0;
                    sOut = "padding-top:" + lTopPadding + "px;";
                    sOut2 = "padding-bottom:" + lTopPadding + "px;";
                }
                // Rows

                var loopTo4 = lRow;
                // The row loop covers the selected range, inclusive.
                for (i = lFrom; i <= loopTo4; i++)
                {
                    // aRow refers to the row object in the collection, so changes to it persist.
                    aRow = withBlock5[i];
                    // Apostrophes in the row ID are replaced by &apos; while its markup is built,
                    // because the ID is placed inside single-quoted attributes. The original ID is
                    // restored after the row.
                    aRow.sID = StringFunctions.Replace(aRow.sID, "'", "&apos;", true);

                    sRow = "";
                    // A row colour beats the list colour; the text colour is added separately.
                    if (!string.IsNullOrEmpty(aRow.sBGColor))
                        sRow = "Background-Color:" + aRow.sBGColor + ";";
                    else if (!string.IsNullOrEmpty(sBGColor))
                        sRow = "Background-Color:" + sBGColor + ";";

                    // The row's text colour is appended to its style.
                    if (!string.IsNullOrEmpty(aRow.sColor))
                        sRow = sRow + ("Color:" + aRow.sColor + ";");

                    // Rows alternate starting with clsItem, since sClass starts empty. For
                    // example, three rows get clsItem, clsItem1, clsItem. bNoLineColorChange keeps
                    // clsItem for all rows.
                    if (Operators.CompareString(sClass, "clsItem", false) == 0 && !bNoLineColorChange)
                        sClass = "clsItem1";
                    else
                    {
                        sClass = "clsItem";
                    }

                    //Selected rows and cells
                    if (aRow.bSelected)
                        sBGClass = "clsItemSel";
                    else
                    {
                        // Unselected rows use the alternating class; selected rows use clsItemSel
                        // instead.
                        sBGClass = sClass;
                    }

                    // Context für Zeile kann von außen überschrieben werden
                    if (!string.IsNullOrEmpty(aRow.sContextMenu))
                        sRowContextMenu = aRow.sContextMenu;
                    else
                    {
                        // The list's menu applies unless the row names its own.
                        sRowContextMenu = this.sContextMenu;
                    }

                    // The handler passes list ID, menu names and row ID, and stops the browser's
                    // own menu and event bubbling.
                    if (!string.IsNullOrEmpty(sRowContextMenu) && !this.bPrintMode)
                        sRowContextMenu = " oncontextmenu=' wfListViewContextMenuMulti(\"" + sID + "\",\"" + sRowContextMenu + "\",\"" + sContextMenuMulti + "\",\"" + aRow.sID + "\");  event.cancelBubble=true;return(false);'";

                    // sContextHTML collects the row's drag-and-drop attributes; it is reset for
                    // each row.
                    sContextHTML = "";

                    // Drag sources get start and mouse-down handlers. Browsers other than IE also
                    // get WebKit drag CSS, while IE at UI version 60 or higher gets
                    // draggable="true".
                    if (this.bDragDropSource)
                    {
                        sContextHTML = sContextHTML + (" ondragstart='wfListViewDragStart(\"" + this.sID + "\",\"" + aRow.sID + "\");'");
                        sContextHTML = sContextHTML + " onmousedown='wfListViewMouseDown(\"" + this.sID + "\",\"" + aRow.sID + "\");'";

                        // sRow is still bare CSS at this point; it is wrapped into a style
                        // attribute further down.
                        if (!bIsIEAny)
                            sRow += ";-webkit-user-drag: element; -webkit-user-select:none;";
                        else if (mlUIVersion >= 60)
                            sContextHTML += " draggable=\"true\" ";
                    }

                    // Per-row drop targets pass their own row ID to the drag handlers.
                    if (this.bDragDropTargetItem)
                    {
                        sContextHTML = sContextHTML + (" ondragenter='wfListViewDragEnter(\"" + this.sID + "\",\"" + aRow.sID + "\");'");
                        sContextHTML = sContextHTML + (" ondragover='wfListViewDragOver(\"" + this.sID + "\",\"" + aRow.sID + "\");'");
                        sContextHTML = sContextHTML + (" ondrop='wfListViewDrop(\"" + this.sID + "\",\"" + aRow.sID + "\");'");
                    }

                    // A separator line above the row: in print one grey cell per visible column,
                    // otherwise a single spanning cell.
                    if (aRow.bLineTop)
                    {
                        if (bPrintMode)
                        {
                            oRet.bAppend("<TR height=1px>");
                            // In print, one 1px cell is written for each visible column.
                            int lCountSetting = oCols.lCountVisible;

                            var loopTo5 = lCountSetting;
                            for (j = 1; j <= loopTo5; j++)
                            {
                                oRet.bAppend("<TD style=\"Background-Color:#b7b7b7;height:1px;\" >");
                                oRet.bAppend("</TD>");
                            }
                            oRet.bAppend("</TR>");
                        }
                        else
                        {
                            // Outside print, a single 1px cell spans all visible columns.
                            oRet.bAppend("<TR height=1px><TD COLSPAN=" + oCols.lCountVisible + " style=\"Background-Color:#b7b7b7;height:1px;\">");
                            oRet.bAppend("</TD></TR>");
                        }
                    }
                    // Click handlers are rebuilt for every row.
                    sTdOnClick = "";
                    sBtnOnClick = "";
                    // Clicking the row calls wfListViewClick. For browsers other than IE the same
                    // call is also prefixed to button handlers.
                    if (bSelectable == true)
                    {
                        sTdOnClick = " onclick='wfListViewClick(\"" + sID + "\",\"" + aRow.sID + "\");'";
                        if (!bIsIEAny)
                            sBtnOnClick = "wfListViewClick(\"" + sID + "\",\"" + aRow.sID + "\");"; // Wird im Button-Event mitgegeben
                    }
                    // Printed rows are never clickable.
                    if (bPrintMode)
                        sTdOnClick = "";
                    // Non-empty row CSS is wrapped into a style attribute.
                    if (!string.IsNullOrEmpty(sRow))
                        sRow = " style=\"" + sRow + "\" ";

                    // The first TR of a row carries wfSubItem 0 and wfBGClass, the unselected
                    // class the client can restore after deselection.
                    oRet.bAppend("<TR class='" + sBGClass + "' id='trItem_" + sID + "' " + sRow + " wfItemID='" + aRow.sID + "' wfSubItem='0' wfBGClass='" + sClass + "'  wfUserData=\"" + StringFunctions.Replace(aRow.sUserData, "\"", "&quot;", true) + "\" " + sTdOnClick + " ondblclick='wfListViewDblClick(\"" + sID + "\",\"" + aRow.sID + "\");'" + sRowContextMenu + sContextHTML + " onselectstart='return false;'>");

                    // Cell IDs tdListField_ are numbered afresh for each row.
                    lTdId = 0;
                    // Each layout line of the row becomes its own TR.
                    int lMultiRows = oCols.lLineCount() - 1;

                    var loopTo6 = lMultiRows;
                    for (int lMultiRow = 0; lMultiRow <= loopTo6; lMultiRow++)
                    {

                        // Follow-up lines repeat the row attributes with wfSubItem -1; here the
                        // user data is written without quote escaping.
                        if (lMultiRow > 0)
                        {
                            if (bSelectable == true)
                                sTdOnClick = " onclick='wfListViewClick(\"" + sID + "\",\"" + aRow.sID + "\");'";
                            else
                            {
                                sTdOnClick = "";
                            }
                            // The follow-up TR shares the row's class, ID attributes and handlers.
                            oRet.bAppend("<TR class='" + sBGClass + "' id='trItem_" + sID + "' " + sRow + " wfItemID='" + aRow.sID + "' wfSubItem='-1' height='*'  wfBGClass='" + sClass + "'  wfUserData='" + aRow.sUserData + "'" + sTdOnClick + " ondblclick='wfListViewDblClick(\"" + sID + "\",\"" + aRow.sID + "\");'" + sRowContextMenu + sContextHTML + " onselectstart='return false;' ");
                            oRet.bAppend(">");
                        }

                        var loopTo7 = oCols.lCount - 1;
                        // Cells are emitted in display order via glGetCol.
                        for (ii = 0; ii <= loopTo7; ii++)
                        {
                            // j is the column index used for all per-cell lookups.
                            j = glGetCol(ii);
                            oACol = oCols[j];

                            // Visible columns of the current line get a full cell; hidden input
                            // columns are handled in the else branch.
                            if (!oACol.bHidden && oACol.lLine == lMultiRow)
                            {
                                // hier nur die aktuelle Zeile
                                sStyle = "";
                                sUserStyle = "";

                                // A cell colour overrides the row colour; the cell text colour
                                // falls back to the row text colour.
                                if (!string.IsNullOrEmpty(aRow.get_sBGColorCell(j)))
                                    sUserStyle = "Background-Color:" + aRow.get_sBGColorCell(j) + ";";

                                if (!string.IsNullOrEmpty(aRow.get_sColorCell(j)))
                                    sUserStyle = sUserStyle + ("Color:" + aRow.get_sColorCell(j) + ";");
                                else if (!string.IsNullOrEmpty(aRow.sColor))
                                    sUserStyle = sUserStyle + ("Color:" + aRow.sColor + ";");

                                // Die Daten der Zeile haben Vorrang, sonst wird die Spalte genommen
                                if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignEmpty)
                                {
                                    // Row-level alignment takes precedence over the column's
                                    // alignment.
                                    if (oACol.lAlign == wfEnumAligns.wfAlignCenter)
                                    {
                                        saHeadAlignStyles[j] = "text-align:center;";
                                        if (bTabletMode)
                                            saHeadStyles[j] = "align=\"center\" ";
                                    }
                                    else if (oACol.lAlign == wfEnumAligns.wfAlignRight)
                                    {
                                        saHeadAlignStyles[j] = "text-align:right;";
                                        if (bTabletMode)
                                            saHeadStyles[j] = "align=\"right\" ";
                                    }
                                }
                                else
                                {
                                    // The cell has its own alignment.
                                    if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignCenter)
                                    {
                                        saHeadAlignStyles[j] = "text-align:center;";
                                        if (bTabletMode)
                                            saHeadStyles[j] = "align=\"center\" ";
                                    }
                                    else if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignRight)
                                    {
                                        saHeadAlignStyles[j] = "text-align:right;";
                                        if (bTabletMode)
                                            saHeadStyles[j] = "align=\"right\" ";
                                    }
                                }
                                // Tablet align attribute and vertical centring open the cell.
                                oRet.bAppend("<TD " + saHeadStyles[j] + " valign='center' ");
                                // Spanning cells get COLSPAN and no numbered ID, as in the header.
                                if (oCols[j].lColSpan > 1)
                                    oRet.bAppend(" COLSPAN=" + oACol.lColSpan);
                                else
                                {
                                    // Only single cells are numbered, so indices match the
                                    // header's tdListHead_ numbering.
                                    oRet.bAppend(" id=\"tdListField_" + sID + "_" + lTdId + "\" ");

                                    lTdId = lTdId + 1;
                                }

                                // The alignment CSS is added to the cell's style.
                                sUserStyle = sUserStyle + saHeadAlignStyles[j];
                                oRet.bAppend(" wfColID='" + oCols[j].sID + "'");
                                // A row cell can set its own control type; wfColTypeDefault falls
                                // back to the column's type.
                                lColType = aRow.get_lColType(j);
                                if (lColType == wfEnumAspListViewColTypes.wfColTypeDefault)
                                    lColType = oACol.lType;
                                // Bold, italic, underline and font size apply only to text cells;
                                // cell values beat row values.
                                if (lColType == wfEnumAspListViewColTypes.wfColTypeText)
                                {
                                    // Cell or row bold makes the text bold.
                                    if (aRow.get_bBold(j) | aRow.bRowBold)
                                        sUserStyle = sUserStyle + "font-weight:bold;";

                                    if (aRow.get_bItalic(j) | aRow.bRowItalic)
                                        sUserStyle = sUserStyle + "font-style:italic;";

                                    // Underline is set per cell only.
                                    if (aRow.get_bUnderline(j))
                                        sUserStyle = sUserStyle + "text-decoration:underline;";

                                    // A cell font size wins over the row's font size.
                                    if (!string.IsNullOrEmpty(aRow.get_sFontSize(j)))
                                        sUserStyle = sUserStyle + ("font-size:" + aRow.get_sFontSize(j) + ";");
                                    else if (!string.IsNullOrEmpty(aRow.sRowFontSize))
                                        sUserStyle = sUserStyle + ("font-size:" + aRow.sRowFontSize + ";");
                                }

                                // Vertical alignment comes from the cell, then the column, and
                                // defaults to middle.
                                if (!string.IsNullOrEmpty(aRow.get_sVerticalAlign(j)))
                                    sUserStyle = sUserStyle + ("vertical-align:" + aRow.get_sVerticalAlign(j) + ";");
                                else if (!string.IsNullOrEmpty(oACol.sVerticalAlign))
                                    sUserStyle = sUserStyle + ("vertical-align:" + oACol.sVerticalAlign + ";");
                                else
                                {
                                    sUserStyle += "vertical-align:middle;";
                                }

                                // Top and bottom padding come from the cell, then the column, then
                                // the list-wide default; left and right padding have no list
                                // default.
                                if (!string.IsNullOrEmpty(aRow.get_sPaddingTop(j)))
                                    sUserStyle = sUserStyle + ("padding-top:" + aRow.get_sPaddingTop(j) + ";");
                                else if (!string.IsNullOrEmpty(oACol.sPaddingTop))
                                    sUserStyle = sUserStyle + ("padding-top:" + oACol.sPaddingTop + ";");
                                else if (!string.IsNullOrEmpty(sOut))
                                    sUserStyle += sOut;
                                // Bottom padding follows the same order as top padding.
                                if (!string.IsNullOrEmpty(aRow.get_sPaddingBottom(j)))
                                    sUserStyle = sUserStyle + ("padding-bottom:" + aRow.get_sPaddingBottom(j) + ";");
                                else if (!string.IsNullOrEmpty(oACol.sPaddingBottom))
                                    sUserStyle = sUserStyle + ("padding-bottom:" + oACol.sPaddingBottom + ";");
                                else if (!string.IsNullOrEmpty(sOut2))
                                    sUserStyle += sOut2;
                                // Left padding has only cell and column sources.
                                if (!string.IsNullOrEmpty(aRow.get_sPaddingLeft(j)))
                                    sUserStyle = sUserStyle + ("padding-left:" + aRow.get_sPaddingLeft(j) + ";");
                                else if (!string.IsNullOrEmpty(oACol.sPaddingLeft))
                                    sUserStyle = sUserStyle + ("padding-left:" + oACol.sPaddingLeft + ";");
                                if (!string.IsNullOrEmpty(aRow.get_sPaddingRight(j)))
                                    sUserStyle = sUserStyle + ("padding-right:" + aRow.get_sPaddingRight(j) + ";");
                                else if (!string.IsNullOrEmpty(oACol.sPaddingRight))
                                    sUserStyle = sUserStyle + ("padding-right:" + oACol.sPaddingRight + ";");

                                // Extra TD style from the cell replaces the column's extra style
                                // rather than adding to it.
                                if (aRow.get_sAddTDStyle(j).bIsNotNullOrEmpty())
                                    sUserStyle += aRow.get_sAddTDStyle(j);
                                else
                                {
                                    sUserStyle += oCols[j].sAddTDStyle;
                                }
                                // Non-empty style text is wrapped into the cell's style attribute.
                                if (Operators.CompareString(sUserStyle, "", false) != 0)
                                    sStyle = " style=\"" + sUserStyle + "\" ";
                                oRet.bAppend(sStyle);

                                // The tooltip comes from the cell, then the column, then, for
                                // clipped columns, the cell's own value so that cut-off text can
                                // be read.
                                sTitle = aRow.get_sTranslatedTooltip(j);
                                if (Operators.CompareString(sTitle, "", false) == 0)
                                    sTitle = oACol.sTranslatedToolTip;
                                // Clipped cells fall back to their full value as the tooltip.
                                if (Operators.CompareString(sTitle, "", false) == 0 && oACol.bClip)
                                    sTitle = aRow.get_sValue(j);

                                // The marker "$EMPTY$" suppresses the tooltip entirely.
                                if (Operators.CompareString(sTitle, "$EMPTY$", false) == 0)
                                    sTitle = "";
                                // Anführungszeichen sind im Title nicht erlaubt
                                sTitle = StringFunctions.gsConvertHTML2Plain(sTitle);
                                // Double quotes become &quot; because the title sits in a
                                // double-quoted attribute.
                                sTitle = StringFunctions.Replace(sTitle, "\"", "&quot;", true);
                                // Only a non-empty title produces the attribute.
                                if (!string.IsNullOrEmpty(sTitle))
                                    oRet.bAppend(" title=\"" + sTitle + "\" ");
                                oRet.bAppend(" >");
                                // Controls default to 100% of the cell when the column gives no
                                // control width.
                                sCtlWidth = BasicFunctions.IIf(Operators.CompareString(oACol.sCtlWidth, "", false) == 0, "100%", oACol.sCtlWidth);
                                sCtlHTML = "";
                                sTabStop = "";

                                // Either the column or the cell can take the control out of the
                                // tab order.
                                if (!oACol.bTabStop || !aRow.get_bTabStop(j))
                                    sTabStop = " TabIndex=\"-1\" wfTabStop=\"0\" ";
                                // Print mode turns inputs into text and passwords into buttons;
                                // buttons then print as a blank.
                                if (bPrintMode)
                                {
                                    if (lColType == wfEnumAspListViewColTypes.wfColTypeInput || lColType == wfEnumAspListViewColTypes.wfColTypeInputNumber)
                                        lColType = wfEnumAspListViewColTypes.wfColTypeText;
                                    else if (lColType == wfEnumAspListViewColTypes.wfColTypePassword)
                                        lColType = wfEnumAspListViewColTypes.wfColTypeButton;
                                }

                                // The resolved type chooses the cell content.
                                switch (lColType)
                                {
                                    case wfEnumAspListViewColTypes.wfColTypeText:

                                        {

                                            // Text cells show the cell value.
                                            sCtlHTML = aRow.get_sValue(j);

                                            // An empty value becomes a single space; the
                                            // leading-space rule below only applies to longer
                                            // values.
                                            if (Operators.CompareString(sCtlHTML, "", false) == 0)
                                                sCtlHTML = " ";

                                            if (Operators.CompareString(sCtlHTML, " " + Conversions.ToString(oACol.bFillEmptyText), false) == 0)
                                                sCtlHTML = "&nbsp;";

                                            // Unless HTML is allowed for the column or for the
                                            // whole list, < and > are escaped.
                                            if (!oACol.bHtml && !bHTML)
                                            {
                                                sCtlHTML = StringFunctions.Replace(sCtlHTML, "<", "&lt;", true);
                                                sCtlHTML = StringFunctions.Replace(sCtlHTML, ">", "&gt;", true);
                                            }
                                            // A leading space would collapse in HTML, so it
                                            // becomes &nbsp;. For example, " 12" becomes
                                            // "&nbsp;12".
                                            if (Operators.CompareString(StringFunctions.Left(sCtlHTML, 1), " ", false) == 0 && StringFunctions.Len(sCtlHTML) > 1)
                                                sCtlHTML = "&nbsp;" + StringFunctions.Mid(sCtlHTML, 2);

                                            // Clipped cells are forced onto one 15px-high line
                                            // with hidden overflow.
                                            if (oACol.bClip)
                                            {
                                                // Ausgabe ist geclippt, wird immer auf eine Zeile gezwungen
                                                if (bPrintMode)
                                                {
                                                    sCtlHTML = "<div id=\"divList_" + sID + "_" + oACol.sID + "\" nowrap style=\"width:100%;height:15px;overflow-x:hidden;overflow-y:hidden;white-space:nowrap;\" >" + sCtlHTML + "</div>";
                                                }
                                                else
                                                {
                                                    // Outside print, IE uses a 10px container width
                                                    // while other browsers use 100%.
                                                    string wdexColor = "100%";
                                                    if (bIsIE)
                                                        wdexColor = "10px";

                                                    // Interactive clipped cells carry both an id and a
                                                    // name.
                                                    sCtlHTML = "<div id=\"divList_" + sID + "_" + oACol.sID + "\" name=\"divList_" + sID + "_" + oACol.sID + "\" nowrap style=\"width:" + wdexColor + ";height:15px;overflow-x:hidden;overflow-y:hidden;white-space:nowrap;\" >" + sCtlHTML + "</div>";
                                                }
                                            }

                                            // bNoBr wraps non-empty content in nobr to prevent
                                            // wrapping.
                                            if ((oACol.bNoBr == true) && (Operators.CompareString(sCtlHTML, "", false) != 0))
                                                sCtlHTML = "<nobr>" + sCtlHTML + "</nobr>";
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeImage:
                                        {

                                            sCtlHTML = aRow.get_sValue(j);

                                            // Full http/https URLs stay as they are; values
                                            // containing a slash or backslash get the web root
                                            // prefixed; bare names are taken from
                                            // /images/listview/. For example, "ok.gif" becomes
                                            // sWebPageRoot + "/images/listview/ok.gif".
                                            if (Operators.CompareString(StringFunctions.LCase(StringFunctions.Left(sCtlHTML, 5)), "http:", false) == 0 | Operators.CompareString(StringFunctions.LCase(StringFunctions.Left(sCtlHTML, 6)), "https:", false) == 0)
                                            {
                                                // vollständige URL, nichts tun
                                            }
                                            else if (StringFunctions.InStr(-1, sCtlHTML, "/", true) != 0 | StringFunctions.InStr(-1, sCtlHTML, "\\", true) != 0)
                                                sCtlHTML = moClientInfo.sWebPageRoot + sCtlHTML;
                                            else if (Operators.CompareString(sCtlHTML, "", false) != 0)
                                                sCtlHTML = moClientInfo.sWebPageRoot + "/images/listview/" + sCtlHTML;

                                            // An empty value renders no image.
                                            if (Operators.CompareString(sCtlHTML, "", false) != 0)
                                            {
                                                // The column's extra style becomes the image's style
                                                // attribute.
                                                saData = oACol.sAddStyle;
                                                if (saData.bIsNotNullOrEmpty())
                                                    saData = "style=\"" + saData + "\" ";
                                                sCtlHTML = "<IMG " + saData + " src='" + sCtlHTML + "'></IMG>";
                                            }
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeButton:
                                        {

                                            // The cell value is the button label or keyword; empty
                                            // falls back to the column's button image.
                                            sCtlHTML = aRow.get_sValue(j);
                                            if (Operators.CompareString(sCtlHTML, "", false) == 0)
                                                sCtlHTML = oACol.sButtonImage;

                                            // Button size: fixed larger size in tablet mode, the
                                            // clsListViewBtn class at UI version 60 or higher,
                                            // otherwise 15px.
                                            if (bTabletMode)
                                                saData = " style=\"width:40px;height:28px;\" ";
                                            else if (mlUIVersion > 59)
                                                saData = " class=\"clsListViewBtn\" ";
                                            else
                                            {
                                                saData = " style=\"width:15px;height:15px;\" ";
                                            }

                                            // Keywords map to icons: "..." details, "x" delete,
                                            // "!" info, "+"/"right", "-"/"down", "up" and "left"
                                            // chevrons. Labels starting with "image_" or "image2_"
                                            // load that file from /images/listview/.
                                            if (Operators.CompareString(sCtlHTML, "...", false) == 0)
                                            {
                                                if (bTabletMode)
                                                    sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/cmddetails.gif'></IMG>";
                                                else
                                                {
                                                    sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/details-square.svg'></IMG>";
                                                }
                                            }
                                            else if (Operators.CompareString(sCtlHTML, "x", false) == 0)
                                            {
                                                if (bTabletMode)
                                                    sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/cmddelete.gif'></IMG>";
                                                else
                                                {
                                                    sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/x-square.svg'></IMG>";
                                                }
                                            }
                                            else if (Operators.CompareString(sCtlHTML, "!", false) == 0)
                                                sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/info-square.svg'></IMG>";
                                            else if (Operators.CompareString(sCtlHTML, "+", false) == 0 | Operators.CompareString(sCtlHTML, "right", false) == 0)
                                                sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/chevron-right.svg' style='filter: invert(0.9)'></IMG>";
                                            else if (Operators.CompareString(sCtlHTML, "-", false) == 0 | Operators.CompareString(sCtlHTML, "down", false) == 0)
                                                sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/chevron-down.svg' style='filter: invert(0.9)'></IMG>";
                                            else if (Operators.CompareString(sCtlHTML, "up", false) == 0)
                                                sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/chevron-up.svg' style='filter: invert(0.9)'></IMG>";
                                            else if (Operators.CompareString(sCtlHTML, "left", false) == 0)
                                                sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/chevron-left.svg' style='filter: invert(0.9)'></IMG>";
                                            else if (Operators.CompareString(StringFunctions.LCase(StringFunctions.Left(sCtlHTML, 6)), "image_", false) == 0)
                                                sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/" + sCtlHTML + "'></IMG>";
                                            else if (Operators.CompareString(StringFunctions.LCase(StringFunctions.Left(sCtlHTML, 7)), "image2_", false) == 0)
                                            {
                                                if (bTabletMode == false)
                                                    saData = " style=\"width:18px;height:18px;padding:0px;\" ";
                                                sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/" + sCtlHTML + "'></IMG>";
                                            }
                                            else
                                            {
                                                // Any other label is shown as text, at the control
                                                // width and the column height or 18px.
                                                if (Operators.CompareString(oACol.sCtlHeight, "", false) != 0)
                                                    saData = " style=\"width:" + sCtlWidth + ";height:" + oACol.sCtlHeight + ";\" ";
                                                else
                                                {
                                                    saData = " style=\"width:" + sCtlWidth + ";height:18px;padding:0px;\" ";
                                                }
                                                // bSmallButton also adds the compact class at UI
                                                // version 60 or higher.
                                                if (oACol.bSmallButton && mlUIVersion > 59)
                                                    saData += " class=\"clsListViewBtn\" ";
                                            }
                                            // The row, the cell or the column can disable the
                                            // button; wfDisabled marks it for the client.
                                            if (aRow.bRowDisabled || aRow.get_bDisabled(j) || oACol.bDisabled)
                                                saData += " DISABLED wfDisabled=\"true\" ";

                                            // onclick first runs the row click (for browsers other
                                            // than IE), then wfListViewBtnClick with list, column
                                            // and row IDs, and returns false so no form is
                                            // submitted.
                                            sCtlHTML = "<button id=\"cmdList_" + sID + "_" + oACol.sID + "\" " + saData + sTabStop + "onclick='" + sBtnOnClick + "wfListViewBtnClick(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\");return false;' >" + sCtlHTML + "</button>";
                                            // Printed output shows no button.
                                            if (bPrintMode)
                                                sCtlHTML = "&nbsp;";
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeCheckBox:
                                        {
                                            // Checkbox state comes from the cell value.
                                            sCheckBoxChecked = aRow.get_sValue(j);
                                            // "0" and "False" mean unchecked; any other non-empty
                                            // value means checked. For example, "-1" and "1" both
                                            // check the box.
                                            if (Operators.CompareString(sCheckBoxChecked, "0", false) == 0 | Operators.CompareString(sCheckBoxChecked, "False", false) == 0)
                                                sCheckBoxChecked = "";
                                            if (Operators.CompareString(sCheckBoxChecked, "", false) != 0)
                                                sCheckBoxChecked = " CHECKED ";

                                            // Disabled sources are the same as for buttons; print
                                            // also disables the box without the wfDisabled marker.
                                            if (aRow.bRowDisabled == true || aRow.get_bDisabled(j) == true || oACol.bDisabled == true)
                                                sCheckBoxChecked += " DISABLED  wfDisabled=\"true\" ";
                                            else if (bPrintMode)
                                                sCheckBoxChecked += " DISABLED ";

                                            // Click and blur report list, column and row IDs to
                                            // the client.
                                            sCtlHTML = "<input type=\"checkbox\"" + " id=\"chkList_" + sID + "_" + oACol.sID + "\" " + sCheckBoxChecked + " onclick='wfListViewChkClick(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\")'" + sTabStop + " onblur='wfListViewChkOnBlur(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\")' ></input>";
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeInput:
                                    case wfEnumAspListViewColTypes.wfColTypePassword:
                                    case wfEnumAspListViewColTypes.wfColTypeInputNumber:
                                        {

                                            // Input, password and number cells render an input
                                            // whose value is the cell value.
                                            sCtlHTML = aRow.get_sValue(j);

                                            // Anführungszeichen im Wert maskieren, damit das Attribut nicht bricht
                                            sCtlHTML = StringFunctions.Replace(sCtlHTML, "\"", "&quot;", true);
                                            // Alignment for the input follows the cell first, then
                                            // the column, matching the cell's own alignment rule.
                                            sAlignStyle = "";
                                            if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignEmpty)
                                            {
                                                if (oACol.lAlign == wfEnumAligns.wfAlignCenter)
                                                    sAlignStyle = "text-align:center";
                                                else if (oACol.lAlign == wfEnumAligns.wfAlignRight)
                                                    sAlignStyle = "text-align:right";
                                            }
                                            else
                                            {
                                                if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignCenter)
                                                    sAlignStyle = "text-align:center";
                                                else if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignRight)
                                                    sAlignStyle = "text-align:right";
                                            }

                                            // A "*" column without an explicit control width gets
                                            // a full-width input.
                                            if (Operators.CompareString(oACol.sWidth, "*", false) == 0 && Operators.CompareString(oACol.sCtlWidth, "", false) == 0)
                                                sCtlWidth = "100%";
                                            // Clipped fixed-width columns size the input to the
                                            // column width.
                                            if (oACol.bClip && Operators.CompareString(oACol.sWidth, "*", false) != 0 && Operators.CompareString(oACol.sCtlWidth, "", false) == 0)
                                                sCtlWidth = oACol.sWidth;

                                            // The style attribute is left open for the additions
                                            // below and closed after the cell's extra style.
                                            sStyle = " style=\"width:" + sCtlWidth + ";" + sAlignStyle + ";";

                                            // Cell colour beats row colour for the input text.
                                            if (Operators.CompareString(aRow.get_sColorCell(j), "", false) != 0)
                                                sStyle = sStyle + ("Color:" + aRow.get_sColorCell(j) + ";");
                                            else if (Operators.CompareString(aRow.sColor, "", false) != 0)
                                                sStyle = sStyle + ("Color:" + aRow.sColor + ";");
                                            // The column's control height applies to the input.
                                            if (Operators.CompareString(oACol.sCtlHeight, "", false) != 0)
                                                sStyle = sStyle + ("height:" + oACol.sCtlHeight + ";");

                                            if (aRow.get_bBold(j) | aRow.bRowBold)
                                                sStyle = sStyle + "font-weight:bold;";

                                            if (Operators.CompareString(aRow.get_sFontSize(j), "", false) != 0)
                                                sStyle = sStyle + ("font-size:" + aRow.get_sFontSize(j) + ";");
                                            else if (Operators.CompareString(aRow.sRowFontSize, "", false) != 0)
                                                sStyle = sStyle + ("font-size:" + aRow.sRowFontSize + ";");

                                            // The cell's extra style is appended last, so it can
                                            // override earlier declarations.
                                            sStyle += aRow.get_sAddStyle(j);
                                            sStyle += "\" ";

                                            // DISABLED and wfDisabled are written after the style
                                            // attribute is closed.
                                            if (aRow.bRowDisabled == true || aRow.get_bDisabled(j) == true || oACol.bDisabled == true)
                                                sStyle += " DISABLED  wfDisabled=\"true\" ";


                                            // A non-zero column MaxLength becomes MAXLENGTH.
                                            if (oACol.lMaxLength != 0)
                                                sStyle = sStyle + " MAXLENGTH=\"" + oACol.lMaxLength + "\" ";

                                            // Only the password type sets a type attribute; other
                                            // inputs use the browser default.
                                            string sType = " ";
                                            if (lColType == wfEnumAspListViewColTypes.wfColTypePassword)
                                                sType = " type=\"password\" ";

                                            // Spellcheck is emitted only when the column asks for
                                            // it.
                                            string sSpell = "";
                                            if (oACol.bSpellcheck)
                                                sSpell = "Spellcheck=true";


                                            // disDS and enDS switch row dragging off while the
                                            // input has focus and back on when it loses focus.
                                            string disDS = "";
                                            string enDS = "";
                                            // These scripts are only needed for draggable rows in
                                            // browsers other than IE, where WebKit dragging is set
                                            // on the row.
                                            if (bDragDropSource && !bIsIEAny)
                                            {
                                                disDS = "this.parentElement.parentElement.style.webkitUserDrag=\"none\";";
                                                enDS = "this.parentElement.parentElement.style.webkitUserDrag=\"element\";";
                                            }

                                            // The same control ID pattern is used for every row of
                                            // the column.
                                            tId = "txtList_" + sID + "_" + oACol.sID;

                                            // Change, focus and blur notify the client with list,
                                            // column and row IDs; selection inside the input is
                                            // allowed again.
                                            sCtlHTML = "<input " + sType + " id=\"" + tId + "\" " + sSpell + " value=\"" + sCtlHTML + "\" " +
                                                " onchange='wfListViewInputChange(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\", this)'" + sStyle + sTabStop +
                                                " onfocus='" + disDS + "wfListViewInputOnFocus(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\")'" +
                                                " onblur='" + enDS + "wfListViewInputOnBlur(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\")'" +
                                                " onselectstart='event.cancelBubble=true;return true;'></input>";

                                            // bCreateInputExt adds a hidden companion input and
                                            // advances the entity counter as well.
                                            if (oACol.bCreateInputExt)
                                            {
                                                sCtlHTML += "<input id=\"" + tId + "Ext\" style=\"display:none\" ></input>";
                                                oACol.lRowIndexEntity += 1;
                                            }
                                            // lRowIndex counts the inputs rendered for this
                                            // column; the entity dialogs receive these counters.
                                            oACol.lRowIndex += 1;

                                            // Zahleneingabe mit Plus/Minus-Schaltflächen im TabletMode
                                            if (lColType == wfEnumAspListViewColTypes.wfColTypeInputNumber && bTabletMode && oACol.bInputButtons)
                                            {
                                                // The step comes from the row cell.
                                                decimal nStep = aRow.get_cStepValue(j);

                                                // For example, a step of 0.5 gives buttons that pass
                                                // -0.5 and 0.5 to wfListViewInputStepBtnClick.
                                                sCtlHTML = "<div style=\"width:100%;display:-webkit-flex;display:flex;\" wfItemID=\"" + aRow.sID + "\">" +
                                                    "    <button style=\"width:25px;\" " +
                                                    "onclick='" + sBtnOnClick + "wfListViewInputStepBtnClick(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\"," + Str(decimal.Multiply(decimal.MinusOne, nStep)) + ");return false;' >" +
                                                    "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/cmdsub.gif'></IMG></button>" +
                                                    "    <div style=\"-webkit-flex: 1;flex:1;\">" + sCtlHTML + "</div>" +
                                                    "    <button style=\"width:25px;\" " +
                                                    "onclick='" + sBtnOnClick + "wfListViewInputStepBtnClick(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\"," + Str(nStep) + ");return false;' >" +
                                                    "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/cmdadd.gif'></IMG></button>" +
                                                    "</div>";
                                            }

                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeEntityInput:
                                        {
                                            // Description type: cell, then column, then 1.
                                            lEntityDescType = aRow.get_lEntityDescType(j);
                                            if (lEntityDescType == 0)
                                                lEntityDescType = oACol.lEntityDescType;
                                            if (lEntityDescType == 0)
                                                lEntityDescType = 1;

                                            // The value is the entity key, escaped for the
                                            // attribute.
                                            sCtlHTML = aRow.get_sValue(j);

                                            // Anführungszeichen im Wert maskieren, damit das Attribut nicht bricht
                                            sCtlHTML = StringFunctions.Replace(sCtlHTML, "\"", "&quot;", true);
                                            // Entity name and add clause come from the cell,
                                            // falling back to the column.
                                            sEntity = aRow.get_sEntity(j);

                                            if (Operators.CompareString(sEntity, "", false) == 0)
                                                sEntity = oACol.sEntity;

                                            sAddClause = aRow.get_sAddClause(j);
                                            if (Operators.CompareString(sAddClause, "", false) == 0)
                                                sAddClause = oACol.sAddClause;

                                            // The column can exclude its add clause from the
                                            // description lookup while still passing it to the
                                            // client.
                                            string tsAddClause = sAddClause;
                                            if (oACol.bIgnoreAddClauseOnEntityDesc)
                                                tsAddClause = "";


                                            // The description shown in the visible input is looked
                                            // up on the server.
                                            sEntityDesc = Entities.gsGetEntityDesc(moClientInfo, sEntity, sCtlHTML, lEntityDescType, 0, tsAddClause);
                                            // For type 3 a description that is only "," counts as
                                            // empty.
                                            if (lEntityDescType == 3 & Operators.CompareString(sEntityDesc, ",", false) == 0)
                                                sEntityDesc = "";
                                            // Quotes in the description are escaped for the value
                                            // attribute.
                                            sEntityDesc = StringFunctions.Replace(sEntityDesc, "\"", "&quot;", true);
                                            sAlignStyle = "";

                                            if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignEmpty)
                                            {
                                                if (oACol.lAlign == wfEnumAligns.wfAlignCenter)
                                                    sAlignStyle = "text-align:center";
                                                else if (oACol.lAlign == wfEnumAligns.wfAlignRight)
                                                    sAlignStyle = "text-align:right";
                                            }
                                            else
                                            {
                                                if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignCenter)
                                                    sAlignStyle = "text-align:center";
                                                else if (aRow.get_lAlign(j) == wfEnumAligns.wfAlignRight)
                                                    sAlignStyle = "text-align:right";
                                            }

                                            // A "*" column without an explicit control width gets
                                            // a full-width entity input.
                                            if (Operators.CompareString(oACol.sWidth, "*", false) == 0 && Operators.CompareString(oACol.sCtlWidth, "", false) == 0)
                                                sCtlWidth = "100%";
                                            sStyle = " style=\"width:" + sCtlWidth + ";" + sAlignStyle + ";";

                                            if (Operators.CompareString(aRow.get_sColorCell(j), "", false) != 0)
                                                sStyle = sStyle + ("Color:" + aRow.get_sColorCell(j) + ";");
                                            else if (Operators.CompareString(aRow.sColor, "", false) != 0)
                                                sStyle = sStyle + ("Color:" + aRow.sColor + ";");

                                            // The column's control height is appended to the
                                            // entity input style.
                                            if (Operators.CompareString(oACol.sCtlHeight, "", false) != 0)
                                                sStyle = sStyle + (";height:" + oACol.sCtlHeight);

                                            if (Operators.CompareString(aRow.get_sFontSize(j), "", false) != 0)
                                                sStyle = sStyle + ("font-size:" + aRow.get_sFontSize(j) + ";");
                                            else if (Operators.CompareString(aRow.sRowFontSize, "", false) != 0)
                                                sStyle = sStyle + ("font-size:" + aRow.sRowFontSize + ";");

                                            sStyle += "\" ";

                                            if (aRow.bRowDisabled == true || aRow.get_bDisabled(j) == true || oACol.bDisabled == true)
                                                sStyle += " DISABLED  wfDisabled=\"true\" ";

                                            // tId names the hidden key input; the visible
                                            // description input uses tId + "Ext".
                                            tId = "txtList_" + sID + "_" + oACol.sID;

                                            // Interactively, a hidden input keeps the key (value
                                            // and wfValue) and a visible Ext input shows the
                                            // description; print shows the description only.
                                            if (!bPrintMode)
                                            {
                                                // wfValue keeps the key alongside value on the
                                                // hidden input.
                                                sCtlHTML = "<input type=\"hidden\" id=\"" + tId + "\" value=\"" + sCtlHTML + "\" wfValue=\"" + sCtlHTML + "\" ";
                                                if (Operators.CompareString(sAddClause, "", false) != 0)
                                                    sCtlHTML = sCtlHTML + (" wfAddClause=\"" + sAddClause + "\" ");
                                                // User filter: cell first, then column; written as
                                                // wfUserFilter when set.
                                                sEntityUserFilter = aRow.get_sUserFilter(j);
                                                if (Operators.CompareString(sEntityUserFilter, "", false) == 0)
                                                    sEntityUserFilter = oACol.sUserFilter;
                                                if (Operators.CompareString(sEntityUserFilter, "", false) != 0)
                                                    sCtlHTML = sCtlHTML + (" wfUserFilter=\"" + sEntityUserFilter + "\" ");

                                                // IE below UI version 60 runs the entity change
                                                // script directly in onpropertychange. Other
                                                // browsers get the list, column and row IDs in
                                                // onpropertychangeLV.
                                                if (bIsIEAny == true && lUIVersion < 60)
                                                {
                                                    sCtlHTML = sCtlHTML + "onpropertychange=\"gbSysShowDlgEntityIndex2('" + sEntity + "', '" + tId + "'," + Conversions.ToString(oACol.lRowIndex) + "," + Conversions.ToString(oACol.lRowIndexEntity) + ");wfListViewEntityInputChange('" + sID + "','" + oACol.sID + "','" + aRow.sID + "', this); \" ></input>";
                                                }
                                                else
                                                {
                                                    // The dialog index call receives the two row
                                                    // counters of this column.
                                                    sCtlHTML += "onpropertychange=\"gbSysShowDlgEntityIndex2('" + sEntity + "', '" + tId + "'," + Conversions.ToString(oACol.lRowIndex) + "," + Conversions.ToString(oACol.lRowIndexEntity) + ")\" ";
                                                    sCtlHTML += "onpropertychangeLV=\"" + sID + ";" + oACol.sID + ";" + aRow.sID + "\" >";
                                                    sCtlHTML += "</input>";
                                                }
                                                // Editing the description calls
                                                // gbSysSearchDlgControlInt with the entity, the
                                                // hidden input's ID and the counters.
                                                sCtlHTML = sCtlHTML + ("<input id=\"" + tId + "Ext\" value=\"" + sEntityDesc + "\"  onchange='" + "gbSysSearchDlgControlInt(\"" + sEntity + "\", \"" + tId + "\",false," + Conversions.ToString(oACol.lRowIndex) + "," + Conversions.ToString(oACol.lRowIndexEntity) + ");'" + sStyle + sTabStop + " onfocus='" + "wfListViewInputOnFocus(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\")'" + " onselectstart='event.cancelBubble=true;return true;'></input>");
                                            }
                                            else
                                            {
                                                // Printed entity cells show the description text
                                                // only.
                                                sCtlHTML = sEntityDesc;
                                            }
                                            // Both counters advance once per entity cell.
                                            oACol.lRowIndex += 1;
                                            oACol.lRowIndexEntity += 1;
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeOptionButton:
                                        {
                                            // The context menu name comes from the cell, falling
                                            // back to the column.
                                            if (Operators.CompareString(aRow.get_sContextMenuName(j), "", false) != 0)
                                                sCtxMenuName = aRow.get_sContextMenuName(j);
                                            else
                                            {
                                                sCtxMenuName = oACol.sContextMenuName;
                                            }
                                            // Entity context menus get an info icon button whose
                                            // menu is tied to a linked entity column or, without a
                                            // link, to the cell value.
                                            if (oACol.bEntityContextMenu | aRow.get_bEntityContextMenu(j))
                                            {
                                                if (bTabletMode)
                                                    saData = " style=\"width:40px;height:28px;\" ";
                                                else if (mlUIVersion > 59)
                                                    saData = " class=\"clsListViewBtn\" style=\"border:0px;\" ";
                                                else
                                                {
                                                    saData = " style=\"width:15px;height:15px;border:0px;\" ";
                                                }

                                                if (aRow.bRowDisabled == true || aRow.get_bDisabled(j) == true || oACol.bDisabled == true)
                                                    saData += " DISABLED  wfDisabled=\"true\" ";

                                                // The info icon is the button content in both entity
                                                // variants.
                                                sCtlHTML = "<IMG style='width:16px;height:16px;'  src='" + moClientInfo.sWebPageRoot + "/images/button/info-square.svg'></IMG>";

                                                // The linked column name comes from the cell,
                                                // falling back to the column.
                                                string sEntityCtl = aRow.get_sLinkCol(j);
                                                if (Operators.CompareString(sEntityCtl, "", false) == 0)
                                                    sEntityCtl = oACol.sLinkCol;

                                                // A linked column supplies the entity and the row
                                                // index of its input, so the menu acts on the entity
                                                // shown there.
                                                if (Operators.CompareString(sEntityCtl, "", false) != 0)
                                                {
                                                    // The default index is this column's own row
                                                    // counter.
                                                    int lLinkRowIndex = oACol.lRowIndex;
                                                    // An unknown linked column is only logged; the
                                                    // button is still written with the unresolved
                                                    // values.
                                                    int iIndex = moCols.lCol(sEntityCtl);
                                                    if (iIndex < 0)
                                                        moClientInfo.LogSysEvent("ListView: sLinkCol " + sEntityCtl + " not found");
                                                    else
                                                    {
                                                        // Entität vom verknüpften Feld holen
                                                        sEntity = aRow.get_sEntity(iIndex);

                                                        if (Operators.CompareString(sEntity, "", false) == 0)
                                                            sEntity = moCols[iIndex].sEntity;
                                                        // If the linked column also writes an Ext input, its
                                                        // counter has already advanced, so 1 is subtracted
                                                        // to point at this row.
                                                        if (oCols[iIndex].bCreateInputExt)
                                                            lLinkRowIndex = moCols[iIndex].lRowIndex - 1;
                                                    }
                                                    string sItemID = aRow.sID;

                                                    // wfListViewOpenEntityContextMenu receives list,
                                                    // row, menu name, linked column, row index and
                                                    // entity.
                                                    sCtlHTML = "<button id=\"cmdList_" + sID + "_" + oACol.sID + "\" " + saData + sTabStop + "onclick='" + sBtnOnClick + "wfListViewOpenEntityContextMenu(\"" + sID + "\",\"" + sItemID + "\",\"" + sCtxMenuName + "\",\"" + sEntityCtl + "\",\"" + lLinkRowIndex + "\",\"" + sEntity + "\");return false;' >" + sCtlHTML + "</button>";

                                                    oACol.lRowIndex += 1;
                                                }
                                                else
                                                {
                                                    // Without a link the menu is opened with the cell
                                                    // value.
                                                    sCtlHTML = "<button id=\"cmdList_" + sID + "_" + oACol.sID + "\" " + saData + sTabStop + "onclick='" + sBtnOnClick + "mOpenContextMenu" + sCtxMenuName + "(\"" + aRow.get_sValue(j) + "\");return false;' >" + sCtlHTML + "</button>";
                                                    // bNoNull hides the button for an empty value, or
                                                    // for 0 in integer columns.
                                                    if (oACol.bNoNull)
                                                    {
                                                        if (oACol.lDataType == DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger)
                                                        {
                                                            if (glCInt(aRow.get_sValue(j)) == 0)
                                                                sCtlHTML = "&nbsp;";
                                                        }
                                                        else
                                                        {
                                                            if (Operators.CompareString(aRow.get_sValue(j), "", false) == 0)
                                                                sCtlHTML = "&nbsp;";
                                                        }
                                                    }
                                                }

                                            }
                                            else
                                            {
                                                // A plain option button opens the named menu with
                                                // the row ID; its label follows the same keyword
                                                // rules as buttons.
                                                sCtlHTML = aRow.get_sValue(j);
                                                if (bTabletMode)
                                                    saData = " style=\"width:40px;height:28px;\" ";
                                                else if (mlUIVersion > 59)
                                                {
                                                    // At UI version 60 or higher the "!" button is drawn
                                                    // without a border.
                                                    saData = " class=\"clsListViewBtn\" ";
                                                    // Button mit Ausrufezeichen ohne Rahmen
                                                    if (Operators.CompareString(sCtlHTML, "!", false) == 0)
                                                        saData += " style=\"border:0px;\" ";
                                                }
                                                else
                                                {
                                                    saData = " style=\"width:15px;height:15px;border:0px;\" ";
                                                }
                                                if (Operators.CompareString(sCtlHTML, "...", false) == 0)
                                                {
                                                    if (bTabletMode)
                                                        sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/cmddetails.gif'></IMG>";
                                                    else
                                                    {
                                                        sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/details-square.svg'></IMG>";
                                                    }
                                                }
                                                else if (Operators.CompareString(sCtlHTML, "x", false) == 0)
                                                {
                                                    if (bTabletMode)
                                                        sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/cmddelete.gif'></IMG>";
                                                    else
                                                    {
                                                        sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/x-square.svg'></IMG>";
                                                    }
                                                }
                                                else if (Operators.CompareString(sCtlHTML, "!", false) == 0)
                                                    sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/button/info-square.svg'></IMG>";
                                                else if (Operators.CompareString(StringFunctions.LCase(StringFunctions.Left(sCtlHTML, 6)), "image_", false) == 0)
                                                    sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/" + sCtlHTML + "'></IMG>";
                                                else if (Operators.CompareString(StringFunctions.LCase(StringFunctions.Left(sCtlHTML, 7)), "image2_", false) == 0)
                                                {
                                                    saData = " style=\"width:18px;height:18px;\" ";
                                                    sCtlHTML = "<IMG src='" + moClientInfo.sWebPageRoot + "/images/listview/" + sCtlHTML + "'></IMG>";
                                                }
                                                else
                                                {
                                                    saData = " style=\"width:" + sCtlWidth + ";height:18px;\" ";
                                                }
                                                if (aRow.bRowDisabled || aRow.get_bDisabled(j) || oACol.bDisabled)
                                                    saData += " DISABLED ";

                                                // Clicking opens mOpenContextMenu plus the menu
                                                // name, passing the row ID.
                                                sCtlHTML = "<button id=\"cmdList_" + sID + "_" + oACol.sID + "\" " + saData + sTabStop + "onclick='" + sBtnOnClick + "mOpenContextMenu" + sCtxMenuName + "(\"" + aRow.sID + "\");return false;' >" + sCtlHTML + "</button>";
                                            }
                                            // Option buttons print as a blank.
                                            if (bPrintMode)
                                                sCtlHTML = "&nbsp;";
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeListCombo:
                                        {

                                            sCtlHTML = aRow.get_sValue(j);

                                            {
                                                // The combo's style attribute is built here and
                                                // handed to AspCombo together with the event
                                                // handlers.
                                                sStyle = " style=\"" + "width:" + sCtlWidth + ";";

                                                if (Operators.CompareString(aRow.get_sColorCell(j), "", false) != 0)
                                                    sStyle = sStyle + ("Color:" + aRow.get_sColorCell(j) + ";");
                                                else if (Operators.CompareString(aRow.sColor, "", false) != 0)
                                                    sStyle = sStyle + ("Color:" + aRow.sColor + ";");

                                                sStyle += "\" ";

                                                // Spalten-Tabstop
                                                sStyle += sTabStop;

                                                // Change and focus notify the client with list,
                                                // column and row IDs.
                                                sStyle = sStyle + " onchange='wfListViewCboChange(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\",this)'" + "  onfocus='wfListViewCboOnFocus(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\")'";


                                                // bStopClickEvent keeps a click on the combo from
                                                // reaching the row.
                                                if (oACol.bStopClickEvent)
                                                    sStyle += " onclick='event.stopPropagation();return false;' ";

                                                // Print mode disables the combo.
                                                if (aRow.bRowDisabled == true || aRow.get_bDisabled(j) == true || oACol.bDisabled == true || bPrintMode == true)
                                                    sStyle += " DISABLED  wfDisabled=\"true\" ";

                                                // The cell tooltip computed above becomes the
                                                // combo's title.
                                                if (Operators.CompareString(sTitle, "", false) != 0)
                                                    sStyle = sStyle + (" title=\"" + sTitle + "\" ");

                                                {
                                                    // Combo data and source come from the cell, falling
                                                    // back to the column.
                                                    sOrigAddClause = aRow.get_sComboData(j);
                                                    if (Operators.CompareString(sOrigAddClause, "", false) == 0)
                                                        sOrigAddClause = oACol.sComboData;
                                                    sSourceRecords = aRow.get_sComboSrc(j);
                                                    if (Operators.CompareString(sSourceRecords, "", false) == 0)
                                                        sSourceRecords = oACol.sComboSrc;

                                                    // AspCombo writes the combo with ID cboList_ plus
                                                    // list and column, preselecting the cell value; ';'
                                                    // is the separator argument.
                                                    sCtlHTML = AspCombo.gsWriteListCombo(moClientInfo, "cboList_" + sID + "_" + oACol.sID, sOrigAddClause, sSourceRecords, sStyle, sCtlHTML, ";");
                                                }
                                            }
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeEditHTML:
                                        {
                                            // The cell value is placed in the editable div as
                                            // HTML, without escaping.
                                            sCtlHTML = aRow.get_sValue(j);

                                            if (Operators.CompareString(oACol.sWidth, "*", false) == 0 && Operators.CompareString(oACol.sCtlWidth, "", false) == 0)
                                                sCtlWidth = "100%";


                                            {
                                                sStyle = " style=\"" + "width:" + sCtlWidth + ";";
                                                sStyle += "\" ";

                                                // The div is editable only when no row, cell or
                                                // column disable flag is set.
                                                if (aRow.bRowDisabled == false && aRow.get_bDisabled(j) == false && oACol.bDisabled == false)
                                                    sStyle += " contenteditable=\"true\" ";

                                                string evtE;

                                                // IE uses activate and deactivate events. Other
                                                // browsers use focus and blur, block the click, and
                                                // clear the selection on blur.
                                                if (bIsIEAny)
                                                    evtE = "" +
                                                        " onactivate='" + "wfListViewEditHTMLActivate(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\", this)'" + sStyle + sTabStop + " ondeactivate='" + "wfListViewEditHTMLDeActivate(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\", this)'";
                                                else
                                                    evtE = "" +
                                                        " onclick='return(false);' " +
                                                        " onfocus='" + "wfListViewEditHTMLActivateCtl(this);wfListViewEditHTMLActivate(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\", this);return(false);'" + sStyle + sTabStop + " onblur='" + "wfListViewEditHTMLDeActivate(\"" + sID + "\",\"" + oACol.sID + "\",\"" + aRow.sID + "\", this);window.getSelection().removeAllRanges();'";

                                                // The clsEditHTML div reuses the divList_ ID pattern
                                                // of clipped text cells.
                                                sCtlHTML = "<div class=\"clsEditHTML\" id=\"divList_" + sID + "_" + oACol.sID + "\" " +
                                                    evtE +
                                                    " >" + sCtlHTML + "</div>";
                                            }
                                        }

                                        break;
                                }

                                oRet.bAppend(sCtlHTML);
                                oRet.bAppend("</TD>");
                            }
                            else if (oACol.lLine == lMultiRow && !bPrintMode)
                            {
                                // Hidden input columns still send their value as a hidden input
                                // inside a hidden cell, so the client can read them; other hidden
                                // types produce nothing.
                                lColType = aRow.get_lColType(j);
                                if (lColType == wfEnumAspListViewColTypes.wfColTypeDefault)
                                    lColType = oACol.lType;
                                sCtlHTML = "";

                                // Only input and number types are sent this way.
                                if (lColType == wfEnumAspListViewColTypes.wfColTypeInput || lColType == wfEnumAspListViewColTypes.wfColTypeInputNumber)
                                {
                                    // Ausgeblendete Eingabespalte als verstecktes Feld mitgeben
                                    sCtlHTML = aRow.get_sValue(j);
                                    sCtlHTML = StringFunctions.Replace(sCtlHTML, "\"", "&quot;", true);
                                    sStyle = " style=\"display:none\" ";

                                    // The hidden input uses the same txtList_ ID pattern as a
                                    // visible one.
                                    sCtlHTML = "<input id=\"txtList_" + sID + "_" + oACol.sID + "\"" + " value=\"" + sCtlHTML + "\" " + sStyle + " ></input>";

                                    // The hidden cell wraps the input.
                                    sCtlHTML = "<td " + sStyle + ">" + sCtlHTML + "</td>";
                                }
                                oRet.bAppend(sCtlHTML);
                            }
                        }
                        // Closes the TR of one layout line.
                        oRet.bAppend("</TR>" + StringFunctions.vbCrLf());
                    }
                    // An optional grey separator line under the row; outside print a gray.gif
                    // image sits inside it.
                    if (aRow.bLineBottom)
                    {
                        {
                            oRet.bAppend("<TR height=1px>");
                            // The separator spans all visible columns.
                            oRet.bAppend("<TD COLSPAN=" + oCols.lCountVisible + " height=100%>");
                            oRet.bAppend("<DIV style=\"Background-Color:#b7b7b7; width:100%;height:1px;\">");
                            if (!bPrintMode)
                                oRet.bAppend("<IMG src=\"" + moClientInfo.sWebPageRoot + "/images/gray.gif\">");
                            oRet.bAppend("</DIV></TD></TR>");
                        }
                    }
                    // Restores apostrophes in the row ID so the row object is unchanged after
                    // rendering.
                    aRow.sID = StringFunctions.Replace(aRow.sID, "&apos;", "'", true);
                }
                // The body table is closed after all rows.
                oRet.bAppend("</TABLE>" + StringFunctions.vbCrLf());
            }

            return oRet.sString;
        }

        /// <summary>
        /// The full footer with navigation.
        /// </summary>
        public string msGetFooterHTML()
        {
            return msGetFooterHTML(false);
        }

        /// <summary>
        /// Builds the footer table: an optional icon cell (refresh, print, options), the
        /// record-range or count text, and navigation buttons; the short form replaces the
        /// navigation with a hidden placeholder.
        /// </summary>
        public string msGetFooterHTML(bool bShortFooter)
        {
            int lPageLast;
            int lRecordFrom;
            int lRecordTo;
            FastString oHTML = new FastString();
            string sCtlImg;
            string sOut;

            // sPath is the web root for the navigation images.
            string sPath = moClientInfo.sWebPageRoot;
            // Computes the 1-based range of records on the current page.
            lRecordFrom = 1;
            // For example, page 3 with size 20 starts at 41; a start beyond the total falls back
            // to 1.
            if (lPage > 1)
            {
                lRecordFrom = (lPage - 1) * lPageSize + 1;
                if (lRecordFrom > lRecordCountTotal)
                    lRecordFrom = 1;
            }
            else
            {
                // A page of 1 or below is written back to the field as 1.
                lPage = 1;
            }

            // For example, from 41 with size 20 ends at 60, capped at a total of 45.
            lRecordTo = lRecordFrom + lPageSize - 1;
            if (lRecordTo > lRecordCountTotal)
                lRecordTo = lRecordCountTotal;
            // Both table classes are set, clsBrowserTable and clsBrowserTableFooter.
            oHTML.bAppend("<TABLE id=\"tblListFoot_" + sID + "\" class=\"clsBrowserTable clsBrowserTableFooter\" cellspacing=0 cellpadding=0>" + StringFunctions.vbCrLf());
            oHTML.bAppend("<TR>" + StringFunctions.vbCrLf());

            // The icon cell appears only outside tablet mode while mb50 is set; it is 50px wide
            // below UI version 60 and 75px from 60 on.
            if (!bTabletMode && (mb50 == true))
            {
                oHTML.bAppend("<TD style=\"width:" + (mlUIVersion < 60 ? "50px" : "75px") + "; \" ><NOBR>");
                string sIcon;
                string imgEvents;
                // Refresh needs a data page and no bNoRefreshMenu; its click calls the same
                // handler as the menu with "Refresh".
                if (!bNoRefreshMenu & !string.IsNullOrEmpty(sListViewDataPage))
                {
                    if (mlUIVersion < 60)
                    {
                        sIcon = moClientInfo.sWebPageRoot + "/images/workplace50/refresh15.png";
                        imgEvents = " onmousedown=\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/refresh15d.png'\" ";
                        imgEvents += " onmouseup  =\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/refresh15.png'\" ";
                        imgEvents += " onmouseout =\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/refresh15.png'\" ";
                    }
                    else
                    {
                        sIcon = moClientInfo.sWebPageRoot + "/images/button/refresh-cw-01.svg";
                        imgEvents = " class=\"listViewImageFooter\" ";
                    }

                    // The icon's title is the translated caption.
                    string altName = Dictionary.gsTranslate(moClientInfo, "Aktualisieren");

                    // The image ID ends in _Refresh.
                    sCtlImg = "<IMG src='" + sIcon + "' id='imglListFoot_" + sID + "_Refresh' onclick='mOnContextMenuListHeadOptions(\"Refresh\", \"" + sID + "\")'" + imgEvents + "title=\"" + altName + "\" ></IMG>";

                    oHTML.bAppend(sCtlImg);
                }

                // The print icon repeats the menu's permission rule: ListView_Print, plus the
                // page-specific LVPrint_ task when per-page print permissions are on.
                if (bEnablePrint & !string.IsNullOrEmpty(sListViewDataPage))
                {
                    // bDrucken holds the combined permission result.
                    bool bDrucken = Permissions.gbCheckTaskPermission(moClientInfo, "ListView_Print", "");
                    if (bDrucken == true)
                    {
                        // The page-specific task name is built exactly as in gsGetContextHTML.
                        if (Permissions.gbUseListViewPrintPermissions(moClientInfo) == true)
                        {
                            // The same naming as the menu keeps footer and menu in agreement.
                            var sCode = "LVPrint_" + StringFunctions.Mid(sPagePath, 8);
                            sCode = StringFunctions.Replace(sCode, ".aspx", ".asp", false);
                            sCode = StringFunctions.Left(sCode, 90);
                            bDrucken = Permissions.gbCheckTaskPermission(moClientInfo, sCode, "");
                        }
                    }
                    // Without permission no print icon is drawn, but bEnablePrint is not changed
                    // here.
                    if (bDrucken == true)
                    {
                        if (mlUIVersion < 60)
                        {
                            sIcon = moClientInfo.sWebPageRoot + "/images/workplace50/print15.png";
                            imgEvents = " onmousedown=\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/print15d.png'\" ";
                            imgEvents += " onmouseup  =\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/print15.png'\" ";
                            imgEvents += " onmouseout =\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/print15.png'\" ";
                        }
                        else
                        {
                            sIcon = moClientInfo.sWebPageRoot + "/images/button/printer.svg";
                            imgEvents = " class=\"listViewImageFooter\" ";
                        }

                        var altName = Dictionary.gsTranslate(moClientInfo, "Drucken");

                        sCtlImg = "<IMG style=\"margin-left:2px\" src='" + sIcon + "' id='imglListFoot_" + sID + "_Print' onclick='mOnContextMenuListHeadOptions(\"Print\", \"" + sID + "\")'" + imgEvents + "title=\"" + altName + "\" ></IMG>";
                        oHTML.bAppend(sCtlImg);
                    }
                }

                // The options icon needs settings support and the ListView_Options permission, as
                // for the menu entry.
                if (bSettings && Permissions.gbCheckTaskPermission(moClientInfo, "ListView_Options", "", "ListViews anpassen"))
                {
                    if (mlUIVersion < 60)
                    {
                        sIcon = moClientInfo.sWebPageRoot + "/images/workplace50/settings15.png";
                        imgEvents = " onmousedown=\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/settings15d.png'\" ";
                        imgEvents += " onmouseup  =\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/settings15.png'\" ";
                        imgEvents += " onmouseout =\"this.src='" + moClientInfo.sWebPageRoot + "/images/workplace50/settings15.png'\" ";
                    }
                    else
                    {
                        sIcon = moClientInfo.sWebPageRoot + "/Images/workplace60/Settings-02.svg";
                        imgEvents = " class=\"listViewImageFooter\" ";
                    }

                    var altName = Dictionary.gsTranslate(moClientInfo, "Einstellungen");

                    sCtlImg = "<IMG style=\"margin-left:2px\" src='" + sIcon + "' id='imglListFoot_" + sID + "_Options' onclick='mOnContextMenuListHeadOptions(\"Options\", \"" + sID + "\")'" + imgEvents + "title=\"" + altName + "\" ></IMG>";
                    oHTML.bAppend(sCtlImg);
                }

                // Closes the icon cell.
                oHTML.bAppend("</NOBR></TD>");
            }


            // The text cell has 2px left padding.
            oHTML.bAppend("<TD style=\"padding-left:2px;");
            oHTML.bAppend("\">" + StringFunctions.vbCrLf());

            // sFooterText replaces the generated text entirely.
            if (string.IsNullOrEmpty(sFooterText))
            {
                // Text cases: no records; the short form as a count; page size 1 as "record n of
                // total"; otherwise "records from - to of total", using the range computed above.
                if (lRecordCountTotal < 1)
                    oHTML.bAppend(Dictionary.gsTranslate(moClientInfo, "Keine Datensätze in der aktuellen Auswahl"));
                else if (bShortFooter && lRecordCountTotal == 1)
                    oHTML.bAppend(" " + Conversions.ToString(lRecordCountTotal) + " " + Dictionary.gsTranslate(moClientInfo, "Datensatz"));
                else if (bShortFooter && lRecordCountTotal > 1)
                    oHTML.bAppend(" " + Conversions.ToString(lRecordCountTotal) + " " + Dictionary.gsTranslate(moClientInfo, "Datensätze"));
                else if (lPageSize == 1)
                    oHTML.bAppend(Dictionary.gsTranslate(moClientInfo, "Datensatz") + " " + Conversions.ToString(lRecordFrom) + " " + Dictionary.gsTranslate(moClientInfo, "von", "", "of") + " " + Conversions.ToString(lRecordCountTotal));
                else
                {
                    oHTML.bAppend(Dictionary.gsTranslate(moClientInfo, "Datensätze") + " " + Conversions.ToString(lRecordFrom) + " - " + Conversions.ToString(lRecordTo) + " " + Dictionary.gsTranslate(moClientInfo, "von", "", "of") + " " + Conversions.ToString(lRecordCountTotal));
                }
            }
            else
            {
                // The caller's footer text is inserted as given.
                oHTML.bAppend(sFooterText);
            }

            oHTML.bAppend("</TD>" + StringFunctions.vbCrLf());

            oHTML.bAppend("<TD>" + StringFunctions.vbCrLf());

            // The short footer keeps a hidden first-page element, presumably to keep the layout;
            // its visibility is hidden.
            if (bShortFooter)
            {
                if (bTabletMode)
                {
                    oHTML.bAppend("<table ALIGN='right' cellspacing=0 cellpadding=1><tr> " + StringFunctions.vbCrLf());
                    oHTML.bAppend("<td> <button id='cmdListFirst' style=\"height:30px;width:50px;visibility:hidden;\" ><img ID='btnFirst' SRC='" + sPath + "/images/ListView/tab/navigate_beginning.png'></button></td>" + StringFunctions.vbCrLf()
                        );
                    oHTML.bAppend("</tr></table>" + StringFunctions.vbCrLf());
                }
                else
                {
                    oHTML.bAppend("<table ALIGN='right' cellspacing=0 cellpadding=1 style=\"margin-top:3px\"><tr> " + StringFunctions.vbCrLf());
                    oHTML.bAppend("<td> <img ID='btnFirst' style='visibility:hidden' SRC='" + sPath + "/images/button_first.gif'> </td>" + StringFunctions.vbCrLf());
                    oHTML.bAppend("</tr></table>" + StringFunctions.vbCrLf());
                }
            }
            else
            {
                // Last page by ceiling division. For example, 45 records with size 20 give 3; a
                // page size of 0 cannot be used here.
                lPageLast = (lRecordCountTotal - 1) / lPageSize + 1;
                // Tablet navigation uses four buttons that all call wfListViewNavigate with a page
                // number.
                if (bTabletMode)
                {
                    string sDisa;
                    oHTML.bAppend("<table ALIGN='right' cellspacing=0 cellpadding=1><tr> " + StringFunctions.vbCrLf());

                    //1. Ganz nach vorn
                    sOut = " onclick = \"wfListViewNavigate('" + sID + "',1)\" ";
                    oHTML.bAppend("<td> <button id='cmdListFirst' style=\"height:30px;width:50px\" " + sOut + "><img ID='btnFirst' SRC='" + sPath + "/images/ListView/tab/navigate_beginning.png'></button></td>" + StringFunctions.vbCrLf());

                    //2. Einer zurück
                    sDisa = "";
                    // The previous button is disabled on page 1.
                    if (lPage < 2)
                    {
                        sDisa = " disabled ";
                    }

                    sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPage - 1) + ")\" ";
                    oHTML.bAppend("<td> <button id='cmdListPrev' style=\"height:30px;width:50px\" " + sDisa + sOut + "><img ID='btnPrev' SRC='" + sPath + "/images/ListView/tab/navigate_left.png'></button></td>" + StringFunctions.vbCrLf());

                    //3. Einer vor
                    sDisa = "";
                    // The next button is disabled on the last page or beyond it.
                    if (lPage >= lPageLast)
                    {
                        sDisa = " disabled ";
                    }

                    sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPage + 1) + ")\" ";
                    oHTML.bAppend("<td> <button id='cmdListNext' style=\"height:30px;width:50px\" " + sDisa + sOut + "><img ID='btnNext' SRC='" + sPath + "/images/ListView/tab/navigate_right.png'></button></td>" + StringFunctions.vbCrLf());

                    //4. Ganz nach hinten
                    sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPageLast) + ")\" ";
                    oHTML.bAppend("<td> <button id='cmdListLast' style=\"height:30px;width:50px\" " + sOut + "><img ID='btnLast' SRC='" + sPath + "/images/ListView/tab/navigate_end.png'></button></td>" + StringFunctions.vbCrLf());

                    oHTML.bAppend("</tr></table>" + StringFunctions.vbCrLf());
                }
                else if (!(mlUIVersion < 60))
                {
                    // UI version 60 or higher: SVG images for first, previous, a page chooser
                    // (wfListViewNavigatePage), next and last. Unavailable steps get
                    // listViewNavDisabled and no handler.
                    oHTML.bAppend("<table ALIGN='right' cellspacing=0 cellpadding=1 style=\"padding-right:10px;\"><tr> " + StringFunctions.vbCrLf());

                    sOut = " onclick = \"wfListViewNavigate('" + sID + "',1);return false;\" ";
                    oHTML.bAppend("<td> <img ID='btnFirst' SRC='" + sPath + "/images/listview60/pagination-left-skip.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());

                    // On the first page, previous has no click handler.
                    if (lPage < 2)
                        oHTML.bAppend("<td> <img ID='btnPrev' SRC='" + sPath + "/images/listview60/pagination-left.svg' class='listViewNav listViewNavDisabled'> </td>" + StringFunctions.vbCrLf());
                    else
                    {
                        sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPage - 1) + ");return false;\" ";
                        oHTML.bAppend("<td> <img ID='btnPrev' SRC='" + sPath + "/images/listview60/pagination-left.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());
                    }

                    // The middle image calls wfListViewNavigatePage instead of a fixed page.
                    sOut = " onclick = \"wfListViewNavigatePage('" + sID + "');return false;\" ";
                    oHTML.bAppend("<td> <img ID='btnDet' SRC='" + sPath + "/images/listview60/pagination-dots.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());


                    // Next is active only while lPage is below the last page.
                    if (lPage < lPageLast)
                    {
                        sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPage + 1) + ");return false;\" ";
                        oHTML.bAppend("<td> <img ID='btnNext' SRC='" + sPath + "/images/listview60/pagination-right.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());
                    }
                    else
                    {
                        oHTML.bAppend("<td> <img ID='btnNext' SRC='" + sPath + "/images/listview60/pagination-right.svg' class='listViewNav listViewNavDisabled'> </td>" + StringFunctions.vbCrLf());
                    }

                    sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPageLast) + ");return false;\" ";
                    oHTML.bAppend("<td> <img ID='btnLast' SRC='" + sPath + "/images/listview60/pagination-right-skip.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());
                    oHTML.bAppend("</tr></table>" + StringFunctions.vbCrLf());
                }
                else
                {
                    // Older UI versions get the same buttons and images; only the table's style
                    // differs.
                    oHTML.bAppend("<table ALIGN='right' cellspacing=0 cellpadding=1 style=\"margin-top:3px\"><tr> " + StringFunctions.vbCrLf());

                    sOut = " onclick = \"wfListViewNavigate('" + sID + "',1);return false;\" ";
                    oHTML.bAppend("<td> <img ID='btnFirst' SRC='" + sPath + "/images/listview60/pagination-left-skip.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());

                    if (lPage < 2)
                        oHTML.bAppend("<td> <img ID='btnPrev' SRC='" + sPath + "/images/listview60/pagination-left.svg' class='listViewNav listViewNavDisabled'> </td>" + StringFunctions.vbCrLf());
                    else
                    {
                        sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPage - 1) + ");return false;\" ";
                        oHTML.bAppend("<td> <img ID='btnPrev' SRC='" + sPath + "/images/listview60/pagination-left.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());
                    }

                    sOut = " onclick = \"wfListViewNavigatePage('" + sID + "');return false;\" ";
                    oHTML.bAppend("<td> <img ID='btnDet' SRC='" + sPath + "/images/listview60/pagination-dots.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());

                    if (lPage < lPageLast)
                    {
                        sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPage + 1) + ");return false;\" ";
                        oHTML.bAppend("<td> <img ID='btnNext' SRC='" + sPath + "/images/listview60/pagination-right.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());
                    }
                    else
                    {
                        oHTML.bAppend("<td> <img ID='btnNext' SRC='" + sPath + "/images/listview60/pagination-right.svg' class='listViewNav listViewNavDisabled'> </td>" + StringFunctions.vbCrLf());
                    }

                    sOut = " onclick = \"wfListViewNavigate('" + sID + "'," + Conversions.ToString(lPageLast) + ");return false;\" ";
                    oHTML.bAppend("<td> <img ID='btnLast' SRC='" + sPath + "/images/listview60/pagination-right-skip.svg' class='listViewNav'" + sOut + "> </td>" + StringFunctions.vbCrLf());

                    oHTML.bAppend("</tr></table>" + StringFunctions.vbCrLf());
                }
            }
            oHTML.bAppend("</TD>" + StringFunctions.vbCrLf());

            oHTML.bAppend("</TR>" + StringFunctions.vbCrLf());
            oHTML.bAppend("</TABLE>" + StringFunctions.vbCrLf());
            return oHTML.sString;
        }

        /// <summary>
        /// Class-only form with no alignment and no user style.
        /// </summary>
        private string msGetStyle(string sClass)
        {
            return msGetStyle(sClass, wfEnumAligns.wfAlignEmpty);
        }

        /// <summary>
        /// Forwards with wfAlignEmpty and an empty user style, so its lAlign argument has no effect
        /// on the result.
        /// </summary>
        private string msGetStyle(string sClass, wfEnumAligns lAlign)
        {
            return msGetStyle(sClass, wfEnumAligns.wfAlignEmpty, "");
        }

        /// <summary>
        /// Returns ' style="..." ' with inline CSS equivalent to the named class, for print output.
        /// Alignment and the caller's style follow, and unknown classes produce only those parts.
        /// </summary>
        private string msGetStyle(string sClass, wfEnumAligns lAlign, string sUserStyle)
        {
            FastString oHTML = new FastString();
            bool bPaddingTopAlreadySet = false;
            bool bPaddingBottomAlreadySet = false;

            // If the user style already sets top or bottom padding, the head-field defaults below
            // leave that side out so nothing is declared twice.
            if (InStr(-1, sUserStyle, "padding-top", false) > 0)
                bPaddingTopAlreadySet = true;
            if (InStr(-1, sUserStyle, "padding-bottom", false) > 0)
                bPaddingBottomAlreadySet = true;

            // Each case appends the declarations of one class.
            switch (sClass)
            {
                case "clsBrowserTable":
                    oHTML.bAppend("    BORDER-RIGHT: 0px;");
                    oHTML.bAppend("    BORDER-TOP: 0px;");
                    oHTML.bAppend("    BORDER-LEFT: 0px;");
                    oHTML.bAppend("    WIDTH: 100%;");
                    oHTML.bAppend("    BORDER-BOTTOM: 0px");
                    break;
                case "clsListHead":
                    oHTML.bAppend("    BACKGROUND-COLOR: #e8e8e8");
                    break;
                case "clsItemSel":
                    oHTML.bAppend("    PADDING-LEFT: 3px;");
                    oHTML.bAppend("    VERTICAL-ALIGN: top;");
                    oHTML.bAppend("    CURSOR: default;");
                    oHTML.bAppend("    COLOR: white;");
                    oHTML.bAppend("    BACKGROUND-COLOR: #426faa");
                    break;
                case "clsItem":
                    oHTML.bAppend("    PADDING-LEFT: 3px;");
                    oHTML.bAppend("    VERTICAL-ALIGN: top;");
                    oHTML.bAppend("    CURSOR: default;");
                    oHTML.bAppend("    COLOR: black;");
                    oHTML.bAppend("    BACKGROUND-COLOR: white");
                    break;
                case "clsItem1":
                    oHTML.bAppend("    PADDING-LEFT: 3px;");
                    oHTML.bAppend("    VERTICAL-ALIGN: top;");
                    oHTML.bAppend("    CURSOR: default;");
                    oHTML.bAppend("    COLOR: black;");
                    oHTML.bAppend("    BACKGROUND-COLOR: #f8f8f8");
                    break;
                case "clsHeadFieldL":
                    oHTML.bAppend("    PADDING-LEFT: 3px; ");
                    oHTML.bAppend("    FONT-WEIGHT: bold;");
                    oHTML.bAppend("    BORDER-LEFT-COLOR: #b7b7b7;");
                    oHTML.bAppend("    BORDER-BOTTOM-COLOR: #b7b7b7;");
                    oHTML.bAppend("    COLOR: black;");
                    oHTML.bAppend("    BORDER-TOP-COLOR: #b7b7b7;");
                    // Head fields at UI version 60 or higher get 8px vertical and 3px right
                    // padding; older versions get only 1px bottom padding.
                    if (mlUIVersion > 59)
                    {
                        // nur wenn nicht vom Benutzer gesetzt
                        if (!bPaddingTopAlreadySet) oHTML.bAppend("    padding-top:8px;");
                        if (!bPaddingBottomAlreadySet) oHTML.bAppend("    padding-bottom:8px;");
                        oHTML.bAppend("    padding-right:3px;");
                    }
                    else
                    {
                        if (!bPaddingBottomAlreadySet) oHTML.bAppend("    padding-bottom:1px;");
                    }
                    break;
                case "clsHeadField":
                    oHTML.bAppend("    BORDER-LEFT: #b7b7b7 1px solid;");
                    oHTML.bAppend("    PADDING-LEFT: 3px;");
                    oHTML.bAppend("    FONT-WEIGHT: bold;");
                    oHTML.bAppend("    COLOR: black;");
                    if (mlUIVersion > 59)
                    {
                        // nur wenn nicht vom Benutzer gesetzt
                        if (!bPaddingTopAlreadySet) oHTML.bAppend("    padding-top:8px;");
                        if (!bPaddingBottomAlreadySet) oHTML.bAppend("    padding-bottom:8px;");
                        oHTML.bAppend("    padding-right:3px;");
                    }
                    else
                    {
                        if (!bPaddingBottomAlreadySet) oHTML.bAppend("    padding-bottom:1px;");
                    }
                    break;
                case "clsHeadFieldA":
                    oHTML.bAppend("    BORDER-RIGHT: #b7b7b7 1px solid;");
                    oHTML.bAppend("    BORDER-BOTTOM: #b7b7b7 1px solid;");
                    oHTML.bAppend("    PADDING-LEFT: 3px;");
                    oHTML.bAppend("    FONT-WEIGHT: bold;");
                    oHTML.bAppend("    COLOR: black;");
                    if (mlUIVersion > 59)
                    {
                        if (!bPaddingTopAlreadySet) oHTML.bAppend("    padding-top:8px;");
                        if (!bPaddingBottomAlreadySet) oHTML.bAppend("    padding-bottom:8px;");
                        oHTML.bAppend("    padding-right:3px;");
                    }
                    else
                    {
                        if (!bPaddingBottomAlreadySet) oHTML.bAppend("    padding-bottom:1px;");

                    }
                    break;
                case "DefaultTD":
                    oHTML.bAppend("    FONT-SIZE: 8pt;");
                    oHTML.bAppend("    FONT-FAMILY: arial,sans-serif");
                    break;
                case "clsItemTD":
                    oHTML.bAppend("    PADDING-LEFT: 3px;");
                    break;
                case "clsItemSum":
                    oHTML.bAppend("    COLOR: black;");
                    oHTML.bAppend("    BACKGROUND-COLOR: #d6d3ce;");
                    oHTML.bAppend("    TEXT-DECORATION: underline overline");
                    break;
                case "clsItemDisabled":
                    oHTML.bAppend(" ");
                    break;
            }

            // Alignment is appended after the class declarations.
            if (lAlign == wfEnumAligns.wfAlignCenter)
                oHTML.bAppend("    text-align:center;");
            else if (lAlign == wfEnumAligns.wfAlignRight)
                oHTML.bAppend("    text-align:right;");

            // The user style comes last, so its declarations override the class ones.
            oHTML.bAppend(sUserStyle);

            // The result includes leading and trailing spaces for direct insertion into a tag.
            return " style=\"" + oHTML.sString + "\" ";
        }

        /// <summary>
        /// Returns the settings row as a dynamic object with one property per column of
        /// tsListViewSettings, built once and cached. An explicit lCurrentSettingID is preferred,
        /// otherwise the user or group lookup is used; without a setting an empty object is
        /// returned, so get_ calls yield their defaults.
        /// </summary>
        public DynamicObject goGetSettings()
        {
            // lSetting starts as the explicit ID.
            int lSetting = mlCurrentSettingID;
            // The cache is returned even if it was built empty.
            if (moSettings != null)
                return moSettings;

            // A non-positive explicit ID falls back to the resolved setting.
            if (!(lSetting > 0))
                lSetting = lSettingIDUserGroup;

            // The empty object is cached before any return, so a missing setting is not searched
            // again.
            moSettings = new DynamicObject();

            // No setting: the empty object stays cached.
            if (!(lSetting > 0))
                return moSettings;

            // All columns are read so that any flag, such as SaveOrder or PrintPageSize, is
            // available by name.
            Recordset oRS = DataMethods.grsGetDBRecordset(moClientInfo, "*", "tsListViewSettings", "SettingID=" + lSetting, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // A deleted setting row also leaves the empty object in place.
            if (oRS.EOF)
                return moSettings;

            // The recordset fields are copied into the dynamic object's properties.
            DynamicObjectTools.gbInit(moSettings, oRS);
            return moSettings;
        }

        /// <summary>
        /// Makes lSettingID the current and default setting of one user for one list. It returns
        /// false only for an empty list name.
        /// </summary>
        public static bool gbSetSettingCurrent(ClientInfo oClientInfo, string sListViewName, string sUserName, int lSettingID)
        {
            // An empty list name stops the method before any database change.
            if (sListViewName.bIsNullOrEmpty())
                return false;

            // The clause selects every setting and default row of this list and user.
            var sAddClause = "ListViewName=" + sListViewName.gs2Sql() + " AND UserName=" + sUserName.gs2Sql();

            // All of the user's settings for the list lose the IsCurrent mark first.
            DataMethods2.glDBUpdate(oClientInfo, "tsListViewSettings", "IsCurrent=0", sAddClause);
            // The owner of the target setting is read to decide whether it may be marked.
            var sUser = DataMethods.gsGetDBValue(oClientInfo, "UserName", "tsListViewSettings", "SettingID=" + lSettingID, "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // Only a setting owned by this user is marked current; a group setting stays unmarked
            // but can still become the default below.
            if (Operators.CompareString(sUser, sUserName, false) == 0)
            {
                DataMethods2.glDBUpdate(oClientInfo, "tsListViewSettings", "IsCurrent=-1", "SettingID=" + lSettingID);
            }

            // The default table gets an update or an insert, so there is one default row per list
            // and user.
            if (DataMethods.gbDBExists(oClientInfo, "UserName", "tsListViewDefaultSettings", sAddClause, PublicEnums.wfEnumDataSources.wfDataSourceSystem))
                DataMethods2.glDBUpdate(oClientInfo, "tsListViewDefaultSettings", "DefaultSettingID=" + lSettingID, sAddClause);
            else
            {
                // The two gs2Sql calls receive numeric arguments for list name and user name.
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsListViewDefaultSettings" + "(ListViewName,UserName,DefaultSettingID) VALUES(" + sListViewName.gs2Sql(200) + "," + sUserName.gs2Sql(5) + "," + lSettingID + ")");
            }

            // Success is reported regardless of the update results.
            return true;
        }

        /// <summary>
        /// Copies a setting and its column rows into a new setting owned by the current user, with
        /// the given description and SettingChanged -1. It returns the new ID, or 0 after adding an
        /// error when the source does not exist.
        /// </summary>
        public static int glCopySettings(ClientInfo oClientInfo, int lOldSettingID, string sSettingDesc)
        {
            // sClause selects the source setting.
            var sClause = "SettingID=" + lOldSettingID;

            var sListViewName = DataMethods.gsGetDBValue(oClientInfo, "ListViewName", "tsListViewSettings", sClause, "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The list name of the source proves it exists and becomes the copy's list name.
            if (string.IsNullOrEmpty(sListViewName))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Kopieren der Einstellungen: Quelle nicht gefunden."));
                return 0;
            }

            // A fresh ID is taken before the insert.
            var lNewId = RecordID.glGetNextRecordID(oClientInfo, "tsListViewSettings");

            // The copy belongs to the current user whoever owned the source, so group settings can
            // be copied into a personal one.
            var sSQL = "INSERT INTO tsListViewSettings" + "(SettingID, ListViewName, UserName, SettingDesc, SettingChanged) " + "VALUES (" + lNewId + "," + sListViewName.gs2Sql() + ", " + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + ", " + sSettingDesc.gs2Sql() + ", -1)";
            DataMethods2.glDBExecute(oClientInfo, sSQL);

            // The column copy includes name, visibility, width, position, description, tooltip and
            // clipping; UserColumnDesc is not among the copied columns.
            sSQL = "INSERT INTO tsListViewSettingCols" + "(SettingID,ColumnName,ShowCol,ColWidth,ColPos,ColumnDesc,ToolTip,ForceClip) " + " SELECT " + lNewId + ",ColumnName,ShowCol,ColWidth,ColPos,ColumnDesc,ToolTip,ForceClip" + "  FROM tsListViewSettingCols WHERE SettingID=" + lOldSettingID;
            DataMethods2.glDBExecute(oClientInfo, sSQL);

            // The new ID is returned to the caller.
            return lNewId;
        }

        /// <summary>
        /// Lists the settings available for this view: the user's own, or if there are none, those
        /// of the first group settings user that has any. IDs are prefixed with sDataPrefix and
        /// joined with ';', descriptions likewise, and lSettingCount is set.
        /// </summary>
        public void GetSettingList(ref string sSettingIDs, ref string sSettingDesc, ref int lSettingCount, string sDataPrefix)
        {
            string sAddClause;
            string sUserName = moClientInfo.oClientProperties.sCurrentUser;
            string sListViewName = sSettingName;
            dorrador.Sys.Data.FastRecordset oList;
            bool bFirst = true;
            string s;
            int i;

            // The outputs are reset first, so nothing found means count 0 and empty strings.
            lSettingCount = 0;
            sSettingIDs = "";
            sSettingDesc = "";

            // The user's own settings are queried first.
            sAddClause = "ListViewName=" + sListViewName.gs2Sql() + " AND UserName=" + sUserName.gs2Sql();


            // SettingID and SettingDesc are read by position below.
            oList = DataMethods.gfrsGetFastRecordset(moClientInfo, "SettingID,SettingDesc", "tsListViewSettings", sAddClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // Group fallback, in the same group order as lSettingIDUserGroup.
            if (oList.EOF == true)
            {
                // Einstellungen über die Benutzergruppe suchen
                s = PermissionInfos.gsGetUserGroups(moClientInfo, "");
                // Without groups the empty outputs are returned.
                if (Operators.CompareString(s, "", false) == 0)
                    return;

                // Groups are split on ';' as in lSettingIDUserGroup.
                var saGroup = StringFunctions.Split(s, ";");
                string sGroup;
                int ub = BasicFunctions.UBound(saGroup);
                for (i = 0; i <= ub; i++)
                {
                    sGroup = saGroup[i];
                    s = DataMethods.gsGetDBValue(moClientInfo, "ListViewSettingUser", "tsUserGroups", "UserGroupInitials=" + sGroup.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (Operators.CompareString(s, "", false) != 0)
                    {
                        sAddClause = "ListViewName=" + sListViewName.gs2Sql() + " AND UserName=" + s.gs2Sql();
                        oList = DataMethods.gfrsGetFastRecordset(moClientInfo, "SettingID,SettingDesc", "tsListViewSettings", sAddClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                        // The first group whose settings user has rows wins.
                        if (oList.EOF == false)
                            break;
                    }
                }
            }

            // The count comes from the recordset's RecordCount.
            if (oList.EOF == false)
                lSettingCount = oList.RecordCount;

            // IDs and descriptions are collected in the same loop, so position n of each list
            // belongs to the same setting.
            while (oList.EOF == false)
            {
                if (bFirst == true)
                    bFirst = false;
                else
                {
                    sSettingIDs = sSettingIDs + ";";
                    sSettingDesc = sSettingDesc + ";";
                }
                // For example, prefix "Setting_" and ID 12 give "Setting_12".
                sSettingIDs = sSettingIDs + sDataPrefix + oList.get_Item(0).sValue;
                s = oList.get_Item(1).sValue;
                // An empty description is replaced by a translated default caption.
                if (Operators.CompareString(s, "", false) == 0)
                    s = Dictionary.gsTranslate(moClientInfo, "Angepasste Ansicht");
                sSettingDesc = sSettingDesc + s;
                oList.MoveNext();
            }
        }

        /// <summary>
        /// Returns the CSV text, or "" if no builder comes back.
        /// </summary>
        public string sGetCSV()
        {
            FastString oTable = fsGetCSV();
            if (oTable != null)
                return oTable.sString;
            return "";
        }

        /// <summary>
        /// Builds a ';'-separated CSV of all rows in oRows, not just one page. Settings are applied
        /// first, then an optional separator declaration line, a header line, one line per row, an
        /// optional truncation notice, and finally an after-event that receives the builder.
        /// </summary>
        public FastString fsGetCSV()
        {
            FastString oCSVString = new FastString();

            // Settings are applied so that exported columns, their order and their captions match
            // the rendered view.
            gSetSettings();

            // The "sep=;" line is written unless the general property CSVReportNoSepLine is set.
            if (GeneralProperties.gbGetGeneralProperty(moClientInfo, "CSVReportNoSepLine", false, 0, 0) == false)
                oCSVString.bAppend("sep=;" + StringFunctions.vbCrLf());

            int i = 0;
            bool bFirst;
            int j;
            AspListViewCol oACol;
            string sText;
            int lCol;
            AspListViewRow aRow;
            int ubRow;
            int ubCol;
            wfEnumAspListViewColTypes lColType;
            string sCtlHTML;

            // All header lines of a multi-line layout go into one CSV line, in line order and then
            // display order.
            int lMultiRows = oCols.lLineCount() - 1;
            for (i = 0; i <= lMultiRows; i++)
            {
                // bFirst is reset per header line, so no separator is written between the last
                // title of one line and the first of the next.
                bFirst = true;
                ubCol = oCols.lCount - 1;
                for (j = 0; j <= ubCol; j++)
                {
                    oACol = oCols[glGetCol(j)];
                    // bNoPrint columns are hidden on the column object itself, as in printed
                    // headers.
                    if (oACol.bNoPrint)
                        oACol.bHidden = true;
                    if (!oACol.bHidden)
                    {
                        // Only columns of the current line are exported in this pass.
                        if (oACol.lLine == i) // hier nur die aktuelle Zeile

                        {
                            // Titles use the user caption or the translated text.
                            sText = oACol.sTranslatedText;
                            if (Operators.CompareString(sText, "", false) == 0)
                                sText = Dictionary.gsTranslateKeepApos(moClientInfo, oACol.sText);
                            if (!bFirst)
                                oCSVString.bAppend(";");
                            // Titles are quoted, but quotes inside them are not doubled.
                            oCSVString.bAppend("\"" + sText + "\"");
                            bFirst = false;
                        }
                    }
                }
            }

            // The header ends with a line break.
            oCSVString.bAppend(StringFunctions.vbCrLf());

            // Every loaded row becomes one CSV line; its layout lines are written one after the
            // other on that line.
            ubRow = oRows.lCount - 1;
            for (i = 0; i <= ubRow; i++)
            {
                aRow = oRows[i];
                bFirst = true;

                // lMultiRows is recomputed for each row.
                lMultiRows = oCols.lLineCount() - 1;
                for (j = 0; j <= lMultiRows; j++)
                {
                    ubCol = oCols.lCount - 1;
                    for (int ii = 0; ii <= ubCol; ii++)
                    {
                        // Columns are exported in display order, matching the header.
                        lCol = glGetCol(ii);
                        if (!oCols[lCol].bHidden)
                        {
                            if (oCols[lCol].lLine == j) // hier nur die aktuelle Zeile

                            {

                                // The type is resolved as in the body: cell type first, column
                                // type as the fallback.
                                lColType = aRow.get_lColType(lCol);
                                if (lColType == wfEnumAspListViewColTypes.wfColTypeDefault)
                                    lColType = oCols[lCol].lType;
                                sCtlHTML = "";
                                // Inputs export their value as text, and passwords map to button,
                                // which exports as empty.
                                if (lColType == wfEnumAspListViewColTypes.wfColTypeInput || lColType == wfEnumAspListViewColTypes.wfColTypeInputNumber)
                                    lColType = wfEnumAspListViewColTypes.wfColTypeText;
                                else if (lColType == wfEnumAspListViewColTypes.wfColTypePassword)
                                    lColType = wfEnumAspListViewColTypes.wfColTypeButton;

                                switch (lColType)
                                {
                                    case wfEnumAspListViewColTypes.wfColTypeText:
                                        sCtlHTML = aRow.get_sValue(lCol);
                                        // Plain-text mode strips HTML from text cells.
                                        if (bCSVPlainText)
                                        {
                                            sCtlHTML = StringFunctions.Replace(sCtlHTML, "</td>", " </td>", false);
                                            sCtlHTML = StringFunctions.gsConvertHTML2Plain(sCtlHTML);
                                        }

                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeImage:
                                        sCtlHTML = aRow.get_sValue(lCol);
                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeButton:
                                        // Buttons and option buttons export as empty fields.
                                        sCtlHTML = "";
                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeCheckBox:
                                        sCtlHTML = aRow.get_sValue(lCol);
                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeEntityInput:
                                        // Entity cells export the description instead of the key,
                                        // using the column's description type only.
                                        int lEntityDescType = oCols[lCol].lEntityDescType;
                                        sCtlHTML = aRow.get_sValue(lCol);
                                        var sEntity = aRow.get_sEntity(lCol);
                                        if (Operators.CompareString(sEntity, "", false) == 0)
                                            sEntity = oCols[lCol].sEntity;
                                        string sEntityDesc;
                                        string sAddClause = aRow.get_sAddClause(lCol);
                                        if (Operators.CompareString(sAddClause, "", false) == 0)
                                            sAddClause = oCols[lCol].sAddClause;

                                        string tsAddClause = sAddClause;
                                        if (oCols[lCol].bIgnoreAddClauseOnEntityDesc)
                                            tsAddClause = "";

                                        // Description type 0 falls back to 1.
                                        if (lEntityDescType == 0)
                                            lEntityDescType = 1; // Default NameAdr

                                        // The add clause is dropped for the lookup when the column
                                        // asks for that.
                                        sEntityDesc = Entities.gsGetEntityDesc(moClientInfo, sEntity, sCtlHTML, lEntityDescType, 0, tsAddClause);
                                        if (lEntityDescType == 3 & Operators.CompareString(sEntityDesc, ",", false) == 0)
                                            sEntityDesc = "";
                                        sCtlHTML = sEntityDesc;
                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeOptionButton:
                                        sCtlHTML = "";
                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeListCombo:
                                        sCtlHTML = aRow.get_sValue(lCol);
                                        break;
                                    case wfEnumAspListViewColTypes.wfColTypeEditHTML:
                                        sCtlHTML = aRow.get_sValue(lCol);
                                        break;
                                }

                                // A ';' separates each field from the previous one.
                                if (!bFirst)
                                    oCSVString.bAppend(";");

                                // Quotes are doubled and the field quoted, so for example a"b
                                // becomes "a""b".
                                sCtlHTML = StringFunctions.Replace(sCtlHTML, "\"", "\"\"", true);
                                sCtlHTML = "\"" + sCtlHTML + "\"";
                                oCSVString.bAppend(sCtlHTML);
                                bFirst = false;
                            }
                        }
                    }
                }
                // Each row ends with a line break.
                oCSVString.bAppend(StringFunctions.vbCrLf());
            }

            // Output note about cut off long result sets
            if (mlMaxListViewExportRows > 0)
            {
                // The same truncation notice as in print output is added as a separate line after
                // a blank line.
                string sMax = "";
                // For example, with a limit of 500, 500 rows exported and 1200 records in total,
                // the notice states 500 of 1200.
                if (lRecordCountTotal > mlMaxListViewExportRows)
                {
                    //Imp: Hinweis für Programmierer wo er die Konstante ändern kann.
                    sMax = "Die Ausgabe wurde aufgrund der großen Anzahl bei $1 von $2 Datensätzen abgeschnitten. Bitten wenden Sie sich bei Bedarf an Ihren Implementierungspartner mit dem Hinweis: MaxListViewExportRows.";
                    sMax = Dictionary.gsTranslate(moClientInfo, sMax);
                    sMax = StringFunctions.Replace(sMax, "$1", oRows.lCount, true);
                    sMax = StringFunctions.Replace(sMax, "$2", lRecordCountTotal, true);
                }
                else if (oRows.lCount == mlMaxListViewExportRows && lRecordCountTotal < mlMaxListViewExportRows)
                {
                    //Imp: Hinweis für Programmierer wo er die Konstante ändern kann.
                    sMax = "Die Ausgabe wurde aufgrund der großen Anzahl bei $1 Datensätzen abgeschnitten, es gibt weitere Datensätze. Bitten wenden Sie sich bei Bedarf an Ihren Implementierungspartner mit dem Hinweis: MaxListViewExportRows.";
                    sMax = Dictionary.gsTranslate(moClientInfo, sMax);
                    sMax = StringFunctions.Replace(sMax, "$1", oRows.lCount, true);
                }
                // An empty notice adds nothing.
                if (sMax != "")
                {
                    oCSVString.bAppend(StringFunctions.vbCrLf());
                    oCSVString.bAppend(sMax);
                    oCSVString.bAppend(StringFunctions.vbCrLf());
                }
            }

            // The dynamic object carries this view and the builder itself.
            var oCFCSV = new DynamicObject();
            oCFCSV.set_Prop("ListView", this);
            oCFCSV.set_Prop("CSV", oCSVString);
            // AspListView / GetCSV after-event handlers receive the builder itself, so text they
            // append is part of the returned CSV.
            SysEvents.gbRaiseAfterEventObject(moClientInfo, "AspListView", "GetCSV", "", oCFCSV);
            return oCSVString;
        }

        /// <summary>
        /// Upper bound for rows per page: the general property MaxListViewRows, then the setting of
        /// the same name, then 1000. A null client also gives 1000.
        /// </summary>
        public static int glMaxPageSize(ClientInfo oClientInfo)
        {
            int lMaxPageSize = default;
            // Without a client nothing can be read, so the default applies.
            if (oClientInfo != null)
            {
                // 0 from the general property means unset.
                lMaxPageSize = GeneralProperties.glGetGeneralProperty(oClientInfo, "MaxListViewRows", null, 0, 0);
                if (lMaxPageSize == 0)
                    lMaxPageSize = glCInt(Settings.gsGetSetting(oClientInfo, "MaxListViewRows", ""));
            }
            // For example, with neither the property nor the setting configured, the limit is
            // 1000.
            if (lMaxPageSize == 0)
                lMaxPageSize = 1000;
            return lMaxPageSize;
        }

        /// <summary>
        /// Optional progress tracker for CSV export; it stays null until gBackgroundProcessStart is
        /// called, and the update methods do nothing while it is null.
        /// </summary>
        internal BackgroundProcess moBackgroundProcess = null;
        /// <summary>
        /// Creates a new tracker of type ListViewCSVExport with the given description and starts
        /// it; a second call replaces the reference to the first one.
        /// </summary>
        public void gBackgroundProcessStart(string sDesc)
        {
            moBackgroundProcess = new BackgroundProcess();
            moBackgroundProcess.bInit(this.moClientInfo, sDesc, false, "ListViewCSVExport");
            moBackgroundProcess.bStart();
        }

        /// <summary>
        /// Ends the tracker if one exists. The reference is kept afterwards.
        /// </summary>
        public void gBackgroundProcessEnd()
        {
            // Without a started tracker the call is ignored.
            if (moBackgroundProcess is null)
                return;
            moBackgroundProcess.bEnd();
        }

        /// <summary>
        /// Passes the total record count to the tracker, if there is one.
        /// </summary>
        public void gBackgroundProcessSetRecordCount(int lRecordCountTotal)
        {
            if (moBackgroundProcess is null)
                return;
            moBackgroundProcess.bUpdateRecordCount(lRecordCountTotal);
        }

        /// <summary>
        /// Passes the number of the record currently being processed, if a tracker exists.
        /// </summary>
        public void gBackgroundProcessSetCurrentRecord(int lCurrentRecord)
        {
            if (moBackgroundProcess is null)
                return;
            moBackgroundProcess.bUpdateCurrentRecord(lCurrentRecord);
        }

        /// <summary>
        /// Updates the tracker's description, if one has been started.
        /// </summary>
        public void gBackgroundProcessSetDesc(string sProcessDesc)
        {
            if (moBackgroundProcess is null)
                return;
            moBackgroundProcess.bUpdateDesc(sProcessDesc);
        }
    }
}
