/*
 * Pulls carrier error details out of an exception by reflection and picks the message to report.
 * It returns the exception's Detail object or a placeholder, and writes the chosen text back
 * through sCoreMessage.
 */
using System;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class DPDException
    {
        /// <summary>
        /// sCoreMessage keeps its incoming value unless a usable text is found. The steps run in
        /// order, so a plain exception message overrides any Detail text found earlier.
        /// </summary>
        public object DPDErrorObject(ref Exception Exception, ref string sCoreMessage)
        {
            object detailObject = new object();
            bool hasDetail = false;
            // Dinge holen, die mit SOAP-Fetter Exception irgendwie zusammenhängen...
            try
            {
                object tmpObj = Exception.GetType().GetProperty("Detail").GetValue(Exception, null);
                if (tmpObj != null)
                {
                    hasDetail = true;
                    // If Detail lacks errorCode or errorMessage, the exception thrown here skips
                    // the assignment below, so the placeholder is returned.
                    object errorCode = tmpObj.GetType().GetProperty("errorCode").GetValue(tmpObj, null);
                    object errorMessage = tmpObj.GetType().GetProperty("errorMessage").GetValue(tmpObj, null);
                }

                // A null Detail value replaces the placeholder with null.
                detailObject = tmpObj;
            }
            catch (Exception)
            {
                // ignore
            }

            // Eventuell versteckte Infos im Feld i. holen...
            try
            {
                // Only a Detail-bearing exception whose message is empty or exactly "Fault
                // occured" is searched for InnerText.
                if (hasDetail && (Exception.Message.ToString() == ("") || Exception.Message.ToString() == ("Fault occured")))
                {
                    object tmpObj2 = Exception.GetType().GetProperty("Detail").GetValue(Exception, null);
                    if (tmpObj2 != null)
                    {
                        object innerText = tmpObj2.GetType().GetProperty("InnerText").GetValue(tmpObj2, null);
                        if (innerText != null && innerText.ToString().Length > 0)
                        {
                            detailObject = tmpObj2;
                            sCoreMessage = innerText.ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }

            // Wir wollen ja die wichtigere message von der Core haben
            if (Exception.Message.ToString().Length > 0 && !Exception.Message.ToString().Contains("Fault occured"))
            {
                // Wins whenever the message is non-empty and does not contain "Fault occured".
                sCoreMessage = Exception.Message.ToString();
            }

            return detailObject;
        }
    }
}
