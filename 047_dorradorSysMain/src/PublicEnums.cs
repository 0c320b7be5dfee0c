namespace dorrador.Sys.Main
{
	//'--------------------------------------------------------------------------------------------------------
	//' Allgemeine Enum-Type
	//'--------------------------------------------------------------------------------------------------------
	
	
	public class PublicEnums
	{
		/// <summary>Where the shop cart's DescText goes in the order (GeneralProperty WebportalShop_DescTextType).</summary>
		public enum wfEnumDesctTextType { SHOP_DESCTEXT_TYPE_POSTEXT = 0, SHOP_DESCTEXT_TYPE_MEMO = 1, SHOP_DESCTEXT_TYPE_BOTH = 2 }

		#region wfEnumPageSize (enum)

		/// <summary>
		/// Page size categories, used by browser views and by reporting.
		/// </summary>
		public enum wfEnumPageSize
		{
			wfPageSizeBrowser = 1,
			wfPageSizeReporting = 2
		}

		#endregion

		#region wfEnumSysLockTypes (enum)

		/// <summary>
		/// Lock modes, from shared (0) up to exclusive (2).
		/// </summary>
		public enum wfEnumSysLockTypes
		{
			wfSysLockTypeShared = 0,
			wfSysLockTypePrivate = 1,
			wfSysLockTypeExclusive = 2
		}

		#endregion		

		/// <summary>
		/// Event phases; the EventType column of tsSysEvents.
		/// </summary>
		public enum wfEnumEvents : short
		{
			wfevtRaiseBeforeEvent = 1,
			wfevtRaiseAfterEvent = 2,
			wfevtRaiseInfoEvent = 3
		}

		/// <summary>Fragetyp (tdQuestionAnswers.QuestionType): Auswahl, Ja/Nein (-1/0), Listeneintrag.</summary>
		public enum wfEnumQuestionType
		{
			wfEQTChoice = 1,
			wfEQTYesNo = 2,
			wfEQTFreeText = 3
		}
	}
}
