/*
 * Builds the HTML markup for a clickable button and returns it as a string. The public
 * gsWriteButton passes the caption and control name to msGetControl with the fixed style suffix
 * "Normal". msGetControl nests four single-cell tables around a focusable DIV that holds the
 * caption. Every element id is derived from the control name, so client-side script can address
 * each layer of the button.
 */
using System;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;


namespace dorrador.FrontendSystem.AspTools
{
    /// <summary>
    /// HTMLButton
    /// 
    /// Erzeugt den HTML-Code für einen Button mit allen JavaScripts für die Animation usw.
    /// </summary>
    public class ASPButton
    {
        public ASPButton()
        {

        }

        /// <summary>
        /// gsWriteButton
        /// 
        /// liest den HTML-Code für einen Button und liefert ihn als String zurück
        /// </summary>
        public static string gsWriteButton(ClientInfo oClientInfo, string sHTMLValue, string sControlName)
        {
            // The suffix "Normal" is appended to each layer's CSS class, so a button named "btnOk"
            // gets classes such as clsButtonMainNormal and clsButtonMargin1Normal.
            return msGetControl(sHTMLValue, sControlName, "Normal");
        }
    
        /// <summary>
        /// Each nesting level opens a table, row and cell. Its cell gets id and name sControlName
        /// plus Main, Margin1, Margin2 or Margin3, for example btnOkMain through btnOkMargin3.
        /// </summary>
        private static string msGetControl(string sHTMLValue, string sControlName, string sClassExtension)
        {
            string s = "<TABLE height=\"17px\" width=\"30px\"  border=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\">" + StringFunctions.vbCrLf();
            s += "<TR>" + StringFunctions.vbCrLf();
            s += "<TD width=\"100%\" id=\"" + sControlName + "Main\" name=\"" + sControlName + "Main\" class=\"clsButtonMain" + sClassExtension + "\">" + StringFunctions.vbCrLf();
            s += "<TABLE  width=\"100%\" border=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\">" + StringFunctions.vbCrLf();
            s += "<TR>" + StringFunctions.vbCrLf();
            s += "<TD width=\"100%\" id=\"" + sControlName + "Margin1\" name=\"" + sControlName + "Margin1\" class=\"clsButtonMargin1" + sClassExtension + "\">" + StringFunctions.vbCrLf();
            s += "<TABLE width=\"100%\" border=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\">" + StringFunctions.vbCrLf();
            s += "<TR>" + StringFunctions.vbCrLf();
            s += "<TD width=\"100%\" id=\"" + sControlName + "Margin2\" name=\"" + sControlName + "Margin2\" class=\"clsButtonMargin2" + sClassExtension + "\">" + StringFunctions.vbCrLf();
            s += "<TABLE width=\"100%\" border=\"0\" CELLSPACING=\"0\" CELLPADDING=\"0\">" + StringFunctions.vbCrLf();
            s += "<TR>" + StringFunctions.vbCrLf();
            s += "<TD width=\"100%\" id=\"" + sControlName + "Margin3\" name=\"" + sControlName + "Margin3\"  class=\"clsButtonMargin3" + sClassExtension + "\" >" + StringFunctions.vbCrLf();
            s += "<DIV align=\"CENTER\" " + StringFunctions.vbCrLf();
            // A click calls gButtonClick and then mButtonClick, each with the control name as a
            // single-quoted JavaScript string, so the page must define both functions.
            s += " onclick = \"gButtonClick('" + sControlName + "');mButtonClick('" + sControlName + "');\"" + StringFunctions.vbCrLf();

            s += " onfocus = \"gButtonSetFocus('" + sControlName + "');\"" + StringFunctions.vbCrLf();
            s += " onblur = \"gButtonLostFocus('" + sControlName + "');\"" + StringFunctions.vbCrLf();
            // The tabindex makes the DIV focusable, which lets the onfocus and onblur handlers
            // fire.
            s += " tabindex=\"1\" >" + StringFunctions.vbCrLf();

            // Unlike the cells, the span's class is the bare suffix, for example "Normal".
            // sHTMLValue is inserted unescaped, so it may carry markup.
            s += "<SPAN align=\"CENTER\" id=\"" + sControlName + "Span\" name=\"" + sControlName + "Span\" class=\"" + sClassExtension + "\">" + StringFunctions.vbCrLf();
            s += sHTMLValue + StringFunctions.vbCrLf();
            s += "</SPAN>" + StringFunctions.vbCrLf();
            s += "</DIV>" + StringFunctions.vbCrLf();
            // The closing tags mirror the four opening levels in reverse. Adding or removing a
            // level needs matching TD, TR and TABLE closings here.
            s += "</TD>" + StringFunctions.vbCrLf();
            s += "</TR>" + StringFunctions.vbCrLf();
            s += "</TABLE>" + StringFunctions.vbCrLf();
            s += "</TD>" + StringFunctions.vbCrLf();
            s += "</TR>" + StringFunctions.vbCrLf();
            s += "</TABLE>" + StringFunctions.vbCrLf();
            s += "</TD>" + StringFunctions.vbCrLf();
            s += "</TR>" + StringFunctions.vbCrLf();
            s += "</TABLE>" + StringFunctions.vbCrLf();
            s += "</TD>" + StringFunctions.vbCrLf();
            s += "</TR>" + StringFunctions.vbCrLf();
            s += "</TABLE>" + StringFunctions.vbCrLf();
            return s;
        }

    }
  
}
