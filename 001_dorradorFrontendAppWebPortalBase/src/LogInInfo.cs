/*
 * Keeps a web portal visitor's login state and the IDs tied to that login in per-client values,
 * read and written through ClientValues with the ClientInfo given to the constructor. Each ID
 * property reads its client value on first get, caches it behind a read flag, and writes through
 * on set, so the cache and the stored value stay in step as long as changes go through these
 * setters. Logging out through bLoggedIn resets several IDs and the sys-hash login data. The
 * permission-group string is rebuilt from tdCMSUserCatalogMembers on the next read, by contact ID
 * first and by address ID as a fallback.
 */
namespace dorrador.FrontendApp.WebPortal.Base
{
	public class LogInInfo
    {



		#region "Initialisierung"

		/// <summary>
		/// Client context for every client-value read and write and for the permission query. The
		/// constructor accepts null and then leaves the login flag false.
		/// </summary>
		private dorrador.Sys.Data.ClientInfo moClientInfo;

		public LogInInfo(dorrador.Sys.Data.ClientInfo oClientInfo)
		{
			moClientInfo = oClientInfo;
			if (oClientInfo != null)
			{
				// Unlike the other properties, the login flag is read eagerly here, with a default
				// of 0.
				mbLoggedIn = dorrador.Sys.Tools.DataTypeFunctions.gbCBool(dorrador.Sys.Data.ClientValues.glGetClientValue(oClientInfo, "WebPortalLogin_LoggedIn", 0));
			}
		}

		#endregion

		#region Public Properties

		private bool mbLoggedIn;
		public bool bLoggedIn
		{
			get
			{
				return mbLoggedIn;
			}
			set
			{
			    mbLoggedIn = value;
			    // Logging out resets the IDs through their own setters, so each reset is also
			    // written to the client values.
			    if (!mbLoggedIn)
			    {
			        lAddressID = 0;
			        lCustomerID = 0;
			        lSupplierID = 0;
			        lRepresentativeID = 0;
			        lEmployeeID = 0;
			        lContactID = 0;

			        lSysHashLoggedInPortalID = 0;
			        lSysHashLoggedInAddressID = 0;
			        lSysHashLoggedInContactID = 0;
			        bLoggedInBySysHash = false;

			        // Set to an empty string rather than null. After logout both contact and
			        // address IDs are 0, so sPermissionGroups skips both queries and returns this
			        // empty string.
			        msPermissionGroups = "";
			    }
			    // Runs on both login and logout, so the next read of sPermissionGroups queries
			    // again for whatever contact or address ID is current.
			    mbReadPermissionGroups = false;
			    // Stored as an integer via glCInt; the constructor reads it back through gbCBool.
			    dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_LoggedIn", dorrador.Sys.Tools.DataTypeFunctions.glCInt(value));
			}
		}

		private bool mbLoggedInBySysHash;
		private bool mbReadLoggedInBySysHash;
		public bool bLoggedInBySysHash
		{
			get
			{
				// True is stored as -1, so any other stored number, including the default 0, reads
				// as false.
				if (!mbReadLoggedInBySysHash)
				{
					mbLoggedInBySysHash = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_LoggedInBySysHash", 0) == -1;
					mbReadLoggedInBySysHash = true;
				}
				return mbLoggedInBySysHash;
			}
			set
			{

				mbLoggedInBySysHash = value;
				mbReadLoggedInBySysHash = true;

				// Written as the string "-1" or "0", matching the -1 comparison in the getter.
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_LoggedInBySysHash", (value == true ? "-1" : "0"));
			}
		}

		private int mlSysHashLoggedInContactID;
		private bool mbReadSysHashLoggedInContactID;
		/// <summary>
		/// The backing field and its read flag form a lazy cache, as in the ID properties below.
		/// The first get loads the client value with default 0 and later gets return the field. A
		/// set updates both the field and the stored value and marks the value as read, so no later
		/// load overwrites it.
		/// </summary>
		public int lSysHashLoggedInContactID
		{
			get
			{
				if (!mbReadSysHashLoggedInContactID)
				{
					mlSysHashLoggedInContactID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_SysHashLoggedInContactID", 0);
					mbReadSysHashLoggedInContactID = true;
				}
				return mlSysHashLoggedInContactID;
			}
			set
			{
				mlSysHashLoggedInContactID = value;
				mbReadSysHashLoggedInContactID = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_SysHashLoggedInContactID", value);
			}
		}

		private int mlSysHashLoggedInAddressID;
		private bool mbReadSysHashLoggedInAddressID;
		public int lSysHashLoggedInAddressID
		{
			get
			{
				if (!mbReadSysHashLoggedInAddressID)
				{
					mlSysHashLoggedInAddressID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_SysHashLoggedInAddressID", 0);
					mbReadSysHashLoggedInAddressID = true;
				}
				return mlSysHashLoggedInAddressID;
			}
			set
			{
				mlSysHashLoggedInAddressID = value;
				mbReadSysHashLoggedInAddressID = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_SysHashLoggedInAddressID", value);
			}
		}

		private int mlSysHashLoggedInPortalID;
		private bool mbReadSysHashLoggedInPortalID;
		public int lSysHashLoggedInPortalID
		{
			get
			{
				if (!mbReadSysHashLoggedInPortalID)
				{
					mlSysHashLoggedInPortalID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_SysHashLoggedInPortalID", 0);
					mbReadSysHashLoggedInPortalID = true;
				}
				return mlSysHashLoggedInPortalID;
			}
			set
			{
				mlSysHashLoggedInPortalID = value;
				mbReadSysHashLoggedInPortalID = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_SysHashLoggedInPortalID", value);
			}
		}

