/*
 * Creates and stores an email for a sales order. goSendEmail checks that there is a recipient or
 * an order, and a sender or a template. When an order is given, it prints an order document to
 * attach, using mlGetSmartReportID to choose a report if the caller gave none. gbSendMail then
 * builds the mail: the recipient comes from the order, the text and subject come from a mail
 * template with order placeholders filled in, and addresses and documents are added from the
 * template. It hands the result to MailTools.gbSaveMail. Failures are collected in
 * oClientInfo.oErrors, and goSendEmail copies that text into the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Base.MailTools;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.Print;
using dorrador.TalsaLor.PrintServices;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
  public class MailMethods
  {
    /// <summary>
    /// Fills oRes only on failure (ErrCode 1 to 3). On success oRes is returned exactly as the
    /// caller passed it in.
    /// </summary>
    public static ResponseSendEmail goSendEmail(Sys.Data.ClientInfo oClientInfo, Email oEmail, ResponseSendEmail oRes)
    {
      // Rejects the call only when both are missing, because with an order ID gbSendMail can take
      // the recipient from the order's address.
      if (oEmail.EmailTo.Length == 0 && oEmail.OrderID == 0)
      {
        oRes.ResponseCode = "ERROR";
        oRes.ErrCode = "1";
        oRes.ErrMsg = "Es wurde kein Empfänger und keine Beleg-ID übergeben. Die Email kann nicht versendet werden.";
        return oRes;
      }

      // Either one is enough, because gbSendMail can take the sender from the template's
      // MailTemplateFrom column.
      if (oEmail.EmailTemplateName.Length == 0 && oEmail.EmailFrom.Length == 0)
      {
        oRes.ResponseCode = "ERROR";
        oRes.ErrCode = "2";
        oRes.ErrMsg = "Es wurde kein Absender und kein Email-Template übergeben. Die Email kann nicht versendet werden.";
        return oRes;
      }

      int lDocumentID = 0;
      string sSendAttachment = "";
      int lSmartReportID = oEmail.SmartReportID;
      int lOrderID = oEmail.OrderID;
      // A document is printed only when an order is given. Its ID becomes the attachment string
      // that is passed on to gbSendMail.
      if (lOrderID != 0)
      {
        if (lSmartReportID != 0)
          lDocumentID = FrontendApp.Print.ToolFunctions.glCreateOrderDocument(oClientInfo, oEmail.OrderID, 0, FrontendApp.Print.ToolFunctions.wfEnumOrderType.wfSalesOrder,
            true, "", "", "", true, "", lSmartReportID);
        else
        {
          // No report was supplied, so one is taken from the order's print forms. The result can
          // be 0.
          lSmartReportID = mlGetSmartReportID(oClientInfo, lOrderID);
          lDocumentID = FrontendApp.Print.ToolFunctions.glCreateOrderDocument(oClientInfo, oEmail.OrderID, 0, FrontendApp.Print.ToolFunctions.wfEnumOrderType.wfSalesOrder,
            true, "", "", "", true, "", lSmartReportID);
        }

        // An ID of 0 means no document was made, so the attachment string stays empty.
        if (lDocumentID != 0) 
          sSendAttachment = lDocumentID.ToString();
      }
      // The message is built from whatever oClientInfo.oErrors holds. gbSendMail adds an entry
      // there for a missing sender or subject, but it does not add one when it returns false for
      // an empty recipient.
      if (!gbSendMail(oClientInfo, oEmail.OrderID, sSendAttachment, oEmail))
      {
        oRes.ResponseCode = "ERROR";
        oRes.ErrCode = "3";
        oRes.ErrMsg = "Fehler beim Versenden der Email:" + oClientInfo.oErrors.sErrText();
      }

      return oRes;
    }

    /// <summary>
    /// Only the first entry of the semicolon-separated form list is used, and only if it starts
    /// with "SR". For example, "SR12;F3;" gives 12. A list with no semicolon, such as "SR12",
    /// leaves sSmartID empty and returns 0.
    /// </summary>
    private static int mlGetSmartReportID(Sys.Data.ClientInfo oClientInfo, int lOrderID)
    {
      string sFormIDs = "";
      string sSmartID = "";
      int lSmartReportID = 0;
      sFormIDs = PrintServices.ToolFunctions.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "SalesOrders", false, 
        PrintServices.ToolFunctions.wfEnumPrintFormTypes.AndExcel, true);
      if (sFormIDs.Contains(";"))
      {
        var v_FormIDs = sFormIDs.Split(';');
        if (v_FormIDs[0] != "")
          sSmartID = v_FormIDs[0];
      }
      if (Sys.Data.Extensions.gsLeft(sSmartID, 2) == "SR")
        lSmartReportID = DataTypeFunctions.glCInt(sSmartID.Substring(2));

      return lSmartReportID;
    }

    /// <summary>
    /// oEmail is optional. When it is null, the template ID is read from the OrderMailTemplate
    /// setting and an empty Email is created, so the later reads of its properties still work.
    /// </summary>
    public static bool gbSendMail(Sys.Data.ClientInfo oClientInfo, int lOrderID, string sDocumentID, Email oEmail = null)
    {
      Sys.Tools.FastString oText = new Sys.Tools.FastString(); ;
      string sSubject = "";
      string sFrom = "";
      Sys.Email.EMailAddress oEmailFrom = new Sys.Email.EMailAddress();

      int lMailTemplateID = 0;
      Recordset oRst;
      // The order's address and contact are used to resolve the default recipient.
      int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", "OrderID=" + lOrderID.ToString());
      int lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSalesOrders", "OrderID=" + lOrderID.ToString());

      string sTo = "";
      string sCC = "";
      string sBCC = "";

      oEmailFrom.lAddressID = lAddressID;
      oEmailFrom.lContactID = lContactID;
      oEmailFrom.SetEMail(oClientInfo);
      oEmailFrom.SetEMailAlias(oClientInfo);
      // Semicolons in the resolved address are replaced with commas for the default To value.
      sTo = StringFunctions.Replace(oEmailFrom.sAddress, ";", ",");

      sSubject = "";

      if (oEmail == null)
      {
        string sMailTemplateID = SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.OrderMailTemplate);
        if (sMailTemplateID.Length > 0)
          lMailTemplateID = DataTypeFunctions.glCInt(sMailTemplateID);
        oEmail = new Email();
      }
      else
      {
        // An explicit EmailTo replaces the address taken from the order.
        if (oEmail.EmailTo.Length > 0)
          sTo = oEmail.EmailTo;

        if (oEmail.EmailTemplateName.Length > 0)
          lMailTemplateID = DataMethods.glGetDBValue(oClientInfo, "MailTemplateID", "tdMailTemplates", "MailTemplateName=" + DataTools.gsStr2Sql(oEmail.EmailTemplateName));

        // The caller's text is placed first. The filled template text is appended after it further
        // down.
        oText.bAppend(oEmail.EmailText);
      }

      // The ID is looked up again in tdMailTemplates, so everything after this line uses the value
      // read from that table.
      lMailTemplateID = DataMethods.glGetDBValue(oClientInfo, "MailTemplateID", "tdMailTemplates", "MailTemplateID=" + lMailTemplateID.ToString());

      if (lMailTemplateID != 0)
      {
        string sCC1 = "";
        // Returns the template body and sets sSubject. The placeholders in both are replaced below
        // with values from the order header.
        string sText = MailTools.MailTools.gsGetTemplateText(oClientInfo, lMailTemplateID, oEmailFrom, ref sSubject, ref sCC1);
        oRst = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit", "tdSalesOrders", "OrderID=" + lOrderID.ToString());
        if (!oRst.EOF)
        {
          sText = StringFunctions.Replace(sText, "$OrderNumber$", oRst["OrderNumber"].sValue);
          sText = StringFunctions.Replace(sText, "$Matchcode$", oRst["Matchcode"].sValue);
          sText = StringFunctions.Replace(sText, "$CurrUnit$", oRst["CurrUnit"].sValue);
          sText = StringFunctions.Replace(sText, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(oRst["OrderSumGross"].cValue, 2));
          // The net sum is computed as gross minus tax. For example, a gross of 119 and a tax of
          // 19 are written as 100 with two decimals.
          sText = StringFunctions.Replace(sText, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(oRst["OrderSumGross"].cValue - oRst["TaxSum"].cValue, 2));
          sSubject = StringFunctions.Replace(sSubject, "$OrderNumber$", oRst["OrderNumber"].sValue);
          sSubject = StringFunctions.Replace(sSubject, "$Matchcode$", oRst["Matchcode"].sValue);
          sSubject = StringFunctions.Replace(sSubject, "$CurrUnit$", oRst["CurrUnit"].sValue);
          sSubject = StringFunctions.Replace(sSubject, "$OrderSumGross$", DataTypeFunctions.gsFormatNumber(oRst["OrderSumGross"].cValue, 2));
          sSubject = StringFunctions.Replace(sSubject, "$OrderSumNet$", DataTypeFunctions.gsFormatNumber(oRst["OrderSumGross"].cValue - oRst["TaxSum"].cValue, 2));
        }

        // Positionen erzeugen
        if (StringFunctions.InStr(1, sText, "$OrderPositions$") != 0)
        {
          // Builds an HTML table only when the text contains $OrderPositions$. Header labels are
          // translated, and every cell is XML-encoded.
          Sys.Tools.FastString oReplace = new Sys.Tools.FastString();

          oReplace.bAppend("<table>" + StringFunctions.vbCrLf());

          oReplace.bAppend("<tr>" + StringFunctions.vbCrLf());

          oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
          oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
          oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
          oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
          oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
          oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
          oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());

          oReplace.bAppend("</tr>" + StringFunctions.vbCrLf());

          // Order positions are read in PosIndex order and become one table row each.
          oRst = DataMethods.grsGetDBRecordset(oClientInfo, "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS",
            "tdSalesOrderPos",
            "OrderID=" + lOrderID.ToString(), "", "PosIndex");
          while (!oRst.EOF)
          {
            oReplace.bAppend("<tr>" + StringFunctions.vbCrLf());

            oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRst["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
            oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRst["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
            oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRst["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
            oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRst["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
            oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(oRst["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
            oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(oRst["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
            // The last column shows PriceS plus DiscountS. For example, 90 and 10 are written as
            // 100 with two decimals.
            oReplace.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber((oRst["PriceS"].cValue + oRst["DiscountS"].cValue), 2)) + "</td>" + StringFunctions.vbCrLf());

            oReplace.bAppend("</tr>" + StringFunctions.vbCrLf());

            oRst.MoveNext();
          }

          oReplace.bAppend("</table>");

          // The placeholder is replaced by the whole table.
          sText = StringFunctions.Replace(sText, "$OrderPositions$", oReplace.sString);
        }

        oText.bAppend(sText);
      }
      // A subject from the caller overrides the template subject.
      if (oEmail.EmailSubject.Length > 0)
        sSubject = oEmail.EmailSubject;

      var oCC = new Sys.Tools.Collection();
      var oReplyMail = new Sys.Tools.Collection();
      var oBCC = new Sys.Tools.Collection();

      // The template's address collections are used in three ways. CC entries are appended to the
      // To list, reply entries go into sCC, and BCC entries go into sBCC. Each is joined with
      // semicolons.
      if (lMailTemplateID != 0)
      {
        MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oCC, ref oReplyMail, ref oBCC);

        foreach (Sys.Email.EMailAddress oAddr in oCC)
        {
          if (!string.IsNullOrEmpty(sTo))
            sTo += ";";
          sTo += oAddr.sAddress;
        }
        MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oCC, ref oReplyMail, ref oBCC);
        foreach (Sys.Email.EMailAddress oAddr in oReplyMail)
        {
          if (!string.IsNullOrEmpty(sCC))
            sCC += ";";
          sCC += oAddr.sAddress;
        }
        // A CC list from the caller replaces the template-derived list instead of being merged
        // with it.
        if (oEmail.CC.Length > 0)
          sCC = oEmail.CC;

        MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oCC, ref oReplyMail, ref oBCC);
        foreach (Sys.Email.EMailAddress oAddr in oBCC)
        {
          if (!string.IsNullOrEmpty(sBCC))
            sBCC += ";";
          sBCC += oAddr.sAddress;
        }
        // A BCC list from the caller likewise replaces the template-derived list.
        if (oEmail.BCC.Length > 0)
          sBCC = oEmail.BCC;

        // The template's sender is used unless the caller passes EmailFrom, which is checked next.
        string sCCTmp = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lMailTemplateID.ToString());
        if (!string.IsNullOrEmpty(sCCTmp))
          sFrom = sCCTmp;
      }
      if (oEmail.EmailFrom.Length > 0)
        sFrom = oEmail.EmailFrom;

      // A sender and a subject are both required. Without one, an error text is added and false is
      // returned, which goSendEmail reports as ErrCode 3.
      if (string.IsNullOrEmpty(sFrom))
      {
        oClientInfo.oErrors.bAdd("Kein Absender definiert.");
        return false;
      }
      if (string.IsNullOrEmpty(sSubject))
      {
        oClientInfo.oErrors.bAdd("Kein Betreff definiert.");
        return false;
      }

      // Dokumente an Mail anfügen
      if (lMailTemplateID != 0)
      {
        // Documents linked to the template are kept if their ShowLanguage matches the language of
        // the order's address, or if ShowLanguage is empty.
        string sLanguage = DataMethods.gsGetDBValue(oClientInfo, "Language", "tdAddresses", "AddressID=" + lAddressID.ToString());
        string sDocumentIDs = "";

        Recordset oDocRs;
        oDocRs = DataMethods.grsGetDBRecordset(oClientInfo, @"tdDocumentReferences.DocumentID,ShowLanguage", "tdDocumentReferences inner join tdDocuments on tdDocumentReferences.DocumentID = tdDocuments.DocumentID",
              "TypeID=24 and ReferenceID=" + lMailTemplateID);
        while (!oDocRs.EOF)
        {
          if (sLanguage == oDocRs["ShowLanguage"].sValue || string.IsNullOrEmpty(oDocRs["ShowLanguage"].sValue))
          {
            if (!string.IsNullOrEmpty(sDocumentIDs))
              sDocumentIDs += ",";
            sDocumentIDs += oDocRs["DocumentID"].sValue;
          }
          oDocRs.MoveNext();
        }
        // The template documents are appended after the existing attachment IDs. For example, "12"
        // and "5,7" become "12,5,7".
        if (!string.IsNullOrEmpty(sDocumentIDs))
          sDocumentID = $"{sDocumentID},{sDocumentIDs}";
      }
      // Kontakt erstellen?
      string sCreateContactDesc = "";
      string sCreateContactType = "";
      string sCreateContactTopic = "";
      string sCreateContactResult = "";

      // Contact fields are filled only when the template row has CreateContact set. Otherwise they
      // stay empty for gbSaveMail.
      oRst = DataMethods.grsGetDBRecordset(oClientInfo, "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType",
        "tdMailTemplates",
        "MailTemplateID=" + lMailTemplateID.ToString());
      if (!oRst.EOF)
      {
        if (oRst["CreateContact"].bValue)
        {
          sCreateContactDesc = oRst["ContactDesc"].sValue;
          sCreateContactType = oRst["ContactType"].sValue;
          sCreateContactResult = oRst["ContactResult"].sValue;
          sCreateContactTopic = oRst["ContactTopic"].sValue;
        }
      }

      bool lretval = false;
      // Nothing is saved when no recipient was resolved, and the method returns false.
      if (sTo.Length > 0)
      {
        int lContactHeadPersonalID = 0;
        int lContactPersonalID = 0;
        // The final To, CC, BCC, subject, body, contact settings and the attachment list of
        // document IDs are all passed here. The return value of this call becomes the result of
        // gbSendMail.
        lretval = MailTools.MailTools.gbSaveMail(oClientInfo, ref lContactHeadPersonalID, ref lContactPersonalID, sFrom, sTo, sCC, sBCC,
          sSubject, oText.sString, 0, true, sCreateContactDesc, sCreateContactType, sCreateContactTopic, sCreateContactResult, sDocumentID);
      }
      return lretval;
    }
  }

}
