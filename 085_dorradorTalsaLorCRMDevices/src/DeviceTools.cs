using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.CRM.Devices
{
    /// <summary>Devices (tdDevices) built from production and the parts assigned to them (tdDevicePartAssignments).</summary>
    public static class DeviceTools
    {
        /// <summary>
        /// The device of a produced serial number (product, dimension, serial number); created with the
        /// next device number when it does not exist yet. Returns the DeviceID.
        /// </summary>
        public static int glCreateDevice(ClientInfo oClientInfo, int lIdentGroup, int lProductID, int lVariantID, int lDimensionID, string sSerialNumber)
        {
            var oParams = new QueryParams().AddParamInt("Prod", lProductID).AddParamInt("Dim", lDimensionID).AddParamString("SN", sSerialNumber);
            int lDeviceID = DataMethods.glGetDBValuePQ(oClientInfo, "DeviceID", "tdDevices", "ProductID=@Prod AND DimensionID=@Dim AND SerialNumber=@SN", oParams);
            if (lDeviceID > 0) return lDeviceID;
            lDeviceID = RecordID.glGetNextRecordID(oClientInfo, "tdDevices");
            oParams.AddParamInt("ID", lDeviceID).AddParamString("Nr", BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Devices")).AddParamInt("Var", lVariantID)
                .AddParamInt("Ident", lIdentGroup).AddParamDateTime("Now", DateTime.Now).AddParamString("User", oClientInfo.oClientProperties.sCurrentUser);
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdDevices (DeviceID, DeviceNumber, ProductID, VariantID, DimensionID, SerialNumber, IdentGroup, CreationDate, CreationUser) " +
                "VALUES (@ID, @Nr, @Prod, @Var, @Dim, @SN, @Ident, @Now, @User)", oParams);
            return lDeviceID;
        }

        /// <summary>Assigns cQuantity of a part (product, variant, ident group) to the device on dtDate; returns the AssignmentID (0 without device).</summary>
        public static int glAssignPartToDevice(ClientInfo oClientInfo, int lDeviceID, int lProductID, int lVariantID, int lIdentGroup, decimal cQuantity, DateTime dtDate)
        {
            if (lDeviceID <= 0) return 0;
            int lAssignmentID = RecordID.glGetNextRecordID(oClientInfo, "tdDevicePartAssignments");
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdDevicePartAssignments (AssignmentID, DeviceID, ProductID, VariantID, IdentGroup, Quantity, AssignmentDate) " +
                "VALUES (@ID, @Dev, @Prod, @Var, @Ident, @Qty, @Date)", new QueryParams().AddParamInt("ID", lAssignmentID).AddParamInt("Dev", lDeviceID)
                .AddParamInt("Prod", lProductID).AddParamInt("Var", lVariantID).AddParamInt("Ident", lIdentGroup).AddParamCurr("Qty", cQuantity).AddParamDateTime("Date", dtDate));
            return lAssignmentID;
        }
    }
}
