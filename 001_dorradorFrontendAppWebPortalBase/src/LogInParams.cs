/*
 * Holds login settings as plain public fields with no validation or initializers, so every flag
 * starts false and every count zero until set.
 */
using System.Web.UI.WebControls;
using System.Web;
using System.Web.UI;

namespace dorrador.FrontendApp.WebPortal.Base
{
    public class LogInParams
    {
        public bool bUserLogin;
        public bool bAcceptUserName;
        public bool bAcceptEMail;
        public bool bAcceptNumber;
        public bool bCheckMaxLogins;
        public int lNrMaxLoginTries;
        public int lCheckMaxLoginsTimeSpan;
        public int lMaxLoginsLockDuration;
    }


}
