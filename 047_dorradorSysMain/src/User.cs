/*
 * Reads and writes per-user settings and user master data from tsUsers, and runs the password
 * change and password-reset code flow. Preferences live in three tables: per user (optionally per
 * division), global per user on the global data source, and per user group. Each preference setter
 * reads the current value through the matching getter with the sentinel "$&$" as default, and uses
 * the result to choose between UPDATE and INSERT. Many lookups replace an empty user name with the
 * current user from oClientInfo, and several accept a null ClientInfo and build one for the
 * "WebShop" account and the given app name. gbPwdLossSetNewPwd ties together the reset-code check,
 * a per-database password policy check and gbSetUserPWD, which records failures in
 * oClientInfo.oErrors.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using System;
using System.Security.Cryptography;


namespace dorrador.Sys.Main
{
    public partial class User
    {
	/// <summary>
	/// Convenience overload that writes the preference for the user currently logged in through
	/// oClientInfo.
	/// </summary>
	public static Boolean gbSetUserPreference(ClientInfo oClientInfo, String sPreference, Object vntValue, Boolean bGlobal,
				Boolean bDivisionNr = false)
	{
                return gbSetUserPreference(oClientInfo, sPreference, vntValue, bGlobal, bDivisionNr,
                               oClientInfo.oClientProperties.sCurrentUser);
        }

        /// <summary>
        /// Upserts one preference row for sUser and returns true on every path. Set bGlobal for the
        /// global table; otherwise bDivisionNr limits the row to the current division. The value is
        /// stored as SQL text built below.
        /// </summary>
        public static Boolean gbSetUserPreference(ClientInfo oClientInfo, String sPreference, Object vntValue, Boolean bGlobal,
		Boolean bDivisionNr, String sUser)
	{
            String sWhere;
            String sValue;
            String sOldValue;
            Boolean bUpdate = false;

            // Keys on user and preference only; the division filter is appended later and only for
            // the non-global table.
            sWhere = "UserName=" + DataTools.gsStr2Sql(sUser) + " AND Preference=" + DataTools.gsStr2Sql(sPreference);
            // Null and empty values are both stored as an empty SQL string literal.
            if (System.Convert.ToString(vntValue).bIsNullOrEmpty())
                sValue = "''";
            else
	    {
                    // Enums are stored as their numeric value, not their name. Unboxing to int
                    // only succeeds when the enum's underlying type is int; any other underlying
                    // type throws InvalidCastException.
                    if (vntValue.GetType().IsEnum)
                    {
                        sValue = ((int)vntValue).ToString().gs2Sql();
                    }
                    else
                    {
                        sValue = DataTools.gsStr2Sql(System.Convert.ToString(vntValue));
                    }
	    }
            // "$&$" is a default that no stored value is expected to equal. Getting it back means
            // the code treats the row as missing and will INSERT.
            sOldValue = System.Convert.ToString(gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr, "$&$", sUser));

            // If the stored text already equals the new value's text, nothing is written. For
            // example, an old value of "5" and a new int 5 both give "5", so the method returns
            // true at once.
            if (sOldValue == System.Convert.ToString(vntValue)) return true;
            if (sOldValue != "$&$") bUpdate = true;

            // Global rows go to tsUserPreferencesGlobal on the global data source and never carry
            // a DivisionNr.
            if (bGlobal)
	    {
                if (bUpdate)
                    DataMethods2.glDBUpdate(oClientInfo, "tsUserPreferencesGlobal", "PrefValue=" + sValue, sWhere,
                                             dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                else
                {
                    String sSQL = "INSERT INTO tsUserPreferencesGlobal(UserName,Preference,PrefValue)" +
                                   "VALUES(" + DataTools.gsStr2Sql(sUser) + "," + DataTools.gsStr2Sql(sPreference) + "," + sValue + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                }
	    }
            else
	    {
                // With bDivisionNr the UPDATE only touches the current division's row. Without it,
                // the UPDATE matches the user's rows for this preference in every division.
                if (bDivisionNr)
                    sWhere += " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();

                if (bUpdate)
                    DataMethods2.glDBUpdate(oClientInfo, "tsUserPreferences", "PrefValue=" + sValue, sWhere);
                else
                {
                    // The INSERT always fills DivisionNr: the current division when bDivisionNr is
                    // set, otherwise 0, as the next lines append.
                    String sSQL = "INSERT INTO tsUserPreferences(UserName,Preference,PrefValue,DivisionNr)" +
                                   "VALUES(" + DataTools.gsStr2Sql(sUser) + "," + DataTools.gsStr2Sql(sPreference) + "," + sValue + ",";
                    if (bDivisionNr)
                        sSQL += oClientInfo.oClientProperties.lDivisionNr.ToString();
                    else
                        sSQL += "0";
                    sSQL += ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
            }

            return true;
        }

        /// <summary>
        /// Same upsert as the user setter, but keyed by GroupName in tsUserGroupPreferences. There
        /// is no global variant, and it also returns true on every path.
        /// </summary>
        public static Boolean gbSetUserGroupPreference(ClientInfo oClientInfo, String sPreference, Object vntValue,
                              Boolean bDivisionNr, String sUserGroup)
	{
	    String sWhere;
            String sValue;
            String sOldValue;
            Boolean bUpdate = false;

            sWhere = "GroupName=" + DataTools.gsStr2Sql(sUserGroup) + " AND Preference=" + DataTools.gsStr2Sql(sPreference);
            if (System.Convert.ToString(vntValue).bIsNullOrEmpty())
                sValue = "''";
            else
	    {
                    if (vntValue.GetType().IsEnum)
                    {
                        sValue = ((int)vntValue).ToString().gs2Sql();
                    }
                    else
                    {
                        sValue = DataTools.gsStr2Sql(System.Convert.ToString(vntValue));
                    }
	    }
            // The sentinel default marks a missing group row, which leads to the INSERT branch
            // below.
            sOldValue = System.Convert.ToString(gvntGetUserGroupPreference(oClientInfo, sPreference, bDivisionNr, "$&$", sUserGroup));

            if (sOldValue == System.Convert.ToString(vntValue)) return true;
            if (sOldValue != "$&$") bUpdate = true;

            // The division filter is appended after the existence check. The check applies the
            // same filter itself, through bDivisionNr passed to gvntGetUserGroupPreference.
            if (bDivisionNr)
                sWhere += " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();

            if (bUpdate)
                DataMethods2.glDBUpdate(oClientInfo, "tsUserGroupPreferences", "PrefValue=" + sValue, sWhere);
            else
            {
                String sSQL = "INSERT INTO tsUserGroupPreferences(GroupName,Preference,PrefValue,DivisionNr)" +
                               "VALUES(" + DataTools.gsStr2Sql(sUserGroup) + "," + DataTools.gsStr2Sql(sPreference) + "," + sValue + ",";
                if (bDivisionNr)
                    sSQL += oClientInfo.oClientProperties.lDivisionNr.ToString();
                else
                    sSQL += "0";
                sSQL += ")";
                DataMethods2.glDBExecute(oClientInfo, sSQL);
            }

            return true;
	}

        /// <summary>
        /// Reads a preference for the current user, without the group fallback.
        /// </summary>
        public static Object gvntGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
		Boolean bDivisionNr = false, Object vntDefault = null)
        {
            return gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr, vntDefault,
                                             oClientInfo.oClientProperties.sCurrentUser);
        }

        /// <summary>
        /// Reads a preference for sUser without the group fallback; vntDefault comes back when no
        /// row matches.
        /// </summary>
        public static Object gvntGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
                Boolean bDivisionNr, Object vntDefault, String sUser)
        {
            return gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr, vntDefault, sUser, false);
        }

        /// <summary>
        /// Main preference reader that all the typed getters funnel into. With bGlobal it reads
        /// tsUserPreferencesGlobal and ignores both bDivisionNr and bWithUserGroups. Otherwise it
        /// reads tsUserPreferences, optionally falling back to the user's groups.
        /// </summary>
        public static Object gvntGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
                Boolean bDivisionNr, Object vntDefault, String sUser, Boolean bWithUserGroups)
        {
            Object vntReturn;
            String sWhere;

            sWhere = "UserName=" + DataTools.gsStr2Sql(sUser) + " AND Preference=" + DataTools.gsStr2Sql(sPreference);

            if (bGlobal)
            {
                vntReturn = DataMethods.gvntGetDBValue(oClientInfo, "PrefValue", "tsUserPreferencesGlobal", sWhere,
                                             vntDefault, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            }
            else
            {
                if (bDivisionNr)
                    sWhere += " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();

                // Wenn Userpräferenz sele existiert, diese zurück geben, ansonsten erst nach evt. GroupPräferenz suchen!
                if (bWithUserGroups)
                {
                    // An explicit existence check is needed because a stored value equal to the
                    // default could not otherwise be told apart from a missing row.
                    if (DataMethods.gbDBExists(oClientInfo, "PrefValue", "tsUserPreferences", sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        vntReturn = DataMethods.gvntGetDBValue(oClientInfo, "PrefValue", "tsUserPreferences", sWhere,
                                                                 vntDefault, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                    else
                    {
                        String sSortedGroups;
                        // The groups come back as one ';'-separated string. Empty pieces, such as
                        // one left by a trailing separator, are skipped below.
                        sSortedGroups = PermissionInfos.gsGetUserGroups(oClientInfo, sUser);
                        String[] sGroups;
                        sGroups = sSortedGroups.Split(';');
                        foreach (String sGroup in sGroups)
                        {
                            if (sGroup.bIsNotNullOrEmpty())
                            {
                                vntReturn = gvntGetUserGroupPreference(oClientInfo, sPreference, bDivisionNr,
                                                                         vntDefault, sGroup);
                                // This is a reference comparison between objects. The first group
                                // whose lookup returns an object other than the vntDefault
                                // instance wins, so the order of the groups string decides
                                // precedence.
                                if (vntReturn != vntDefault)
                                    return vntReturn;
                            }
                        }
                        // No user row and no group produced a value, so the caller's default is
                        // returned.
                        return vntDefault;
                    }
                }
                else
                {
                    vntReturn = DataMethods.gvntGetDBValue(oClientInfo, "PrefValue", "tsUserPreferences", sWhere,
                                                             vntDefault, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

            }
            return vntReturn;
        }

        /// <summary>
        /// Reads one group preference from the client data source. bDivisionNr limits the lookup to
        /// the current division.
        /// </summary>
        public static Object gvntGetUserGroupPreference(ClientInfo oClientInfo, String sPreference, Boolean bDivisionNr,
								Object vntDefault, String sUserGroup)
        {
            Object vntReturn;
            String sWhere = "GroupName=" + DataTools.gsStr2Sql(sUserGroup) + " AND Preference=" +
                            DataTools.gsStr2Sql(sPreference);

            if (bDivisionNr)
                sWhere += " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();

            vntReturn = DataMethods.gvntGetDBValue(oClientInfo, "PrefValue", "tsUserGroupPreferences", sWhere,
		                vntDefault, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return vntReturn;
        }

        /// <summary>
        /// String wrappers over gvntGetUserPreference. Convert.ToString turns a null result into an
        /// empty string.
        /// </summary>
        public static String gsGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
				Boolean bDivisionNr = false, String sDefault = "")
        {
            return System.Convert.ToString(gvntGetUserPreference(oClientInfo,sPreference,bGlobal,bDivisionNr,sDefault));
        }

        public static String gsGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
                Boolean bDivisionNr, String sDefault, String sUser)
        {
            return System.Convert.ToString(gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr, sDefault, sUser));
        }

        public static String gsGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
                Boolean bDivisionNr, String sDefault, String sUser, Boolean bWithUserGroups)
        {
            return System.Convert.ToString(gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr,
                                                                   sDefault, sUser, bWithUserGroups));
        }

        /// <summary>Preference of the current user (not global).</summary>
        public static int glGetUserPreference(ClientInfo oClientInfo, String sPreference) => glGetUserPreference(oClientInfo, sPreference, false);
        /// <summary>
        /// Reads a non-global, non-division preference of the current user as text, with "" as the
        /// default.
        /// </summary>
        public static String gsGetUserPreference(ClientInfo oClientInfo, String sPreference) => gsGetUserPreference(oClientInfo, sPreference, false);
        /// <summary>
        /// Writes a non-global, non-division preference for the current user.
        /// </summary>
        public static Boolean gbSetUserPreference(ClientInfo oClientInfo, String sPreference, Object vntValue) => gbSetUserPreference(oClientInfo, sPreference, vntValue, false);

        /// <summary>
        /// Integer wrappers. The raw value, or lDefault when no row exists, is converted with
        /// DataTypeFunctions.glCInt.
        /// </summary>
        public static int glGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
				Boolean bDivisionNr = false, int lDefault = 0)
        {
            return DataTypeFunctions.glCInt(gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr, lDefault));
        }

        public static  int glGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
                Boolean bDivisionNr, int lDefault, String sUser)
        {
            return DataTypeFunctions.glCInt(gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr, lDefault,
                                                                    sUser));
        }

        public static int glGetUserPreference(ClientInfo oClientInfo, String sPreference, Boolean bGlobal,
                Boolean bDivisionNr, int lDefault, String sUser, Boolean bWithUserGroups)
        {
            return DataTypeFunctions.glCInt(gvntGetUserPreference(oClientInfo, sPreference, bGlobal, bDivisionNr,
                                                                   lDefault, sUser, bWithUserGroups));
        }

        /// <summary>
        /// Returns the display description of the current user.
        /// </summary>
        public static String gsGetUserDesc(ClientInfo oClientInfo)
        {
            return gsGetUserDesc(oClientInfo, "");
        }

        /// <summary>
        /// Resolves a user's display text and caches it per session under ("GeneralProperty",
        /// "UserDesc", name). Later calls for the same name skip the database.
        /// </summary>
        public static String gsGetUserDesc(ClientInfo oClientInfo, String sUserName)
        {
            String sResult;
            SessionCache oCache;
            String sName;

            sName = sUserName;
	    if (sName.bIsNullOrEmpty()) sName = oClientInfo.oClientProperties.sCurrentUser;
            oCache = oClientInfo.oSessionCache;

            // The cache is checked before any query. A description changed in tsUsers during the
            // session is therefore not seen here.
            if (oCache.gbExistsValue("GeneralProperty", "UserDesc", sName))
	    {
	        return oCache.gsGetValue("GeneralProperty", "UserDesc", sName);
	    }

	    // "$1" serves as the default so that a missing user row can be detected.
	    sResult = DataMethods.gsGetDBValue(oClientInfo, "UserDesc", "tsUsers", "UserInitials=" +
		      DataTools.gsStr2Sql(sName), "$1");
	    if (sResult == "$1" || sResult.bIsNullOrEmpty()) 	// Wenn UserDesc nicht angegeben wurde,
		sResult = DataMethods.gsGetDBValue(oClientInfo, "UserName", "tsUsers", "UserInitials=" +
				DataTools.gsStr2Sql(sName), sName);		// gesetzten Usernamen nehmen

	    // Whatever was found is cached, including the plain initials fallback for unknown users.
	    oCache.gbSetValue("GeneralProperty", "UserDesc", sName, sResult);

	    return sResult;
        }
        /// <summary>
        /// Takes a ';'-separated list of user initials and returns their descriptions joined with
        /// ';' in the same order. For example, "AB;CD" gives desc(AB);desc(CD).
        /// </summary>
        public static String gsGetUsersDesc(ClientInfo oClientInfo, String sUserNames)
        {
            String[] g_sUsers;
            Int32 lUser;
            String sResult = "";

            g_sUsers = StringFunctions.Split(sUserNames, ";");

            // Each entry goes through gsGetUserDesc, so entries share its session cache.
            for (lUser = 0; lUser <= BasicFunctions.UBound(g_sUsers); lUser++)
            {
                if (lUser > 0) sResult += ";";

                sResult += gsGetUserDesc(oClientInfo, g_sUsers[lUser]);
            }
            return sResult;
        }

        /// <summary>
        /// Reads UserName1 for the given initials, or for the current user when empty. For an
        /// unknown user the initials themselves are returned.
        /// </summary>
        public static String gsGetUserFirstName(ClientInfo oClientInfo, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            if (sName.bIsNullOrEmpty()) sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserName1", "tsUsers", "UserInitials="
		         + DataTools.gsStr2Sql(sName), sName);
            return sRet;
        }

        /// <summary>
        /// Reads UserName2 the same way, also falling back to the initials.
        /// </summary>
        public static String gsGetUserLastName(ClientInfo oClientInfo, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            if (sName.bIsNullOrEmpty()) sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserName2", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(sName), sName);
            return sRet;
        }

        /// <summary>
        /// Reads UserFunction; an unknown user yields "".
        /// </summary>
        public static String gsGetUserFunction(ClientInfo oClientInfo, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            if (sName.bIsNullOrEmpty()) sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserFunction", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(sName), "");
            return sRet;
        }

        /// <summary>
        /// Maps initials (UserInitials) to the login name (UserName). An unknown user yields the
        /// initials themselves.
        /// </summary>
        public static String gsGetUserLoginName(ClientInfo oClientInfo, String sUserName = "")
        {
            String g_sUserName;
            String sRet;

            g_sUserName = sUserName;
            if (g_sUserName.bIsNullOrEmpty()) g_sUserName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserName", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(g_sUserName), g_sUserName);
            return sRet;
        }

        /// <summary>
        /// Returns the stored password hash from UserPwd for the given or current user.
        /// </summary>
        public static String gsGetUserPWD(ClientInfo oClientInfo, String sAppName, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            // With no ClientInfo one is created for the app. In that case an empty user name is
            // not replaced, because there is no current user to take it from.
            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);
            else if (sName.bIsNullOrEmpty())
                sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = UserPwd.gsGetUserPwdHash(oClientInfo, sName);

            return sRet;
        }

        /// <summary>
        /// Reverse lookup: from a login name (UserName) to the initials (UserInitials), or "" when
        /// not found. An empty login is passed through unchanged.
        /// </summary>
        public static String gsGetUserID(ClientInfo oClientInfo, String sAppName, String sLoginName = "")
        {
            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);

            String sRet;
            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tsUsers", "UserName=" +
                     DataTools.gsStr2Sql(sLoginName), "");

            return sRet;
        }

        /// <summary>
        /// Reads UserEMail for the given or current user, with "" when missing. The null-ClientInfo
        /// handling matches gsGetUserPWD.
        /// </summary>
        public static String gsGetUserEMail(ClientInfo oClientInfo, String sAppName, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);
            else if (sName.bIsNullOrEmpty())
                sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserEMail", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(sName), "");

            return sRet;
        }

        /// <summary>
        /// Reads UserTelephone with the same name and ClientInfo handling as gsGetUserEMail.
        /// </summary>
        public static String gsGetUserTelephone(ClientInfo oClientInfo, String sAppName, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);
            else if (sName.bIsNullOrEmpty())
                sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserTelephone", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(sName), "");

            return sRet;
        }

        /// <summary>
        /// Reads UserMobilePhone with the same name and ClientInfo handling as gsGetUserEMail.
        /// </summary>
        public static String gsGetUserMobilePhone(ClientInfo oClientInfo, String sAppName, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);
            else if (sName.bIsNullOrEmpty())
                sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserMobilePhone", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(sName), "");

            return sRet;
        }

        /// <summary>
        /// Reads UserFax with the same name and ClientInfo handling as gsGetUserEMail.
        /// </summary>
        public static String gsGetUserFax(ClientInfo oClientInfo, String sAppName, String sUserName = "")
        {
            String sName;
            String sRet;

            sName = sUserName;
            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);
            else if (sName.bIsNullOrEmpty())
                sName = oClientInfo.oClientProperties.sCurrentUser;

            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserFax", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(sName), "");

            return sRet;
        }

        /// <summary>
        /// Maps an account of an external partner to a local login. tsUserAccountData gives the
        /// login for (PartnerID, ForeignUser), and that login must also exist in tsUsers. Returns
        /// the login name, or "" when either step finds nothing.
        /// </summary>
        public static String gsGetForeignUserLogin(ClientInfo oClientInfo, String sPartnerID, String sForeignUserName,
                       ref String vntDemoPwd, String sAppName)
        {
            String sUserName;
            String sRet;
            String sDemoPwd = "";

            // Cleared first so that the early returns also leave the ref argument empty.
            vntDemoPwd = "";

            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);

            sUserName = DataMethods.gsGetDBValue(oClientInfo, "UserLogIn", "tsUserAccountData", "PartnerID=" +
                      DataTools.gsStr2Sql(sPartnerID) + " AND ForeignUser=" +
                      DataTools.gsStr2Sql(sForeignUserName), "");
            if (sUserName.bIsNullOrEmpty()) return "";
            // Only confirms that the login exists in tsUsers; the initials found here are not
            // returned.
            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserInitials", "tsUsers", "UserName=" +
                      DataTools.gsStr2Sql(sUserName), "");
            if (sRet.bIsNullOrEmpty()) return "";

            vntDemoPwd = sDemoPwd;

            return sUserName;
        }

        public static String gsGetUserLanguage(ClientInfo oClientInfo, String sAppName)
        {
            return gsGetUserLanguage(oClientInfo, sAppName, "");
        }

        /// <summary>
        /// Reads UserLanguage for the given or current user, with "" when missing.
        /// </summary>
        public static String gsGetUserLanguage(ClientInfo oClientInfo, String sAppName, String sUserName)
        {
            String sName = sUserName;
            if (oClientInfo == null)
                oClientInfo = ClientInfoMethods.goCreateClientInfo("WebShop", "<WEBSHOP_PASSWORD>", sAppName);
            else if (sName.bIsNullOrEmpty())
                sName = oClientInfo.oClientProperties.sCurrentUser;

            String sRet;
            sRet = DataMethods.gsGetDBValue(oClientInfo, "UserLanguage", "tsUsers", "UserInitials=" +
                     DataTools.gsStr2Sql(sName), "");
            return sRet;
        }

        /// <summary>
        /// Changes a password after a chain of checks, stopping at the first that fails. The checks
        /// are: old password, repetition, non-empty, different from the current one, and the
        /// security policy. Each failure adds a message to oClientInfo.oErrors and returns false.
        /// Passing "$SetNew$" as sOldPWD skips the old-password check; gbPwdLossSetNewPwd relies on
        /// this.
        /// </summary>
        public static Boolean gbSetUserPWD(ClientInfo oClientInfo, String sAppName, String sOldPWD, String sNewPWD, String sNewRep, String sUserName = "")
        {
            String sName;
            String sLastErr = "";
            Boolean bReturn;

            try
            {
                bReturn = false;
                sName = sUserName;

                // Without a ClientInfo there is no error list, so the method just returns false.
                if (oClientInfo == null)
                {
                    sLastErr = "System: Es wurde kein Verweis auf ein ClientInfo Objekt angegeben.";
                    return false;
                }

                if (sName.bIsNullOrEmpty()) sName = oClientInfo.oClientProperties.sCurrentUser;

                if (sOldPWD != "$SetNew$" && !UserPwd.gbCheckUserPwd(oClientInfo, sName, sOldPWD))
                {
                    sLastErr = "Das alte Kennwort ist falsch!";
                    oClientInfo.oErrors.bAdd(0, sLastErr, "");
                    return false;
                }

                // The repetition is compared before the empty check, so an empty password with a
                // matching empty repetition reaches the empty check below.
                if (sNewPWD != sNewRep)
                {
                    sLastErr = "Die Wiederholung stimmt nicht mit dem neuen Kennwort überein!";
                    oClientInfo.oErrors.bAdd(0, sLastErr, "");
                    return false;
                }
                if (sNewPWD.bIsNullOrEmpty())
                {
                    sLastErr = "Das Kennwort darf nicht leer sein!";
                    oClientInfo.oErrors.bAdd(0, sLastErr, "");
                    return false;
                }

                // A new password that already validates against the stored hash is the same
                // password, so it is rejected.
                if (UserPwd.gbCheckUserPwd(oClientInfo, sName, sNewPWD))
                {
                    sLastErr = "Das neue Kennwort muss sich von dem bestehenden unterscheiden!";
                    oClientInfo.oErrors.bAdd(0, sLastErr, "");
                    return false;
                }

                // The policy check fills sLastErr with its own message, which is recorded as the
                // error.
                if (!Tools.gbCheckPasswordSecurity(oClientInfo, sNewPWD, ref sLastErr))
                {
                    oClientInfo.oErrors.bAdd(0, sLastErr, "");
                    return false;
                }

                // The result of the store operation is returned directly. Failures inside it are
                // not added to oErrors here.
                return UserPwd.gbSetUserPwd(oClientInfo, sName, sNewPWD);
            }
            catch (Exception e)
            {
                // An exception ends up as a false result, with its message recorded after the
                // catch.
                bReturn = false;
                sLastErr = e.Message;
            }

            if (!bReturn) oClientInfo.oErrors.bAdd(0, sLastErr, "");

            return bReturn;
        }

        /// <summary>
        /// Sets UserEMail for the given or current user. False means the UPDATE reported no
        /// affected rows, for example for unknown initials, and that case is also recorded in
        /// oErrors. The address is not validated here.
        /// </summary>
        public static Boolean gbSetUserEMail(ClientInfo oClientInfo, String sAppName, String sEMail, String sUserName = "")
        {
            String sName;
            Int32 lReturn;
            String sLastErr;

            sName = sUserName;

            if (oClientInfo == null)
            {
                sLastErr = "System: Es wurde kein Verweis auf ein ClientInfo Objekt angegeben.";
                return false;
            }

            if (sName.bIsNullOrEmpty()) sName = oClientInfo.oClientProperties.sCurrentUser;

            lReturn =
                             DataMethods2.glDBUpdate(oClientInfo, "tsUsers", "UserEMail=" + DataTools.gsStr2Sql(sEMail),
                                         "UserInitials=" + DataTools.gsStr2Sql(sName));

            if (lReturn <= 0)
            {
                sLastErr = "Datenbank: Es wurde eine ungültige Zeilenzahl zurückgegeben.";
                oClientInfo.oErrors.bAdd(0, sLastErr, "");
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Sets UserLanguage the same way as gbSetUserEMail, returning false and recording an error
        /// when no row is updated.
        /// </summary>
        public static Boolean gbSetUserLanguage(ClientInfo oClientInfo, String sAppName, String sLanguage, String sUserName = "")
        {
            String sName;
            Int32 lReturn;
            String sLastErr;

            sName = sUserName;

            if (oClientInfo == null)
            {
                sLastErr = "System: Es wurde kein Verweis auf ein ClientInfo Objekt angegeben.";
                return false;
            }

            if (sName.bIsNullOrEmpty()) sName = oClientInfo.oClientProperties.sCurrentUser;

            lReturn =
                DataMethods2.glDBUpdate(oClientInfo, "tsUsers", "UserLanguage=" + DataTools.gsStr2Sql(sLanguage),
                               "UserInitials=" + DataTools.gsStr2Sql(sName));

            if (lReturn <= 0)
            {
                sLastErr = "Datenbank: Es wurde eine ungültige Zeilenzahl zurückgegeben.";
                oClientInfo.oErrors.bAdd(0, sLastErr, "");
                return false;
            }
            else
                return true;
        }

        public static Boolean gbCheckEMailAddress(String sAddress)
        {
            RegEx oRE = new RegEx("^[_\\.0-9A-Za-z-]+@([0-9A-Za-z][0-9A-Za-z-]+\\.)+[A-Za-z]{2,}$");
            return oRE.bMatches(sAddress);
        }

        /// <summary>
        /// Issues a reset code for a login in tdLogSendPwdCodes and returns it, or "ERRCOUNT" while
        /// the user must wait. One row per login holds the code, the send time and the number of
        /// resends.
        /// </summary>
        public static String gsCreatePwdLossCode(ClientInfo oClientInfo, String sUserLogin)
        {
            // Erzeuge Zufallscode zur Änderung des Kennworts

            String sTable = "tdLogSendPwdCodes";
            String sWhere = "UserLogin=@UserLogin";
            // The login is passed as a query parameter, and the same parameter set is reused for
            // every statement below.
            QueryParams oParams = new QueryParams("UserLogin", sUserLogin);

            byte[] abRnd = new byte[4];
            using (RNGCryptoServiceProvider oRng = new RNGCryptoServiceProvider())
                oRng.GetBytes(abRnd);
            // Maps 4 random bytes to 100000–999999, so the code always has six digits. For
            // example, 1234567 % 900000 = 334567, plus 100000 gives 434567, and the code is
            // "MF434567".
            int iRnd = (100000 + (int)(BitConverter.ToUInt32(abRnd, 0) % 900000));
            var sCode = "MF" + iRnd.ToString();

            oParams.AddParamString("PwdCode", sCode);
            oParams.AddParamDateTime("SendDate", DateTime.Now);

            // The existence check and the later UPDATE both filter on the login alone.
            Boolean bExists = DataMethods.gbDBExistsPQ(oClientInfo, "UserLogin", sTable, sWhere, oParams,
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);

            if (bExists)
            {		// Check if user has to wait some minutes
                // SendCount is read before it is increased. Starting from 0 on insert, the count
                // is 3 by the fifth request, and that request is the first that can be throttled.
                int iCnt = DataMethods.glGetDBValuePQ(oClientInfo, "SendCount", sTable, sWhere, oParams, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);

                if (iCnt > 2)
                {
                    DateTime dtSent = DataMethods.gdtGetDBValuePQ(oClientInfo, "SendDate", sTable, sWhere, oParams, DataTypeFunctions.dtNull, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);

                    // The wait grows by 5 minutes per send above 2 and is measured from the last
                    // send. For example, SendCount 4 blocks until 10 minutes after SendDate.
                    if (dtSent.AddMinutes(5 * (iCnt - 2)) > DateTime.Now)
                    {
                        return "ERRCOUNT";
                    }
                }

                // Each resend replaces the code and resets SendDate, so earlier codes stop
                // matching and the expiry window restarts.
                String sUpdate = "SendCount=SendCount+1, PwdCode=@PwdCode, SendDate=@SendDate";
                DataMethods2.glDBUpdatePQ(oClientInfo, sTable, sUpdate, sWhere, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            }
            else
            {
                // A new row starts with SendCount 0, so the first resend is counted but not
                // throttled.
                oParams.AddParamInt("SendCount", 0);
                String sInsert = "INSERT INTO tdLogSendPwdCodes(UserLogin,SendDate,SendCount,PwdCode) VALUES(@UserLogin,@SendDate,@SendCount,@PwdCode)";
                DataMethods2.glDBExecutePQ(oClientInfo, sInsert, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            }

            return sCode;
        }

        /// <summary>
        /// Validates a reset code for a login. A code that does not match, or that was sent more
        /// than 15 minutes ago, fails and is invalidated. A valid code without bReset only clears
        /// the resend counter, so the same code can be checked again. bReset invalidates the code
        /// in every case.
        /// </summary>
        public static Boolean gbCheckPwdLossCode(ClientInfo oClientInfo, String sUserLogin, String sCode, Boolean bReset)
        {
            Boolean bReturn = true;

            // "-1" is the value written on invalidation, so it must never count as a valid code.
            if (sCode.bIsNullOrEmpty() || sCode == "-1") return false;

            String sTable = "tdLogSendPwdCodes";
            String sWhere = "UserLogin=@UserLogin";
		            QueryParams oParams = new QueryParams("UserLogin", sUserLogin);

		            Boolean bRemove = false;
            // When no row exists, "" comes back, which never equals a non-empty code, so the call
            // fails and the UPDATE below touches nothing.
            String sCodeDB = DataMethods.gsGetDBValuePQ(oClientInfo, "PwdCode", sTable, sWhere, oParams, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);

            if (sCode != sCodeDB)
            {
                bReturn = false;
                bRemove = true;
            }
            if (bReturn)
            {
                DateTime dtRec = DataMethods.gdtGetDBValuePQ(oClientInfo, "SendDate", sTable, sWhere, oParams, DataTypeFunctions.dtNull, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
                // Codes expire 15 minutes after SendDate, which each resend resets.
                if (dtRec.AddMinutes(15) < DateTime.Now)
                {
                    bReturn = false;
                    bRemove = true;
                }
            }
            if (bReset) bRemove = true;

            if (bRemove)
            {
                DataMethods2.glDBUpdatePQ(oClientInfo, sTable, "PwdCode='-1'", sWhere, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            }
            else
            {
                // A successful check without reset sets SendCount to 0, which lifts any wait
                // imposed by gsCreatePwdLossCode.
                DataMethods2.glDBUpdatePQ(oClientInfo, sTable, "SendCount=0", sWhere, oParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);
            }

            return bReturn;
        }

        /// <summary>
        /// Completes a password reset for login sUID using a code from gsCreatePwdLossCode. The
        /// steps are: check the input, validate the code without consuming it, resolve the user,
        /// check the new password against each unlocked database of the user, store it, then
        /// consume the code. sErr receives a translated message on every path, including success.
        /// </summary>
        public static Boolean gbPwdLossSetNewPwd(ClientInfo oClientInfo, String sUID, String sCode, String sNewPwd,
                      String sNewPwd2, String sLanguage, ref String sErr)
        {
            if (sNewPwd.bIsNullOrEmpty())
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie das neue Kennwort an.");
                return false;
            }
            else if (sNewPwd != sNewPwd2)
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Das angegebene Kennwort stimmt nicht mit der Wiederholung überein.");
                return false;
            }

            // The code is only checked here and not consumed, so a failed policy check still
            // leaves it usable until it expires.
            if (!gbCheckPwdLossCode(oClientInfo, sUID, sCode, false))
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Dieser Code ist ungültig oder abgelaufen, bitte fordern Sie einen neuen Code an.");
                return false;
            }

            // sUID is a login name; gsGetUserID turns it into the initials used as UserID in
            // tsUserDatabases.
            var sUserID = gsGetUserID(oClientInfo, oClientInfo.sAppName, sUID);

            if (sUserID.bIsNullOrEmpty())
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Benutzers.");
                return false;
            }

            // The language comes from the user record. Only later messages use it, which is why
            // the earlier messages are translated without it.
            sLanguage = gsGetUserLanguage(oClientInfo, oClientInfo.sAppName, sUserID);

            // Lists the user's databases that are not locked, from the global data source.
            FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "d.DatabaseName", "tsUserDatabases ud INNER JOIN tsDatabases d ON ud.DatabaseName=d.DatabaseName", "d.IsLocked=0 and ud.UserID=" + sUserID.gs2Sql(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceGlobal);

            if (rs.EOF)
            {
                sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Datenbankinformationen.", sLanguage);
                return false;
            }
            // oClientInfo is switched to each database in turn, because the password policy is
            // checked per database. After the loop it stays on the last database, and gbSetUserPWD
            // runs there.
            while (!rs.EOF)
            {
                if (!ClientInfoMethods.gbSetClientInfoDatabase(oClientInfo, rs[0].sValue, oClientInfo.sAppName))
                {
                    sErr = Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Datenbankinformationen.", sLanguage);
                    return false;
                }

                String sPwdHelp = "";
                if (!Tools.gbCheckPasswordSecurity(oClientInfo, sNewPwd, ref sPwdHelp))
                {
                    sErr = Dictionary.gsTranslate(oClientInfo, sPwdHelp, sLanguage);
                    return false;
                }

                rs.MoveNext();
            }

            // "$SetNew$" skips the old-password check. The repetition, difference and policy
            // checks in gbSetUserPWD still run.
            if (!gbSetUserPWD(oClientInfo, oClientInfo.sAppName, "$SetNew$", sNewPwd, sNewPwd2, sUserID))
            {
                // Uses the text that gbSetUserPWD recorded in oErrors, with a generic message when
                // none was recorded.
                sErr = oClientInfo.oErrors.sErrText();
                if (sErr.bIsNullOrEmpty()) sErr = "Beim Setzen des Kennworts ist ein Fehler aufgetreten";
                sErr = Dictionary.gsTranslate(oClientInfo, sErr, sLanguage);
                return false;
            }

            // Consumes the code only after the password was stored, by writing '-1' through
            // bReset.
            gbCheckPwdLossCode(oClientInfo, sUID, sCode, true);

            sErr = Dictionary.gsTranslate(oClientInfo, "Das Kennwort wurde geändert");

            return true;
        }
    }
}
