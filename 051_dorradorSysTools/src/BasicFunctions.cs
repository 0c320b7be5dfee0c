using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace dorrador.Sys.Tools
{
    /// <summary>Basic helpers: object creation by class name, VB functions, log, passwords, encryption, web request.</summary>
    public static class BasicFunctions
    {
        /// <summary>Creates the class by its full name in the product assembly, whatever the component name (either
        /// argument may hold the class); a name that is not full is matched by its last part. Null if not found.</summary>
        public static object CreateObject(string sComponent, string sClass)
        {
            Assembly oAsm = typeof(BasicFunctions).Assembly;
            Type oType = oAsm.GetType(sClass ?? "") ?? oAsm.GetType(sComponent ?? "");
            if (oType == null)
            {
                string sName = (sClass ?? "").Split('.').Last();
                Type[] aTypes = oAsm.GetTypes().Where(o => o.Name == sName && o.IsClass && !o.IsAbstract).ToArray();
                if (aTypes.Length == 1) oType = aTypes[0];
            }
            return oType == null ? null : Activator.CreateInstance(oType);
        }

        public static T IIf<T>(bool bExpression, T vntTrue, T vntFalse) => bExpression ? vntTrue : vntFalse;
        public static object IIf(bool bExpression, object vntTrue, object vntFalse) => bExpression ? vntTrue : vntFalse;

        /// <summary>Upper bound of the first dimension (-1 for an empty array).</summary>
        public static int UBound(Array aValues, int lDimension = 1) => aValues.GetUpperBound(lDimension - 1);

        /// <summary>Gives other work the processor for lMilliseconds.</summary>
        public static void DoEvents(int lMilliseconds = 0) => Thread.Sleep(lMilliseconds);
        public static void Sleep(int lMilliseconds) => Thread.Sleep(lMilliseconds);

        public static void LogSysEvent(string sMessage, wfEnumEventLogEntryTypes nType) => LogSysEvent(sMessage, "dorrador", nType);

        /// <summary>Writes a message to the system log (trace listeners).</summary>
        public static void LogSysEvent(string sMessage, string sLogName = "dorrador", wfEnumEventLogEntryTypes nType = wfEnumEventLogEntryTypes.wfEventLogEntryTypeError, int lEventID = 0)
        {
            string s = sLogName + " [" + lEventID + "]: " + sMessage;
            switch (nType)
            {
                case wfEnumEventLogEntryTypes.wfEventLogEntryTypeError: Trace.TraceError(s); break;
                case wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning: Trace.TraceWarning(s); break;
                default: Trace.TraceInformation(nType + " " + s); break;
            }
        }

        private const string msPwdChars = "abcdefghkmnpqrstuvwxyzABCDEFGHKLMNPQRSTUVWXYZ23456789";

        /// <summary>Random password of lLength letters and digits (without look-alikes such as 0/O, 1/l).</summary>
        public static string gsCreatePassword(int lLength)
        {
            var ab = new byte[lLength];
            using (var oRng = RandomNumberGenerator.Create()) oRng.GetBytes(ab);
            return new string(ab.Select(b => msPwdChars[b % msPwdChars.Length]).ToArray());
        }

        public static string gsGetGUID() => Guid.NewGuid().ToString();

        private static readonly Regex moEmail = new Regex(@"^[^@\s;,<>()""]+@[^@\s;,<>()""]+\.[A-Za-z0-9-]{2,}$");

        public static bool gbCheckEmailAdress(string sEmail) => moEmail.IsMatch((sEmail ?? "").Trim());

        /// <summary>Checks a list of addresses (separated by ; or ,); returns the invalid ones, "" if all are valid.</summary>
        public static string gsCheckEmailAdress(string sEmails) =>
            string.Join(";", (sEmails ?? "").Split(';', ',').Select(s => s.Trim()).Where(s => s.Length > 0 && !gbCheckEmailAdress(s)));

        /// <summary>Whole-value check against a named format (KEY: letters, digits, underscore; KEY2: also - and .;
        /// EMAIL) or else against sFormat as a regular expression.</summary>
        public static bool gbCheckFormat(string sFormat, string sValue)
        {
            sValue = sValue ?? "";
            switch (sFormat)
            {
                case "KEY": return Regex.IsMatch(sValue, @"^[A-Za-z0-9_]+$");
                case "KEY2": return Regex.IsMatch(sValue, @"^[A-Za-z0-9_.\-]+$");
                case "EMAIL": return gbCheckEmailAdress(sValue);
            }
            return Regex.IsMatch(sValue, "^(?:" + sFormat + ")$");
        }

        /// <summary>Downloads a URL (POST when sPostData is given); "" on failure. lTimeout in seconds, 0 = default.</summary>
        public static string gsWebRequest(string sURL, int lTimeout = 0, string sPostData = "", string sEncoding = "UTF-8")
        {
            try
            {
                using (var oClient = new TimeoutWebClient(lTimeout))
                {
                    oClient.Encoding = Encoding.GetEncoding(sEncoding);
                    return string.IsNullOrEmpty(sPostData) ? oClient.DownloadString(sURL) : oClient.UploadString(sURL, sPostData);
                }
            }
            catch (WebException ex)
            {
                LogSysEvent("gsWebRequest " + sURL + ": " + ex.Message, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                return "";
            }
        }

        private class TimeoutWebClient : WebClient
        {
            private readonly int mlTimeout;
            public TimeoutWebClient(int lTimeout) { mlTimeout = lTimeout; }
            protected override WebRequest GetWebRequest(Uri oUri)
            {
                WebRequest o = base.GetWebRequest(oUri);
                if (mlTimeout > 0) o.Timeout = mlTimeout * 1000;
                return o;
            }
        }

        private static byte[] mabKey(string sKey) => SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("dorrador" + sKey));

        /// <summary>AES with a key derived from sKey; the IV leads the result.</summary>
        public static byte[] gabEncrypt(byte[] abData, string sKey)
        {
            using (var oAes = Aes.Create())
            {
                oAes.Key = mabKey(sKey); oAes.GenerateIV();
                byte[] abEnc = oAes.CreateEncryptor().TransformFinalBlock(abData, 0, abData.Length);
                return oAes.IV.Concat(abEnc).ToArray();
            }
        }

        public static byte[] gabDecrypt(byte[] abData, string sKey)
        {
            using (var oAes = Aes.Create())
            {
                oAes.Key = mabKey(sKey); oAes.IV = abData.Take(16).ToArray();
                return oAes.CreateDecryptor().TransformFinalBlock(abData, 16, abData.Length - 16);
            }
        }

        public static string gsEncrypt(string sValue, string sKey) => Convert.ToBase64String(gabEncrypt(Encoding.UTF8.GetBytes(sValue ?? ""), sKey));
        public static string gsDecrypt(string sValue, string sKey) => Encoding.UTF8.GetString(gabDecrypt(Convert.FromBase64String(sValue ?? ""), sKey));
    }
}
