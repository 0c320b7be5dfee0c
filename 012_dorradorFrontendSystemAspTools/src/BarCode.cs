/*
 * Turns text into barcode module strings and draws them as bitmaps. gsCode39 and gsCodeEAN13 each
 * return a string in which every character is one module, '1' for black and '0' for white, or an
 * empty string when the input cannot be encoded. goDisplayBarcode calls one of the two encoders
 * and paints each module as a rectangle of fixed pixel width on a new Bitmap. Nothing is shared
 * between calls.
 */
using System;
using System.Web;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System.IO;
using dorrador.Sys.Main;
using System.Drawing;
using Microsoft.VisualBasic.CompilerServices;


namespace dorrador.FrontendSystem.AspTools
{
	public class BarCode
	{

		public BarCode()
		{

		}
		/// <summary>
		/// Looks up each input character in the element table, keeps a running sum of the table
		/// indices for the optional check character, wraps the result in start/stop patterns and
		/// widens the elements into modules; returns "" as soon as an unsupported character is met.
		/// </summary>
		public static string gsCode39(string sDataToEncode, bool bAddCheckDigit)
		{
			//Code 39 supports the digits 0-9, the 26 upper case letters
			//and the special characters - . space $ / + %.
			//Each character is encoded with nine elements (five bars and four spaces),
			//three of them wide and six narrow.
			//
			// 0 = narrow element
			// 1 = wide element

			string[] s_code3of9 = new string[44];  //maps the conversion from the characters into the elements
			string s_buffer;						//one character of the input
			int l_checkTotal = 0;					//sum of the character values for the check digit
			int l_code3of9;							//the position of the current character in the s_code3of9 table
			string s_codeList = "";					//the elements of all characters
			string s_barChar;						//the nine elements of one character
			int l_Found;
			int l_element;
			string s_starCharacter = "010010100";	//start and stop character
			string s_gap = "0";						//narrow space between two characters
			string printString = "";

			s_code3of9[0]= "000110100";
			s_code3of9[1]= "100100001";
			s_code3of9[2]= "001100001";
			s_code3of9[3]= "101100000";
			s_code3of9[4]= "000110001";
			s_code3of9[5]= "100110000";
			s_code3of9[6]= "001110000";
			s_code3of9[7]= "000100101";
			s_code3of9[8]= "100100100";
			s_code3of9[9]= "001100100";
			s_code3of9[10]= "100001001";
			s_code3of9[11]= "001001001";
			s_code3of9[12]= "101001000";
			s_code3of9[13]= "000011001";
			s_code3of9[14]= "100011000";
			s_code3of9[15]= "001011000";
			s_code3of9[16]= "000001101";
			s_code3of9[17]= "100001100";
			s_code3of9[18]= "001001100";
			s_code3of9[19]= "000011100";
			s_code3of9[20]= "100000011";
			s_code3of9[21]= "001000011";
			s_code3of9[22]= "101000010";
			s_code3of9[23]= "000010011";
			s_code3of9[24]= "100010010";
			s_code3of9[25]= "001010010";
			s_code3of9[26]= "000000111";
			s_code3of9[27]= "100000110";
			s_code3of9[28]= "001000110";
			s_code3of9[29]= "000010110";
			s_code3of9[30]= "110000001";
			s_code3of9[31]= "011000001";
			s_code3of9[32]= "111000000";
			s_code3of9[33]= "010010001";
			s_code3of9[34]= "110010000";
			s_code3of9[35]= "011010000";
			s_code3of9[36]= "010000101";
			s_code3of9[37]= "110000100";
			s_code3of9[38]= "011000100";
			s_code3of9[39]= "010101000";
			s_code3of9[40]= "010100010";
			s_code3of9[41]= "010001010";
			s_code3of9[42]= "000101010";

			// Space becomes "_" so that it reaches the "_" case and index 38; stars are removed so
			// the only stars are the added start/stop patterns; upper-casing puts letters into the
			// range the default branch accepts.
			sDataToEncode = StringFunctions.Replace(sDataToEncode, " ", "_", true); //code39 blank translated in accordance
			sDataToEncode = StringFunctions.Replace(sDataToEncode, "*", "", true); //remove stars used to signal barcode start and end
			sDataToEncode = StringFunctions.UCase(sDataToEncode); //lowercase not accepted

			for (l_Found = 0; l_Found <= sDataToEncode.Length - 1; l_Found++)
			{
				s_buffer = sDataToEncode[l_Found].ToString();
				switch (s_buffer)
				{
					case "-":
						l_code3of9 = 36;
						break;
					case ".":
						l_code3of9 = 37;
						break;
					case "_":
						l_code3of9 = 38;
						break;
					case "$":
						l_code3of9 = 39;
						break;
					case "/":
						l_code3of9 = 40;
						break;
					case "+":
						l_code3of9 = 41;
						break;
					case "%":
						l_code3of9 = 42;
						break;
					default:
						// A single-character digit is used as its own table index, so "7" selects
						// entry 7.
						if (DataTypeFunctions.IsNumeric(s_buffer))
						{
							l_code3of9 = Conversions.ToInteger(s_buffer);
						}
						else
						{
							// Upper-case letters map to indices 10 to 35 through their character
							// code, for example 'A' (65) gives 10 and 'Z' (90) gives 35; anything
							// else falls outside that range and rejects the whole input.
							l_code3of9 = (int)StringFunctions.Asc(s_buffer) - 55;
							if (l_code3of9 < 10 || l_code3of9 > 35)
							{
								//we have an illegal one
								return "";
							}
						}
						break;
				}
				// The check sum adds table indices rather than character codes, so "AB" adds 10 +
				// 11 = 21.
				l_checkTotal = l_checkTotal + l_code3of9;
				s_codeList = s_codeList + s_code3of9[l_code3of9];
			}
			// The remainder picks the check character's own table entry, so a sum of 21 appends
			// entry 21 and a sum of 50 appends entry 7.
			l_checkTotal %= 43;
			if (bAddCheckDigit) s_codeList = s_codeList + s_code3of9[l_checkTotal];
			s_codeList = s_starCharacter + s_codeList + s_starCharacter; //The ends are filled with legal code 39 end-characters

			//convert narrow and wide elements into bars (1) and spaces (0)
			for (l_Found = 0; l_Found <= s_codeList.Length - 1; l_Found += 9)
			{
				// Mid is 1-based, hence the +1; each step takes exactly one nine-element character
				// from the list.
				s_barChar = StringFunctions.Mid(s_codeList, l_Found + 1, 9);
				for (l_element = 0; l_element <= 8; l_element++)
				{
					// Elements at even positions (0, 2, 4, 6, 8) are bars and odd positions are
					// spaces; a wide element becomes three modules and a narrow one a single
					// module.
					if ((l_element & 1) == 1)
					{
						//space
						printString += BasicFunctions.IIf(s_barChar[l_element].ToString() == "1", "000", "0");
					}
					else
					{
						//bar
						printString += BasicFunctions.IIf(s_barChar[l_element].ToString() == "1", "111", "1");
					}
				}
				// A one-module white gap follows every character, the closing stop pattern
				// included, so the string always ends in '0'.
				printString += s_gap;
			}
			return printString;
		}

