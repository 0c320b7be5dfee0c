/*
 * Emits a script call, gAddAttributeToElements, that adds up to three name/value attributes to the
 * elements named after a target element. The target's element name is looked up by id, and an
 * optional suffix is appended to it. The pairs are passed as a JSON object, and the tools script
 * is registered as a header include.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Base
{
    public class HTMLAttribute : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            int lTargetElementID;
            string sAttribute1, sAttribute2, sAttribute3;
            string sAttributeValue1, sAttributeValue2, sAttributeValue3;
            string sTargetElementNameAdd;
            string sTargetElementName;
            Dictionary<string, string> dicAttribute = new Dictionary<string, string>();

            if (!(bReadProps())) return false;

            lTargetElementID = oProps.lProp("TargetElementID", 0);
            sAttribute1 = oProps.sProp("Attribute1", "");
            sAttributeValue1 = oProps.sProp("AttributeValue1", "");
            sAttribute2 = oProps.sProp("Attribute2", "");
            sAttributeValue2 = oProps.sProp("AttributeValue2", "");
            sAttribute3 = oProps.sProp("Attribute3", "");
            sAttributeValue3 = oProps.sProp("AttributeValue3", "");
            sTargetElementNameAdd = oProps.sProp("TargetElementNameAdd", "");
            // Nothing is written without a target id or without a first attribute name; the second
            // and third pairs are optional.
            if (lTargetElementID == 0 || string.IsNullOrWhiteSpace(sAttribute1)) return true;

            // The element name is fetched with a parameterized query from the cache, and
            // TargetElementNameAdd is appended directly, so "Box" with "_1" gives "Box_1".
            sTargetElementName = DataMethods.gsGetDBValuePQ(this.moPortalInfo.oClientInfo, 
                                    "ElementName", 
                                    "tdWPElements", 
                                    "ElementID=@ElementID",
                                    new QueryParams("ElementID", lTargetElementID), "", 
                                    PublicEnums.wfEnumDataSources.wfDataSourceCache) + sTargetElementNameAdd;
            if (!string.IsNullOrWhiteSpace(sAttribute1))
            {
                // The names must differ from each other, because Dictionary.Add throws when a key
                // is added twice.
                dicAttribute.Add(sAttribute1, sAttributeValue1);
            }
            if (!string.IsNullOrWhiteSpace(sAttribute2))
            {
                dicAttribute.Add(sAttribute2, sAttributeValue2);
            }
            if (!string.IsNullOrWhiteSpace(sAttribute3))
            {
                dicAttribute.Add(sAttribute3, sAttributeValue3);
            }

            if(dicAttribute.Count==0) return true;

            osHTML.bAppend("<script type=\"text/javascript\">");
            // The JSON text is placed inside single quotes in the script call.
            osHTML.bAppend("gAddAttributeToElements('" + sTargetElementName + "','" + DataTypeFunctions.gsGetJSONString(dicAttribute) + "');");
            osHTML.bAppend("</script>");

            moPortalInfo.gbAddHeaderScriptInclude("/web/wfWebPortalTools.js");

            return true;
        }
    }
}
