/*
 * Writes event messages to the tsDBEventMessages table and lets their type be changed later by
 * event ID. Logging reserves an ID, inserts the row with a NULL message, and then stores the text
 * with a separate memo update on that ID.
 */
using dorrador.Sys.Data;
using System;

namespace dorrador.Sys.Main
{

	public class DBEventMessages
	{
		/// <summary>Enum for Logging of DB Events</summary>
		public enum wfDBEventMessageType
		{
			/// <summary>
			/// Stored as the cast integer: Undefined 0, Red 1, Yellow 2, Green 3.
			/// </summary>
			Undefined,
			Red,
			Yellow,
			Green
		}


		/// <summary>Logging of DB Events, returns EventID, or 0 if no logging was done</summary>
		public static int glLogEventMessage(ClientInfo oClientInfo, string sMessage, wfDBEventMessageType lMessageType = wfDBEventMessageType.Undefined, string sSource = "", int lEntityID = 0, int lRecordID = 0, DateTime? dtMessageDate = null)
		{

			string sTable = "tsDBEventMessages";
			if (dtMessageDate == null) dtMessageDate = DateTime.Now;
			// The ID is reserved before the insert because the memo update and callers use it to
			// find this row.
			int lEventID = RecordID.glGetNextRecordID(oClientInfo, sTable);

			DataMethods2.glDBExecuteNoTrans(oClientInfo,
				"INSERT INTO " + sTable + " (EventID,MessageType,Source,MessageDate,Message,RecordID,EntityID) " +
					"VALUES (" + lEventID + "," +
					(int)lMessageType + "," +
					sSource.gs2Sql(50) + "," +
					DataTools.gsDateTime2Sql(dtMessageDate) + ",NULL," +
					lRecordID + "," +
					lEntityID + ")",
					dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient
			);

			// Runs after the insert, since it updates the row that the insert created.
			DataMethods2.gbUpdateMemoPQ(oClientInfo, sTable, "Message", sMessage, "EventID=" + lEventID);

			return lEventID;
		}


		public static void gUpdateEventMessageType(ClientInfo oClientInfo, int lEventID, wfDBEventMessageType lMessageType)
		{
			string sTable = "tsDBEventMessages";

			DataMethods2.glDBUpdate(oClientInfo,
				sTable,
				"MessageType=" + (int)lMessageType,
				"EventID=" + lEventID
			);

		}
	}









}
