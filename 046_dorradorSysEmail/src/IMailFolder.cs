using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using Rebex.Mail;

namespace dorrador.Sys.Email
{
    /// <summary>
    /// Interface für empfangene Mails
    /// </summary>
    public interface IMailFolder
    {
        /// <summary>
        /// Liest eine neue Mail vom Server
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oFolderInfo"></param>
        /// <param name="bDelete">Mail auf dem Server löschen</param>
        /// <returns></returns>
        bool gbGetMail(ClientInfo oClientInfo, DynamicObject oFolderInfo, bool bDelete);

        /// <summary>
        /// Liest eine neue Mail vom Server
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oFolderInfo"></param>
        /// <param name="bDelete">Mail auf dem Server löschen</param>
        /// <param name="bDeleteExistingMails">Existierende Mails werden gelöscht</param>
        /// <returns></returns>
        bool gbGetMail(ClientInfo oClientInfo, DynamicObject oFolderInfo, bool bDelete, bool bDeleteExistingMails);
    }

    /// <summary>
    /// Interface für Mail per EWS
    /// </summary>
    public interface IMailFolderEws
    {
        /// <summary>
        /// Versendet eine Mail
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lFolderID"></param>
        /// <param name="oMailMessage"></param>
        /// <returns></returns>
        bool gbSendMessage(ClientInfo oClientInfo, int lFolderID, MailMessage oMailMessage);

        bool gbSendMessageAsync(ClientInfo oClientInfo, int lFolderID, MailMessage oMailMessage);

        /// <summary>
        /// Versendet eine Mail
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lFolderID"></param>
        /// <param name="oParams"></param>
        /// <returns></returns>
        bool gbSendMessage(ClientInfo oClientInfo, int lFolderID, DynamicObject oParams);
    }

    /// <summary>
    /// Interface für Mail per Imap
    /// </summary>
    public interface IMailFolderImap
    {
        /// <summary>
        /// The overloads add bDeleteExistingMails and then bTimerService, and an implementation has
        /// to provide all three.
        /// </summary>
        bool gbSyncFolderMails(ClientInfo oClientInfo, int lFolderID, bool bDelete);
        bool gbSyncFolderMails(ClientInfo oClientInfo, int lFolderID, bool bDelete, bool bDeleteExistingMails);
        bool gbSyncFolderMails(ClientInfo oClientInfo, int lFolderID, bool bDelete, bool bDeleteExistingMails, bool bTimerService);
        bool gbStartRefreshFolderStructure(ClientInfo oClientInfo, int lFolderID, DynamicObject oParams);
        bool gbRefreshFolderStructure(ClientInfo oClientInfo, int lFolderID, DynamicObject oParams);
        bool gbInsertFolder(ClientInfo oClientInfo, int lBaseFolderID, int lInsertFolderID, int lInsertMode, DynamicObject oParams);
        bool gbDeleteFolder(ClientInfo oClientInfo, int lFolderID, DynamicObject oParams);
        bool gbFolderExists(ClientInfo oClientInfo, int lBaseFolderID, string sFolderName);
        bool gbRenameFolder(ClientInfo oClientInfo, int lFolderID, string sNewFolderName, DynamicObject oParams);
        bool gbDeleteMails(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams);
        bool gbStartDeleteMails(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams);
        bool gbDeleteMail(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams);
        bool gbStartDeleteMail(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams);
        bool gbMoveMails(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, string sMailIDs, DynamicObject oParams);
        bool gbStartMoveMails(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, string sMailIDs, DynamicObject oParams);
        bool gbMoveMail(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, int lMailID, DynamicObject oParams);
        bool gbStartMoveMail(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, int lMailID, DynamicObject oParams);
        bool gbUploadMail(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams);
        bool gbStartUploadMail(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams);
        bool gbStartUploadMails(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams);
        bool gbUploadMails(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams);
        bool gbTryUploadMailAsync(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams);
        bool gbUploadMailFlags(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams);
        
        /// <summary>
        /// Returns a list of sub folders
        /// </summary>
        /// <param name="lBaseFolderID">-1: all root folders; otherwise the base folder to start with</param>
        /// <param name="sFolderName">Name of the folder to be evaluated</param>
        /// <returns>List of the sub folders</returns>
        System.Collections.Generic.List<string> goGetImapSubFolders(ClientInfo oClientInfo, int lBaseFolderID, string sFolderName);

        bool gbReloadMail(ClientInfo oClientInfo, DynamicObject oParams);
    }

    /// <summary>
    /// Format des Mail-Body
    /// </summary>
    public enum wfEnumBodyFormat
    {
        /// <summary>
        /// There are no explicit values, so HTML is 0 and Text is 1. Reordering changes what a
        /// stored or passed number means.
        /// </summary>
        HTML,
        Text,
    }

    /// <summary>
    /// Members are numbered by position from 0 (From) to 5 (ReplyTo). New members belong at the end
    /// so existing numbers stay.
    /// </summary>
    public enum wfEnumMailAddressTyes
    {
        wfMailAddressTyesFrom,
        wfMailAddressTyesTo,
        wfMailAddressTyesCC,
        wfMailAddressTyesBCC,
        wfMailAddressTyesNotify,
        wfMailAddressTyesReplyTo
    }

    /// <summary>
    /// Kodierung des Mail-Body
    /// </summary>
    public enum wfEnumEncoding
    {
        /// <summary>
        /// wfMail is -1, below wfDefault = 0. The values are explicit so they stay fixed when
        /// members are added.
        /// </summary>
        wfMail = -1,
        wfDefault = 0,
        wfUTF8 = 1,
        wfUTF7 = 2
    }

    /// <summary>
    /// MailFolder is 0 and the others follow by position, so reordering changes their numbers.
    /// </summary>
    public enum wfEnumMailPermission
    {
        MailFolder = 0,
        MailPublic,
        MailPrivate,
        MailDetail
    }

    /// <summary>
    /// Low is 0 and High is 2, the reverse of wfPriority in VCalendarHelper.
    /// </summary>
    public enum wfEnumImportance

    {
        Low,
        Normal,
        High
    }
}
