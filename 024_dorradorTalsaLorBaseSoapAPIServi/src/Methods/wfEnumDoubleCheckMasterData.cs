namespace dorrador.TalsaLor.Base.SoapAPI.Methods
{
    /// <summary>Stammdaten der Dublettenpruefung (DoubleCheck-Entitaet).</summary>
    public enum wfEnumDoubleCheckMasterData
    {
        EnumAddresses = 1000
    }
}
