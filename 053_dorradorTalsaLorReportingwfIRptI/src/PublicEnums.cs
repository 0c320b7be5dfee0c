namespace dorrador.TalsaLor.Reporting.wfIRptInterface
{
    public class PublicEnums
    {
        public enum wfEnumAligns
        {
            wfEnumAlignsLeft = 0,
            wfEnumAlignsCenter = 1,
            wfEnumAlignsRight = 2
        }

        /// <summary>0 = ohne Angabe.</summary>
        public enum wfEnumVAligns
        {
            wfEnumVAlignTop = 1,
            wfEnumVAlignBottom = 2
        }

        /// <summary>Texte, die der Runner per gsGetRptInfoString holt.</summary>
        public enum wfEnumRptInfoStrings
        {
            /// <summary>Gruppenkopf zum Wert &lt;RptGroupValue&gt; in sParams.</summary>
            wfRptInfoGroupHeader = 1,
            /// <summary>Text, wenn der Report keine Seiten/Einträge hat.</summary>
            wfRptInfoNoContent = 2
        }

        /// <summary>Bits von clsRptHeaderItem.nStyles.</summary>
        public enum wfEnumRptHeaderStyles
        {
            wfRptHeaderBold = 1,
            wfRptHeaderNoWrap = 2,
            /// <summary>Leere Zahl bleibt leer statt 0,00.</summary>
            wfRptHeaderNotActiveWhen0 = 4,
            wfRptHeaderInvisible = 8,
            /// <summary>0 wird leer ausgegeben.</summary>
            wfRptHeaderZeroDigits = 16,
            wfRptHeaderDateTime = 32,
            /// <summary>Übertrag am Seitenwechsel.</summary>
            wfRptHeaderCarryOver = 64,
            wfRptHeaderRunning = 128,
            /// <summary>Datum als dd/MM/.</summary>
            wfRptHeaderOnlyMonthYear = 256,
            /// <summary>Spalte nur sichtbar, wenn der Benutzer sie einblendet.</summary>
            wfRptHeaderOptional = 512,
            wfRptHeaderRawNumber = 1024,
            wfRptHeaderShortTime = 2048,
            /// <summary>Wert ist HTML (CSV-Export dekodiert statt Tags zu entfernen).</summary>
            wfRptHeaderHTML = 4096
        }

        // Stil-Enums einzelner Reports: Werte sind Bits aus wfEnumRptHeaderStyles, 0 = ohne Stil
        // (auch für Angaben, die der Runner nicht kennt).
        public enum wfEnumHeaderAttributes { wfHeaderDefault = 0, wfHeaderIsBold = 1 }
        public enum wfEnumHeaderCellVisibility { enNTNoPDF = 512 }
        public enum wfEnumHeaderDataType { wfHeaderTypeString = 0, wfHeaderTypeNumber = 2 }
        public enum wfEnumHeaderFlags { wfHfBreaking = 0, wfHfInvisible = 8 }
        public enum wfEnumHeaderOptions { wfEnHdOptFontBold = 1, wfEnHdOptFontUnderLined = 0, wfHeaderIsEntityID = 0, wfHeaderRightAlignContent = 0, wfHeaderSortByContext = 0, wfShowOncePerPage = 0 }
        public enum wfEnumHeaderStyles { enStyleOptional = 512 }
        public enum wfEnumItemHeaderProperies { Numeric2 = 0 }
        public enum wfEnumOptions { WordBreak = 0 }
        public enum wfEnumPrintType { wfPlain = 0 }
        public enum wfEnumPrintingStyles { wfPRINTING_SMALL = 512, wfPRINTING_SUM = 64 }
        public enum wfEnumReportPrintOptions { wfRptPrintAlways = 0, wfRptPrintExportOnly = 512 }
        public enum wfEnumRptCellAttributes { wfBold = 1 }
        public enum wfEnumRptColumns { RptColNoShow = 512 }
        public enum wfEnumRptHeaderColFlags { ColVisible = 0 }
        public enum wfEnumRptHeaderItems { gFormatHiddenLandscape = 512 }
        public enum wfEnumStyles { STYLE_NONE = 0, wfiAbsolute = 0, wfiNoSuppress = 0, wfiInvisible = 8, STYLE_NORESULTS = 512, wfiHidden = 512 }
        public enum rptEnumRptDBFieldOptions { SkipLine = 512 }
        public enum wfHeaderFlags { hfNoFormat = 1024 }
        public enum wfRptColTypes { ctXSumFoot = 0, ctHiddenOnHTML = 512 }
        public enum wfEnumNumberDecimals { wfNumberDecimals4 = 1024 }

        /// <summary>Als Konstanten, weil Reports sie addieren.</summary>
        public static class wfEnumRptItemAttributes { public const int Default = 0, AllPages = 64, Financial = 2; }
        public static class pclsRptHeader { public const int NoWrap = 2, PrintUpper = 0; }

        /// <summary>Entitätsnummern der Kennzeichen (tdAttributeTargets.AttributeEntity).</summary>
        public enum wfAttributeNrs { wfSalesOrderAttributes = 3000 }
    }
}
