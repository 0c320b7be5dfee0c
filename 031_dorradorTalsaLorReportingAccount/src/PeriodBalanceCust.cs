/*
 * Produces a paged customer balance list for one booking period from booking journal positions,
 * with all inputs read from the XML parameter string. The report host uses the caption and header,
 * the page count, one body page per call, and a footer with totals. msGetClause builds the WHERE
 * filter shared by the body, footer and page count. msGetClause2 builds a correlated filter that
 * limits debit and credit sums to the selected period alone, one customer account at a time.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
 public class PeriodBalanceCust :IRptInterface 
 {
  public string gsGetRptCaption(ClientInfo oClientInfo,string sParams)
  {
   string gsGetRptCaption=null;
   int lPeriod=0;
   string sPeriod="";
   // glCInt turns the cboPeriod text into a period number, which becomes the second caption line
   // after the <br>.
   lPeriod=DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams,"cboPeriod"));
   sPeriod=Period.gsGetPeriodCaption(oClientInfo,lPeriod);
   gsGetRptCaption=Dictionary.gsTranslate(oClientInfo,"Saldenliste Debitoren")+"<br>"+sPeriod;
   return gsGetRptCaption;
  }	

  public string gsGetRptInfoString(ClientInfo oClientInfo,string sParams,PublicEnums.wfEnumRptInfoStrings nInfoString)
  {
   // Returns an empty string for every value of nInfoString.
   string gsGetRptInfoString="";
   return gsGetRptInfoString;
  }	

  public clsRptHeader goGetRptHeader(ClientInfo oClientInfo,string sParams)
  {
   clsRptHeader goGetRptHeader=null;
   goGetRptHeader=new clsRptHeader();
   // Nine columns; their order must match the columns the body query returns after AccountID and
   // the cells the footer adds.
   goGetRptHeader.gAddItem("70","Kundennr.",PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
   goGetRptHeader.gAddItem("*","Matchcode",PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
   goGetRptHeader.gAddItem("80","Vortrag",PublicEnums.wfEnumAligns.wfEnumAlignsRight,"",4);
   goGetRptHeader.gAddItem("80","Soll Periode",PublicEnums.wfEnumAligns.wfEnumAlignsRight,"",4);
   goGetRptHeader.gAddItem("90","Haben Periode",PublicEnums.wfEnumAligns.wfEnumAlignsRight,"",4);
   goGetRptHeader.gAddItem("80","Soll Jahr",PublicEnums.wfEnumAligns.wfEnumAlignsRight,"",4);
   goGetRptHeader.gAddItem("80","Haben Jahr",PublicEnums.wfEnumAligns.wfEnumAlignsRight,"",4);
   goGetRptHeader.gAddItem("80","Saldo",PublicEnums.wfEnumAligns.wfEnumAlignsRight,"",4);
   goGetRptHeader.gAddItem("40","Wkz",PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
   // Translates the column descriptions after all items are added.
   goGetRptHeader.gbTranslateDescriptions(oClientInfo,"","*");
   return goGetRptHeader;
  }	

  public Recordset grsGetRptBody(ClientInfo oClientInfo,string sParams,
				 Int32 lPage)
  {
   Recordset grsGetRptBody=null;
   int lPageSize=0;				
   string sCurrInternal=null;		
   sCurrInternal=Currencies.gsCurrUnitInternal(oClientInfo,-1);
   string sClause2=null;
   sClause2=msGetClause2(oClientInfo,sParams);
   string sColumns="";
   string sTables="";
   string sClause="";
   string sOrder="";
   string sGroup="";

   // Columns in order: account id, number, matchcode, carry-forward, period debit, period credit
   // (both from correlated subqueries), debit and credit from the first period of the block up to
   // the chosen one, and the balance. The balance is carry plus debit minus credit, with ISNULL so
   // a missing sum counts as 0. For example, carry 100, debit 50 and credit 30 give 120.
   sColumns="j.AccountID as EntityCustomers, c.CustomerNumber, a.Matchcode, SUM(BalanceCarryInternal), " +
	    " (SELECT SUM(DebitAmountInternal) FROM tdBookingJournalPos WHERE "+sClause2+"), " +
	    " (SELECT SUM(CreditAmountInternal) FROM tdBookingJournalPos WHERE "+sClause2+"), " +
	    "SUM(DebitAmountInternal), " +
	    "SUM(CreditAmountInternal), ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) " +
	    "- ISNULL(SUM(CreditAmountInternal),0), "+sCurrInternal.gs2Sql();
   
   
   // The customer join requires AccountType=2, so journal rows for other account types get no
   // customer, address or group account.
   sTables="tdBookingJournalPos j "+
	   "LEFT JOIN tdCustomers c on j.AccountType=2 AND j.AccountID=c.CustomerID "+
	   "LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID " +
           "Left join tdGroupAccounts ga on c.GroupAccount=ga.GroupAccountName "; 
   
	   
   
   sOrder=XmlFunctions.gsGetXMLText(sParams,"cboOrder");	
   // The sort expression is kept only if it holds word characters, dots, commas and spaces.
   // Otherwise it is cleared and the page is fetched without that ordering.
   if (!System.Text.RegularExpressions.Regex.IsMatch(sOrder ?? "",@"^[\w\., ]*$")){
     sOrder="";
   }
   sClause=msGetClause(oClientInfo,sParams,false);
	
   // The grouping is one row per customer account; the HAVING text from BalanceCust is appended to
   // the same group string.
   sGroup="c.CustomerNumber,a.Matchcode,j.AccountID";
   sGroup += BalanceCust.msGetHavingClause(sParams);

   lPageSize=Settings.glGetPageSize(oClientInfo,Sys.Main.PublicEnums.wfEnumPageSize.
					 wfPageSizeReporting);
   grsGetRptBody=DataMethods.grsGetDBRecordsetPage(oClientInfo,lPage,lPageSize,
     					  sColumns,sTables, sClause,sGroup,sOrder);

   return grsGetRptBody;
  }	

  public clsRptFooter goGetRptFooter(ClientInfo oClientInfo,string sParams,ref
	  string sRepeatParam)
  {
   clsRptFooter goGetRptFooter=null;
   goGetRptFooter=new clsRptFooter();
   string sCurrInternal=null;
   sCurrInternal=Currencies.gsCurrUnitInternal(oClientInfo,-1);

   string sColumns="";
   string sTables="";
   string sClause="";

   Recordset rs=null;

   	
   string sClause2=null;
   // With bPeriod true, this filter covers only the selected period and feeds the period debit and
   // credit totals below.
   sClause2= msGetClause(oClientInfo,sParams,true);

   // A blank cell and a "Summe" cell fill the number and matchcode columns.
   goGetRptFooter.gAddItem("",PublicEnums.wfEnumAligns.wfEnumAlignsRight);
   goGetRptFooter.gAddItem(Dictionary.gsTranslate(oClientInfo,"Summe"),PublicEnums.wfEnumAligns.wfEnumAlignsRight);
   // The two zeros hold the places of the period debit and credit totals, which are replaced after
   // the query.
   sColumns="SUM(BalanceCarryInternal),0,0, SUM(DebitAmountInternal), SUM(CreditAmountInternal), "+
       "ISNULL(SUM(BalanceCarryInternal),0) + ISNULL(SUM(DebitAmountInternal),0) - ISNULL(SUM(CreditAmountInternal),0)";

   
   sTables="tdBookingJournalPos j "+
	   "LEFT JOIN tdCustomers c on j.AccountType=2 AND j.AccountID=c.CustomerID "+
	   "LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID " +
           "Left join tdGroupAccounts ga on c.GroupAccount=ga.GroupAccountName "; 


   // This clause spans the whole range of periods, like the body, so the carry, debit, credit and
   // balance totals match the body's cumulative columns.
   sClause=msGetClause(oClientInfo,sParams,false);
   rs=DataMethods.grsGetDBRecordset(oClientInfo,sColumns,sTables,sClause);
   // With no row, six blank cells keep the footer at nine cells, aligned with the header.
   if (rs.EOF){
	goGetRptFooter.gAddItem("",PublicEnums.wfEnumAligns.wfEnumAlignsRight);
	goGetRptFooter.gAddItem("",PublicEnums.wfEnumAligns.wfEnumAlignsRight);
	goGetRptFooter.gAddItem("",PublicEnums.wfEnumAligns.wfEnumAlignsRight);
	goGetRptFooter.gAddItem("",PublicEnums.wfEnumAligns.wfEnumAlignsRight);
	goGetRptFooter.gAddItem("",PublicEnums.wfEnumAligns.wfEnumAlignsRight);
	goGetRptFooter.gAddItem("",PublicEnums.wfEnumAligns.wfEnumAlignsRight);
  }else {
     // Writes the period-only sums into the placeholder columns, so rs[0] to rs[5] follow the
     // body's column order after matchcode.
     rs[1].Value=DataMethods.gcGetDBValue(oClientInfo,
					      "SUM(DebitAmountInternal)",sTables,
					      sClause2);

     rs[2].Value=DataMethods.gcGetDBValue(oClientInfo,
					      "SUM(CreditAmountInternal)",sTables,
					      sClause2);


	 goGetRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo,
					rs[0].cValue,sCurrInternal,-1),
					PublicEnums.wfEnumAligns.wfEnumAlignsRight);
	 
	 goGetRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo,
					rs[1].cValue,sCurrInternal,-1),
					PublicEnums.wfEnumAligns.wfEnumAlignsRight);

	 goGetRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo,
					rs[2].cValue,sCurrInternal,-1),
					PublicEnums.wfEnumAligns.wfEnumAlignsRight);

	 goGetRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo,
					rs[3].cValue,sCurrInternal,-1),
					PublicEnums.wfEnumAligns.wfEnumAlignsRight);

	 goGetRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo,
					rs[4].cValue,sCurrInternal,-1),
					PublicEnums.wfEnumAligns.wfEnumAlignsRight);

	 goGetRptFooter.gAddItem(Currencies.gsCurrFormat(oClientInfo,
					rs[5].cValue,sCurrInternal,-1),
					PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				  
  }
  // The last cell shows the internal currency unit under the Wkz column; sRepeatParam is left
  // unchanged.
  goGetRptFooter.gAddItem(sCurrInternal,PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
  
   return goGetRptFooter;
  }	

  public Int32 glGetRptPageCount(ClientInfo oClientInfo,string sParams,ref string
	  sInfoText)
  {
   Int32 glGetRptPageCount=0;
   int lPageSize=0;

   string sTables="";
   string sGroup="";
   int lRecordCount=0;

   // Counts distinct customer accounts by grouping the filtered journal rows in a derived table.
   // It applies the same HAVING text as the body, so the count matches the body's rows.
   sTables="("+
      "SELECT j.AccountID"+
      " FROM tdBookingJournalPos j"+
	      " LEFT JOIN tdCustomers c on j.AccountType=2 AND j.AccountID=c.CustomerID "+
	      " LEFT JOIN tdAddresses a ON c.AddressID=a.AddressID " +
      " Left join tdGroupAccounts ga on c.GroupAccount=ga.GroupAccountName "+
      " WHERE "+ msGetClause(oClientInfo,sParams,false)+
      " GROUP BY j.AccountID";
      
      sGroup= BalanceCust.msGetHavingClause(sParams);

    sTables += sGroup+") m";

     lRecordCount=DataMethods.glGetDBCount(oClientInfo,sTables,"","AccountID");
     // With no records the result stays 0 and the page size is not read.
     if (lRecordCount>0){
	 lPageSize=Settings.glGetPageSize(oClientInfo,Sys.Main.PublicEnums.
					   wfEnumPageSize.wfPageSizeReporting);

	// Ceiling division. For example, 45 records with a page size of 20 give 44/20+1 = 3 pages.
	glGetRptPageCount=(lRecordCount-1) / lPageSize +1;
  }
   return glGetRptPageCount;
  }	
		
  public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo,string sParams,
					 object vntGroupValue)
  {
   clsRptFooter goGetRptGroupFooter=null;

   // No group footers: always returns null.
   return goGetRptGroupFooter;
  }	
  /// <summary>
  /// Builds the WHERE text for j-aliased journal queries: customer account type, division, customer
  /// number range, customer group, period range or single period, group account and employee
  /// permissions. The parts are joined with gsClauseAnd.
  /// </summary>
  private string msGetClause(ClientInfo oClientInfo,string sParams,bool bPeriod)
  {
   string msGetClause=null;
   int lPeriod=DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams,"cboPeriod"));
   // This gives the first period in the block of 1000 that holds lPeriod. For example, 12003 gives
   // 12, then the string "12000", then 12000, so the range is 12000 to 12003.
   int lFirstPeriod=DataTypeFunctions.glCInt(DataTypeFunctions.glCInt(lPeriod/1000).ToString()+"000");
   string sKey=null;
   	
   string sClause=null;
   	
   sKey="j.AccountType=2 ";
   // Unless chkAllDivisions is set, only the client's own division is included.
   if (XmlFunctions.gsGetXMLText(sParams,"chkAllDivisions").bIsNullOrEmpty()){
     sKey=DataTools.gsClauseAnd(sKey,"j.DivisionNr="+oClientInfo.oClientProperties.lDivisionNr.
					  ToString());
   }
   sClause="txtCustomerFromExt:CustomerNumber>='$1';txtCustomerToExt:CustomerNumber<='$1'";
   // Each template part is applied when its XML field is present, giving From <= CustomerNumber <=
   // To.
   sKey=DataTools.gsClauseAnd(sKey,XmlFunctions.gsBuildClauseFromXML(sClause,sParams));
	
   string sBracket=null;
   string sGroup=null;
   string sCustomerGroupTree=null;
   	
   sBracket="";
   sGroup=XmlFunctions.gsGetXMLText(sParams,"cboCustomerGroup");
   if (sGroup.bIsNotNullOrEmpty()){
     // Without chkSubGroups, only the exact group matches. With it, any group whose tree path
     // starts with the selected group's path also matches. The code falls back to the exact group
     // when that path is empty.
     if (XmlFunctions.gsGetXMLText(sParams,"chkSubGroups").bIsNullOrEmpty())
     {
       sBracket="CustomerGroup="+DataTools.gsStr2Sql(sGroup);
     }else {
       sCustomerGroupTree=DataMethods.gsGetDBValue(oClientInfo,"CustomerGroupTree",
					"tdCustomerGroups",
					"CustomerGroupName="+DataTools.gsStr2Sql(sGroup),"");
       if (sCustomerGroupTree.bIsNotNullOrEmpty()){
	  sBracket="CustomerGroup IN (SELECT CustomerGroupName FROM "+
				"tdCustomerGroups WHERE CustomerGroupTree LIKE "+
				(sCustomerGroupTree+"%").gs2Sql()+")";
       }else {
	  sBracket="CustomerGroup="+DataTools.gsStr2Sql(sGroup);
       }
     }
   }
   if (sBracket.bIsNotNullOrEmpty()){
     // The c. prefix is added here once, so that both forms of sBracket refer to the joined
     // customer table.
     sBracket="c."+sBracket;
     sKey=DataTools.gsClauseAnd(sKey,sBracket);	
   }
   if (bPeriod){
     sKey=DataTools.gsClauseAnd(sKey,"BookingPeriod="+lPeriod.ToString());
   }else {
     sKey=DataTools.gsClauseAnd(sKey,"j.BookingPeriod>="+lFirstPeriod.ToString());
     sKey=DataTools.gsClauseAnd(sKey,"j.BookingPeriod<="+lPeriod.ToString());
   }
   string sGroupAccount=null;
   sGroupAccount=XmlFunctions.gsGetXMLText(sParams,"cboGroupAccount");
   if (sGroupAccount.bIsNotNullOrEmpty())
   {
     sKey=DataTools.gsClauseAnd(sKey,"ga.GroupAccountName = " + sGroupAccount.gs2Sql());
   }

   string sEmployeePermissions=null;
   sEmployeePermissions=Sys.Permissions.EntityPermissions.
				   gsGetEntityPermissionClause(
							     oClientInfo,
							     "Customers","");
   if (sEmployeePermissions.bIsNotNullOrEmpty()){
     // The permission clause refers to tdCustomers, which these queries alias as c, so the table
     // name is rewritten.
     sEmployeePermissions=StringFunctions.Replace(sEmployeePermissions,"tdCustomers.","c.",false);
     sKey=DataTools.gsClauseAnd(sKey,sEmployeePermissions);
   }

   msGetClause=sKey;
   return msGetClause;
  }
	
  /// <summary>
  /// Builds the WHERE text for the period subqueries in the body. AccountID=j.AccountID ties each
  /// subquery to the outer row's account, and the unqualified columns resolve to the subquery's own
  /// journal table.
  /// </summary>
  private string msGetClause2(ClientInfo oClientInfo,string sParams) 
  {
   string msGetClause2=null;
   int lPeriod=DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams,"cboPeriod"));
   string sKey=null;
   	
   sKey="AccountType=2 AND AccountID=j.AccountID";
   if (XmlFunctions.gsGetXMLText(sParams,"chkAllDivisions").bIsNullOrEmpty()){
     sKey=DataTools.gsClauseAnd(sKey,"DivisionNr="+oClientInfo.oClientProperties.lDivisionNr.
					  ToString());
   }
	
   // Only the selected period is used, unlike the range in msGetClause. Customer number, group and
   // permission filters are not repeated, because the outer row is already filtered.
   sKey=DataTools.gsClauseAnd(sKey,"BookingPeriod="+lPeriod.ToString());
   msGetClause2=sKey;
   return msGetClause2;
  }
 }
}
