using System;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;

using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Sys
{
    /**
	<summary>This class is used be the CMS to display a ConditionField element on the website. It draws its child elements only if the configured conditions are fulfilled. (see dorrador.FrontendApp.WebPortal.Base.WPElement for more details)
    
    Properties for  this Class
    @Condition              integer     //ID of the condition to check in displays this element. If ZERO or not set it is always fulfilled
    @Reverse                boolean/int //If set to one the result of the condition check is reversed
    @ConditionsMultiFilter  string      //ID's of conditions to check in displays this element. Used instead of Condition if set. Seperate conditions by semicolon
    @OrComparison           boolean/int //If set to one than the conditions are checked as OR condition and not as AND condition
	</summary>
	<example></example>
	<revision version="1.0">Created.</revision>
	<returns cls="" type="">-</returns>
	**/
    public class ConditionField : WPElement
    {
        override public bool bDraw(FastString osHTML)
        {
            int lCondition;
            bool bToShow = false;

            if (!bReadProps()) { return false; }

            bool bReverse = oProps.bProp("Reverse"); //if set then show opposite
            string sCondition = oProps.sProp("ConditionsMultiFilter");
            bool bOrComp = oProps.bProp("OrComparison");

            if (sCondition.Length == 0)
            {
                lCondition = oProps.lProp("Condition");
                if (lCondition == 0) bToShow = true;
                else bToShow = Toolfunctions.gbCheckShowCondition(moPortalInfo, lCondition, this.lElementID);
            }
            else
            {
                foreach (string sCond in sCondition.Split(new char[] { ';' }))
                {
                    bToShow = Toolfunctions.gbCheckShowCondition(moPortalInfo, DataTypeFunctions.glCInt(sCond), this.lElementID);
                    if (bOrComp)
                    {
                        if (bToShow)
                        {
                            break;
                        }
                    }
                    else
                    {
                        if (!bToShow)
                        {
                            break;
                        }
                    }
                }
            }
            
            if (bReverse) bToShow = !bToShow;

            if (bToShow)
            {
                base.bDrawChildElements(osHTML);
            }

            return true;
        }
    }
}
