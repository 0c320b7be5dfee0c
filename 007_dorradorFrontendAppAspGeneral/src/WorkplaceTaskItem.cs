/*
 * Plain data holder for one workplace task entry, made up of public fields with no behaviour.
 */
using dorrador.FrontendApp.AspGeneral;
using Google.Authenticator;

namespace dorrador.FrontendApp.AspGeneral
{
    public class WorkplaceTaskItem
    {
        public string sID;
        public string sText;
        public int lNumber;
        public string sImg;
        public string sLink;
        public int lWindowMode;
        public bool bHighlight;
    }
}
