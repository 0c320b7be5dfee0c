/*
 * Lists what a print generates: everything (0), only the products (1) or only the work processes
 * (2).
 */
namespace dorrador.TalsaLor.PPS.PPSEnums
{
    /// <summary>Was ein Druck erzeugt (tdPPSPrintVariants.CreateData)</summary>
    public enum wfEnumPPSOrderPrintCreateData
    {
        wfEnumPPSOrderPrintCreateDataAll = 0,
        wfEnumPPSOrderPrintCreateDataProducts = 1,
        wfEnumPPSOrderPrintCreateDataWorkprocesses = 2
    }
}
