namespace dorrador.TalsaLor.Projects
{
    public class PublicEnums
    {
        /// <summary>Belegart des erzeugten Verkaufsbelegs (tdSalesOrderTypes.OrderType); 1 = Auftrag</summary>
        public enum wfEnumOrderTypes
        {
            wfSalesOrder = 1
        }


        /// <summary>
        /// Numeric values are fixed because they are stored or compared as integers; changing them
        /// breaks data already written.
        /// </summary>
        public enum wfEnumCalculationBatchTypes
        {
            wfCustomerOrder = 1,
            wfEmploymentSubOfficeOrder = 2
        }
        /// <summary>
        /// Berechnungstatus
        /// </summary>
        public enum wfEnumCalculationStates
        {
            /// <summary>
            /// Berechnet
            /// </summary>
            wfCalculationStateCalculated = 1,
            /// <summary>
            /// Fehler
            /// </summary>
            wfCalculationStateError = 2,
            /// <summary>
            /// Fehler im Rechnungsabschnitt
            /// </summary>
            wfCalculationStateInvoiceError = -2,
            /// <summary>
            /// Fehler im Auftrag
            /// </summary>
            wfCalculationStateOrderError = -1,
            /// <summary>
            /// Auftrag
            /// </summary>
            wfCalculationStateOrder = 1,
            /// <summary>
            /// Rechnungsstellung
            /// </summary>
            wfCalculationStateInvoice = 2
        }

        /// <summary>
        /// Stufe im Abrechnungsverfahren
        /// </summary>
        public enum wfEnumCalculationTypes
        {
            /// <summary>
            /// Three case levels (1 to 3) followed by three bonus levels (4 to 6); the bonus values
            /// are the case values plus three.
            /// </summary>
            wfCalculationTypeFirstLevelCase = 1,
            wfCalculationTypeSecondLevelCase = 2,
            wfCalculationTypeThirdLevelCase = 3,
            wfCalculationTypeFirstLevelBonus = 4,
            wfCalculationTypeSecondLevelBonus = 5,
            wfCalculationTypeThirdLevelBonus = 6
        }


    }
}