		private int mlAddressID;
		private bool mbReadAddress;
		public int lAddressID
		{
			get
			{
				if (!mbReadAddress)
				{
					mlAddressID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_AddressID", 0);
					mbReadAddress = true;
				}
				return mlAddressID;
			}
			set
			{
				mlAddressID = value;
				mbReadAddress = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_AddressID", value);
			}
		}

		private int mlContactID;
		private bool mbReadContact;
		public int lContactID
		{
			get
			{
				if (!mbReadContact)
				{
					mlContactID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_ContactID", 0);
					mbReadContact = true;
				}
				return mlContactID;
			}
			set
			{
				mlContactID = value;
				mbReadContact = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_ContactID", value);
			}
		}

		private int mlCustomerID;
		private bool mbReadCustomer;
		public int lCustomerID
		{
			get
			{
				if (!mbReadCustomer)
				{
					mlCustomerID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_CustomerID", 0);
					mbReadCustomer = true;
				}
				return mlCustomerID;
			}
			set
			{
				mlCustomerID = value;
				mbReadCustomer = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_CustomerID", value);
			}
		}

		private int mlProspectID;
		private bool mbReadProspect;
		public int lProspectID
		{
			get
			{
				if (!mbReadProspect)
				{
					mlProspectID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_ProspectID", 0);
					mbReadProspect = true;
				}
				return mlProspectID;
			}
			set
			{
				mlProspectID = value;
				mbReadProspect = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_ProspectID", value);
			}
		}

		private int mlSupplierID;
		private bool mbReadSupplier;
		public int lSupplierID
		{
			get
			{
				if (!mbReadSupplier)
				{
					mlSupplierID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_SupplierID", 0);
					mbReadSupplier = true;
				}
				return mlSupplierID;
			}
			set
			{
				mlSupplierID = value;
				mbReadSupplier = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_SupplierID", value);
			}
		}

		private int mlRepresentativeID;
		private bool mbReadRepresentative;
		public int lRepresentativeID
		{
			get
			{
				if (!mbReadRepresentative)
				{
					mlRepresentativeID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_RepresentativeID", 0);
					mbReadRepresentative = true;
				}
				return mlRepresentativeID;
			}
			set
			{
				mlRepresentativeID = value;
				mbReadRepresentative = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_RepresentativeID", value);
			}
		}

		private int mlEmployeeID;
		private bool mbReadEmployee;
		public int lEmployeeID
		{
			get
			{
				if (!mbReadEmployee)
				{
					mlEmployeeID = dorrador.Sys.Data.ClientValues.glGetClientValue(this.moClientInfo, "WebPortalLogin_EmployeeID", 0);
					mbReadEmployee = true;
				}
				return mlEmployeeID;
			}
			set
			{
				mlEmployeeID = value;
				mbReadEmployee = true;
				dorrador.Sys.Data.ClientValues.gbSetClientValue(this.moClientInfo, "WebPortalLogin_EmployeeID", value);
			}
		}

		/// <summary>
		/// Catalog IDs as a semicolon-delimited string with a semicolon before and after each ID,
		/// for example ";5;12;".
		/// </summary>
		private string msPermissionGroups;
		private bool mbReadPermissionGroups;
		public string sPermissionGroups
		{
			get
			{
				// Loads only while the flag is unset. When both the contact and address IDs are 0
				// the flag stays false, so the lookup is retried on every read and the current
				// field is returned: null unless a logout has set it to an empty string.
				if (!mbReadPermissionGroups)
				{
					dorrador.Sys.Data.FastRecordset oRs;
					dorrador.Sys.Tools.FastString oS = new dorrador.Sys.Tools.FastString();
					// The contact's memberships take precedence. The address is queried only when
					// no contact ID is set or the contact has no rows.
					if (lContactID != 0)
					{
						oRs = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(this.moClientInfo, "CatalogID", "tdCMSUserCatalogMembers", "AccountType=1050 AND AccountID=" + lContactID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (!oRs.EOF)
						{
							// Leading separator. Each loop pass then adds an ID and a trailing
							// semicolon, so catalog IDs 5 and 12 give ";5;12;".
							oS.bAppend(";");
							while (!oRs.EOF)
							{
								oS.bAppend(oRs[0].lValue);
								oS.bAppend(";");
								oRs.MoveNext();
							}
							// Caches the result and returns at once, so the address lookup below
							// is skipped.
							mbReadPermissionGroups = true;
							msPermissionGroups = oS.sString;
							return msPermissionGroups;
						}
					}
					// The same query for the address with AccountType 1000. oS is still empty
					// here, because the contact branch appends only when it found rows.
					if (lAddressID != 0)
					{
						oRs = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(this.moClientInfo, "CatalogID", "tdCMSUserCatalogMembers", "AccountType=1000 AND AccountID=" + lAddressID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (!oRs.EOF)
						{
							oS.bAppend(";");
							while (!oRs.EOF)
							{
								oS.bAppend(oRs[0].lValue);
								oS.bAppend(";");
								oRs.MoveNext();
							}
						}
						// Marked as read even when the address has no rows, so an address without
						// memberships caches the empty builder's result and is not queried again
						// until bLoggedIn is set.
						mbReadPermissionGroups = true;
						msPermissionGroups = oS.sString;
					}
				}
				return msPermissionGroups;
			}
		}
		#endregion
	}
}