		/// <summary>
		/// Builds the module string for a 13-digit code from guard patterns and three seven-module
		/// digit tables, computing the check digit first when asked or when fewer than 13
		/// characters are given; any exception while indexing or converting ends in "".
		/// </summary>
		public static string gsCodeEAN13(string sDataToEncode, bool bAddCheckDigit)
		{
			string gsCodeEAN13;
			// http://en.wikipedia.org/wiki/File:EAN-Coding.svg
			string[] sLeft = new string[10];
			string[] sRight = new string[10];
			string[] sStart = new string[10];
			int i;
			int lX = 0;
			int lEAN13CheckChar = 0;
			FastString sBarCode;
			sLeft[0] = "0001101";
			sRight[0] = "0100111";
			sStart[0] = "1110010";
			sLeft[1] = "0011001";
			sRight[1] = "0110011";
			sStart[1] = "1100110";
			sLeft[2] = "0010011";
			sRight[2] = "0011011";
			sStart[2] = "1101100";
			sLeft[3] = "0111101";
			sRight[3] = "0100001";
			sStart[3] = "1000010";
			sLeft[4] = "0100011";
			sRight[4] = "0011101";
			sStart[4] = "1011100";
			sLeft[5] = "0110001";
			sRight[5] = "0111001";
			sStart[5] = "1001110";
			sLeft[6] = "0101111";
			sRight[6] = "0000101";
			sStart[6] = "1010000";
			sLeft[7] = "0111011";
			sRight[7] = "0010001";
			sStart[7] = "1000100";
			sLeft[8] = "0110111";
			sRight[8] = "0001001";
			sStart[8] = "1001000";
			sLeft[9] = "0001011";
			sRight[9] = "0010111";
			sStart[9] = "1110100";
			// A short input always gets a check digit computed, whatever the caller passed.
			if (StringFunctions.Len(sDataToEncode) < 13) bAddCheckDigit = true;
			if (bAddCheckDigit)
			{
				int lOddTotal = 0;
				int lEvenTotal = 0;
				int lPos = 11;
				try
				{
					// Walks positions 11 down to 0; odd loop steps hit positions 11, 9, …, 1 and
					// are weighted 3, even steps hit 10, 8, …, 0 and are weighted 1; an input
					// shorter than 12 characters fails at position 11 and the catch returns "".
					for (i = 1; i <= 12; i++)
					{
						lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[lPos]));
						if (i % 2 == 0)
						{
							lOddTotal += lX;
						}
						else
						{
							lEvenTotal += lX;
						}
						lPos -= 1;
					}
					int lTotal = lOddTotal + (3 * lEvenTotal);
					// Example "123456789012": weight-1 digits 1+3+5+7+9+1 = 26, weight-3 digits
					// 2+4+6+8+0+2 = 22 → 66, total 92, check (10 − 2) % 10 = 8.
					lEAN13CheckChar = (10 - (lTotal % 10)) % 10;
					// Only a 12-character input is extended; with 13 characters the computed value
					// is discarded and position 12 is used as given.
					if (StringFunctions.Len(sDataToEncode) == 12) sDataToEncode += Conversions.ToString(lEAN13CheckChar);
				}
				catch (System.Exception excep)
				{
					return "";
				}
			}
			sBarCode = new FastString();
			try
			{
				sBarCode.bAppend("101");
				// The first digit is not drawn itself; it only chooses, per position 1 to 6,
				// between the sLeft and sRight tables. A non-digit here matches no case, so no
				// left-half digits are appended.
				switch (sDataToEncode[0])
				{
					case '0':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							sBarCode.bAppend(sLeft[lX]);
						}
						break;
					case '1':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 2) | (i == 4))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '2':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 2) | (i == 5))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '3':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 2) | (i == 6))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '4':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 3) | (i == 4))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '5':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 4) | (i == 5))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '6':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 5) | (i == 6))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '7':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 3) | (i == 5))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '8':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 3) | (i == 6))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
					case '9':
						for (i = 1; i <= 6; i++)
						{
							lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
							if ((i == 1) | (i == 4) | (i == 6))
							{
								sBarCode.bAppend(sLeft[lX]);
							}
							else
							{
								sBarCode.bAppend(sRight[lX]);
							}
						}
						break;
				}
				// The centre pattern separates the left half (positions 1 to 6) from the right
				// half (positions 7 to 12).
				sBarCode.bAppend("01010");
				// The right half always uses the sStart table; characters past position 12 are
				// never read.
				for (i = 7; i <= 12; i++)
				{
					lX = DataTypeFunctions.glCInt(Conversions.ToString(sDataToEncode[i]));
					sBarCode.bAppend(sStart[lX]);
				}
				// The result is 3 + 6×7 + 5 + 6×7 + 3 = 95 modules long, the figure
				// goDisplayBarcode divides the width by.
				sBarCode.bAppend("101");
			}
			catch (System.Exception excep)
			{
				return "";
			}
			gsCodeEAN13 = sBarCode.sString;
			return gsCodeEAN13;
		}
		/// <summary>
		/// Shortcut that always draws Code 39.
		/// </summary>
		public static Bitmap goDisplayBarcode(string sCode39, bool bCheckDigit, int lBarWidth, int lHeight)
		{
			return goDisplayBarcode(sCode39, bCheckDigit, lBarWidth, lHeight, wfEnumBarCodeTypes.wfEnumBarCode39);
		}
		/// <summary>
		/// For Code 39, lBarWidth is the pixel width of one module; for EAN-13 it is the total
		/// image width, from which the module width is derived. The returned Bitmap belongs to the
		/// caller.
		/// </summary>
		public static Bitmap goDisplayBarcode(string sCode, bool bCheckDigit, int lBarWidth, int lHeight, wfEnumBarCodeTypes lBarcodeType)
		{
			int lWidth = lBarWidth;
			string sBarCode = "";
			Bitmap oBitmap = null;


			switch (lBarcodeType)
			{
				case wfEnumBarCodeTypes.wfEnumBarCode39:
					sBarCode = gsCode39(sCode, bCheckDigit);
					// The image is exactly as wide as the modules, for example 16 modules at 3
					// pixels give 48 pixels.
					oBitmap = new Bitmap(lBarWidth * sBarCode.Length, lHeight);
					break;
				case wfEnumBarCodeTypes.wfEnumBarCodeEAN13:
					sBarCode = gsCodeEAN13(sCode, bCheckDigit);
					// Integer module width over the 95 EAN modules, for example 200 pixels give 2
					// with 10 pixels left over; any width below 95 gives 0 and the bars are drawn
					// with no width.
					lBarWidth = (int)Math.Floor(lWidth / ((double)95));
					oBitmap = new Bitmap(lWidth, lHeight);
					break;
			}

			int z = 0;
			int i;
			Graphics oGfx = System.Drawing.Graphics.FromImage(oBitmap);
			System.Drawing.SolidBrush myWhiteBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
			System.Drawing.SolidBrush myBlackBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
			int lBarHeight;
			switch (lBarcodeType)
			{
				// The white fill covers the leftover pixels to the right of the 95 modules, which
				// the loop never paints.
				case wfEnumBarCodeTypes.wfEnumBarCodeEAN13:
					//Quiet Zone
					oGfx.FillRectangle(myWhiteBrush, 0, 0, lWidth, lHeight);
					break;
			}
			for (i = 0; i <= sBarCode.Length - 1; i++)
			{
				z = DataTypeFunctions.glCInt(sBarCode[i].ToString());
				// Bars stop one pixel short of the image height.
				lBarHeight = lHeight - 1;
				if (lBarcodeType == wfEnumBarCodeTypes.wfEnumBarCodeEAN13)
				{
					// Modules 0–2, 46–48 and 92–94 keep full height; all others are cut by 10
					// pixels (not below 0), which leaves a white strip under the digits.
					if (!(i <= 2 || (i >= 46 && i <= 48) || (i >= 92 && i <= 94)))
					{
						lBarHeight -= 10;
						if (lBarHeight < 0) lBarHeight = 0;
					}
				}
				if (z == 1)
				{
					oGfx.FillRectangle(myBlackBrush, i * lBarWidth, 0, lBarWidth, lBarHeight);
				}
				else
				{
					oGfx.FillRectangle(myWhiteBrush, i * lBarWidth, 0, lBarWidth, lBarHeight);
				}
			}
			// The Graphics object and both brushes are released here; only the bitmap outlives the
			// call.
			oGfx.Dispose();
			myBlackBrush.Dispose();
			myWhiteBrush.Dispose();
			return oBitmap;
		}
	}
}
