using Microsoft.Win32;

namespace dorrador.Sys.Tools
{
    /// <summary>Installation values in the registry below SOFTWARE\dorrador.</summary>
    public static class RegistryFunctions
    {
        /// <summary>Reads a string value of SOFTWARE\dorrador\sKey (local machine or current user); sDefault and false
        /// when it is missing.</summary>
        public static bool gbGetRegistryValueString(string sKey, string sValueName, ref string sValue, bool bLocalMachine = true, string sDefault = "")
        {
            using (RegistryKey oKey = (bLocalMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(@"SOFTWARE\dorrador\" + sKey))
            {
                object vnt = oKey?.GetValue(sValueName);
                sValue = vnt == null ? sDefault : vnt.ToString();
                return vnt != null;
            }
        }
    }
}
