namespace dorrador.Sys.Main
{

    /// <summary>
    /// Enumeration wfEnumEntityDescType
    /// </summary>
    public enum wfEnumEntityDescType : int
    {

        /// <summary>
        /// Manuelle Format-Angabe links der Beschreibung, z. B. Index mit "x", vor Beschreibung
        /// </summary>
        wfEntityDescTypeRecordIndex = 1,
        /// <summary>
        /// Automatisch formatierte Beschreibung aus wf10900
        /// </summary>
        wfEntityDescTypeRecordDesc = 2,
        /// <summary>
        /// Kombination aus Index und Beschreibung, automatisch aus wf10900
        /// </summary>
        wfEntityDescTypeRecordIndexDesc = 3,
        /// <summary>
        /// Manuelle Format-Angabe links der Beschreibung, z. B. Index mit "x", vor parametrisierter Beschreibung - mit tilde kennzeichnung (ähnlich, aber NICHT identisch wie @AccessArea)
        /// </summary>
        wfEntityDescTypeEntityDescIndex = 4,
        /// <summary>
        /// Nur das erste bzw. zweite Indexfeld
        /// </summary>
        wfEntityDescTypeIndexField1 = 5,
        wfEntityDescTypeIndexField2 = 6,
        /// <summary>
        /// interne nur für clientseitige Bildung, nicht für Weitergabe an .we6 bestimmt
        /// </summary>
        wfEntityDescTypeInternalEntityDescIndex = 7,
        /// <summary>
        /// Default Wert wie Typen 1 - 3 - zur Gewährleistung der Sortierung - so kann sich auch wer Sortierung später noch ändern ohne alle Aufrufer anzupassen
        /// </summary>
        wfEntityDescTypeAuto = 15,
    }
}
