/*
 * Binds the shared sync flow to the Exchange Contacts folder. The constructor stores the client,
 * owner, service, connection ID and EWS version in inherited fields. Each override forwards them
 * to the static FromLocalAddressMethods or FromRemoteAddressMethods routines. The company address
 * title is read once from a general property and passed to both sync directions.
 */
using Microsoft.Exchange.WebServices.Data;

using Sys =		dorrador.Sys;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
	/// <summary>
	/// Summary description for AddressMethods.
	/// </summary>
	public class AddressMethods : SyncMethods
	{
		public AddressMethods(
			Sys.Data.ClientInfo oClientInfo,
			string msOwner,
			bool bLogInfo,
			ExchangeService oExchangeService,
			int lConnectionID,
			ExchangeVersion oEWSVersion)
		{
			mlFolder = WellKnownFolderName.Contacts;
			moClientInfo = oClientInfo;
			mbLogInfo = bLogInfo;
			this.msOwner = msOwner;
			moExchangeService = oExchangeService;
			mlConnectionID = lConnectionID;
			moEWSVersion = oEWSVersion;
			msCompanyAddrTitle = Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "ExchangeCompanyAddrTitle", "", 0, 0);
		}

		private string msCompanyAddrTitle;


		public override void gDeleteLocalPendingItems()
		{
			FromLocalAddressMethods.gDeleteLocalPendingItems(moClientInfo, mlConnectionID, moExchangeService, mbLogInfo);
		}

		public override void gSyncLocalItems()
		{
			FromLocalAddressMethods.gSyncLocalItems(moClientInfo, mlConnectionID, msOwner, msCompanyAddrTitle, moExchangeService, mbLogInfo);
		}

		public override void gSyncRemoteItems()
		{
			// Unlike the local sync, this call takes the title before the owner and also receives
			// the EWS version.
			FromRemoteAddressMethods.gSyncRemoteItems(moClientInfo, mlConnectionID, msCompanyAddrTitle, msOwner, moExchangeService, mbLogInfo, moEWSVersion);
		}

	}
}
