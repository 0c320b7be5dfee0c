/*
 * Holds one mail's state as public fields: its ID, read and answer state, deletion flag and
 * folder, owner, provider and message IDs, and date. Each constructor sets only some fields. The
 * rest keep their defaults: zero IDs, unread, not deleted, null strings, and DateTime.MinValue for
 * the date.
 */
using System;

namespace dorrador.Sys.Email
{
    public class BaseMailData
    {
        public int lMailID = 0;
        public bool bRead = false;
        public int lAnswerState = 0;
        public bool bDeleted = false;
        public int lDeleteFolderID = 0;
        public string sMailOwner;
        public string sMessageProviderID;
        public string sMessageID;
        /// <summary>
        /// DateTime.MinValue means no date is known, the same sentinel gdtGetMailDate replaces with
        /// the current time.
        /// </summary>
        public DateTime dtMailDate = DateTime.MinValue;

        public BaseMailData() { }

        public BaseMailData(int lMailID)
        {
            this.lMailID = lMailID;
        }

        public BaseMailData(int lMailID, bool bDeleted)
        {
            this.lMailID = lMailID;
            this.bDeleted = bDeleted;
        }

        public BaseMailData(int lMailID, int lAnswerState, bool bReadState)
        {
            this.lMailID = lMailID;
            this.lAnswerState = lAnswerState;
            this.bRead = bReadState;
        }

        public BaseMailData(int lMailID, int lAnswerState, bool bReadState, string sMailOwner)
        {
            this.lMailID = lMailID;
            this.lAnswerState = lAnswerState;
            this.bRead = bReadState;
            this.sMailOwner = sMailOwner;
        }
    }
}
