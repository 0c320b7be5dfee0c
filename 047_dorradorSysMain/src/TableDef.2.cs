/*
 * Holds per-field table definition settings in an ordered list that can be read by position or by
 * key, and offers static helpers that build SQL insert and update expressions from XML values.
 * TableDefFields creates its Collection on the first add or enumeration, and its lookups return
 * null instead of throwing. TableDefFunctions creates a TableDef, initialises it from a definition
 * file, copies the dialog settings, delegates the build and copies back its error text.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using static dorrador.Sys.Tools.DataTypeFunctions;
using dorrador.Sys.Xml;

namespace dorrador.Sys.Main
{
	public class TableDefField
	{
		public string sName;
		public wfEnumDataTypes lDataType;
        public bool bRequired;
        public bool bDefRequired;
		public string sErrorMsg;
		public string sFormat;
		public string sDefFormat;
		public int lUnique;
        public bool bNullUpdate;

		public TableDefField()
		{
		}

	}

	public class TableDefFields : System.Collections.IEnumerable
	{
		/// <summary>
		/// Created on first use; null means no field has been added since construction or the last
		/// bClear, and lCount reports that as 0.
		/// </summary>
		private Collection mcolPositions;

		[System.Runtime.CompilerServices.IndexerName("oItem")]
		public TableDefField this[int lIndex]
		{
			get
			{
				// Any failure, such as an index out of range or an unknown key, is swallowed and
				// the indexer yields null, so callers must test for null.
				try
				{
					return (TableDefField) mcolPositions[lIndex];
				}
				catch
				{
				}
				return null;
			}
		}

		[System.Runtime.CompilerServices.IndexerName("oItem")]
		public TableDefField this[string sIndex]
		{
			get
			{
				try
				{
					return (TableDefField) mcolPositions[sIndex];
				}
				catch
				{
				}
				return null;
			}
		}

		public int lCount()
		{
			if (null == mcolPositions)
				return 0;
			else
				return mcolPositions.Count();
		}

		public bool bAdd(TableDefField oField, string sKey, int lPos = -1)
		{
			if (null == mcolPositions)
				mcolPositions = new Collection();

			// A position below 0 (the default -1) or beyond the current count appends at the end;
			// only positions from 0 to Count go to the insert overload.
			if ((lPos < 0) || (lPos > mcolPositions.Count()))
				mcolPositions.Add(oField, sKey);
			else
				mcolPositions.Add(oField, sKey, lPos);
			return true;
		}

		public bool bRemove(int lIndex)
		{
			if (null == mcolPositions)
                return false;

			else if (lIndex > mcolPositions.Count())
                return false;

			else
			{
				mcolPositions.Remove(lIndex);
				return true;
			}
		}

        public System.Collections.IEnumerator GetEnumerator()
		{
			// Creating an empty collection here lets foreach run over a list that never had fields
			// added.
			if (null == mcolPositions)
				mcolPositions = new Collection();
			
			return mcolPositions.GetEnumerator();
		}

		public bool bClear()
		{
			// Drops the whole collection rather than emptying it; the next bAdd or enumeration
			// creates a new one.
			mcolPositions = null;
			return true;
		}
	}

	public class TableDefFunctions
	{
		public static bool gbBuildInsertExpression(ClientInfo oClientInfo, string sXMLValues, string sTableDefFile, ref string sInsertFields, ref string sInsertValues, ref string sErrorMessage, bool bDialogCtl = false, int lDialogRow = -1)
		{
		    TableDef oTable;
			
			// Cleared first, so a failed bInit returns false with an empty message; only a failed
			// build copies the TableDef's error text.
			sErrorMessage = "";
			oTable = new TableDef();
			if (!oTable.bInit(oClientInfo, sTableDefFile))
				return false;
			
			// Dialog settings are applied after bInit and before building, so the build sees them.
			oTable.bDialogCtl = bDialogCtl;
			oTable.lDialogRow = lDialogRow;
			
			if (!oTable.gbBuildInsertExpression(sXMLValues, ref sInsertFields, ref sInsertValues))
			{
				sErrorMessage = oTable.sErrorMsg;
				return false;
			}
			return true;
		}

		public static bool gbBuildUpdateExpression(ClientInfo oClientInfo, string sXMLValuesOrig, string sXMLValuesNew, string sTableDefFile, ref string sUpdateExpression, ref string sErrorMessage, bool bDialogCtl = false, int lDialogRow = -1)
		{
		    TableDef oTable;
	
			sErrorMessage = "";
			oTable = new TableDef();
			if (!oTable.bInit(oClientInfo, sTableDefFile))
				return false;
			
			oTable.bDialogCtl = bDialogCtl;
			oTable.lDialogRow = lDialogRow;
			
			if (!oTable.gbBuildUpdateExpression(sXMLValuesOrig, sXMLValuesNew, ref sUpdateExpression))
			{
				sErrorMessage = oTable.sErrorMsg;
				return false;
			}
			return true;
		}
	}
}
