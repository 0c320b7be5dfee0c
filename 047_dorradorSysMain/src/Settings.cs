using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    /// <summary>
    /// Installation settings: one row per name in tsSettings (Setting, SettingValue).
    /// </summary>
    public class Settings
    {
        public static string gsGetSetting(ClientInfo oClientInfo, string sSetting, string sDefault = "")
            => DataTypeFunctions.gsCStr(gvntGetSetting(oClientInfo, sSetting, sDefault));

        /// <summary>
        /// The stored value, or vntDefault when the setting is missing or empty.
        /// </summary>
        public static object gvntGetSetting(ClientInfo oClientInfo, string sSetting, object vntDefault)
        {
            string sValue = DataMethods.gsGetDBValuePQ(oClientInfo, "SettingValue", "tsSettings", "Setting=@Setting", new QueryParams("Setting", sSetting), "");
            return sValue.bIsNullOrEmpty() ? vntDefault : sValue;
        }

        public static bool gbSetSetting(ClientInfo oClientInfo, string sSetting, string sValue)
        {
            QueryParams oParams = new QueryParams("Setting", sSetting);
            oParams.AddParamString("SettingValue", sValue);
            if (DataMethods2.glDBUpdatePQ(oClientInfo, "tsSettings", "SettingValue=@SettingValue", "Setting=@Setting", oParams) > 0) return true;
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsSettings (Setting, SettingValue) VALUES (@Setting, @SettingValue)", oParams) > 0;
        }

        /// <summary>
        /// Lines per page of lists (browser) or reports; settings PageSizeBrowser / PageSizeReporting,
        /// else 20 / 50. Never 0, the reports divide by it.
        /// </summary>
        public static int glGetPageSize(ClientInfo oClientInfo, PublicEnums.wfEnumPageSize nPageSize = PublicEnums.wfEnumPageSize.wfPageSizeReporting)
        {
            bool bBrowser = nPageSize == PublicEnums.wfEnumPageSize.wfPageSizeBrowser;
            int lSize = DataTypeFunctions.glCInt(gsGetSetting(oClientInfo, bBrowser ? "PageSizeBrowser" : "PageSizeReporting", ""));
            return lSize > 0 ? lSize : (bBrowser ? 20 : 50);
        }
    }
}
