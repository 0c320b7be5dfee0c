namespace dorrador.TalsaLor.PPS.PPSEnums
{
    /// <summary>tdPPSOrderPositions.ReferenceIsFixed: -1/0 Baugruppe wird Unterauftrag, 1 im Auftrag integriert</summary>
    public enum wfEnumPPSOrderReferenceIsFixed
    {
        wfEnumPPSOrderReferenceIsFixedIntegrated = 1
    }
}
