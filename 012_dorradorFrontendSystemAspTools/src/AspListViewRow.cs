/*
 * Stores the per-cell data of one list-view row: display text, styling, tooltips, combo sources,
 * entity links and numeric formats, each kept in its own array indexed by column. All arrays are
 * sized from the owning list view's column count plus one, so `oCols.lCount` is treated as the
 * highest valid column index. Getters return a fixed default for any index outside an array, while
 * setters first regrow every array through `mRedim` to the list view's current column count and
 * silently drop the write if the index still does not fit. `set_Value` turns typed values into
 * display text using the column's data type and a format taken first from this row's cell, then
 * from the column, then a built-in default. `SetRecord` and `SetValues` fill the whole row at once
 * from a recordset or a delimited string.
 */
#pragma warning disable CS1591, CS0168, CS0219

using System;
using System.Runtime.CompilerServices;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace dorrador.FrontendSystem.AspTools
{
	/// <summary>
	/// One row of an `AspListView`, holding parallel per-column arrays plus whole-row settings in
	/// public fields.
	/// </summary>
	public class AspListViewRow
	{
		/// <summary>
		/// Owning list view; its `oCols.lCount` sets the size of every array below, both at
		/// construction and in `mRedim`.
		/// </summary>
		private AspListView moListView;
		/// <summary>
		/// Cell display text per column. Slots start as null, and only become "" once `SetRecord`,
		/// `SetValues` or a setter writes them.
		/// </summary>
		private string[] masValues;
		private string[] masVerticalAlign;
		/// <summary>
		/// Horizontal alignment per column, initialised to `wfAlignEmpty` rather than the enum's
		/// zero value, both in the constructor and for slots added by `mRedim`.
		/// </summary>
		private wfEnumAligns[] malAlign;
		private string[] masColors;
		private string[] masBGColors;
		/// <summary>
		/// Column type per column, initialised to `wfColTypeDefault` in the constructor and in
		/// `mRedim`.
		/// </summary>
		private wfEnumAspListViewColTypes[] malColTypes;
		private bool[] mabDisabled;
		private string[] masComboSrc;
		private string[] masComboData;
		private string[] masContextMenuName;
		private bool[] mabEntityContextMenu;
		private bool[] mabBold;
		private bool[] mabItalic;
		private bool[] mabUnderline;
		private string[] masTooltips;
		/// <summary>
		/// Translation of the matching `masTooltips` entry, filled by `set_sTooltip` and
		/// overwritable through `set_sTranslatedTooltip`.
		/// </summary>
		private string[] masTranslatedTooltips;
		private string[] masEntity;
		private string[] masAddClause;
		private string[] masLinkCol;
		private string[] masUserFilter;
		private string[] masFontSize;
		private string[] masPaddingTop;
		private string[] masPaddingBottom;
		private string[] masPaddingLeft;
		private string[] masPaddingRight;
		/// <summary>
		/// Per-cell number or date format. `set_Value` consults it before the column's own
		/// `sFormat`.
		/// </summary>
		private string[] masFormat;
		/// <summary>
		/// Tab-stop flag per column. It starts as true, unlike the other bool arrays, which start
		/// as false.
		/// </summary>
		private bool[] mabTabStop;
		/// <summary>
		/// Step value per column, held as text and parsed back by `get_cStepValue`.
		/// </summary>
		private string[] masStepValue;
		private string[] masAddStyle;
		private string[] masAddTDStyle;
		private int[] malEntityDescType;

		/// <summary>
		/// Row identifier, filled from the first field or element when `SetRecord` or `SetValues`
		/// is called with `bIDColumn` true.
		/// </summary>
		public string sID;
		public bool bSelected;
		public string sColor;
		public string sBGColor;
		public string sUserData;
		public string sContextMenu;
		/// <summary>
		/// Row border flags. `bGroupStyle` sets `bLineTop` to false and `bLineBottom` to the chosen
		/// style.
		/// </summary>
		public bool bLineTop;
		public bool bLineBottom;
		public bool bRowBold;
		public bool bRowItalic;
		public bool bRowDisabled;
		public string sRowFontSize;

		/// <summary>
		/// Set-only indexer that turns a decimal count into a `#,##0.` style number format for a
		/// column. The count is clamped to 0..4, so 2 gives "#,##0.00" and 7 gives "#,##0.0000".
		/// </summary>
		[IndexerName("lDecimals")]
		public int this[int lCol]
		{
			set
			{
				if (value < 0)
				{
					value = 0;
				}

				if (value > 4)
				{
					value = 4;
				}

				set_sFormat(lCol, "#,##0." + new string('0', value));
			}
		}

		/// <summary>
		/// Returns "" for a negative or too-large index. For an in-range cell that was never
		/// written, it returns the slot's null.
		/// </summary>
		public string get_sValue(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masValues.Length)
			{
				return "";
			}

			return masValues[lCol];
		}

		/// <summary>
		/// The setter pattern used throughout the class: a negative index is ignored, a too-large
		/// index triggers `mRedim` to pick up columns added to the list view since this row was
		/// built, and the second check drops the write if the column still does not exist.
		/// </summary>
		public void set_sValue(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masValues.Length)
			{
				mRedim();
			}

			if (lCol >= masValues.Length)
			{
				return;
			}

			masValues[lCol] = Value;
		}

		/// <summary>
		/// Formats `Value` according to the column's `lDataType` and stores the resulting text.
		/// Data types without a case here, and dates or times that fail validation, store "".
		/// </summary>
		public void set_Value(int lCol, object Value)
		{
			string text = "";
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masValues.Length)
			{
				mRedim();
			}

			if (lCol >= masValues.Length)
			{
				return;
			}

			// Uses the column definition from the list view, so the index must also be valid in
			// `oCols` once it has passed the bounds checks.
			switch (moListView.oCols[lCol].lDataType)
			{
				case Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeString:
					{
						text = Conversions.ToString(Value);
						break;
					}

				// A null value becomes "" when the column's `bNoNullBut0` is set, and a value
				// converting to 0 becomes "" when `bNoNull` is set. Anything else is stored as its
				// plain string form, without formatting.
				case Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeInteger:
					{
						if (Value == null && moListView.oCols[lCol].bNoNullBut0)
						{
							text = "";
						}
						else if (Sys.Tools.DataTypeFunctions.glCInt(RuntimeHelpers.GetObjectValue(Value)) == 0 && moListView.oCols[lCol].bNoNull)
						{
							text = "";
						}
						else
						{
							text = Conversions.ToString(Value);
						}
						break;
					}

				// Currency follows the same null and zero rules as integers, then formats the
				// converted amount. A value of 1234.5 with no row or column format gives
				// "1,234.50" under the default "#,##0.00" pattern, using the current culture's
				// separators.
				case Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeCurrency:
					{
						if (Value == null && moListView.oCols[lCol].bNoNullBut0)
						{
							text = "";
						}
						else if (Sys.Tools.DataTypeFunctions.gcCCur(RuntimeHelpers.GetObjectValue(Value)) == 0m && moListView.oCols[lCol].bNoNull)
						{
							text = "";
						}
						else
						{
							// Format precedence is this row's cell format, then the column's
							// `sFormat`, then the default pattern.
							string text2 = get_sFormat(lCol);
							if (Operators.CompareString(text2, "", TextCompare: false) == 0)
							{
								text2 = moListView.oCols[lCol].sFormat;
							}

							if (Operators.CompareString(text2, "", TextCompare: false) == 0)
							{
								text2 = "#,##0.00";
							}

							text = Sys.Tools.StringFunctions.Format(Sys.Tools.DataTypeFunctions.gcCCur(RuntimeHelpers.GetObjectValue(Value)), text2);
						}
						break;
					}

				// Without a row or column format, the date is shown with the short date string of
				// the current culture.
				case Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeDate:
					{
						if (Sys.Tools.DataTypeFunctions.gbDate(RuntimeHelpers.GetObjectValue(Value)))
						{
							string text3 = get_sFormat(lCol);
							if (Operators.CompareString(text3, "", TextCompare: false) == 0)
							{
								text3 = moListView.oCols[lCol].sFormat;
							}

							if (Operators.CompareString(text3, "", TextCompare: false) == 0)
							{
								text = Sys.Tools.DataTypeFunctions.gdtCDate(RuntimeHelpers.GetObjectValue(Value)).ToShortDateString();
							}
							else
							{
								text = Sys.Tools.StringFunctions.Format(Conversions.ToDate(Value), text3);
							}
						}
						break;
					}

				// Date-time formatting has three modes: no format gives the short date plus the
				// long time, the literal format "SHORT" gives a compact form, and any other string
				// is passed to `Format`.
				case Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeDateTime:
					{
						if (Sys.Tools.DataTypeFunctions.gbDate(RuntimeHelpers.GetObjectValue(Value)))
						{
							string text4 = get_sFormat(lCol);
							if (Operators.CompareString(text4, "", TextCompare: false) == 0)
							{
								text4 = moListView.oCols[lCol].sFormat;
							}

							if (Operators.CompareString(text4, "", TextCompare: false) == 0)
							{
								text = Sys.Tools.DataTypeFunctions.gdtCDate(RuntimeHelpers.GetObjectValue(Value)).ToShortDateString() + " " + Sys.Tools.DataTypeFunctions.gdtTime(Conversions.ToString(Value)).ToLongTimeString();
							}
							else if (Operators.CompareString(text4, "SHORT", TextCompare: false) == 0)
							{
								DateTime dateTime = Sys.Tools.DataTypeFunctions.gdtCDate(RuntimeHelpers.GetObjectValue(Value));
								// In "SHORT" mode the time part is left off when the short time
								// string equals "00:00", so midnight values show only the date.
								// Whether other times print depends on the culture's short time
								// pattern.
								text = ((Operators.CompareString(dateTime.ToShortTimeString(), "00:00", TextCompare: false) != 0) ? (dateTime.ToShortDateString() + " " + dateTime.ToShortTimeString()) : dateTime.ToShortDateString());
							}
							else
							{
								text = Sys.Tools.StringFunctions.Format(Conversions.ToDate(Value), text4);
							}
						}
						break;
					}

				// Time values are validated as strings by `gbTime`. With no format, they are shown
				// as the short time string.
				case Sys.Tools.DataTypeFunctions.wfEnumDataTypes.wfDataTypeTime:
					{
						if (Sys.Tools.DataTypeFunctions.gbTime(Conversions.ToString(Value)))
						{
							string text5 = get_sFormat(lCol);
							if (Operators.CompareString(text5, "", TextCompare: false) == 0)
							{
								text5 = moListView.oCols[lCol].sFormat;
							}

							if (Operators.CompareString(text5, "", TextCompare: false) == 0)
							{
								text = Sys.Tools.DataTypeFunctions.gdtTime(Conversions.ToString(Value)).ToShortTimeString();
							}
							else
							{
								text = Sys.Tools.StringFunctions.Format(Conversions.ToDate(Value), text5);
							}
						}
						break;
					}
			}

			// Always overwrites the cell, so a failed validation clears any earlier text.
			masValues[lCol] = text;
		}

		public string get_sTooltip(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masTooltips.Length)
			{
				return "";
			}

			return masTooltips[lCol];
		}

		/// <summary>
		/// Stores the raw tooltip and, in the same step, its translation for the list view's client
		/// info. Call `set_sTranslatedTooltip` afterwards if a hand-made translation should win,
		/// because this setter overwrites it.
		/// </summary>
		public void set_sTooltip(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masTooltips.Length)
			{
				mRedim();
			}

			if (lCol >= masTooltips.Length)
			{
				return;
			}

			masTooltips[lCol] = Value;
			// The translation uses `moListView.moClientInfo`, so that value must be usable
			// whenever a tooltip is set.
			masTranslatedTooltips[lCol] = Sys.Main.Dictionary.gsTranslate(moListView.moClientInfo, Value);
		}

		public string get_sTranslatedTooltip(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masTranslatedTooltips.Length)
			{
				return "";
			}

			return masTranslatedTooltips[lCol];
		}

		/// <summary>
		/// Replaces only the translated text, leaving the raw tooltip from `set_sTooltip`
		/// unchanged.
		/// </summary>
		public void set_sTranslatedTooltip(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masTranslatedTooltips.Length)
			{
				mRedim();
			}

			if (lCol >= masTranslatedTooltips.Length)
			{
				return;
			}

			masTranslatedTooltips[lCol] = Value;
		}

		public string get_sEntity(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masEntity.Length)
			{
				return "";
			}

			return masEntity[lCol];
		}

		public void set_sEntity(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masEntity.Length)
			{
				mRedim();
			}

			if (lCol >= masEntity.Length)
			{
				return;
			}

			masEntity[lCol] = Value;
		}

		/// <summary>
		/// Returns 0 for an index outside the array. That is also the value of slots that were
		/// never set, since the int array starts at zero.
		/// </summary>
		public int get_lEntityDescType(int lCol)
		{
			if (lCol < 0)
			{
				return 0;
			}

			if (lCol >= malEntityDescType.Length)
			{
				return 0;
			}

			return malEntityDescType[lCol];
		}

		public void set_lEntityDescType(int lCol, int Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= malEntityDescType.Length)
			{
				mRedim();
			}

			if (lCol >= malEntityDescType.Length)
			{
				return;
			}

			malEntityDescType[lCol] = Value;
		}

		/// <summary>
		/// Per-cell extra clause text, stored and returned without change. Out-of-range reads give
		/// "".
		/// </summary>
		public string get_sAddClause(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masAddClause.Length)
			{
				return "";
			}

			return masAddClause[lCol];
		}

		public void set_sAddClause(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masAddClause.Length)
			{
				mRedim();
			}

			if (lCol >= masAddClause.Length)
			{
				return;
			}

			masAddClause[lCol] = Value;
		}

		/// <summary>
		/// Per-cell user filter text, using the same bounds and growth rules as the other string
		/// setters.
		/// </summary>
		public string get_sUserFilter(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masUserFilter.Length)
			{
				return "";
			}

			return masUserFilter[lCol];
		}

		public void set_sUserFilter(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masUserFilter.Length)
			{
				mRedim();
			}

			if (lCol >= masUserFilter.Length)
			{
				return;
			}

			masUserFilter[lCol] = Value;
		}

		/// <summary>
		/// Per-cell link-column text. An out-of-range read returns "", never throwing.
		/// </summary>
		public string get_sLinkCol(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masLinkCol.Length)
			{
				return "";
			}

			return masLinkCol[lCol];
		}

		public void set_sLinkCol(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masLinkCol.Length)
			{
				mRedim();
			}

			if (lCol >= masLinkCol.Length)
			{
				return;
			}

			masLinkCol[lCol] = Value;
		}

		/// <summary>
		/// Set-only switch between group-header styling and plain styling. True makes every column
		/// from 0 to `lCount` bold, draws only a bottom line and sets a fixed background colour.
		/// False clears the bold flag on every column, including ones made bold individually, and
		/// empties the row background.
		/// </summary>
		public bool bGroupStyle
		{
			set
			{
				if (value)
				{
					int lCount = moListView.oCols.lCount;
					// The loop is inclusive of `lCount`, matching the arrays' size of `lCount +
					// 1`. Calling `set_bBold` also lets the arrays grow if columns were added.
					for (int i = 0; i <= lCount; i = checked(i + 1))
					{
						set_bBold(i, true);
					}

					bLineTop = false;
					bLineBottom = true;
					sBGColor = "#e1e6ec";
				}
				else
				{
					int lCount2 = moListView.oCols.lCount;
					for (int j = 0; j <= lCount2; j = checked(j + 1))
					{
						set_bBold(j, false);
					}

					bLineTop = false;
					bLineBottom = false;
					sBGColor = "";
				}
			}
		}

		/// <summary>
		/// Fills the row from the current record of `rs`, routing each field through `set_Value` so
		/// the column data types and formats apply. With `bIDColumn`, field 0 becomes `sID` and
		/// field i+1 feeds column i. Otherwise field i feeds column i directly.
		/// </summary>
		public void SetRecord(Sys.Data.Recordset rs, bool bIDColumn)
		{
			if (bIDColumn)
			{
				// Field 0 is read as the row ID before any column is filled.
				sID = rs[(object)0].sValue;
			}

			// `num` is the last field index. With three fields and an ID column, columns 0 and 1
			// receive fields 1 and 2, and later columns stay "".
			int num = checked(rs.Fields.Count() - 1);
			int num2 = checked(masValues.Length - 1);
			for (int i = 0; i <= num2; i = checked(i + 1))
			{
				// Each cell is cleared first, so columns with no matching field, or whose
				// conversion throws, end up as "" instead of keeping old data.
				masValues[i] = "";
				try
				{
					if (bIDColumn)
					{
						if (i < num)
						{
							set_Value(i, rs[(object)checked(i + 1)].sValue);
						}
					}
					else if (i <= num)
					{
						set_Value(i, rs[(object)i].sValue);
					}
				}
				catch (Exception projectError)
				{
					// An exception in one cell is recorded and cleared through the VB
					// project-error helpers, and the loop continues with the next column.
					ProjectData.SetProjectError(projectError);
					ProjectData.ClearProjectError();
				}
			}
		}

		/// <summary>
		/// Uses ";" as the default delimiter.
		/// </summary>
		public void SetValues(string sData, bool bIDColumn)
		{
			SetValues(sData, bIDColumn, ";");
		}

		/// <summary>
		/// Fills the row from a delimited string and stores each piece as it is, skipping the type
		/// formatting done by `set_Value`. For example, "7;A;B" with `bIDColumn` true sets `sID` to
		/// "7", column 0 to "A" and column 1 to "B".
		/// </summary>
		public void SetValues(string sData, bool bIDColumn, string sDelimiter)
		{
			string[] array = Sys.Tools.StringFunctions.Split(sData, sDelimiter);
			if (bIDColumn)
			{
				// The first element is taken as the ID, and the value columns then start at
				// element 1.
				sID = array[0];
			}

			int num = checked(masValues.Length - 1);
			for (int i = 0; i <= num; i = checked(i + 1))
			{
				// Cells are cleared before being read, so when there are fewer pieces than
				// columns, the index error is caught and the remaining cells stay "".
				masValues[i] = "";
				try
				{
					if (bIDColumn)
					{
						masValues[i] = array[checked(i + 1)];
					}
					else
					{
						masValues[i] = array[i];
					}
				}
				catch (Exception projectError)
				{
					ProjectData.SetProjectError(projectError);
					ProjectData.ClearProjectError();
				}
			}
		}

		/// <summary>
		/// Per-cell text colour. Out-of-range reads return "", and it is separate from the
		/// whole-row `sColor` field.
		/// </summary>
		public string get_sColorCell(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masColors.Length)
			{
				return "";
			}

			return masColors[lCol];
		}

		public void set_sColorCell(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masColors.Length)
			{
				mRedim();
			}

			if (lCol >= masColors.Length)
			{
				return;
			}

			masColors[lCol] = Value;
		}

		/// <summary>
		/// Per-cell background colour, separate from the row-level `sBGColor` that `bGroupStyle`
		/// writes.
		/// </summary>
		public string get_sBGColorCell(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masBGColors.Length)
			{
				return "";
			}

			return masBGColors[lCol];
		}

		public void set_sBGColorCell(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masBGColors.Length)
			{
				mRedim();
			}

			if (lCol >= masBGColors.Length)
			{
				return;
			}

			masBGColors[lCol] = Value;
		}

		/// <summary>
		/// Returns `wfColTypeDefault` for an index outside the array. That is the same value the
		/// constructor and `mRedim` give to every slot.
		/// </summary>
		public wfEnumAspListViewColTypes get_lColType(int lCol)
		{
			if (lCol < 0)
			{
				return wfEnumAspListViewColTypes.wfColTypeDefault;
			}

			if (lCol >= malColTypes.Length)
			{
				return wfEnumAspListViewColTypes.wfColTypeDefault;
			}

			return malColTypes[lCol];
		}

		public void set_lColType(int lCol, wfEnumAspListViewColTypes Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= malColTypes.Length)
			{
				mRedim();
			}

			if (lCol >= malColTypes.Length)
			{
				return;
			}

			malColTypes[lCol] = Value;
		}

		/// <summary>
		/// Returns `wfAlignEmpty` for an index outside the array. That matches the initial value of
		/// every slot.
		/// </summary>
		public wfEnumAligns get_lAlign(int lCol)
		{
			if (lCol < 0)
			{
				return wfEnumAligns.wfAlignEmpty;
			}

			if (lCol >= malAlign.Length)
			{
				return wfEnumAligns.wfAlignEmpty;
			}

			return malAlign[lCol];
		}

		public void set_lAlign(int lCol, wfEnumAligns Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= malAlign.Length)
			{
				mRedim();
			}

			if (lCol >= malAlign.Length)
			{
				return;
			}

			malAlign[lCol] = Value;
		}

		/// <summary>
		/// Per-cell disabled flag. It returns false out of range, and this flag is separate from
		/// the whole-row `bRowDisabled`.
		/// </summary>
		public bool get_bDisabled(int lCol)
		{
			if (lCol < 0)
			{
				return false;
			}

			if (lCol >= mabDisabled.Length)
			{
				return false;
			}

			return mabDisabled[lCol];
		}

		public void set_bDisabled(int lCol, bool Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= mabDisabled.Length)
			{
				mRedim();
			}

			if (lCol >= mabDisabled.Length)
			{
				return;
			}

			mabDisabled[lCol] = Value;
		}

		/// <summary>
		/// Combo source for a cell. `sComboData` is stored alongside it with the same bounds rules.
		/// </summary>
		public string get_sComboSrc(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masComboSrc.Length)
			{
				return "";
			}

			return masComboSrc[lCol];
		}

		public void set_sComboSrc(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masComboSrc.Length)
			{
				mRedim();
			}

			if (lCol >= masComboSrc.Length)
			{
				return;
			}

			masComboSrc[lCol] = Value;
		}

		public string get_sComboData(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masComboData.Length)
			{
				return "";
			}

			return masComboData[lCol];
		}

		public void set_sComboData(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masComboData.Length)
			{
				mRedim();
			}

			if (lCol >= masComboData.Length)
			{
				return;
			}

			masComboData[lCol] = Value;
		}

		/// <summary>
		/// Context-menu name per cell, separate from the whole-row `sContextMenu` field.
		/// </summary>
		public string get_sContextMenuName(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masContextMenuName.Length)
			{
				return "";
			}

			return masContextMenuName[lCol];
		}

		public void set_sContextMenuName(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masContextMenuName.Length)
			{
				mRedim();
			}

			if (lCol >= masContextMenuName.Length)
			{
				return;
			}

			masContextMenuName[lCol] = Value;
		}

		/// <summary>
		/// Per-cell flag paired with the entity arrays. It returns false out of range.
		/// </summary>
		public bool get_bEntityContextMenu(int lCol)
		{
			if (lCol < 0)
			{
				return false;
			}

			if (lCol >= mabEntityContextMenu.Length)
			{
				return false;
			}

			return mabEntityContextMenu[lCol];
		}

		public void set_bEntityContextMenu(int lCol, bool Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= mabEntityContextMenu.Length)
			{
				mRedim();
			}

			if (lCol >= mabEntityContextMenu.Length)
			{
				return;
			}

			mabEntityContextMenu[lCol] = Value;
		}

		/// <summary>
		/// Per-cell bold flag. `bGroupStyle` writes it for every column at once.
		/// </summary>
		public bool get_bBold(int lCol)
		{
			if (lCol < 0)
			{
				return false;
			}

			if (lCol >= mabBold.Length)
			{
				return false;
			}

			return mabBold[lCol];
		}

		public void set_bBold(int lCol, bool Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= mabBold.Length)
			{
				mRedim();
			}

			if (lCol >= mabBold.Length)
			{
				return;
			}

			mabBold[lCol] = Value;
		}

		public bool get_bItalic(int lCol)
		{
			if (lCol < 0)
			{
				return false;
			}

			if (lCol >= mabItalic.Length)
			{
				return false;
			}

			return mabItalic[lCol];
		}

		public void set_bItalic(int lCol, bool Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= mabItalic.Length)
			{
				mRedim();
			}

			if (lCol >= mabItalic.Length)
			{
				return;
			}

			mabItalic[lCol] = Value;
		}

		public bool get_bUnderline(int lCol)
		{
			if (lCol < 0)
			{
				return false;
			}

			if (lCol >= mabUnderline.Length)
			{
				return false;
			}

			return mabUnderline[lCol];
		}

		public void set_bUnderline(int lCol, bool Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= mabUnderline.Length)
			{
				mRedim();
			}

			if (lCol >= mabUnderline.Length)
			{
				return;
			}

			mabUnderline[lCol] = Value;
		}

		/// <summary>
		/// Vertical alignment is stored as free text per cell, without validation.
		/// </summary>
		public string get_sVerticalAlign(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masVerticalAlign.Length)
			{
				return "";
			}

			return masVerticalAlign[lCol];
		}

		public void set_sVerticalAlign(int lCol, string Style)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masVerticalAlign.Length)
			{
				mRedim();
			}

			if (lCol >= masVerticalAlign.Length)
			{
				return;
			}

			masVerticalAlign[lCol] = Style;
		}

		/// <summary>
		/// The four padding values are stored as strings per cell and returned without change.
		/// Out-of-range reads give "".
		/// </summary>
		public string get_sPaddingTop(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masPaddingTop.Length)
			{
				return "";
			}

			return masPaddingTop[lCol];
		}

		public void set_sPaddingTop(int lCol, string Style)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masPaddingTop.Length)
			{
				mRedim();
			}

			if (lCol >= masPaddingTop.Length)
			{
				return;
			}

			masPaddingTop[lCol] = Style;
		}

		public string get_sPaddingBottom(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masPaddingBottom.Length)
			{
				return "";
			}

			return masPaddingBottom[lCol];
		}

		public void set_sPaddingBottom(int lCol, string Style)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masPaddingBottom.Length)
			{
				mRedim();
			}

			if (lCol >= masPaddingBottom.Length)
			{
				return;
			}

			masPaddingBottom[lCol] = Style;
		}

		public string get_sPaddingLeft(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masPaddingLeft.Length)
			{
				return "";
			}

			return masPaddingLeft[lCol];
		}

		public void set_sPaddingLeft(int lCol, string Style)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masPaddingLeft.Length)
			{
				mRedim();
			}

			if (lCol >= masPaddingLeft.Length)
			{
				return;
			}

			masPaddingLeft[lCol] = Style;
		}

		public string get_sPaddingRight(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masPaddingRight.Length)
			{
				return "";
			}

			return masPaddingRight[lCol];
		}

		public void set_sPaddingRight(int lCol, string Style)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masPaddingRight.Length)
			{
				mRedim();
			}

			if (lCol >= masPaddingRight.Length)
			{
				return;
			}

			masPaddingRight[lCol] = Style;
		}

		/// <summary>
		/// Read by `set_Value` before the column's format. The `lDecimals` indexer also writes
		/// here.
		/// </summary>
		public string get_sFormat(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masFormat.Length)
			{
				return "";
			}

			return masFormat[lCol];
		}

		/// <summary>
		/// Setting a format does not reformat text already stored. It only affects later
		/// `set_Value` calls for this cell.
		/// </summary>
		public void set_sFormat(int lCol, string Style)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masFormat.Length)
			{
				mRedim();
			}

			if (lCol >= masFormat.Length)
			{
				return;
			}

			masFormat[lCol] = Style;
		}

		/// <summary>
		/// Per-cell font size text, separate from the row-level `sRowFontSize` field.
		/// </summary>
		public string get_sFontSize(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masFontSize.Length)
			{
				return "";
			}

			return masFontSize[lCol];
		}

		public void set_sFontSize(int lCol, string Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masFontSize.Length)
			{
				mRedim();
			}

			if (lCol >= masFontSize.Length)
			{
				return;
			}

			masFontSize[lCol] = Value;
		}

		/// <summary>
		/// Returns false out of range, although slots inside the array start as true.
		/// </summary>
		public bool get_bTabStop(int lCol)
		{
			if (lCol < 0)
			{
				return false;
			}

			if (lCol >= mabTabStop.Length)
			{
				return false;
			}

			return mabTabStop[lCol];
		}

		public void set_bTabStop(int lCol, bool Value)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= mabTabStop.Length)
			{
				mRedim();
			}

			if (lCol >= mabTabStop.Length)
			{
				return;
			}

			mabTabStop[lCol] = Value;
		}

		/// <summary>
		/// Parses the stored text back to a decimal. An index out of range, an unset slot, or a
		/// value that converts to 0 all give 1, so the step is never zero. For example, a stored
		/// "0" returns 1.
		/// </summary>
		public decimal get_cStepValue(int lCol)
		{
			if (lCol < 0)
			{
				return 1m;
			}

			if (lCol >= masStepValue.Length)
			{
				return 1m;
			}

			decimal num = Sys.Tools.DataTypeFunctions.gcCCur((object)masStepValue[lCol]);
			if (num == 0m)
			{
				num = 1m;
			}

			return num;
		}

		/// <summary>
		/// Stores the step as the decimal's string form, to be parsed back by `get_cStepValue`.
		/// </summary>
		public void set_cStepValue(int lCol, decimal cValue)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masStepValue.Length)
			{
				mRedim();
			}

			if (lCol >= masStepValue.Length)
			{
				return;
			}

			masStepValue[lCol] = cValue.ToString();
		}

		/// <summary>
		/// Extra style text per cell, kept separately from `sAddTDStyle`. Both use the same bounds
		/// rules.
		/// </summary>
		public string get_sAddStyle(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masAddStyle.Length)
			{
				return "";
			}

			return masAddStyle[lCol];
		}

		public void set_sAddStyle(int lCol, string sValue)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masAddStyle.Length)
			{
				mRedim();
			}

			if (lCol >= masAddStyle.Length)
			{
				return;
			}

			masAddStyle[lCol] = sValue;
		}

		public string get_sAddTDStyle(int lCol)
		{
			if (lCol < 0)
			{
				return "";
			}

			if (lCol >= masAddTDStyle.Length)
			{
				return "";
			}

			return masAddTDStyle[lCol];
		}

		public void set_sAddTDStyle(int lCol, string sValue)
		{
			if (lCol < 0)
			{
				return;
			}

			if (lCol >= masAddTDStyle.Length)
			{
				mRedim();
			}

			if (lCol >= masAddTDStyle.Length)
			{
				return;
			}

			masAddTDStyle[lCol] = sValue;
		}

		/// <summary>
		/// Marks a cell as an empty text cell. It sets the text column type, clears the value, and
		/// sets the tooltip (and so its translation) to the marker "$EMPTY$". The returned value is
		/// false in every case.
		/// </summary>
		public bool bSetEmpty(int lCol)
		{
			set_lColType(lCol, wfEnumAspListViewColTypes.wfColTypeText);
			set_sValue(lCol, "");
			set_sTooltip(lCol, "$EMPTY$");
			bool result = default;
			return result;
		}

		/// <summary>
		/// Sizes every per-column array to `lCount + 1` from the list view passed in. That list
		/// view's columns must already be defined, because later columns are only picked up when a
		/// setter triggers `mRedim`.
		/// </summary>
		public AspListViewRow(AspListView oListView)
		{
			moListView = oListView;
			masValues = new string[checked(oListView.oCols.lCount + 1)];
			masVerticalAlign = new string[checked(oListView.oCols.lCount + 1)];
			malAlign = new wfEnumAligns[checked(oListView.oCols.lCount + 1)];
			masBGColors = new string[checked(oListView.oCols.lCount + 1)];
			masColors = new string[checked(oListView.oCols.lCount + 1)];
			malColTypes = new wfEnumAspListViewColTypes[checked(oListView.oCols.lCount + 1)];
			mabDisabled = new bool[checked(oListView.oCols.lCount + 1)];
			masComboSrc = new string[checked(oListView.oCols.lCount + 1)];
			masComboData = new string[checked(oListView.oCols.lCount + 1)];
			masContextMenuName = new string[checked(oListView.oCols.lCount + 1)];
			mabEntityContextMenu = new bool[checked(oListView.oCols.lCount + 1)];
			mabBold = new bool[checked(oListView.oCols.lCount + 1)];
			mabItalic = new bool[checked(oListView.oCols.lCount + 1)];
			mabUnderline = new bool[checked(oListView.oCols.lCount + 1)];
			masTooltips = new string[checked(oListView.oCols.lCount + 1)];
			masTranslatedTooltips = new string[checked(oListView.oCols.lCount + 1)];
			masEntity = new string[checked(oListView.oCols.lCount + 1)];
			masAddClause = new string[checked(oListView.oCols.lCount + 1)];
			masLinkCol = new string[checked(oListView.oCols.lCount + 1)];
			masUserFilter = new string[checked(oListView.oCols.lCount + 1)];
			masFontSize = new string[checked(oListView.oCols.lCount + 1)];
			masPaddingTop = new string[checked(oListView.oCols.lCount + 1)];
			masPaddingBottom = new string[checked(oListView.oCols.lCount + 1)];
			masPaddingLeft = new string[checked(oListView.oCols.lCount + 1)];
			masPaddingRight = new string[checked(oListView.oCols.lCount + 1)];
			masFormat = new string[checked(oListView.oCols.lCount + 1)];
			mabTabStop = new bool[checked(oListView.oCols.lCount + 1)];
			masStepValue = new string[checked(oListView.oCols.lCount + 1)];
			masAddStyle = new string[checked(oListView.oCols.lCount + 1)];
			masAddTDStyle = new string[checked(oListView.oCols.lCount + 1)];
			malEntityDescType = new int[checked(oListView.oCols.lCount + 1)];
			int lCount = oListView.oCols.lCount;
			// Only alignment, column type and tab stop get explicit starting values. Other bool
			// arrays start as false, the int array as 0, and string arrays as null.
			for (int i = 0; i <= lCount; i = checked(i + 1))
			{
				malAlign[i] = wfEnumAligns.wfAlignEmpty;
				malColTypes[i] = wfEnumAspListViewColTypes.wfColTypeDefault;
				mabTabStop[i] = true;
			}
		}

		/// <summary>
		/// Resizes every per-column array to the list view's current `lCount + 1` while keeping
		/// existing entries, using the VB `CopyArray` helper. New alignment, column-type and
		/// tab-stop slots are then set to their usual defaults.
		/// </summary>
		private void mRedim()
		{
			// The old lengths are captured before resizing, so that the loops below touch only the
			// newly added slots. For example, growing from 3 to 5 slots resets only indexes 3 and
			// 4.
			int num = malAlign.Length;
			int num2 = malColTypes.Length;
			int num3 = mabTabStop.Length;
			masValues = (string[])Utils.CopyArray(masValues, new string[checked(moListView.oCols.lCount + 1)]);
			masVerticalAlign = (string[])Utils.CopyArray(masVerticalAlign, new string[checked(moListView.oCols.lCount + 1)]);
			malAlign = (wfEnumAligns[])Utils.CopyArray(malAlign, new wfEnumAligns[checked(moListView.oCols.lCount + 1)]);
			masColors = (string[])Utils.CopyArray(masColors, new string[checked(moListView.oCols.lCount + 1)]);
			masBGColors = (string[])Utils.CopyArray(masBGColors, new string[checked(moListView.oCols.lCount + 1)]);
			malColTypes = (wfEnumAspListViewColTypes[])Utils.CopyArray(malColTypes, new wfEnumAspListViewColTypes[checked(moListView.oCols.lCount + 1)]);
			mabDisabled = (bool[])Utils.CopyArray(mabDisabled, new bool[checked(moListView.oCols.lCount + 1)]);
			masComboSrc = (string[])Utils.CopyArray(masComboSrc, new string[checked(moListView.oCols.lCount + 1)]);
			masComboData = (string[])Utils.CopyArray(masComboData, new string[checked(moListView.oCols.lCount + 1)]);
			masContextMenuName = (string[])Utils.CopyArray(masContextMenuName, new string[checked(moListView.oCols.lCount + 1)]);
			mabEntityContextMenu = (bool[])Utils.CopyArray(mabEntityContextMenu, new bool[checked(moListView.oCols.lCount + 1)]);
			mabBold = (bool[])Utils.CopyArray(mabBold, new bool[checked(moListView.oCols.lCount + 1)]);
			mabItalic = (bool[])Utils.CopyArray(mabItalic, new bool[checked(moListView.oCols.lCount + 1)]);
			mabUnderline = (bool[])Utils.CopyArray(mabUnderline, new bool[checked(moListView.oCols.lCount + 1)]);
			masTooltips = (string[])Utils.CopyArray(masTooltips, new string[checked(moListView.oCols.lCount + 1)]);
			masTranslatedTooltips = (string[])Utils.CopyArray(masTranslatedTooltips, new string[checked(moListView.oCols.lCount + 1)]);
			masEntity = (string[])Utils.CopyArray(masEntity, new string[checked(moListView.oCols.lCount + 1)]);
			masAddClause = (string[])Utils.CopyArray(masAddClause, new string[checked(moListView.oCols.lCount + 1)]);
			masLinkCol = (string[])Utils.CopyArray(masLinkCol, new string[checked(moListView.oCols.lCount + 1)]);
			masUserFilter = (string[])Utils.CopyArray(masUserFilter, new string[checked(moListView.oCols.lCount + 1)]);
			masFontSize = (string[])Utils.CopyArray(masFontSize, new string[checked(moListView.oCols.lCount + 1)]);
			masPaddingTop = (string[])Utils.CopyArray(masPaddingTop, new string[checked(moListView.oCols.lCount + 1)]);
			masPaddingBottom = (string[])Utils.CopyArray(masPaddingBottom, new string[checked(moListView.oCols.lCount + 1)]);
			masPaddingLeft = (string[])Utils.CopyArray(masPaddingLeft, new string[checked(moListView.oCols.lCount + 1)]);
			masPaddingRight = (string[])Utils.CopyArray(masPaddingRight, new string[checked(moListView.oCols.lCount + 1)]);
			masFormat = (string[])Utils.CopyArray(masFormat, new string[checked(moListView.oCols.lCount + 1)]);
			mabTabStop = (bool[])Utils.CopyArray(mabTabStop, new bool[checked(moListView.oCols.lCount + 1)]);
			masStepValue = (string[])Utils.CopyArray(masStepValue, new string[checked(moListView.oCols.lCount + 1)]);
			masAddStyle = (string[])Utils.CopyArray(masAddStyle, new string[checked(moListView.oCols.lCount + 1)]);
			masAddTDStyle = (string[])Utils.CopyArray(masAddTDStyle, new string[checked(moListView.oCols.lCount + 1)]);
			malEntityDescType = (int[])Utils.CopyArray(malEntityDescType, new int[checked(moListView.oCols.lCount + 1)]);
			int lCount = moListView.oCols.lCount;
			// If the column count has shrunk, the old length is already past `lCount` and these
			// loops do nothing.
			for (int i = num; i <= lCount; i = checked(i + 1))
			{
				malAlign[i] = wfEnumAligns.wfAlignEmpty;
			}

			int lCount2 = moListView.oCols.lCount;
			for (int j = num2; j <= lCount2; j = checked(j + 1))
			{
				malColTypes[j] = wfEnumAspListViewColTypes.wfColTypeDefault;
			}

			int lCount3 = moListView.oCols.lCount;
			for (int k = num3; k <= lCount3; k = checked(k + 1))
			{
				mabTabStop[k] = true;
			}
		}
	}
}
