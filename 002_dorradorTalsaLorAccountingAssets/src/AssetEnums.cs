/*
 * Enums for asset attribution, booking direction and type, accrual accuracy, interval and variant
 * type.
 */
namespace dorrador.TalsaLor.Accounting.Assets
{
    public enum wfAttributionType : int
    {
        A = 0,
        B = 1,
        C = 2,
    }

    /// <summary>
    /// Booking direction multiplies amounts in the AssetFunctions sums. Both (0) means no direction
    /// filter in gcGetNettoBookingAmount.
    /// </summary>
    public enum wfBookingDirection : int
    {
        Both = 0,
        Increase = 1,
        Decrease = -1,
    }

    public enum wfBookingTypes : int
    {
        OnlyIncrement = 1,
        OnlyAfA = 2,
        OnlyExtraAfA = 3,
        OnlyTransferFrom = 4,
        OnlyTransferTo = 5,
        OnlyDecrement = 6,
    }

    public enum wfEnumAccrualAccuracyPurchaseYear : int
    {
        wfAccrualAccuracyMonth = 0,
        wfAccrualAccuracyHalfYear = 1,
        wfAccrualAccuracyYear = 2,
    }

    public enum wfEnumAssetAccrualInterval : int
    {
        wfAssetAccrualIntervalYear = 0,
        wfAssetAccrualIntervalMonth = 1,
    }

    /// <summary>
    /// AssetData requires a nonzero depreciation rate when the type is Declining (3).
    /// </summary>
    public enum wfEnumAssetAccrualVariantType : int
    {
        wfAssetAccrualVariantTypeLinear = 0,
        wfAssetAccrualVariantTypePool = 1,
        wfAssetAccrualVariantTypeCapacityRelated = 2,
        wfAssetAccrualVariantTypeDeclining = 3,
        wfAssetAccrualVariantTypeEntireSum = 4,
        wfAssetAccrualVariantTypeDecLin = 5,
        wfNoAmortization = 6,
        wfLinearTable = 7,
        wfLinearCumulating = 8,
        wfDegressivCumulating = 9,
        wfAssetAccrualVariantTypeCorrection = 10,
    }

    /// <summary>
    /// Type 9 marks accrual bookings, used to detect already accrued assets; 12/16 its corrections (report filters 9,12,16).
    /// </summary>
    public enum wfEnumAssetBookingType : int
    {
        wfBookingTypeTransferRetirement = 7,
        wfBookingTypeTransferAddition = 8,
        wfBookingTypeAccrual = 9,
        wfBookingTypeAccrualSpecial = 10,
        wfBookingTypeAccrualCorrection = 12,
        wfBookingTypeAccrualMaintain = 16,
    }
}
