using System.IO;

namespace dorrador.FrontendApp.ASPRegistration
{
	public partial class ToolFunctions
	{
		/// <summary>
		/// Kopiert die Datenbank sSrcDB (Server sSrcServer) als sDestDB auf den Server sDestServer: Sicherung der Quelle
		/// ins Temp-Verzeichnis, dann Rücksicherung unter dem neuen Namen (DB-Benutzer der AppInstance sAppInstance).
		/// </summary>
		private static bool gbCopyDatabase(string sDestServer, string sDestDB, string sSrcServer, string sSrcDB, string sAppInstance)
		{
			var oAdminInfo = new AdminInfo();
			oAdminInfo.InitFromRegistry(sAppInstance);
			string sFile = Path.Combine(Path.GetTempPath(), sSrcDB + "_copy.bak");
			string sOldServer = sServer;
			try
			{
				sServer = sSrcServer;
				if (!gbBackupDatabase(oAdminInfo, sSrcDB, sFile)) return false;
				sServer = sDestServer;
				return gbRestoreDatabase(oAdminInfo, sDestDB, sFile, "", "", true);
			}
			finally
			{
				sServer = sOldServer;
				if (File.Exists(sFile)) File.Delete(sFile);
			}
		}
	}
}
