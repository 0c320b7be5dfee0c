using System;
using System.Globalization;
using System.Threading;
using dorrador.Sys.Tools;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Sys.Tools rules the jobs rest on: VB string semantics, lenient conversions, SQL-safe numbers,
    /// rounding modes, date arithmetic, the DynamicObject XML round trip and object creation by class name.</summary>
    public sealed class SysToolsTests : IDisposable
    {
        private readonly CultureInfo moCulture = Thread.CurrentThread.CurrentCulture;

        // The product runs in German culture: decimal comma, "." as group separator.
        public SysToolsTests() { Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"); }
        public void Dispose() { Thread.CurrentThread.CurrentCulture = moCulture; }

        [Fact]
        public void VbStringPositionsAreOneBasedAndForgiving()
        {
            // Placeholder parsing (Toolfunctions, WPPage, XmlDialog): InStr is 1-based, 0 when absent, start -1 searches
            // from the start; bBinaryMode false ignores case, the default compares exactly.
            Assert.Equal(5, StringFunctions.InStr(-1, "abc $PageLink,x$", "$PAGELINK,", false));
            Assert.Equal(0, StringFunctions.InStr(1, "abc $PageLink,x$", "$PAGELINK,"));
            Assert.Equal("PageLink,x$", StringFunctions.Mid("abc $PageLink,x$", 6));
            Assert.Equal("", StringFunctions.Mid("abc", 4));
            // MessageMime: Left with a negative length yields "".
            Assert.Equal("", StringFunctions.Left("--boundary", -2));
            Assert.Equal("12", "12".Left(5));
            Assert.Equal("xBxB", StringFunctions.Replace("xaxa", "A", "B", false));
            Assert.Equal("xaxa", StringFunctions.Replace("xaxa", "A", "B"));
            Assert.Equal("xbxa", StringFunctions.ReplaceFirst("xaxa", "a", "b"));
        }

        [Fact]
        public void SplitOfEmptyTextHasNoElements()
        {
            // ID lists such as "3;12" are split and looped with UBound; an empty list must not yield one empty ID.
            Assert.Equal(-1, BasicFunctions.UBound(StringFunctions.Split("", ";")));
            Assert.Equal(new[] { "3", "12", "" }, StringFunctions.Split("3;12;", ";"));
        }

        [Fact]
        public void ConversionsAreLenientAndFollowVb()
        {
            Assert.Equal(0, DataTypeFunctions.glCInt(""));
            Assert.Equal(0, DataTypeFunctions.glCInt(DBNull.Value));
            Assert.Equal(-1, DataTypeFunctions.glCInt(true));        // T-SQL booleans are -1/0
            Assert.Equal(2, "2,5".glCInt());                           // rounds half to even like CInt
            Assert.Equal(1234.5m, DataTypeFunctions.gcCCur("1.234,5"));
            Assert.True(DataTypeFunctions.gbCBool("-1"));
            Assert.False(DataTypeFunctions.gbCBool("abc"));
            Assert.False(DataTypeFunctions.IsNumeric(""));
            Assert.False(DataTypeFunctions.gbDate(DataTypeFunctions.dtNull));
            Assert.Equal(12.0, "12abc".Val());
        }

        [Fact]
        public void StrWritesSqlNumbersIndependentOfCulture()
        {
            // PPSOrderPreConfirmFunctions, ReadOpenItemsCust: numbers go into SQL through Str.
            Assert.Equal(" 1234.5", DataTypeFunctions.Str(1234.50m));
            Assert.Equal("-0.25", DataTypeFunctions.Str(-0.25m));
            Assert.Equal("1.234,50", DataTypeFunctions.gsFormatNumber(1234.5m, 2));
        }

        [Fact]
        public void RoundingModes()
        {
            Assert.Equal(2.35m, DataTypeFunctions.gcRound(2.345m, 2));                                                   // commercial
            Assert.Equal(-3m, DataTypeFunctions.gcRound(-2.5m, 0, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial));
            Assert.Equal(2m, DataTypeFunctions.gcRound(2.5m, 0, DataTypeFunctions.wfEnumRoundMode.wfRoundMathematical));
            Assert.Equal(19.99m, DataTypeFunctions.gcRound(19.999m, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundDown)); // ProductNotificationTools
        }

        [Fact]
        public void DateArithmeticRollsOverLikeVb()
        {
            // BaseNumberFormat's calendar-week entry relies on DateSerial rolling day 0 and negative days over.
            Assert.Equal(new DateTime(2023, 12, 31), DataTypeFunctions.DateSerial(2024, 1, 0));
            Assert.Equal(new DateTime(2024, 3, 1), DataTypeFunctions.DateSerial(2024, 2, 30));
            Assert.Equal(1, DataTypeFunctions.DateDiff("d", new DateTime(2024, 1, 1, 23, 0, 0), new DateTime(2024, 1, 2, 1, 0, 0)));
            Assert.Equal(new DateTime(2024, 2, 29), DataTypeFunctions.DateAdd("m", 1, new DateTime(2024, 1, 31)));
            Assert.Equal(1, DataTypeFunctions.glDateToWeek(new DateTime(2024, 12, 30)));
            Assert.Equal(new DateTime(DateTime.Today.Year, 3, 1), DataTypeFunctions.gdtCalcDate("0103"));
        }

        [Fact]
        public void DynamicObjectXmlRoundTripKeepsTypes()
        {
            // Event payloads and report parameters travel as gsXml and come back through gbNew.
            var oPos = new DynamicObject();
            oPos.set_Prop("Quantity", 2.5m);
            var oDyn = new DynamicObject();
            oDyn.set_Prop("OrderID", 42);
            oDyn.set_Prop("Price", 1234.5m);
            oDyn.set_Prop("OrderDate", new DateTime(2024, 5, 17, 8, 30, 0));
            oDyn.set_Prop("Cancel", true);
            oDyn.set_Prop("Name 1", "<Müller & Co>");
            oDyn.set_Prop("Pos", oPos);
            oDyn.set_Prop("Nothing", null);

            var oBack = new DynamicObject();
            Assert.True(oBack.gbNew(oDyn.gsXml()));
            Assert.Equal(42, oBack.get_vntProp("OrderID"));
            Assert.Equal(1234.5m, oBack.get_cProp("price"));                  // names are case-insensitive
            Assert.Equal(new DateTime(2024, 5, 17, 8, 30, 0), oBack.get_dtProp("OrderDate"));
            Assert.True(oBack.get_bProp("Cancel"));
            Assert.Equal("<Müller & Co>", oBack.get_sProp("Name 1"));
            Assert.Equal(2.5m, ((DynamicObject)oBack.get_oProp("Pos")).get_cProp("Quantity"));
            Assert.Equal("x", oBack.get_sProp("Nothing", "x"));
            Assert.Equal("OrderID", oBack.get_oProperty(0).sName);
            Assert.Equal(7, oBack.lPropertyCount);
        }

        [Fact]
        public void CreateObjectFindsTheClassWhateverTheComponent()
        {
            // Event subscribers and reports are data: (component, class) names created by CreateObject.
            Assert.IsType<FastString>(BasicFunctions.CreateObject("wfSomeComponent", "dorrador.Sys.Tools.FastString"));
            Assert.IsType<FastString>(BasicFunctions.CreateObject("dorrador.Sys.Tools.FastString", "wfSomeComponent"));
        }

        [Fact]
        public void EncryptedStringsComeBack()
        {
            // Logins pass the password through gsEncryptString; stored options are read with gsDecryptString.
            string s = StringFunctions.gsEncryptString("web");
            Assert.NotEqual("web", s);
            Assert.Equal("web", StringFunctions.gsDecryptString(s));
        }
    }
}
