/*
 * Renders the data view chosen by the DataViewID property as an HTML table appended to osHTML.
 * bDraw initialises the DataView, loads all its fields with "*", and optionally writes a header
 * row from the field descriptions. It then fetches the data and writes one row per record, with
 * one HTML-encoded cell per data view field and two alternating row classes. The same field
 * collection drives both header and data cells, so their columns line up.
 */
using System.Net;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.DataViews;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Lists
{
  public class DataViewList : dorrador.FrontendApp.WebPortal.Base.WPElement
  {




    public override bool bDraw(FastString osHTML)
    {
      string sFormatClass;
      string sTRClass;
      string sTRAClass;
      string sHeadClass;
      string sAClass;
      Recordset rsData;

      // These bounds form a 1-based row window, where 0 means unbounded on that side.
      int lRecordCountFrom = 0;
      int lRecordCountTo = 0;

      if (!bReadProps())
        return false;

      sFormatClass =  base.oProps.get_sProp("WPFormatExt", "");
      if (sFormatClass.bIsNullOrEmpty()) sFormatClass = base.oProps.get_sProp("Class", "");

      sTRClass = base.oProps.get_sProp("WPFormatTRExt", "");
      if (sTRClass.bIsNullOrEmpty()) sTRClass = base.oProps.get_sProp("ClassTR", "");

      sTRAClass = base.oProps.get_sProp("WPFormatTRAExt", "");
      if (sTRAClass.bIsNullOrEmpty()) sTRAClass = base.oProps.get_sProp("ClassTRA", "");

      sAClass = base.oProps.get_sProp("WPFormatAExt", "");
      if (sAClass.bIsNullOrEmpty()) sAClass = base.oProps.get_sProp("ClassA", "");

      sHeadClass = base.oProps.get_sProp("WPFormatHeadExt", "");
      if (sHeadClass.bIsNullOrEmpty()) sHeadClass = base.oProps.get_sProp("ClassHead", "");

      int lDataViewID;

      lDataViewID = base.oProps.get_lProp("DataViewID", 0);
      // A zero DataViewID draws nothing and still reports success.
      if (lDataViewID == 0) return true;

      osHTML.bAppend("<table");
      osHTML.bAppend(" id=\"" + base.sElementName + "\"");
      if (sFormatClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatClass + "\"");
      osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

      int lRow = 0;
      bool bEven = false;

      if (sTRAClass.bIsNullOrEmpty())
        sTRAClass = sTRClass;


      DataView oDataView;

      oDataView = new DataView();
      if (!(oDataView.bInit(moPortalInfo.oClientInfo, lDataViewID))) return false;

       // The field list must be filled before the header loop, because the header iterates
       // DataViewFields.
       if (!(dorrador.Sys.DataViews.DataViewTools.gbSetDataViewFieldsAll(moPortalInfo.oClientInfo, oDataView, lDataViewID, "*")))
        return false;

      
      if (base.oProps.get_bProp("ShowHead", false))
      {
        osHTML.bAppend("<tr");
        if (sHeadClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sHeadClass + "\"");
        osHTML.bAppend(">");

        foreach (DataViewField oField in oDataView.DataViewFields)
        {
          osHTML.bAppend("<td>");
          osHTML.bAppend(oField.sFieldDesc);
          osHTML.bAppend("</td>");

        }
        osHTML.bAppend("</tr>"  + dorrador.Sys.Tools.StringFunctions.vbCrLf());
      }
      
      // Data is fetched only after the header is written; a failed fetch or a null recordset
      // returns false.
      if (dorrador.Sys.DataViews.DataViewMethods.gbGetDataViewData(moPortalInfo.oClientInfo, oDataView) == false) return false;

      rsData = oDataView.rsData;
      if ((object)rsData == null) return false;

      bool bDraw;
      

      while ((!((rsData.EOF))))
      {
        lRow = lRow + 1;

        bDraw = true;
        // Rows before lRecordCountFrom are read but skipped, and the loop ends at the first row
        // past lRecordCountTo.
        if (lRecordCountFrom != 0)
        {
          if (lRow < lRecordCountFrom) bDraw = false;
        }

        if (lRecordCountTo != 0)
        {
          if (lRow > lRecordCountTo)
          {
            break;
          }
        }

        if (bDraw == true)
        {
          // The first drawn row gets the plain row class, the second the alternate one, and so on.
          if (bEven == true)
          {
            sFormatClass = sTRAClass;
            bEven = false;
          }
          else
          {
            sFormatClass = sTRClass; 
            bEven = true;
          }

          osHTML.bAppend("<tr");
          if (sFormatClass.bIsNotNullOrEmpty())
            osHTML.bAppend(" class=\"" + sFormatClass + "\"");

          osHTML.bAppend(">");


          foreach (DataViewField oField in oDataView.DataViewFields)
          {
            osHTML.bAppend("<td>");

            // Each cell is read by the field's recordset column name, not by position.
            osHTML.bAppend(WebUtility.HtmlEncode(rsData.get_Item(oField.sNameRecordSet).sValue));

            osHTML.bAppend("</td>");
          }
          osHTML.bAppend("</tr>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
        }
        rsData.MoveNext();
      }


      osHTML.bAppend("</table>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
      return true;

    }
  }
}
