/*
 * Checks the column and footer objects that reports hand to the report runner. It covers a real
 * report's header, how style values given by callers map onto header style bits, footer items and
 * the one-shot footer text, and how attribute columns line up with the SQL fields added for them.
 * The first three tests need no database and use a bare ClientInfo. The attribute test creates its
 * tables if they are absent and seeds rows for test entity 99001. Items are read back by
 * zero-based index through gcolGetItems().get_Item.
 */
using System;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using Npgsql;
using Xunit;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.Tests
{
    /// <summary>Header/footer rules the report runner (011 MainReporting/MainExport) reads.</summary>
    public class ReportInterfaceTests
    {
        [Fact]
        public void DatevTransferReportHeaderGivesTheRunnerItsColumns()
        {
            var oClientInfo = new ClientInfo();
            // The flag goes into the session cache before the header is built, because the
            // descriptions are later compared with literal German text.
            oClientInfo.oSessionCache.gbSetValue("Main", "Dictionary", "NoInternalTranslation", -1);
            IRptInterface oReport = new dorrador.TalsaLor.Reporting.Accounting.DatevTransferReport();
            clsRptHeader oHeader = oReport.goGetRptHeader(oClientInfo, "<DlgParams></DlgParams>");

            // one item per drawn body field: date, doc no, doc date, text, debit, credit, currency, amount, internal amount
            Assert.Equal(9, oHeader.gcolGetItems().Count());
            // Indexes are zero-based, so 7 and 8 are the eighth and ninth items: the amount and
            // the internal amount.
            var oAmount = (clsRptHeaderItem)oHeader.gcolGetItems().get_Item(7);
            var oInternal = (clsRptHeaderItem)oHeader.gcolGetItems().get_Item(8);
            Assert.Equal("Betrag", oAmount.sDesc);
            Assert.Equal(wfEnumAligns.wfEnumAlignsRight, oInternal.nAlign);
            // both amounts are carried over at a page break (011: nStyles & 64), none is hidden (& 8)
            Assert.Equal((int)wfEnumRptHeaderStyles.wfRptHeaderCarryOver, oAmount.nStyles & 72);
            Assert.Equal((int)wfEnumRptHeaderStyles.wfRptHeaderCarryOver, oInternal.nStyles & 72);
        }

        [Fact]
        public void ReportStyleValuesBecomeTheRunnersBits()
        {
            var oHeader = new clsRptHeader();
            // Each of the four items gets its style from a different enum or constant set: a
            // hidden style, an export-only print option, the no-show column value, and NoWrap plus
            // PrintUpper.
            oHeader.gAddItem("50", "Roherlös", wfEnumAligns.wfEnumAlignsRight, "", (int)wfEnumStyles.wfiHidden);
            oHeader.gAddItem("50", "Kundengruppe", wfEnumAligns.wfEnumAlignsLeft, "", (long)wfEnumReportPrintOptions.wfRptPrintExportOnly);
            oHeader.gAddItem("100", "Zusatz", wfEnumAligns.wfEnumAlignsLeft, "", wfEnumRptColumns.RptColNoShow);
            // goAddItem also takes a column name, which the name lookup below relies on.
            oHeader.goAddItem("120", "Betrag Netto", wfEnumAligns.wfEnumAlignsRight, "NetAmount", pclsRptHeader.NoWrap + pclsRptHeader.PrintUpper);

            var aStyles = new System.Collections.Generic.List<int>();
            // nStyles holds the value after translation into the runner's bits, not the value that
            // was passed in.
            foreach (clsRptHeaderItem oItem in oHeader.gcolGetItems()) aStyles.Add(oItem.nStyles);
            // optional columns (512) are hidden by 011 unless the user shows them; 2 = no wrap
            Assert.Equal(new[] { 512, 512, 512, 2 }, aStyles);
            // Ties the literal 512 above to the named optional style, so a change to that enum
            // value shows up here.
            Assert.Equal(512, (int)wfEnumRptHeaderStyles.wfRptHeaderOptional);
            // reports adjust named columns afterwards (TargetsAddrsList: MapLat)
            Assert.Same(oHeader.gcolGetItems().get_Item(3), oHeader.goGetItem("netamount"));
        }

        [Fact]
        public void FooterKeepsItemsAndTheFooterTextIsUsedOnce()
        {
            var oFooter = new clsRptFooter();
            oFooter.gAddItem("Summe");
            // This item has text, alignment and a name, while the one above has only its text.
            oFooter.gAddItem("1.234,00", wfEnumAligns.wfEnumAlignsRight, "Sum");
            // footer item n is drawn under header item n
            Assert.Equal(2, oFooter.gcolGetItems().Count());
            // Index 1 is the second item, the one added with the name Sum.
            Assert.Equal("Sum", ((clsRptFooterItem)oFooter.gcolGetItems().get_Item(1)).sName);

            // a footer text set by one report must not reach the next report of the session
            var oClientInfo = new ClientInfo();
            // The text is kept on the ClientInfo. The first read returns it and the second returns
            // an empty string, so reading the text consumes it.
            ReportingTools.gbSetReportFooterText(oClientInfo, "Z = Zession");
            Assert.Equal("Z = Zession", ReportingTools.gsGetReportFooterText(oClientInfo));
            Assert.Equal("", ReportingTools.gsGetReportFooterText(oClientInfo));
        }

        [Fact]
        public void AttributeColumnsAndTheirFieldsLineUp()
        {
            // Reports append the attribute columns to the header and sAttrFields/sAttrTable to their SQL;
            // 011 pairs body field n with header item n, so both must come in the same order.
            string sConn = Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador";
            // Writing the resolved string back into DORRADOR_DB makes every later reader of the
            // variable in this process use the same database as this test.
            Environment.SetEnvironmentVariable("DORRADOR_DB", sConn);
            using (var oConn = new NpgsqlConnection(sConn))
            {
                oConn.Open();
                // The script can run repeatedly: the tables and the two Attr_ columns are created
                // only when absent, and this test's rows are deleted before being inserted. Size
                // has SortKey 1 and Color has SortKey 2, so Size is expected first even though it
                // is inserted second. Record 1 has both values, record 2 has only a color, and
                // record 3 has no row at all.
                new NpgsqlCommand(@"CREATE TABLE IF NOT EXISTS tdAttributes (AttributeName varchar(50) PRIMARY KEY, AttributeDesc varchar(255), AttributeType int DEFAULT 0, AttributeGroup varchar(50), SortKey int DEFAULT 0);
                    CREATE TABLE IF NOT EXISTS tdAttributeTargets (AttributeName varchar(50) NOT NULL, AttributeEntity int NOT NULL);
                    CREATE TABLE IF NOT EXISTS tdAttributeValues (EntityID int NOT NULL, RecordID int NOT NULL);
                    ALTER TABLE tdAttributeValues ADD COLUMN IF NOT EXISTS Attr_TstRptColor varchar(50), ADD COLUMN IF NOT EXISTS Attr_TstRptSize varchar(50);
                    DELETE FROM tdAttributes WHERE AttributeName LIKE 'TstRpt%'; DELETE FROM tdAttributeTargets WHERE AttributeEntity=99001;
                    DELETE FROM tdAttributeValues WHERE EntityID=99001;
                    INSERT INTO tdAttributes (AttributeName, AttributeDesc, SortKey) VALUES ('TstRptColor', 'Farbe', 2), ('TstRptSize', 'Größe', 1);
                    INSERT INTO tdAttributeTargets VALUES ('TstRptColor', 99001), ('TstRptSize', 99001);
                    INSERT INTO tdAttributeValues (EntityID, RecordID, Attr_TstRptColor, Attr_TstRptSize) VALUES (99001, 1, 'rot', 'L'), (99001, 2, 'blau', NULL);", oConn).ExecuteNonQuery();

                var oHeader = new clsRptHeader();
                oHeader.gAddItem("50", "Nr");
                string sFields = "", sTables = "";
                // Appends one header item per attribute of entity 99001 after the existing Nr
                // item. It fills sFields and sTables by ref, with b.ID as the key column the added
                // SQL refers to.
                ReportingTools.gAddAttributeColumns(new ClientInfo(), 99001, oHeader, true, "b.ID", ref sFields, ref sTables);

                // The count is Nr plus two attribute columns.
                Assert.Equal(3, oHeader.gcolGetItems().Count());
                var oSize = (clsRptHeaderItem)oHeader.gcolGetItems().get_Item(1);
                Assert.Equal("Größe", oSize.sDesc);
                // Attribute columns carry the optional bit 512.
                Assert.Equal(512, oSize.nStyles & 512);
                var aRows = new System.Collections.Generic.List<string>();
                // sFields is appended directly after b.ID and sTables directly after the derived
                // table b, so both strings must bring their own leading separators for the query
                // to parse. Record 3 has no attribute row but is still expected in the result.
                using (var oReader = new NpgsqlCommand("SELECT b.ID" + sFields + " FROM (SELECT 1 AS ID UNION SELECT 2 AS ID UNION SELECT 3 AS ID) b" + sTables + " ORDER BY b.ID", oConn).ExecuteReader())
                    while (oReader.Read()) aRows.Add(oReader[0] + "|" + oReader[1] + "|" + oReader[2]);
                // Fields come in header order, size then color: record 1 gives L and rot, record 2
                // gives only blau, and record 3 gives neither.
                Assert.Equal(new[] { "1|L|rot", "2||blau", "3||" }, aRows);
            }
        }
    }
}
