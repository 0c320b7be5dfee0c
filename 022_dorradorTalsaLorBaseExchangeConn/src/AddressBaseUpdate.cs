/*
 * Reacts to a saved edit of the BaseAddresses screen. It acts only when address connections exist
 * and the parent ID is numeric. If the chkIsMyFavorit value differs between the original and new
 * XML, the address row is stamped with the current time and user. The address is then unmarked or
 * marked for deleting through FromLocalAddressMethods.
 */
using System;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
	/// <summary>
	/// Führt Änderungen aus Bildschirmmasken nach
	/// </summary>
	public class AddressBaseUpdate : IBaseUpdate
	{
		public bool gbBaseUpdate(
			Sys.Data.ClientInfo oClientInfo,
			BaseUpdateInfo oUpdate)
		{
			string sOrigFavorites;
			string sNewFavorites;

			//Derzeit nur ausgeführt, wenn die Adressverbindung aktiv ist
			if (oUpdate.sEditName == "BaseAddresses")
			{
				if (ExchangeMethods.gbHasAddressConnections(oClientInfo))
				{
					int lAddressID = 0;
					if (Sys.Tools.DataTypeFunctions.IsNumeric(oUpdate.sParentID))
					{
						lAddressID = Sys.Tools.DataTypeFunctions.glCInt(oUpdate.sParentID);
						sOrigFavorites = Sys.Xml.XmlFunctions.gsGetXMLText(oUpdate.sXmlOrigValues, "chkIsMyFavorit", "");
						sNewFavorites = Sys.Xml.XmlFunctions.gsGetXMLText(oUpdate.sXmlNewValues, "chkIsMyFavorit", "");
						// Both values are compared as raw XML text. For example, "" to "-1"
						// unmarks the address, while "-1" to "" marks it for deleting.
						if (sNewFavorites != sOrigFavorites)
						{
							Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "ChangeDate=" + Sys.Data.DataTools.gsDateTime2Sql(DateTime.Now) + ",ChangeUser=" + Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), "AddressID=" + lAddressID);
							if (sNewFavorites == "-1")
							{
								FromLocalAddressMethods.gbUnmarkForDeletingAddress(oClientInfo, lAddressID, oClientInfo.oClientProperties.sCurrentUser);
							}
							else
							{
								FromLocalAddressMethods.gbMarkForDeletingAddress(oClientInfo, lAddressID, oClientInfo.oClientProperties.sCurrentUser);
							}
						}
					} //IsNumeric
				}
			}
			// Returns true in every case, including for other edit names and non-numeric parent
			// IDs.
			return true;
		}
	}
}
