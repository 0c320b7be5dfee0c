/*
 * Holds the enumerations used by the ZUGFeRD export code, mostly code lists whose member names
 * spell the code values. Members without explicit values take their declaration index starting
 * from 0. Reordering or inserting members therefore changes the integer behind every later name.
 */
namespace dorrador.TalsaLor.Sales.OrderTools
{
    public class ZUGFeRDEnums
    {
		public enum wfAllowanceChargeReasonCode : int
        {
			AA,
			ADR,
			AEO,
			EAB,
			FC,
			IN,
			MAC,
			NAA,
			PC,
			RAA,
			SH
        }
        public enum wfLogisticsTransportMovementIdentifier : int
        {
			SHIPMENT_REFERENCE,
			FLIGHT_NO,
			NUMBER_PLATE,
			SSCC,
			GINC,
			GSIN
        }
        /// <summary>
        /// Callers of ZUGFeRDExport pass this value, and it is forwarded as OrderType in the event
        /// parameters. Sales is 0 and Purchase is 1.
        /// </summary>
        public enum wfOrderType : int
        {
            Sales,
            Purchase
        }
        /// <summary>
        /// Names carry a C prefix because C# identifiers cannot start with a digit. Each member's
        /// integer equals the number in its name, for example C42 is 42.
        /// </summary>
        public enum wfPaymentMeansTypeCode : int
        {
			C1 = 1,
			C3 = 3,
			C10 = 10,
			C20 = 20,
			C31 = 31,
			C42 = 42,
			C48 = 48,
			C49 = 49,
			C97 = 97			
        }
		public enum wfPosDiscountCalcType : int
        {
			Sum,
			All,
			Pos,
			RefPos
        }
		public enum wfPosDiscountType : int
        {
			Sum,
			Discount,
			ExtraCharge
        }
        /// <summary>
        /// Numbering starts at 1, so the value 0 matches no member.
        /// </summary>
        public enum wfPosType : int
        {
            Product = 1,
            Manual = 2,
            Alternative = 3,
            Text = 4,
            Sum = 5,
            Pagebreak = 6,
            Grouptitle = 7,
            Additional = 8
        }
		public enum wfProductCharacteristicTypeCode : int
        {
			LENGTH,
			WIDTH,
			HEIGHT,
			DIAMETER,
			WEIGHT_GROSS,
			WEIGHT_NET,
			VOLUME_GROSS,
			VOLUME_NET,
			SIZE_TEXT,
			SIZE_CODE,
			SERIAL_NUMBER,
			LOT_NUMBER,
			EXPIRATION_DATE,
			MATERIAL,
			PACKAGING_MATERIAL,
			PACKAGING_TYPE,
			COLOR_TEXT,
			COLOR_CODE,
			ENERGY_CLASS,
			WEEE_NUMBER,
			PROMOTIONAL_VARIANT,
			METER_LOCATION,
			METER_NUMBER,
			SEAL_NUMBER,
			WASTE_CODE,
			WASTE_FRACTION,
			ORGANIC_CONTROL_BODY,
			KIND_OF_ARTICLE,
			FEE,
			COMMISSION,
			TRADING_UNIT,
			DEPOSIT_SYSTEM,
			DEPOSIT_TYPE
        }
		public enum wfProductClassificationClassCode : int
        {
			GPC,
			ECL,
			UNSPSC,
			HS,
			CBV,
			SELLER_ASSIGNED,
			BUYER_ASSIGNED
        }
        /// <summary>
        /// In enums that start with Unknown, Unknown has the value 0, which is also the default
        /// value of an uninitialised field of that type.
        /// </summary>
        public enum wfQuantity : int
        {
			Unknown,
            BA,
            BC,
            BG,
            BO,
            BX,
            CS,
            CT,
            CX,
            NE,
            PX,
            RO,
            SA
        }
		public enum wfQuantityUnitCodes : int
        {
			Unknown,
			C62,
			DAY,
			HAR,
			HUR,
			KGM,
			KMT,
			KWH,
			LS,
			LTR,
			MIN,
			MMK,
			MMT,
			MTK,
			MTQ,
			MTR,
			NAR,
			NPR,
			P1,
			SET,
			TNE,
			WEE
        }
		public enum wfReferencedDocumentTypeCode : int
        {
            Unknown,
			AAA,
			AAB,
			AAG,
			AAJ,
			AAL,
			AAM,
			AAS,
			ABT,
			AER,
			AGG,
			AJS,
			ALQ,
			ALO,
			API,
			ASI,
			AUD,
			AWR,
            BO,
            BC,
			CD,
			DL,
            MG,
			OI,
			PL,
			PK,
			POR,
			PP,
			TIN,
			VN
        }
		public enum wfSubjectCodes : int
        {
			Unknown,
			PRF,
			PRD,
			AAY
        }
		public enum wfTaxCodes : int
        {
			Unknown,
			VA,
			FC
        }
		public enum wfTradeTaxCategoryCode : int
        {
			AE,
			E,
			Z,
			O,
			IC,
			S
        }
    }
}
