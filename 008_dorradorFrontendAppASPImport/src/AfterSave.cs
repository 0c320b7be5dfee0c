/*
 * Runs a post-save step named by a "Module.Class" string and a function name through
 * gbExecuteMethod, with the namespace built from the class part and the function trimmed. Any text
 * that comes back in sProperty is logged, and a missing class or function counts as success.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.ASPImport
{
  /// <summary>
  /// Nachverarbeitungsplugin
  /// </summary>
  public class AfterSave
  {

    #region gbExecute
    public Boolean gbExecute(Sys.Data.ClientInfo oClientInfo, String sMenuID, String sClass, String sFunction)
    {
      String sNamespace, sModule;
      String[] asTemp;
      String sProperty = "";
      Boolean bCreated = false;

      if (sClass.bIsNotNullOrEmpty() && sFunction.bIsNotNullOrEmpty())
      {
        // Needs at least one dot, so "Orders.Post" gives module "Orders" and namespace suffix
        // "Post".
        asTemp = sClass.Split(".");
        sNamespace = "dorrador.FrontendApp.ASPImport." + asTemp[1];
        sModule = asTemp[0];
        // A module name ending in "11" is shortened before lookup.
        if (sModule.Right(2) == "11")            // eventuell als Bereichs.DLL ausserhalb des Pulgins angelegt
          sModule = sModule.Mid(1, sModule.Len() - 2);

        bCreated = dorrador.Sys.Main.Tools.gbExecuteMethod(oClientInfo, sModule, sNamespace, StringFunctions.Trim(sFunction), sMenuID, ref sProperty);
        if (sProperty.bIsNotNullOrEmpty())
          oClientInfo.LogSysEvent(sProperty);
      }
      else
        bCreated = true;

      return bCreated;
    }
    #endregion gbExecute

  }
}
