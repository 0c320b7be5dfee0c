/*
 * Draws the element's child elements between an OpenTag and a CloseTag taken from the properties.
 * When ResolvePlaceholder is set, $Field$ markers in the tags are replaced with values taken from
 * the current form record in the session cache, or from the current dynamic values if there is no
 * record.
 */
using System;
using System.Data.Sql;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	public class HTMLSurround : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
            string sOpenTag;
            string sCloseTag;
			bool bResolvePlaceholder;

			if(!(bReadProps())) return false;

			sOpenTag = oProps.sProp("OpenTag","");
			sCloseTag = oProps.sProp("CloseTag","");
			bResolvePlaceholder = oProps.bProp("ResolvePlaceholder",false);
			if(bResolvePlaceholder)
			{
				// Resolution is attempted only for tags containing "$".
				if(sOpenTag.Contains("$"))
					mResolvePlaceholders(ref sOpenTag);
				if(sCloseTag.Contains("$"))
					mResolvePlaceholders(ref sCloseTag);
			}

			if(!string.IsNullOrEmpty(sOpenTag)) osHTML.bAppend(sOpenTag);

			// Children are drawn between the tags even when one or both tags are empty.
			this.bDrawChildElements(osHTML);

			if(!string.IsNullOrEmpty(sCloseTag)) osHTML.bAppend(sCloseTag);
			return true;
		}

	
		/// <summary>
		/// Scans sText in place for pairs of $ characters and replaces each marker with its field
		/// value. An unpaired trailing $ ends the scan. Nothing changes when the session has
		/// neither a record nor dynamic values.
		/// </summary>
		private void mResolvePlaceholders(ref string sText)
		{
			int i = sText.IndexOf("$");
			int j = 0;
			string sPlaceholder = string.Empty;
			string sField = string.Empty;
			string sPlaceholderValue = string.Empty;
			// The form record takes precedence; the dynamic values are read only when no record is
			// cached.
			Recordset oRecord = (Recordset)this.moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentRecord", null);
			DynamicObject oDynValues = null;

            if (oRecord == null)
            {
                oDynValues = (DynamicObject)this.moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues", null);
            }

            if (oRecord != null || oDynValues!= null)
			{
				while(i>-1)
				{
					j = sText.IndexOf("$", i+1);
					if( j==-1)
						break;

					sPlaceholder = sText.Substring(i, j-i+1);
					sField = sPlaceholder.Substring(1,sPlaceholder.Length-2);
					sPlaceholderValue = "";
                	try
					{
						// A missing field or a failed read leaves the value empty, so the marker
						// is removed rather than kept.
						sPlaceholderValue = (oRecord != null ? oRecord[sField].sValue : oDynValues.sProp(sField, ""));
					}
					catch(Exception)
					{
					}

					// Replace substitutes every occurrence of the same marker at once.
					sText = sText.Replace(sPlaceholder, sPlaceholderValue);

					// j is shifted by the change in length, so the search continues after the
					// inserted value; for "a$X$b" with X="ab", i=1 and j=3, the text becomes
					// "aabb" and j=2, so the search starts at 3.
					j = j + sPlaceholderValue.Length - sPlaceholder.Length;
					i = sText.IndexOf("$", j+1);
				}
			}
		}
	}

}
