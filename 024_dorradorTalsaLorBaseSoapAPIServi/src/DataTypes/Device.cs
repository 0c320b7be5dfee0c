/*
 * Describes a device installed for a customer, with IDs for the product, dimension, supplier,
 * project, contract, location and state, along with guarantee, maintenance and purchase data. The
 * scalar values are stored in the inherited oDyn under their property names, and the Attributes
 * list is held outside it. No property has a ...Specified flag.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Device : DataObject
    {
        /// <summary>
        /// Starts empty, so attributes can be added directly.
        /// </summary>
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public string CustomerProductName1 { get => mS("CustomerProductName1"); set => mSet("CustomerProductName1", value); }
        public string CustomerProductName2 { get => mS("CustomerProductName2"); set => mSet("CustomerProductName2", value); }
        public string CustomerProductNumber { get => mS("CustomerProductNumber"); set => mSet("CustomerProductNumber", value); }
        public string CustomerProductSerialNumber { get => mS("CustomerProductSerialNumber"); set => mSet("CustomerProductSerialNumber", value); }
        /// <summary>
        /// DeviceID is an int entry, while DeviceNumber is a separate string entry.
        /// </summary>
        public int DeviceID { get => mL("DeviceID"); set => mSet("DeviceID", value); }
        public string DeviceNumber { get => mS("DeviceNumber"); set => mSet("DeviceNumber", value); }
        public int DeviceStateID { get => mL("DeviceStateID"); set => mSet("DeviceStateID", value); }
        public int DimensionID { get => mL("DimensionID"); set => mSet("DimensionID", value); }
        public bool Guarantee { get => mB("Guarantee"); set => mSet("Guarantee", value); }
        /// <summary>
        /// GuaranteeTimeMonth and ServiceIntervalDays are plain int entries; nothing here ties them
        /// to Guarantee, MaintenanceAgreement or PurchaseDate.
        /// </summary>
        public int GuaranteeTimeMonth { get => mL("GuaranteeTimeMonth"); set => mSet("GuaranteeTimeMonth", value); }
        public int LocationAddressID { get => mL("LocationAddressID"); set => mSet("LocationAddressID", value); }
        public bool MaintenanceAgreement { get => mB("MaintenanceAgreement"); set => mSet("MaintenanceAgreement", value); }
        public string MemoText { get => mS("MemoText"); set => mSet("MemoText", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public int ProjectID { get => mL("ProjectID"); set => mSet("ProjectID", value); }
        /// <summary>
        /// A DateTime value type, so an unset date still reads as a date and is still serialized.
        /// </summary>
        public DateTime PurchaseDate { get => mDt("PurchaseDate"); set => mSet("PurchaseDate", value); }
        public int SalesOrderContractID { get => mL("SalesOrderContractID"); set => mSet("SalesOrderContractID", value); }
        public int ServiceIntervalDays { get => mL("ServiceIntervalDays"); set => mSet("ServiceIntervalDays", value); }
        public int SupplierID { get => mL("SupplierID"); set => mSet("SupplierID", value); }
    }
}
