/*
 * Positions cast their stored ComponentPosTypeID to this enum, so renumbering a member would
 * misread existing rows.
 */
namespace dorrador.TalsaLor.PPS.PPSEnums
{
    /// <summary>Positionstyp einer PPS-Auftragsposition (tdComponentPosTypes.ComponentPosTypeID)</summary>
    public enum wfEnumPPSOrderPosTypes
    {
        wfPPSOrderPosTypeComponent = 1,
        wfPPSOrderPosTypeProduct = 2,
        wfPPSOrderPosTypeWorkProcess = 3,
        wfPPSOrderPosTypeDocument = 4
    }
}
