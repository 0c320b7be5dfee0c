/*
 * Groups a few static helpers from Data, Tools, FileObjects and Main behind instance members. Code
 * that holds a ClientInfo reaches them as oClientInfo.oClientApplication.X.Method, and every
 * member only forwards its arguments.
 */
using System;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    /// <summary>The libraries of the application as objects (oClientInfo.oClientApplication.DataTools.…).</summary>
    public class ClientApplication
    {
        /// <summary>
        /// The four fields are readonly and are created with the object, so each ClientApplication
        /// has one instance of each helper group.
        /// </summary>
        public readonly AppDataTools DataTools = new AppDataTools();
        public readonly AppStringTools StringTools = new AppStringTools();
        public readonly AppFileSystem FileSystem = new AppFileSystem();
        public readonly AppGeneralProperties GeneralProperties = new AppGeneralProperties();

        public class AppDataTools
        {
            /// <summary>
            /// Data.DataTools is qualified because the outer field DataTools would otherwise hide
            /// the static class name inside this nested class.
            /// </summary>
            public string gsStr2Sql(string sText) => Data.DataTools.gsStr2Sql(sText);
            public string gsDateTime2Sql(DateTime dtDate) => Data.DataTools.gsDateTime2Sql(dtDate);
        }

        public class AppStringTools
        {
            public string gsEncryptString(string sText) => StringFunctions.gsEncryptString(sText);
        }

        public class AppFileSystem
        {
            public FileObjects.Folder GetFolder(string sPath) => FileObjects.FileSystem.GetFolder(sPath);
            public void CopyFile(string sSource, string sTarget, bool bOverwrite) => FileObjects.FileSystem.CopyFile(sSource, sTarget, bOverwrite);
            public void DeleteFile(string sPath, bool bForce) => FileObjects.FileSystem.DeleteFile(sPath, bForce);
        }

        public class AppGeneralProperties
        {
            /// <summary>
            /// Main.GeneralProperties is qualified for the same reason: the outer field
            /// GeneralProperties has the same name.
            /// </summary>
            public bool gbGetGeneralProperty(ClientInfo oClientInfo, string sProperty, bool bDefault) => Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, sProperty, bDefault);
        }
    }
}
