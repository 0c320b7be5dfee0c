/*
 * Covers the base-layer helpers (change log, attribute fields, purchase price and discount scales,
 * resource time models and planning, sales contacts, marketing target groups, devices, customer
 * open items and update error texts) against a live database. The constructor adds two attribute
 * columns and a scratch table, tdBLTRows, creates the users BLT and BLU, and logs in as BLT, whose
 * user name is what logged changes and created tasks are checked against. Dispose drops the schema
 * additions and removes the users. Each test seeds and later deletes its own rows.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.Attributes;
using dorrador.TalsaLor.Base.Updates.General;
using dorrador.TalsaLor.CRM.Devices;
using dorrador.TalsaLor.CRM.Marketing;
using dorrador.TalsaLor.CRM.Sales;
using dorrador.TalsaLor.OpenItems.Accounting;
using dorrador.TalsaLor.Purchase.Prices;
using dorrador.TalsaLor.Resources;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Base layer (078-088): change log, attributes, purchase prices, resources and planning, CRM helpers.</summary>
    public sealed class BaseLayerTests : IDisposable
    {
        private const string msApp = "BaseLayerTests";
        private readonly ClientInfo moClientInfo;

        public BaseLayerTests()
        {
            // BLU exists only as a second user to receive planning requests. The Attr_BLTFlag and
            // Attr_BLTText columns give the attributes BLTFlag and BLTText their storage in
            // tdAttributeValues. tdBLTRows is a scratch table for the change-log test.
            Exec(@"DELETE FROM tsUsers WHERE UserInitials IN ('BLT','BLU'); DELETE FROM tsDatabases WHERE DatabaseName='baselayertest';
                INSERT INTO tsDatabases (DatabaseName) VALUES ('baselayertest');
                INSERT INTO tsUsers (UserInitials, UserName, InActive) VALUES ('BLU', 'Other User', 0);
                ALTER TABLE tdAttributeValues ADD COLUMN IF NOT EXISTS Attr_BLTFlag int; ALTER TABLE tdAttributeValues ADD COLUMN IF NOT EXISTS Attr_BLTText varchar(50);
                CREATE TABLE tdBLTRows (ID int, Name1 varchar(50), City varchar(50));");
            // The user must exist before the login below. Language E is stored for BLT, and the
            // update error test reads the texts it gets.
            Exec("INSERT INTO tsUsers (UserInitials, UserName, UserPwd, UserLanguage, InActive) VALUES ('BLT', 'baselayer', '"
                + UserPwd.gsGetPWDHash(null, "BLT", "secret") + "', 'E', 0)");
            moClientInfo = ClientInfoMethods.goCreateClientInfo("baselayer", StringFunctions.gsEncryptString("secret"), msApp);
        }

        public void Dispose()
        {
            ClientLogin.gbLogoff(moClientInfo);
            // Schema changes made in the constructor are undone here, after logoff.
            Exec(@"DROP TABLE tdBLTRows; ALTER TABLE tdAttributeValues DROP COLUMN Attr_BLTFlag; ALTER TABLE tdAttributeValues DROP COLUMN Attr_BLTText;
                DELETE FROM tsUsers WHERE UserInitials IN ('BLT','BLU'); DELETE FROM tsDatabases WHERE DatabaseName='baselayertest';");
        }

        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts rows through the application's data layer, so the count sees the same database as
        /// the code under test.
        /// </summary>
        private int Count(string sTable, string sWhere) => DataMethods.glGetDBCount(moClientInfo, sTable, sWhere);

        [Fact]
        public void ChangeLogWritesOnlyChangedColumnsAndKeepsValuesWhereTheEntityAsksForThem()
        {
            // Row 1 starts as Miller in Bonn. Only City is changed afterwards, so exactly one
            // column differs between the two recordsets.
            Exec("DELETE FROM tsChangeLog WHERE RecordID=777; DELETE FROM tsChangeLogEntities WHERE EntityID=1000; INSERT INTO tdBLTRows VALUES (1,'Miller','Bonn');");
            var rsOld = DataMethods.grsGetDBRecordset(moClientInfo, "Name1,City", "tdBLTRows", "ID=1");
            Exec("UPDATE tdBLTRows SET City='Köln' WHERE ID=1");
            var rsNew = DataMethods.grsGetDBRecordset(moClientInfo, "Name1,City", "tdBLTRows", "ID=1");
            string sCols = null;
            // Compares the old and new recordsets column by column and returns the changed column
            // names in sCols. The explicit user name Shop is what the log row records.
            Assert.True(ChangeLogMethods.gbWriteChangeLogChange(moClientInfo, "Addresses", "777", "", rsOld, rsNew, "Shop", ref sCols));
            Assert.Equal("City", sCols);
            // The row is filed under EntityID 1000 for the entity Addresses. OldValue is empty
            // because that entity has no tsChangeLogEntities row yet.
            Assert.Equal(1, Count("tsChangeLog", "EntityID=1000 AND RecordID=777 AND FieldName='City' AND UserName='Shop' AND OldValue=''"));

            // The second column, -1, flags entity 1000 to keep values, which gbChangeLogWithValues
            // now reports.
            Exec("INSERT INTO tsChangeLogEntities VALUES (1000, -1)");
            Assert.True(ChangeLogMethods.gbChangeLogWithValues(moClientInfo, 1000));
            // This overload takes one field with its old and new value and no user name. The row
            // it writes keeps both values and records the logged-in user BLT.
            ChangeLogMethods.gbWriteChangeLogChange(moClientInfo, "Addresses", "777", "", "Name1", "Miller", "Müller");
            Assert.Equal(1, Count("tsChangeLog", "RecordID=777 AND OldValue='Miller' AND NewValue='Müller' AND UserName='BLT'"));
            Exec("DELETE FROM tsChangeLog WHERE RecordID=777; DELETE FROM tsChangeLogEntities WHERE EntityID=1000;");
        }

        [Fact]
        public void AttributeValueIsAddedThenUpdatedAndUnknownAttributesAreRefused()
        {
            Exec("DELETE FROM tdAttributeValues WHERE EntityID=7600 AND RecordID=55");
            // A true flag is stored as -1 in Attr_BLTFlag, as the count below shows.
            Assert.True(AttributeFields.gbSetAttributeValue(moClientInfo, 7600, 55, "BLTFlag", true));
            Assert.True(AttributeFields.gbSetAttributeValue(moClientInfo, 7600, 55, "BLTText", "first"));
            // Setting BLTText a second time updates the same record, so only one row exists for
            // entity 7600, record 55.
            Assert.True(AttributeFields.gbSetAttributeValue(moClientInfo, 7600, 55, "BLTText", "second"));
            Assert.Equal(1, Count("tdAttributeValues", "EntityID=7600 AND RecordID=55 AND Attr_BLTFlag=-1"));
            Assert.Equal("second", AttributeFields.gsGetAttributeValue(moClientInfo, 7600, 55, "BLTText"));
            // Without a matching Attr_ column the set is refused and returns false.
            Assert.False(AttributeFields.gbSetAttributeValue(moClientInfo, 7600, 55, "NoSuchAttr", "x"));
            Exec("DELETE FROM tdAttributeValues WHERE EntityID=7600 AND RecordID=55");
        }

        [Fact]
        public void PurchasePriceTakesTheScaleOfTheOrderedQuantityAndTheVariantsOwnScaleFirst()
        {
            // Product 901 has base price 10 and base discount 2 and is not discountable. Its price
            // scales are 9 from 10 pieces, 8 from 100, and 7.5 from 10 for variant 3. A discount
            // scale gives 4 from 50 pieces.
            Exec(@"DELETE FROM tdProductSuppliers WHERE ProductID=901; DELETE FROM tdProductSupplierPrices WHERE ProductID=901; DELETE FROM tdProductSupplierDiscounts WHERE ProductID=901;
                INSERT INTO tdProductSuppliers (ProductID, SupplierID, Price, Discount, Discountable) VALUES (901, 5, 10, 2, 0);
                INSERT INTO tdProductSupplierPrices (PriceID, SupplierID, ProductID, VariantID, Quantity, Price) VALUES (9011,5,901,0,10,9),(9012,5,901,0,100,8),(9013,5,901,3,10,7.5);
                INSERT INTO tdProductSupplierDiscounts (DiscountID, SupplierID, ProductID, VariantID, Quantity, Discount) VALUES (9011,5,901,0,50,4);");
            int lDecimals = -1;
            // For 5 pieces no scale is reached, so the base price of 10 applies.
            Assert.Equal(10m, PurchasePrices.gcGetProductPrice(moClientInfo, 5, 901, 5, "EUR", false, DateTime.Today, 0, ref lDecimals, 0, "", -1));
            // For 99 pieces the scale from 10 applies and the one from 100 is not reached, so the
            // price is 9.
            Assert.Equal(9m, PurchasePrices.gcGetProductPrice(moClientInfo, 5, 901, 99, "EUR", false, DateTime.Today, 0, ref lDecimals, 0, "", -1));
            // For 500 pieces of variant 3, both the general scale at 8 and the variant's own scale
            // at 7.5 match, and the variant's price wins.
            Assert.Equal(7.5m, PurchasePrices.gcGetProductPrice(moClientInfo, 5, 901, 500, "EUR", false, DateTime.Today, 0, ref lDecimals, 0, 0, "", 3));
            bool bDiscountable = true;
            // For 10 pieces the 50-piece discount scale is not reached, so the base discount of 2
            // is returned. The bDiscountable flag is set to false from Discountable 0.
            Assert.Equal(2m, PurchasePrices.gcGetProductDiscount(moClientInfo, 5, 901, 10, DateTime.Today, ref bDiscountable, "", -1));
            Assert.False(bDiscountable);
            // For 60 pieces the scale from 50 applies and gives 4.
            Assert.Equal(4m, PurchasePrices.gcGetProductDiscount(moClientInfo, 5, 901, 60, DateTime.Today, ref bDiscountable, "", -1));
            Exec("DELETE FROM tdProductSuppliers WHERE ProductID=901; DELETE FROM tdProductSupplierPrices WHERE ProductID=901; DELETE FROM tdProductSupplierDiscounts WHERE ProductID=901;");
        }

        [Fact]
        public void TimeModelGivesTheWorkingTimeOfADayLessDatedAbsences()
        {
            // Monday 2026-03-02: 08-12 and 13-17 weekly, absent 13-17 on that date.
            Exec(@"DELETE FROM tdTimeModelEntries WHERE TimeModelID=71; DELETE FROM tdResources WHERE ResourceID=9071;
                INSERT INTO tdResources (ResourceID, ResourceDesc, TimeModelID) VALUES (9071, 'Machine', 71);
                INSERT INTO tdTimeModelEntries (TimeModelID, IsDay, FromTime, ToTime, Available) VALUES (71, 1, '1900-01-01 08:00', '1900-01-01 12:00', -1), (71, 1, '1900-01-01 13:00', '1900-01-01 17:00', -1);");
            var oResource = new Resource();
            int lResourceID = 9071;
            Assert.True(oResource.bInit(moClientInfo, ref lResourceID));
            // The two weekly blocks of four hours each give eight hours, returned in seconds as
            // 28800.
            Assert.Equal(8 * 3600, oResource.lGetDayMaxTimeModelTime(new DateTime(2026, 3, 2)));
            // The day before, a Sunday, has no entries and so no working time.
            Assert.Equal(0, oResource.lGetDayMaxTimeModelTime(new DateTime(2026, 3, 1)));
            Exec("INSERT INTO tdTimeModelEntries (TimeModelID, IsDay, IsDate, FromTime, ToTime, Available) VALUES (71, -1, '2026-03-02', '1900-01-01 13:00', '1900-01-01 17:00', 0)");
            // The absence is inserted directly into the database, so the resource is initialised
            // again before the day is measured.
            oResource.bInit(moClientInfo, ref lResourceID);
            Assert.Equal(4 * 3600, oResource.lGetDayMaxTimeModelTime(new DateTime(2026, 3, 2)));
            // Over 07:00 to 18:00 on that Monday, only the 08 to 12 block remains once the dated
            // absence is taken off, so 4 hours are available.
            Assert.Equal(4m, ToolFunctions.gdGetAvailableAmountInIntervall(moClientInfo, 9071, new DateTime(2026, 3, 2, 7, 0, 0), new DateTime(2026, 3, 2, 18, 0, 0), "100", true, true));
            // Called with "0" and without the trailing flags, the result is the full eleven-hour
            // span from 07:00 to 18:00, with no time-model gaps taken off.
            Assert.Equal(11m, ToolFunctions.gdGetAvailableAmountInIntervall(moClientInfo, 9071, new DateTime(2026, 3, 2, 7, 0, 0), new DateTime(2026, 3, 2, 18, 0, 0), "0"));
            Exec("DELETE FROM tdTimeModelEntries WHERE TimeModelID=71; DELETE FROM tdResources WHERE ResourceID=9071;");
        }

        [Fact]
        public void AppointmentPlanningAsksOtherUsersAndEntersAgreedResourcesInTheCalendar()
        {
            // An empty user and BLT return the same resource ID, so an empty string stands for the
            // logged-in user. A second call returns the existing resource.
            int lOwn = ToolFunctions.glCreateUserResource(moClientInfo, "", 99);
            int lOther = ToolFunctions.glCreateUserResource(moClientInfo, "BLU", 99);
            Assert.Equal(lOwn, ToolFunctions.glCreateUserResource(moClientInfo, "BLT", 99));
            // The resource created for BLU takes its description from that user's name.
            Assert.Equal("Other User", DataMethods.gsGetDBValue(moClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + lOther));

            var dtFrom = new DateTime(2026, 3, 2, 9, 0, 0);
            var oPlanning = new Planning();
            int lPlanID = oPlanning.lCreate(moClientInfo, "Review", 99, dtFrom, dtFrom.AddHours(1), "BLT");
            int lOwnAlloc = oPlanning.glAddResource(moClientInfo, lOwn, dtFrom, dtFrom.AddHours(1), "Review", "1");
            int lOtherAlloc = oPlanning.glAddResource(moClientInfo, lOther, dtFrom, dtFrom.AddHours(1), "Review", "1");
            // The own resource is transferred straight into an allocation. The other user's
            // resource only gets agreement tasks in the running state.
            oPlanning.bTransferDirectToAlloc(moClientInfo, 0, lOwnAlloc);
            oPlanning.bCreateUserAgreementTasks(lOtherAlloc, "", Planning.wfEnumPlanningState.wfRunning, "BLT");
            Assert.Equal(1, Count("tdResourceAllocation", "AllocationPlanID=" + lPlanID + " AND ResourceID=" + lOwn));
            Assert.Equal(0, Count("tdResourceAllocation", "AllocationPlanID=" + lPlanID + " AND ResourceID=" + lOther));
            // The own planning allocation ends in the agreed state without any request being sent.
            Assert.Equal((int)Planning.wfEnumPlanningState.wfAgreed, DataMethods.glGetDBValue(moClientInfo, "State", "tdResourcePlanningAllocation", "PlanningID=" + lPlanID + " AND PlanningAllocationID=" + lOwnAlloc));
            // The request to BLU is a task of type 3 whose TaskCommand names the plan and the
            // allocation as plannings;plan;allocation.
            Assert.Equal(1, Count("tsTasks", "TaskType=3 AND UserName='BLU' AND TaskCommand='plannings;" + lPlanID + ";" + lOtherAlloc + "'"));
            // The other resource is already booked for that hour.
            Assert.Equal(0m, ToolFunctions.gdGetAvailableAmountInIntervall(moClientInfo, lOther, dtFrom, dtFrom.AddHours(1), "100", false, false, -1, true));

            // A calendar task linked to the plan through ResourcePlanningID is what gbDelTask then
            // deletes.
            Exec("INSERT INTO tsTasks (TaskID, TaskDesc, ResourcePlanningID) VALUES (99771, 'Review', " + lPlanID + ")");
            Assert.True(ToolFunctions.gbDelTask(moClientInfo, "99771", true));
            Assert.Equal(0, Count("tsTasks", "TaskID=99771 OR TaskCommand LIKE 'plannings;" + lPlanID + ";%'"));
            // Deleting that task also removes the agreement tasks, the planning allocations and
            // the resource allocations of the plan.
            Assert.Equal(0, Count("tdResourcePlanningAllocation", "PlanningID=" + lPlanID) + Count("tdResourceAllocation", "AllocationPlanID=" + lPlanID));
            Exec("DELETE FROM tdResources WHERE UserInitials IN ('BLT','BLU')");
        }

        [Fact]
        public void SalesContactGetsAFollowUpTaskOnlyWhenItsResultAsksForOne()
        {
            // Result 81 carries 3 in its third column and result 82 carries 0. Only 81 is expected
            // to produce a follow-up task.
            Exec("DELETE FROM tdSalesContactResults WHERE ResultID IN (81,82); INSERT INTO tdSalesContactResults VALUES (81, 'Call back', 3), (82, 'Done', 0);");
            int lWith = Activities.glCreateSalesContact(moClientInfo, 4711, 1, 2, "Offer", 81, new DateTime(2026, 3, 2, 10, 0, 0), 0);
            int lWithout = Activities.glCreateSalesContact(moClientInfo, 4711, 1, 2, "Offer", 82, new DateTime(2026, 3, 2, 10, 0, 0), 0);
            // For the Done result the call returns 0 and creates no task.
            Assert.Equal(0, SalesContact.glCreateBasicTaskFromSalesContact(moClientInfo, lWithout));
            int lTaskID = SalesContact.glCreateBasicTaskFromSalesContact(moClientInfo, lWith);
            Assert.True(lTaskID > 0);
            // The contact on 2026-03-02 plus the 3 days stored on result 81 gives 2026-03-05.
            Assert.Equal(new DateTime(2026, 3, 5), DataMethods.gdtGetDBValue(moClientInfo, "TaskDate", "tsTasks", "TaskID=" + lTaskID));
            // The follow-up goes to the logged-in user and points back to the contact through
            // TaskCommand SalesContacts;ID.
            Assert.Equal("BLT", DataMethods.gsGetDBValue(moClientInfo, "UserName", "tsTasks", "TaskCommand='SalesContacts;" + lWith + "'"));
            Exec("DELETE FROM tsTasks WHERE TaskID=" + lTaskID + "; DELETE FROM tdSalesContacts WHERE AddressID=4711; DELETE FROM tdSalesContactResults WHERE ResultID IN (81,82);");
        }

        [Fact]
        public void TargetGroupClauseSelectsTheGroupsActiveNewsletterAddresses()
        {
            // Address 6101 is active and accepts newsletters. Address 6102 is inactive and 6103
            // refuses newsletters. Address 6104 is not in group 61 at all.
            Exec(@"DELETE FROM tdMarketingTargetAssignments WHERE TargetGroupID=61; DELETE FROM tdAddresses WHERE AddressID BETWEEN 6101 AND 6104;
                INSERT INTO tdAddresses (AddressID, InActive, NoNewsletters) VALUES (6101,0,0),(6102,-1,0),(6103,0,-1),(6104,0,0);
                INSERT INTO tdMarketingTargetAssignments (TargetGroupID, AddressID, ContactID) VALUES (61,6101,0),(61,6102,0),(61,6103,0);");
            string sClause = "", sFrom = "", sSelect = "";
            TargetsAssignments.gGetTargetClause(moClientInfo, "61", ref sClause, ref sFrom, false, false, ref sSelect);
            // The serial-mail clause wraps the group clause, and only with it are the inactive and
            // no-newsletter addresses dropped.
            sClause = TargetsAssignments.gsGetSerialMailClause(moClientInfo, sClause, sFrom);
            var rs = DataMethods.grsGetDBRecordsetDirect(moClientInfo, "SELECT DISTINCT tdAddresses.AddressID, " + sSelect + "FROM tdAddresses " + sFrom + " WHERE " + sClause);
            Assert.Equal(1, rs.RecordCount);
            Assert.Equal(6101, rs[0].lValue);
            Exec("DELETE FROM tdMarketingTargetAssignments WHERE TargetGroupID=61; DELETE FROM tdAddresses WHERE AddressID BETWEEN 6101 AND 6104;");
        }

        [Fact]
        public void ProducedSerialNumberBecomesOneDeviceThatCollectsItsParts()
        {
            Exec("DELETE FROM tdDevices WHERE ProductID=931; DELETE FROM tdDevicePartAssignments WHERE ProductID=932;");
            int lDeviceID = DeviceTools.glCreateDevice(moClientInfo, 7, 931, 0, 2, "SN-1");
            Assert.True(lDeviceID > 0);
            // Creating the same product and serial number again returns the existing device, not a
            // new one.
            Assert.Equal(lDeviceID, DeviceTools.glCreateDevice(moClientInfo, 7, 931, 0, 2, "SN-1"));
            Assert.True(DeviceTools.glAssignPartToDevice(moClientInfo, lDeviceID, 932, 0, 8, 2, DateTime.Today) > 0);
            // A part cannot be assigned without a device, and the call returns 0.
            Assert.Equal(0, DeviceTools.glAssignPartToDevice(moClientInfo, 0, 932, 0, 8, 2, DateTime.Today));
            Assert.Equal(1, Count("tdDevicePartAssignments", "DeviceID=" + lDeviceID + " AND Quantity=2"));
            Exec("DELETE FROM tdDevices WHERE ProductID=931; DELETE FROM tdDevicePartAssignments WHERE ProductID=932;");
        }

        [Fact]
        public void CustomerOpenItemIsCompletedByItsPaymentAndItsBookingCannotBeUndoneOncePaid()
        {
            Exec("DELETE FROM tdOpenItemsDebtSub WHERE BookingID IN (501,502); DELETE FROM tdOpenItemsDebtMain WHERE BookingID=501;");
            // Invoice 100 EUR booked 2026-03-02 with a 30-day payment target and 2 percent cash
            // discount within 10 days.
            var oItem = new OpenItem { sOpenItemNr = "R-501", lAccountID = 10001, lBookingID = 501, dtBookingDate = new DateTime(2026, 3, 2), dtInitialDate = new DateTime(2026, 3, 2),
                lPaymentTarget = 30, lCashDiscountDuration1 = 10, cCashDiscountPercentage1 = 2, sCurrUnit = "EUR", cInvoice = 100, cInvoiceInternal = 100 };
            string sErr = "";
            Assert.True(OIDebtAccounting.gbAddNewOpenItem(moClientInfo, oItem, ref sErr, true));
            // Adding the same open item a second time is refused.
            Assert.False(OIDebtAccounting.gbAddNewOpenItem(moClientInfo, oItem, ref sErr, true));
            // 2026-03-02 plus 30 days crosses March's 31 days and lands on 2026-04-01.
            Assert.Equal(new DateTime(2026, 4, 1), DataMethods.gdtGetDBValue(moClientInfo, "DueDate", "tdOpenItemsDebtMain", "OpenItemID=" + oItem.lOpenItemID));
            var oInfo = new OpenItemInfo();
            Assert.True(oInfo.bLoadOpenItemDebt(moClientInfo, oItem.lOpenItemID));
            Assert.True(oInfo.bCustomer);
            // 2026-03-12 is the tenth day after booking and still earns 2 percent of 100, that is
            // 2. One day later the discount is 0.
            Assert.Equal(2m, oInfo.cGetMaxCashDiscount(new DateTime(2026, 3, 12), "EUR"));
            Assert.Equal(0m, oInfo.cGetMaxCashDiscount(new DateTime(2026, 3, 13), "EUR"));

            decimal cRemain = 0, cRemainInternal = 0;
            // A payment of 98 plus a 2 cash discount covers the full 100, so the remaining amount
            // comes back as 0.
            Assert.True(OIDebtAccounting.gbAddPaymentEx(moClientInfo, oItem.lOpenItemID, new DateTime(2026, 3, 10), "EUR", 98, 2, false, 1200, "B-502", true, 502, 0,
                ref cRemain, ref cRemainInternal, new DateTime(2026, 3, 10), 98, 2, false));
            Assert.Equal(0m, cRemain);
            Assert.Equal(-1, DataMethods.glGetDBValue(moClientInfo, "Completed", "tdOpenItemsDebtMain", "OpenItemID=" + oItem.lOpenItemID));

            string sInfo = "";
            // Booking 501 cannot be deleted while a payment is booked against its open item.
            Assert.False(OIDebtAccounting.gbDeleteOpenItem(moClientInfo, 501, true, ref sInfo));
            Assert.True(OIDebtAccounting.gbDeleteOpenItem(moClientInfo, 502, true, ref sInfo));
            // After the payment booking 502 is deleted, the full 100 is open again and the item is
            // no longer completed.
            Assert.Equal(100m, oInfo.cGetOpenAmount("EUR"));
            Assert.Equal(0, DataMethods.glGetDBValue(moClientInfo, "Completed", "tdOpenItemsDebtMain", "OpenItemID=" + oItem.lOpenItemID));
            Assert.True(OIDebtAccounting.gbDeleteOpenItem(moClientInfo, 501, true, ref sInfo));
            // The successful deletion reports the open item number through sInfo.
            Assert.Equal("R-501", sInfo);
        }

        [Fact]
        public void UpdateErrorNamesTheCheckAndTheColumn()
        {
            string s = BaseUpdateData.gsGetUpdateErrorMessage(moClientInfo, "tdContacts", "Missing;txtFirstName");
            // The column name loses its txt prefix and is followed by the table in brackets.
            Assert.Contains("FirstName (tdContacts)", s);
            // A different check code in front of the same column gives a different message.
            Assert.NotEqual(s, BaseUpdateData.gsGetUpdateErrorMessage(moClientInfo, "tdContacts", "NoDate;txtFirstName"));
        }
    }
}
