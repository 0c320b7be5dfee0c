namespace dorrador.TalsaLor.PPS.PPSEnums
{
    /// <summary>PPS-Statustypen (tdPPSStateTypes.PPSStateTypeID), die der Code direkt setzt</summary>
    public enum wfEnumPPSPosState
    {
        Purchase = 2
    }
}
