/*
 * Holds the depreciation master data for one asset and checks that it is complete enough to build
 * a depreciation plan. Either constructor passes a recordset to mLoad, which reads the current
 * row, validates it step by step and stops at the first problem, storing an error text. Loaded and
 * sError report the outcome. Callers read the values through getters and can change the four
 * public booking values, which Expired compares against the last carrying amount.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Assets
{
    public class AssetData
    {
        /// <summary>
        /// Null or empty means the load succeeded. Any text is stored untranslated and sError
        /// translates it on each read.
        /// </summary>
        private string msError =null;       
        /// <summary>
        /// Set first thing in mLoad. sError reads it, so sError is only usable after a constructor
        /// has run.
        /// </summary>
        private ClientInfo moClientInfo;

        private int mlAssetID;
        private string msAssetNumber;
        private string msAssetDesc;       
        private string msAssetGroupName;
        private string msAssetAccrualVariantName;
        private string msAssetAccountNumber;        
        private bool mbAssetIsPool;

        private decimal mcLastCarryingAmount;

        private DateTime mdtPurchaseDate;
        private DateTime mdtDepreciationStartDate;
        private decimal mcPurchasePrice;
        private int mlLifetime;
        private DateTime mdtAccrualChange;
        private int mlAccrualType;
        private int mlDivisionNr;

        /// <summary>
        /// After a successful load these four start at the purchase price. They are public so
        /// callers can change them, and Expired compares LastCarryingAmount against all of them.
        /// </summary>
        public decimal cDegrBookingValue;
        public decimal cLinearBookingValue;
        public decimal cDegrLinBookingValue;
        public decimal cChangedAccrualValue;


        /// <summary>
        /// True only when LastCarryingAmount is at least each of the three booking values. With the
        /// starting values, PurchasePrice 1000 and LastCarryingAmount 1 give false.
        /// </summary>
        public bool Expired
        {
            get
            {
                return LastCarryingAmount >= cLinearBookingValue && LastCarryingAmount >= cDegrBookingValue && LastCarryingAmount >= cDegrLinBookingValue;
            }
        }

        public int AssetID
        {
            get { return mlAssetID; }            
        }

        public int DivisionNr
        {
            get { return mlDivisionNr; }
        }

        public int CostCenterID { get; set; }
        public int CostObjectiveID { get; set; }
        public int AfACostCenterID { get; set; }
        public int AfACostObjectiveID { get; set; }

        public string CostCenterNumber { get; set; }
        public string CostObjectiveNumber { get; set; }

        public string AssetGroupName
        {
            get { return msAssetGroupName; }
        }

        public string AssetAccrualVariantName
        {
            get { return msAssetAccrualVariantName; }
        }

        public string AssetAccountNumber
        {
            get { return msAssetAccountNumber; }
        }

        public string AssetNumber
        {
            get { return msAssetNumber; }
        }

        public string AssetDesc
        {
            get { return msAssetDesc; }
        }
      
        public DateTime AccrualChange
        {
            get { return mdtAccrualChange; }
        }

        public bool AssetIsPool
        {
            get { return mbAssetIsPool; }
        }

        public decimal LastCarryingAmount
        {
            get { return mcLastCarryingAmount; }
        }

        public DateTime PurchaseDate
        {
            get { return mdtPurchaseDate; }
        }

        public DateTime DepreciationStartDate
        {
            get { return mdtDepreciationStartDate; }
        }

        public decimal PurchasePrice
        {
            get { return mcPurchasePrice; }
        }

        public int Lifetime
        {
            get { return mlLifetime; }
        }
       
        public int AccrualType
        {
            get { return mlAccrualType; }
        }

        /// <summary>
        /// Each read passes msError through gsTranslate.
        /// </summary>
        public string sError
        {
            get => moClientInfo.gsTranslate(msError);
            
        }

        public bool Loaded
        {
            get
            {
                return string.IsNullOrEmpty(msError);
            }
        }

        /// <summary>
        /// The recordset must carry the same column names that the other constructor selects. Only
        /// its current row is read.
        /// </summary>
        public AssetData(ClientInfo oClientInfo, Recordset rs)
        {
            mLoad(oClientInfo, rs);
        }

        /// <summary>
        /// The inner join on the accrual variant means an asset without a matching variant returns
        /// no row. mLoad then records the read error. The left join leaves AssetAccountNumber empty
        /// when no account is linked.
        /// </summary>
        public AssetData(ClientInfo oClientInfo, int lAssetID)
        {
            string sFields = "a.PurchaseDate,a.PurchasePrice,a.Lifetime,LifetimePercental,AssetIDVirtualPool,IsVirtualPool,LastCarryingAmount,AccrualType,a.AssetNumber,a.AssetDesc,a.AssetID,ia.AccountNumber as AssetAccountNumber,a.AssetGroupName,a.AssetAccrualVariantName";
            sFields += ",a.DivisionNr,a.AssetCostCenterID,a.AssetCostObjectiveID,a.AssetAfACostObjectiveID,a.AssetAfACostObjectiveID,a.DepreciationStart";
            StringBuilder sbTable = new StringBuilder("tdAssets a");
            sbTable.Append(" INNER JOIN tdAssetAccrualVariants v ON a.AssetAccrualVariantName=v.AssetAccrualVariantName");
            sbTable.Append(" LEFT JOIN tdImpersonalAccounts ia ON a.AssetAccountID=ia.AccountID");           
            Recordset rs = oClientInfo.grsGetDBRecordset(sFields, sbTable.ToString(), "a.AssetID=" + lAssetID.ToString());
            mLoad(oClientInfo, rs);
        }

        private void mLoad(ClientInfo oClientInfo, Recordset rs)
        {
            moClientInfo = oClientInfo;

            // No row for the asset: the error is set and every value keeps its default.
            if (rs.EOF)
            {
                msError = "Fehler beim Lesen der Abschreibungsdaten.";
            }
            else
            {
                // These core fields are read before any check so the error texts below can name
                // msAssetNumber. They stay set even when a later check fails.
                mlAssetID = rs["AssetID"].lValue;
                mlLifetime = rs["Lifetime"].lValue;
                mdtPurchaseDate = rs["PurchaseDate"].dtValue;
                mcPurchasePrice = rs["PurchasePrice"].cValue;
                msAssetNumber = rs["AssetNumber"].sValue;
                mlDivisionNr = rs["DivisionNr"].lValue;
                CostCenterID = rs["AssetCostCenterID"].lValue;
                CostObjectiveID = rs["AssetCostObjectiveID"].lValue;
                AfACostCenterID = rs["AssetAfACostObjectiveID"].lValue;
                AfACostObjectiveID = rs["AssetAfACostObjectiveID"].lValue;
                decimal cLifetimePercental = rs["LifetimePercental"].cValue;


                // An asset already moved into a pool gets no plan of its own. Returning here
                // leaves the description, carrying amount, pool flag and booking values unset.
                if (rs["AssetIDVirtualPool"].lValue != 0)
                {
                    msError = "Das Anlagegut mit der Nummer '" + msAssetNumber + "' wurde in einen Abschreibungspool überführt. Es kann daher kein Abschreibungsplan für dieses Anlagegut erstellt werden.";
                    return;
                }

                // A lifetime of zero, an unset purchase date or a zero price each stop the load.
                if (mlLifetime == 0 || mdtPurchaseDate == DateTime.MinValue || mcPurchasePrice == decimal.Zero)
                {
                    msError = "Die Stammdaten des Anlageguts mit der Nummer '" + msAssetNumber + "' reichen für die Erstellung eines Abschreibungsplans nicht aus.";
                    return;
                }

                mlAccrualType = rs["AccrualType"].lValue;
                // Only the declining variant needs a rate. The stored percentage is resolved
                // through gcGetRealLifetimePercental, and a zero result ends the load with an
                // error.
                if (mlAccrualType == (int)wfEnumAssetAccrualVariantType.wfAssetAccrualVariantTypeDeclining)
                {
                    if (AssetAccrualFunctions.gcGetRealLifetimePercental(oClientInfo, mlAssetID, cLifetimePercental) == decimal.Zero)
                    {
                        msError = "Die Rate bei degressiver AfA wurde für das Anlagegut mit der Nummer '" + msAssetNumber + "' noch nicht festgelegt.";
                        return;
                    }
                }

                // Any nonzero value in the column counts as a pool.
                mbAssetIsPool = rs["IsVirtualPool"].lValue != 0 ? true : false;
                // The change date is derived from the rate, the lifetime and the purchase date.
                mdtAccrualChange = AssetAccrualDateFunctions.gdtCalcChangeDate(oClientInfo, cLifetimePercental, mlLifetime, mdtPurchaseDate);

                msAssetDesc = rs["AssetDesc"].sValue;
                mcLastCarryingAmount = rs["LastCarryingAmount"].cValue;
                msAssetGroupName = rs["AssetGroupName"].sValue;
                msAssetAccrualVariantName = rs["AssetAccrualVariantName"].sValue;
                msAssetAccountNumber = rs["AssetAccountNumber"].sValue;
                mdtDepreciationStartDate = rs["DepreciationStart"].dtValue;

                // This is reached only when every check passed.
                cDegrBookingValue = mcPurchasePrice;
                cLinearBookingValue = mcPurchasePrice;
                cDegrLinBookingValue = mcPurchasePrice;
            }
        }
    }

}
