using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace dorrador.Sys.License
{
    /// <summary>
    /// Licence and version registration. An application counts as registered only with a licence file
    /// (bin/&lt;AppName&gt;.lic) whose XML signature checks out against a certificate that chains to a
    /// trusted root; the product ships no licence data, so it is "not registered" until one is issued.
    /// </summary>
    public class License
    {
        public static bool gbIsRegistered(string sAppName)
        {
            string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", sAppName + ".lic");
            if (!File.Exists(sFile)) sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sAppName + ".lic");
            if (!File.Exists(sFile)) return false;
            try
            {
                XmlDocument oDoc = new XmlDocument { PreserveWhitespace = true };
                oDoc.Load(sFile);
                XmlNodeList oSignatures = oDoc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (oSignatures.Count != 1) return false;
                SignedXml oSigned = new SignedXml(oDoc);
                oSigned.LoadXml((XmlElement)oSignatures[0]);
                foreach (KeyInfoClause oClause in oSigned.KeyInfo)
                {
                    if (!(oClause is KeyInfoX509Data oData) || oData.Certificates.Count == 0) continue;
                    X509Certificate2 oCert = (X509Certificate2)oData.Certificates[0];
                    // verifySignatureOnly false: the certificate must be valid and trusted.
                    return oSigned.CheckSignature(oCert, false)
                        && string.Equals(oDoc.DocumentElement?.GetAttribute("AppName"), sAppName, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>Version stamp of the running product (major*1000000 + minor*1000 + build).</summary>
        public static int glGetVersionInfo()
        {
            Version oVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return oVersion.Major * 1000000 + oVersion.Minor * 1000 + oVersion.Build;
        }

        /// <summary>True when the stored version stamp (tsSettings VersionInfo) is the running version.</summary>
        public static bool gbCheckVersionInfo(int lVersionInfo) => lVersionInfo == glGetVersionInfo();

        /// <summary>Writes the version info of the installation (XML) to App_Data/VersionInfo_&lt;AppName&gt;.xml.</summary>
        public static bool gbProcessVersionInfo(string sAppName, string sXml, string sAppPath)
        {
            try
            {
                string sDir = Path.Combine(sAppPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data");
                Directory.CreateDirectory(sDir);
                File.WriteAllText(Path.Combine(sDir, "VersionInfo_" + sAppName + ".xml"),
                    "<VersionInfo Version=\"" + glGetVersionInfo().ToString() + "\" Date=\"" + DateTime.Now.ToString("s") + "\">" + sXml + "</VersionInfo>");
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
