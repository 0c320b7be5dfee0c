/*
 * Loads a stored document, decodes it as text and turns its lines into open items. A line starting
 * with a quoted RAD40 or REK40 heads a group: the detail lines that follow are parsed as Revenue
 * or Expenditure and collected into that item. SH40 lines stand alone. A general property can
 * restrict the result to records of the client's own division. A failed division lookup, or a
 * detail line in another division than its header, returns null for the whole file, with the
 * message in the client's error list.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    public  class Import
	{
		public static List<IOpenItem> gbReadFile(ClientInfo oClientInfo, int lDocumentID)
		{
			// Missing or empty data returns null without adding any error.
			byte[] data = DocStorage.galGetBinaryData(oClientInfo, lDocumentID, false);
			if (data == null || data.Length == 0)
				return null;
			string sText = System.Text.Encoding.Default.GetString(data);
			if (string.IsNullOrEmpty(sText))
				return null;

			// When this property is non-zero, records from other divisions are skipped silently
			// rather than treated as errors.
			int lDiv = GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_AccountDivisions");

			string[] asLines = StringFunctions.Split(sText, StringFunctions.vbCrLf());
			int lEnd = asLines.Length - 1;
			List<IOpenItem> IOpenItems = new List<IOpenItem>();

			for (int i = 0; i <= lEnd; i++)
			{
				string sLine = asLines[i].TrimStart();
				// Only header lines are handled here; leading whitespace is trimmed before the
				// quote-and-type prefix is checked.
				if (!(sLine.StartsWith(@"""RAD40") || sLine.StartsWith(@"""REK40") || sLine.StartsWith(@"""SH40")))
					continue;
				// The record type sits at index 1 after splitting on quotes.
				var asData = StringFunctions.Split(sLine, @"""");
				switch (asData[1])
				{
					case "RAD40":
						var oInvoice = new OpenItemDebt();
						if (oInvoice.gbInit(asData) == false)
							continue;
						// Returning here discards every item collected so far.
						if (!oInvoice.mbSetDivision(oClientInfo))
							return null;
						if (lDiv == 0 || oInvoice.mlDivisionId == oClientInfo.oClientProperties.lDivisionNr)
						{
							int lEnd2 = lEnd;
							// Blank lines are passed over, and the first non-blank line that fails
							// gbInit ends the group. The outer index is not moved past the
							// consumed lines.
							for (int j = i + 1; j <= lEnd2; j++)
							{
								sLine = asLines[j];
								if (!string.IsNullOrWhiteSpace(sLine))
								{
									// Detail lines are not trimmed, unlike header lines.
									asData = StringFunctions.Split(sLine, @"""");
									var oRevenue = new Revenue();
									if (oRevenue.gbInit(asData))
									{
										if(!oRevenue.mbSetDivision(oClientInfo))
											return null;
										if (oRevenue.mlDivisionId != oInvoice.mlDivisionId)
										{
											oClientInfo.oErrors.bAdd("Mindestens eine Buchung enthält unterschiedliche Angaben zum Buchungskreis/ Betriebsstätte. Die Datei kann nicht importiert werden.");
											return null;
										}
										oInvoice.Items().Add(oRevenue);
									}
									else
										break;
								}
							}
							// A header with no detail lines is dropped.
							if (oInvoice.Items().Count > 0)
								IOpenItems.Add(oInvoice);
						}
						break;
					case "REK40":
						var oReceipt = new OpenItemCred();
						if (oReceipt.gbInit(asData) == false)
							continue;
						if (!oReceipt.mbSetDivision(oClientInfo))
							return null;
						if (lDiv == 0 || oReceipt.mlDivisionId == oClientInfo.oClientProperties.lDivisionNr)
						{
							int lEnd2 = lEnd;
							// Expenditure.gbInit accepts only REE40 lines with at least 86 parts,
							// so any other line ends the group. REE40 is not a header prefix, so
							// the outer loop passes over the lines consumed here.
							for (int j = i + 1; j <= lEnd2; j++)
							{
								sLine = asLines[j];
								if (!string.IsNullOrWhiteSpace(sLine))
								{
									asData = StringFunctions.Split(sLine, @"""");
									var oExpenditure = new Expenditure();
									if (oExpenditure.gbInit(asData))
									{
										if (!oExpenditure.mbSetDivision(oClientInfo))
											return null;
										if (oExpenditure.mlDivisionId != oReceipt.mlDivisionId)
										{
											oClientInfo.oErrors.bAdd("Mindestens eine Buchung enthält unterschiedliche Angaben zum Buchungskreis/ Betriebsstätte. Die Datei kann nicht importiert werden.");
											return null;
										}
										oReceipt.Items().Add(oExpenditure);
									}
									else
										break;
								}
							}
							// A receipt with no expenditure lines is dropped.
							if (oReceipt.Items().Count > 0)
								IOpenItems.Add(oReceipt);
						}
						break;
					case "SH40":
						var oSH = new SHBooking();
						if (oSH.gbInit(asData) == false)
							continue;
						if (!oSH.mbSetDivision(oClientInfo))
							return null;
						// SH40 records take no detail lines and are added as soon as their
						// division passes the filter.
						if (lDiv == 0 || oSH.mlDivisionId == oClientInfo.oClientProperties.lDivisionNr)
						{
							IOpenItems.Add(oSH);
						}
						break;
					default:
						break;
				}
			}

			return IOpenItems;
		}
	}
}
