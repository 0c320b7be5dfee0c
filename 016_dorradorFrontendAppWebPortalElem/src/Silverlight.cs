/*
 * Embeds a Silverlight plug-in object for element types whose settings live in tdWPElementTypesSL.
 * bDraw loads the element properties, then mbReadSLParams reads this type's source, component,
 * user data and windowless flag into the fields. If no row exists, drawing fails. The markup is a
 * div holding the object, its params, an install link as fallback content, and a hidden iframe.
 */
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.FrontendApp.WebPortal.Base;
namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
	//wfAspWPElementsBase/Silverlight
	//------------------------------------------------------
	public class Silverlight : dorrador.FrontendApp.WebPortal.Base.WPElement
	{
		#region Fields (4) 

		/// <summary>
		/// These fields are filled by mbReadSLParams from one tdWPElementTypesSL row and read by
		/// bDraw; until then they hold the defaults shown.
		/// </summary>
		private string msSource = "";
		private string msComponent = "";
		private string msUserData = "";
		private bool mbIsWindowLess = false;

		#endregion Fields 

		#region Methods (2) 

		// Public Methods (1) 

		public override bool bDraw(FastString osHTML)
		{
			if (!this.bReadProps()) return false;
			// This must run before any markup is written, because the source and init params come
			// from the fields it fills.
			if (!mbReadSLParams()) return false;

			osHTML.bAppend("<div");
			osHTML.bAppend(" id=\"" + this.sElementName + "\"");

			osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			//not for iphone: <object data=\"data:application/x-silverlight-2,\" type=\"application/x-silverlight-2\"
			osHTML.bAppend("<object data=\"data:application/x-silverlight-2,\" type=\"application/x-silverlight-2\" ");
			osHTML.bAppend(" id=\"" + this.sElementName + "SL\"");
			osHTML.bAppend(" width=\"" + "100%" + "\"");
			osHTML.bAppend(" height=\"" + "100%" + "\"");
			osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			// Init params form a comma-joined key=value list such as
			// 'ClientID=7,Component=Grid,UserData=x'. The values are inserted as they are.
			string sInitParams = "ClientID=" + this.moPortalInfo.oClientInfo.sClientID;
			sInitParams += ",Component=" + msComponent;
			sInitParams += ",UserData=" + msUserData;

			// Wenn msSource mit /, ~, . beginnt oder mit Http-Referenz beginnt
			string sFirstChar = StringFunctions.Left(msSource, (int)1);
			string sSource = null;
			// A source starting with '/', '.', '~' or 'http' (in any case) is used as given.
			// Anything else, such as 'App.xap', becomes the web page root plus
			// '/Clientbin/App.xap'.
			if (sFirstChar != "/" &&
				sFirstChar != "." &&
				sFirstChar != "~" &&
				StringFunctions.LCase(StringFunctions.Left(msSource, (int)4)) != "http")
			{
				sSource = this.moPortalInfo.oClientInfo.sWebPageRoot + "/Clientbin/" + msSource;
			}
			else
			{
				sSource = msSource;
			}

			osHTML.bAppend("<param name=\"source\" value=\"" + sSource + "\"/> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			osHTML.bAppend("<param name=\"minRuntimeVersion\" value=\"3.0.40624.0\" /> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			if (mbIsWindowLess) osHTML.bAppend("<param name=\"windowless\" value=\"true\" />  " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			osHTML.bAppend("<param name=\"initparams\" value=\"" + sInitParams + "\" />  " + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			osHTML.bAppend("<a href=\"http://go.microsoft.com/fwlink/?LinkID=149156&v=3.0.40624.0\" style=\"text-decoration:none\"> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			osHTML.bAppend("  <img src=\"http://go.microsoft.com/fwlink/?LinkId=108181\" alt=\"Get Microsoft Silverlight\" style=\"border-style:none\"/> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			osHTML.bAppend("</a> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			osHTML.bAppend("</object> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			// Hidden zero-size iframe whose id is the element name plus 'Frame'.
			osHTML.bAppend("<iframe id=\"" + this.sElementName + "Frame\" style=\"visibility:hidden;height:0px;width:0px;border:0px\"></iframe> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			osHTML.bAppend(" " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
			osHTML.bAppend("</div>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

			return true;
		}
		// Private Methods (1) 

		private bool mbReadSLParams()
		{
			FastRecordset oRes = null;

			// Reads the row for this element type. Columns are read by position, so the order of
			// the field list must match the indexes 0 to 3 below.
			oRes = DataMethods.gfrsGetFastRecordset(this.moPortalInfo.oClientInfo,
										"Source,Component,UserData,IsWindowLess",
										"tdWPElementTypesSL",
										"TypeID=" + this.lElementType.ToString(),
										"",
										""
										);

			// Without a row for the type, this method returns false and so bDraw does too.
			if (oRes.EOF) return false;

			msSource = oRes[0].sValue;
			msComponent = oRes[1].sValue;
			msUserData = oRes[2].sValue;
			mbIsWindowLess = oRes[3].bValue;

			return true;
		}

		#endregion Methods 
	}
}
