namespace dorrador.Sys.Data
{
	public class PublicEnums
	{
		/// <summary>Yes as stored by check boxes (-1).</summary>
		public static class wfEnum { public const int yes = -1; }

		/// <summary>Types of tdAttributes.AttributeType (1 number, 3 date, 4 yes/no, 7/8 text, 9 entity key).</summary>
		public enum wfEnumAttributeTypes { wfAttrDate = 3, wfAttrBool = 4, wfAttrEntity = 9 }

		/// <summary>tsTasks.TaskCycle of a series (1 daily, 2 weekly, 4 monthly, 6 yearly as VCalendar and Exchange map them).</summary>
		public enum wfEnumAppointmentCycle { IsCycleNoCycle = 0, IsCycleDays = 1, IsCycleWeeks = 2, IsCycleWorkweek = 3, IsCycleMonths = 4, IsCycleQuarters = 5, IsCycleYears = 6 }
		/// <summary>tsTaskSeries.SeriesDayMode: every n days / workdays.</summary>
		public enum wfEnumAppointmentCycleDaysMode { IsFreeDaysCount = 0, IsWorkdays = 1 }
		/// <summary>tsTaskSeries.SeriesMonthMode: day n of the month / n-th weekday.</summary>
		public enum wfEnumAppointmentCycleMonthsMode { IsMonthday = 1, IsMonthdayWeekday = 2 }
		/// <summary>tsTaskSeries.SeriesYearMode: fixed date / n-th weekday of a month.</summary>
		public enum wfEnumAppointmentCycleYearMode { IsExactDate = 1, IsDayOfType = 2 }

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
