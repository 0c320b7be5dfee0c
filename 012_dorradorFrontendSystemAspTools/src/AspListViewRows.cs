/*
 * Keeps the rows of an AspListView in a keyed collection that is created on first use, and offers
 * lookup by position or row ID, removal, enumeration and a count. Rows are added with oAddRow,
 * with delimited values via oAddRowValues, or through SetRecordset, which calls oAddRow once per
 * record. Each add reads the owning list view's export, print and async flags, so the list view
 * passed to the constructor must not be null.
 */
using System;
using System.Collections;

namespace dorrador.FrontendSystem.AspTools
{
	public class AspListViewRows : IEnumerable
	{
		//===============================================================
		// class instances
		//===============================================================
		private AspListView moListView;
		/// <summary>
		/// Stays null until a row is added or an accessor other than get_bItemExists or Remove
		/// creates it.
		/// </summary>
		private dorrador.Sys.Tools.Collection mcolRows;
		
		//===============================================================
		// class properties
		//===============================================================
		public dorrador.Sys.Tools.Collection colRows
		{
			get
			{
				if (mcolRows == null) mcolRows = new dorrador.Sys.Tools.Collection();
				return mcolRows;
			}
			set
			{
				mcolRows = value;
			}
		}
		
		public int lCount
		{
			get
			{
				if (mcolRows == null) mcolRows = new dorrador.Sys.Tools.Collection();
				return mcolRows.Count();
			}
		}
		
		//===============================================================
		// class indexers
		//===============================================================
		
		[System.Runtime.CompilerServices.IndexerName("oRow")]
		public AspListViewRow this[int lRow]
		{
			get
			{
				if (mcolRows == null) mcolRows = new dorrador.Sys.Tools.Collection();
				return (AspListViewRow) mcolRows[lRow];
			}
		}
		
		public bool get_bItemExists(string sKey)
		{
			// Reports false without creating the collection when no row exists yet.
			if (mcolRows == null) return false;
			return mcolRows.get_bItemExists(sKey);
		}
		
		[System.Runtime.CompilerServices.IndexerName("oRow")]
		public AspListViewRow this[String sRowID]
		{
			get
			{
				if (mcolRows == null) mcolRows = new dorrador.Sys.Tools.Collection();
				return (AspListViewRow) mcolRows[sRowID];
			}
		}

		public AspListViewRow oAddRow(string sID)
		{
			AspListViewRow oRow = new AspListViewRow(moListView);
			oRow.sID = sID;
			if (mcolRows == null) mcolRows = new dorrador.Sys.Tools.Collection();
			// The last argument is true whenever the list view is in CSV export or print mode.
			mcolRows.Add(oRow, sID, -1, -1, moListView.bInCSVExportMode || moListView.bPrintMode);

			if (moListView.bInAsyncMode)
			{
				int lRows = mcolRows.Count();
				// In async mode, at rows 100, 200, 300 and so on, the current count is reported to
				// the list view and the thread then sleeps 200 ms.
				if (lRows % 100 == 0)
				{
					moListView.gBackgroundProcessSetCurrentRecord(lRows);
					System.Threading.Thread.Sleep(200);
				}
			}
			return oRow;
		}

		/// <summary>
		/// This method adds a new row of data to the list
		/// </summary>
		/// <param name="sID">ID of the new row</param>
		/// <param name="sData">Data values separated by sDelimiter</param>
		/// <param name="sDelimiter">Separator between the data values</param>
		/// <returns>The new row</returns>
		public AspListViewRow oAddRowValues(string sID, string sData, string sDelimiter = ";")
		{
			AspListViewRow oRow = new AspListViewRow(moListView);
			oRow.sID = sID;
			if (mcolRows == null) mcolRows = new dorrador.Sys.Tools.Collection();
			mcolRows.Add(oRow, sID, -1, -1, moListView.bInCSVExportMode || moListView.bPrintMode);
			oRow.SetValues(sData, false, sDelimiter);
			return oRow;
		}

		public void SetRecordset(dorrador.Sys.Data.Recordset rs, bool bIDColumn)
		{
			// Rewinds only when the recordset has records, so reading starts at the first one.
			if (rs.RecordCount > 0)
			{
				rs.MoveFirst();
			}

			while (!rs.EOF)
			{
				AspListViewRow oRow;
				if (bIDColumn)
				{
					// The first field's value becomes the row ID, and SetRecord is told the record
					// carries an ID column.
					oRow = oAddRow(rs[0].sValue);
					oRow.SetRecord(rs, true);
				}
				else
				{
					// Without an ID column every row is added with an empty ID.
					oRow =oAddRow("");
					oRow.SetRecord(rs, false);
				}
				rs.MoveNext();
			}
		}
		
		public System.Collections.IEnumerator GetEnumerator()
		{
			if (mcolRows == null) mcolRows = new dorrador.Sys.Tools.Collection();
			return mcolRows.GetEnumerator();
		}
		
		public void Remove(int lRow)
		{
			// Removing before any row was added does nothing.
			if (mcolRows == null) return;
			mcolRows.Remove(lRow);
		}
		
		public  void Remove(String sRowID)
		{
			if (mcolRows == null) return;
			mcolRows.Remove(sRowID);
		}

		//===============================================================
		// class constructor
		//===============================================================
		public AspListViewRows(AspListView oAspListView)
		{
			moListView = oAspListView;
		}
	}
}
