/*
 * Carries the fields of an email: sender, recipients including CC and BCC, subject, body text and
 * template name, plus an order ID and a report ID it can refer to.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Email : DataObject
    {
        /// <summary>
        /// BCC, CC and EmailTo are each a single string; this type does not split or check multiple
        /// addresses.
        /// </summary>
        public string BCC { get => mS("BCC"); set => mSet("BCC", value); }
        public string CC { get => mS("CC"); set => mSet("CC", value); }
        public string EmailFrom { get => mS("EmailFrom"); set => mSet("EmailFrom", value); }
        public string EmailSubject { get => mS("EmailSubject"); set => mSet("EmailSubject", value); }
        public string EmailTemplateName { get => mS("EmailTemplateName"); set => mSet("EmailTemplateName", value); }
        public string EmailText { get => mS("EmailText"); set => mSet("EmailText", value); }
        public string EmailTo { get => mS("EmailTo"); set => mSet("EmailTo", value); }
        public int OrderID { get => mL("OrderID"); set => mSet("OrderID", value); }
        public int SmartReportID { get => mL("SmartReportID"); set => mSet("SmartReportID", value); }
    }
}
