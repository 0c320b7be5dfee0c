/*
 * Declares alignment and barcode type enumerations, with alignment keeping -1 apart from its 0 to
 * 2 values.
 */
namespace dorrador.FrontendSystem.AspTools
{
    public enum wfEnumAligns
    {
        wfAlignEmpty = -1,
        wfAlignLeft = 0,
        wfAlignCenter = 1,
        wfAlignRight = 2
    }

    public enum wfEnumBarCodeTypes
    {
        wfEnumBarCode39 = 1,
        wfEnumBarCodeEAN13 = 2
    }
}
