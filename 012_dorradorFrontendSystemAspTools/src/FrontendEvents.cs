/*
 * Builds script text for a named frontend event. It first raises a system before or after event
 * under a prefixed publisher name, and if that call returns false, whatever text it filled in is
 * returned unchanged. Otherwise it reads the matching tsFrontendEvents rows in EventIndex order,
 * from the global cache when enabled or else from the database. It keeps only rows whose partner
 * and module pass the permission check. gsFrontendEvent joins the plain rows' ActionCommand
 * values, while gsFrontendEventCb takes the rows with CallbackEvent = -1 and wraps them into a
 * JavaScript switch case that chains them as closures.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;


namespace dorrador.FrontendSystem.AspTools
{
	public class FrontendEvents
	{

    public FrontendEvents() : base()
    {
    }

    public static string gsFrontendEvent(Sys.Data.ClientInfo oClientInfo, string sEventPublisher, string sEventName, int lEventType)
    {
      Sys.Data.Recordset rs;
      string sFunction = "";
      string sPublisher = "";

      // The "ASP_" prefix applies only to the raised system event; the table query below still
      // filters on the unprefixed sEventPublisher.
      sPublisher = "ASP_" + sEventPublisher;
      // A value of 1 raises the after event; any other value, including 0 or negatives, raises the
      // before event.
      if (lEventType == 1) // Public Enums.enumFrontendEventType.eFrontendEventTypeAfter
      {
        if (!Sys.Main.SysEvents.gbRaiseAfterEvent(oClientInfo, sPublisher, sEventName, "", ref sFunction))
          return sFunction;
      }
      else
      {
        if (!Sys.Main.SysEvents.gbRaiseBeforeEvent(oClientInfo, sPublisher, sEventName, "", ref sFunction))
          return sFunction;
      }

      // ISNULL(CallbackEvent,0)=0 excludes callback rows, which only gsFrontendEventCb reads; both
      // string values are quoted through gsStr2Sql before being put into the filter.
      if (oClientInfo.oGlobalMemoryCache.bUseCache())
        rs = Sys.Data.DataMethods.grsGetDBRecordsetGlobalCache(oClientInfo, "*", "tsFrontendEvents", "EventPublisher=" + Sys.Data.DataTools.gsStr2Sql(sEventPublisher) + " AND EventName=" + Sys.Data.DataTools.gsStr2Sql(sEventName) + " AND EventType=" + Conversions.ToString(lEventType) + " AND ISNULL(CallbackEvent,0)=0 ", "", "EventIndex", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
      else
        rs = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsFrontendEvents", "EventPublisher=" + Sys.Data.DataTools.gsStr2Sql(sEventPublisher) + " AND EventName=" + Sys.Data.DataTools.gsStr2Sql(sEventName) + " AND EventType=" + Conversions.ToString(lEventType) + " AND ISNULL(CallbackEvent,0)=0 ", "", "EventIndex", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

      while (!rs.EOF)
      {
        // Commands are appended to whatever text the raised event already placed in sFunction,
        // each followed by a blank line; rows failing the permission check add nothing.
        if (Sys.Permissions.AddInModules.gbModulePermission(oClientInfo, rs.get_Item("PartnerID").sValue, rs.get_Item("ModuleID").sValue, ""))
          sFunction += rs.get_Item("ActionCommand").sValue + Environment.NewLine + Environment.NewLine;
        rs.MoveNext();
      }
      rs.Close();

      return sFunction;
    }

    // the differenc between this and frontendevent functions gsFrontendEvent is
    // this will add a callback is event name in ts frontend events is added callback within CDATA
    // so we can use this to make client side binding with js event hander
	public static string gsFrontendEventCb(Sys.Data.ClientInfo oClientInfo, string sEventPublisher, string sEventName, int lEventType)
    {
      Sys.Data.Recordset rs;
      string sFunction = "";
      string sPublisher = "";
      //[Begin] client callback
      sPublisher = ("ASP_" + sEventPublisher);
      // Callback handlers are raised under "ASP_<publisher>_CB", so they are kept apart from the
      // plain events of the same publisher.
      sPublisher = (sPublisher + "_CB");
      if (lEventType == 1) //Public Enums.enumFrontendEventType.eFrontendEventTypeAfter
      {
        if (!Sys.Main.SysEvents.gbRaiseAfterEvent(oClientInfo, sPublisher, sEventName, "", ref sFunction))
          return sFunction;
      }
      else
      {
        if (!Sys.Main.SysEvents.gbRaiseBeforeEvent(oClientInfo, sPublisher, sEventName, "", ref sFunction))
          return sFunction;
      }
      //[ENd] client callback
      if (oClientInfo.oGlobalMemoryCache.bUseCache())
        rs = Sys.Data.DataMethods.grsGetDBRecordsetGlobalCache(oClientInfo, "*", "tsFrontendEvents", "EventPublisher=" + Sys.Data.DataTools.gsStr2Sql(sEventPublisher) + " AND EventName=" + Sys.Data.DataTools.gsStr2Sql(sEventName) + " AND EventType=" + Conversions.ToString(lEventType) + " AND ISNULL(CallbackEvent,0)=-1 ", "", "EventIndex", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
      else
        rs = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsFrontendEvents", "EventPublisher=" + Sys.Data.DataTools.gsStr2Sql(sEventPublisher) + " AND EventName=" + Sys.Data.DataTools.gsStr2Sql(sEventName) + " AND EventType=" + Conversions.ToString(lEventType) + " AND ISNULL(CallbackEvent,0)=-1 ", "", "EventIndex", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
      // nfe counts the emitted wrappers and also numbers them fe1, fe2 and so on.
      int nfe = 0;
      string cbsFunc = "";
      // The case label inserts sEventName as-is, so the text only works inside a switch statement
      // in the caller's script.
      cbsFunc += "            case \"" + sEventName + "\": " + Environment.NewLine;
      cbsFunc += " " + Environment.NewLine;
      while (!rs.EOF)
      {
        string act = rs.get_Item("ActionCommand").sValue;
        // Rows with an empty ActionCommand are skipped before the permission check; MoveNext is
        // needed before continue, or the loop would never advance.
        if (Operators.CompareString(act, "", false) == 0)
        {
          rs.MoveNext();
          continue;
        }
        if (!Sys.Permissions.AddInModules.gbModulePermission(oClientInfo, rs.get_Item("PartnerID").sValue, rs.get_Item("ModuleID").sValue, ""))
        {
          rs.MoveNext();
        }
        else
        {
          nfe += 1;
          // Each wrapper takes (oParams, oRes, fnNext) and returns a closure that does nothing
          // once oRes.bBreak is set, and otherwise runs the action with any thrown error caught
          // and ignored.
          cbsFunc += "                var fe" + Conversions.ToString(nfe) + " = function (oParams, oRes, fnNext) { " + Environment.NewLine;
          cbsFunc += "                    return function () { " + Environment.NewLine;
          cbsFunc += "                        if (oRes.bBreak) return; " + Environment.NewLine;
          cbsFunc += "                        try { " + Environment.NewLine;
          cbsFunc += "                            " + act + "; " + Environment.NewLine;
          cbsFunc += "                        } catch (e) { } " + Environment.NewLine;
          cbsFunc += "                    } " + Environment.NewLine;
          cbsFunc += "                } " + Environment.NewLine;
          cbsFunc += " " + Environment.NewLine;
          rs.MoveNext();
        }
      }
      rs.Close();
      if (nfe > 0)
      {
        var loopTo = nfe;
        // For nfe = 2 this writes fe1(oParams, oRes, fe2(oParams, oRes, fnRes)) (); so each
        // wrapper gets the next one's closure as fnNext, and the outermost returned closure is
        // invoked; oParams, oRes and fnRes must exist in the surrounding script.
        for (int feIdx = 1; feIdx <= loopTo; feIdx++)
          cbsFunc += "                fe" + Conversions.ToString(feIdx) + "(oParams, oRes, " + Environment.NewLine;
        cbsFunc += "                        fnRes " + Environment.NewLine;
        var loopTo1 = nfe;
        for (int lfe = 1; lfe <= loopTo1; lfe++)
          cbsFunc += "                ) " + Environment.NewLine;
        cbsFunc += "                (); " + Environment.NewLine;
      }

      cbsFunc += " " + Environment.NewLine;
      cbsFunc += "                break; " + Environment.NewLine;
      // With no usable rows the case text is dropped and the raised event's text is returned;
      // otherwise the case text replaces it completely.
      if (nfe > 0)
        sFunction = cbsFunc;
      return sFunction;
    }
  }
}
