namespace dorrador.TalsaLor.PPS.PPSEnums
{
    /// <summary>Mengenprüfung beim Druck (tdPPSPrintVariants.CreateTypeCheck): gegen StatePrint, gegen State4, ohne Status</summary>
    public enum wfEnumPPSOrderPrintCreateType
    {
        wfEnumPPSOrderPrintCreateTypeCheckStatePrint = 0,
        wfEnumPPSOrderPrintCreateTypeCheckState4 = 1,
        wfEnumPPSOrderPrintCreateTypeCheckNoState = 2
    }
}
