namespace dorrador.Sys.Data
{
	public class PublicEnums
	{
		/// <summary>
		/// Data source of a query. One database serves all of them; the value is also stored
		/// (tsEntities.Datasource, tsDBVersions.DataSource), 0 = none given.
		/// </summary>
		public enum wfEnumDataSources
		{
			wfDataSourceDefault = 0,
			wfDataSourceSystem = 1,
			wfDataSourceClient = 2,
			wfDataSourceGlobal = 3,
			wfDataSourceMaster = 4,
			wfDataSourceCache = 5
		}

		/// <summary>
		/// Kind of an entry in oClientInfo.oErrors.
		/// </summary>
		public enum wfEnumErrorTypes
		{
			wfErrorTypeError = 0,
			wfErrorTypeWarning = 1,
			wfErrorTypeInformation = 2
		}

		/// <summary>
		/// Error numbers for oErrors.bAdd.
		/// </summary>
		public enum wfEnumErrorMsgCodes
		{
			wfErrorGeneralError = 1
		}

		/// <summary>
		/// Login state of a session (tsClients.CMSUsed): 12-14 keep the security cookie from
		/// being accepted until the step is done.
		/// </summary>
		public enum wfEnumCMSUsed
		{
			NotUsed = 0,
			NewPasswordRequestPage = 12,
			PWResetByMail = 14
		}

		/// <summary>
		/// Entity IDs (tsEntities) of the business partners.
		/// </summary>
		public enum wfEntityTypes
		{
			teCustomers = 1100,
			teSuppliers = 1200,
			tePartners = 1400
		}

		/// <summary>
		/// Category of a system log entry.
		/// </summary>
		public enum wfEnumLogEventCategories
		{
			Other = 0
		}
	}
}
