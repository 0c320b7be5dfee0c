/*
 * Passes IMAP mail-folder operations (sync, folder structure, delete, move, upload, reload) to a
 * provider object chosen for the folder's type, and builds Rebex MailMessage objects from stored
 * mails. Every folder-based call first resolves a provider through moGetMailProvider. That method
 * reads the folder's MailFolderType from tdMailFolders, looks up BusinessTask and
 * BusinessTaskFullName in tsMailFolderTypes, and creates an instance cast to IMailFolderImap. Most
 * wrappers then call the matching provider method and turn a false result or an exception into an
 * entry in oClientInfo.oErrors, returning a bool. No state is kept between calls, and each call
 * builds a fresh provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
namespace dorrador.Sys.Email
{
    /// <summary>
    /// Static entry points only; the class holds no fields, so callers need no setup or call order
    /// beyond passing a valid ClientInfo and folder ID.
    /// </summary>
    public class ImapTools
    {

        /// <summary>
        /// Shortest overload: existing mails are not deleted and the call is not treated as a
        /// timer-service run; both flags go down as false through the middle overload.
        /// </summary>
        public static bool gbStartSyncFolderMails(ClientInfo oClientInfo, int lFolderID, bool bDelete)
        {
            return gbStartSyncFolderMails(oClientInfo: oClientInfo, lFolderID: lFolderID, bDelete: bDelete, bDeleteExistingMails: false);
        }

        /// <summary>
        /// Middle overload: forwards bDeleteExistingMails and fixes bTimerService to false, ending
        /// in the full overload below.
        /// </summary>
        public static bool gbStartSyncFolderMails(ClientInfo oClientInfo, int lFolderID, bool bDelete, bool bDeleteExistingMails)
        {
            return gbStartSyncFolderMails(oClientInfo: oClientInfo, lFolderID: lFolderID, bDelete: bDelete, bDeleteExistingMails: bDeleteExistingMails, bTimerService: false);
        }

        /// <summary>
        /// Full sync overload that the two shorter ones reach; all five flags pass straight to the
        /// provider's gbSyncFolderMails.
        /// </summary>
        public static bool gbStartSyncFolderMails(ClientInfo oClientInfo, int lFolderID, bool bDelete, bool bDeleteExistingMails, bool bTimerService)
        {
            IMailFolderImap oMailProvider;
            // If the provider cannot be resolved, false comes back without an entry in oErrors;
            // moGetMailProvider only logs a system event.
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // A false result and a thrown exception both end in false, but they leave
                // different error entries: a formatted message here, or the translated exception
                // text in the catch.
                if (!oMailProvider.gbSyncFolderMails(oClientInfo: oClientInfo, lFolderID: lFolderID, bDelete: bDelete, bDeleteExistingMails: bDeleteExistingMails, bTimerService: bTimerService))
                {
                    string sMessage;
                    // The $1$ placeholder is swapped for the folder ID, so folder 42 yields
                    // "...(FolderID:42):". This text goes into oErrors without passing through
                    // Dictionary.gsTranslate.
                    sMessage = "Fehler beim Synchronisieren der E-Mails (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Error code 0 is used together with the full exception text (exc.ToString(),
                // including the stack trace), translated through the dictionary.
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }
        // '''<summary>
        // ''' Stost die Aktion zum Aktualisieren der Ordnerstruktur an.
        // '''</summary>
        // '''<remarks></remarks>
        public static bool gbStartRefreshFolderStructure(ClientInfo oClientInfo, int lFolderID, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            // Same provider lookup as the sync wrapper. A null provider returns false silently
            // here, while the synchronous variant below also records an error.
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // Calls the provider's Start variant, which runs the action given oParams
                // unchanged. Failure reuses the folder-structure sync message with the folder ID
                // filled in.
                if (!oMailProvider.gbStartRefreshFolderStructure(oClientInfo: oClientInfo, lFolderID: lFolderID, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Synchronisieren der Ordnerstruktur (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Aktualisiert die Ordnerstruktur synchron.
        // '''</summary>
        // '''<remarks></remarks>
        public static bool gbRefreshFolderStructure(ClientInfo oClientInfo, int lFolderID, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            // Unlike the Start variant above, a provider that cannot be created is reported to the
            // caller through oErrors, with a translated message.
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "MailProvider kann nicht erzeugt werden."));
                return false;
            }
            try
            {
                if (!oMailProvider.gbRefreshFolderStructure(oClientInfo: oClientInfo, lFolderID: lFolderID, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Synchronisieren der Ordnerstruktur (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // '''Einen Ordner aufgrund des Ablageorts am richtigen Platz im Postfach einfügen.
        // '''</summary>
        // '''<remarks></remarks>
        public static bool gbInsertFolder(ClientInfo oClientInfo, int lBaseFolderID, int lInsertFolderID, int lInsertMode, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            // The provider is chosen by the base folder, not by the folder being inserted, so the
            // base folder's type decides which implementation places it.
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lBaseFolderID);
            if (oMailProvider is null)
                return false;
            // No try/catch here, so exceptions from the provider reach the caller, and a false
            // result adds nothing to oErrors.
            return oMailProvider.gbInsertFolder(oClientInfo: oClientInfo, lBaseFolderID: lBaseFolderID, lInsertFolderID: lInsertFolderID, lInsertMode: lInsertMode, oParams: oParams);
        }

        // '''<summary>
        // ''' Prüft ob der gegebene Ordnername im Postfach unter der übergebenen BaseID existiert.
        // '''</summary>
        // '''<remarks></remarks>
        public static bool gbFolderExists(ClientInfo oClientInfo, int lBaseFolderID, string sFolderName)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lBaseFolderID);
            if (oMailProvider is null)
                return false;
            // Returns the provider's answer directly. Note that false also results when no
            // provider could be resolved, so false does not prove the folder is absent.
            return oMailProvider.gbFolderExists(oClientInfo: oClientInfo, lBaseFolderID: lBaseFolderID, sFolderName: sFolderName);
        }

        /// <summary>
        /// Returns null when no provider can be resolved; otherwise it returns whatever list the
        /// provider yields for sFolderName under the base folder. Exceptions are not caught.
        /// </summary>
        public static List<string> goGetImapSubFolders(ClientInfo oClientInfo, int lBaseFolderID, string sFolderName)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lBaseFolderID);
            if (oMailProvider is null)
                return null;
            return oMailProvider.goGetImapSubFolders(oClientInfo: oClientInfo, lBaseFolderID: lBaseFolderID, sFolderName: sFolderName);
        }

        // '''<summary>
        // ''' Benennt den gegebenen remote Ordner um.
        // '''</summary>
        // '''<remarks></remarks>
        public static bool gbRenameFolder(ClientInfo oClientInfo, int lFolderID, string sNewFolderName)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            // oParams is always passed as null, so callers of this wrapper cannot pass extra
            // options to the provider's rename.
            return oMailProvider.gbRenameFolder(oClientInfo: oClientInfo, lFolderID: lFolderID, sNewFolderName: sNewFolderName, oParams: null);
        }

        // '''<summary>
        // ''' Löscht den gegebenen remote Ordner.
        // '''</summary>
        // '''<remarks></remarks>
        public static bool gbDeleteFolder(ClientInfo oClientInfo, int lFolderID)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            // As with rename, the provider gets null for oParams, and exceptions and a false
            // result pass straight through.
            return oMailProvider.gbDeleteFolder(oClientInfo: oClientInfo, lFolderID: lFolderID, oParams: null);
        }

        // '''<summary>
        // ''' Stost die Aktion zum Löschen der E-Mails an
        // '''</summary>
        // '''<param name="lFolderID"></param>
        // '''<param name="sMailIDs">Durch Semi-Kolons (;) getrennte MailIDs.</param>
        // '''<remarks></remarks>
        public static bool gbStartDeleteMails(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // sMailIDs is handed on unchanged as a semicolon-separated list; splitting it is
                // left to the provider.
                if (!oMailProvider.gbStartDeleteMails(oClientInfo: oClientInfo, lFolderID: lFolderID, sMailIDs: sMailIDs, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Löschen der E-Mails (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Löscht die E-Mail synchron.
        // '''</summary>
        // '''<param name="lFolderID"></param>
        // '''<param name="sMailIDs">Durch Semi-Kolons (;) getrennte MailIDs.</param>
        // '''<remarks></remarks>
        public static bool gbDeleteMails(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // A fresh DynamicObject is needed because the branches below write flags into
                // oParams. When the caller passed one, those flags remain set on the caller's
                // object afterwards.
                if (oParams is null)
                    oParams = new DynamicObject();

                // Haben wir ein Gelöschte Elemente Ordner?
                int lMainFolderID = FolderFunctions.glGetMainFolder(oClientInfo, lFolderID);
                // The trash folder is configured on the mailbox's main folder, not on the folder
                // holding the mails, so the main folder is looked up first and its
                // IMAPDeletedFolderID property is read.
                int lDeletedFolderID = FolderFunctions.glGetMailFolderProperty(oClientInfo, lMainFolderID, "IMAPDeletedFolderID");
                // A configured trash folder ID that no longer exists as a mail folder is treated
                // like no trash folder at all, sending the call to the MoveToTrash branch.
                if (lDeletedFolderID > 0 && !FolderFunctions.gbMailFolderExists(oClientInfo, lDeletedFolderID))
                    lDeletedFolderID = 0;
                // Picks one of four cases. Example: trash folder 10 and source folder 10 gives
                // case 1, a final delete. Source 7 in the same mailbox as 10 gives case 2, a move.
                // Source 7 in another mailbox gives case 3, copy then delete. A trash ID of 0
                // gives case 4.
                if (lDeletedFolderID > 0)
                {
                    // 1. Wenn Ordner Papierkorb dann komplett löschen
                    if (lDeletedFolderID == lFolderID)
                    {
                        // DeleteComplete tells the provider the mails are already in the trash
                        // folder and should be removed outright rather than moved again.
                        oParams.set_Prop("DeleteComplete", true);
                        if (oMailProvider.gbDeleteMails(oClientInfo: oClientInfo, lFolderID: lFolderID, sMailIDs: sMailIDs, oParams: oParams))
                            return true;else 
                        {
                            return false;
                        }
                    }
                    // 2. Beide Ordner sind von der gleichen Mailbox, dann verschieben.
                    else if (FolderFunctionsImap.gbArePartOfSameMailbox(oClientInfo, lFolderID, lDeletedFolderID))
                    {
                        // Somit können wir auch mit der Mailbox sync diese E - Mails in den Papierkorb verschieben.
                        if (oMailProvider.gbMoveMails(oClientInfo, lFolderID, lDeletedFolderID, sMailIDs, oParams))
                            return true;else 
                        {
                            return false;
                        }
                    }
                    // 3. Ordner sind nicht von der gleichen IMAP Mailbox, dann Kopieren und Original löschen.
                    else
                    {
                        // Case 3 walks every MailID that grsGetFolderMailIDs returns for the
                        // source folder. The sMailIDs argument is not consulted in this branch.
                        var oRs = FolderFunctions.grsGetFolderMailIDs(oClientInfo, lFolderID);
                        // Each record is uploaded to the trash folder's mailbox before it is
                        // deleted from the source, so a mail is only removed once its copy exists.
                        while (!oRs.EOF)
                        {
                            int lMailID = oRs["MailID"].lValue;
                            // The upload goes through the source folder's provider instance, with
                            // the trash folder ID as the target.
                            if (oMailProvider.gbUploadMail(oClientInfo, lDeletedFolderID, lMailID, oParams))
                            {
                                // The first failed delete or upload ends the loop with false.
                                // Mails handled in earlier rounds stay uploaded and deleted, so
                                // the operation can stop partway through the folder.
                                if (!oMailProvider.gbDeleteMail(oClientInfo, lFolderID, lMailID, oParams))
                                {
                                    return false;
                                }
                            }
                            else
                                return false;
                            // The cursor only advances after both steps succeed for the current
                            // mail.
                            oRs.MoveNext();
                        }
                    }
                }
                else
                {
                    // 4. es gibt keinen Papierkorb Ordner, löschen in den Papierkorb.
                    oParams.set_Prop("MoveToTrash", true);
                    // With no usable trash folder, the MoveToTrash flag is set on oParams and the
                    // provider's delete decides how to carry it out.
                    if (oMailProvider.gbDeleteMails(oClientInfo: oClientInfo, lFolderID: lFolderID, sMailIDs: sMailIDs, oParams: oParams))
                        return true;else 
                    {
                        return false;
                    }
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            // Reached only after case 3 has processed every record, since all other branches
            // return earlier.
            return true;
        }

        // '''<summary>
        // ''' Stost die Aktion zum Löschen der E-Mail an
        // '''</summary>
        // '''<param name="lFolderID"></param>
        // '''<param name="lMailID"></param>
        // '''<remarks></remarks>
        public static bool gbStartDeleteMail(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // Single-mail Start variant; the failure message shares the wording of the
                // multi-mail delete and shows only the folder ID, not the mail ID.
                if (!oMailProvider.gbStartDeleteMail(oClientInfo: oClientInfo, lFolderID: lFolderID, lMailID: lMailID, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Löschen der E-Mails (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Löscht die E-Mail synchron.
        // '''</summary>
        // '''<param name="lFolderID"></param>
        // '''<param name="lMailID"></param>
        // '''<remarks></remarks>
        public static bool gbDeleteMail(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams = null)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // oParams may be null here (its default), and it is passed on as is, without the
                // empty-object substitution that gbDeleteMails performs.
                if (!oMailProvider.gbDeleteMail(oClientInfo: oClientInfo, lFolderID: lFolderID, lMailID: lMailID, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Löschen der E-Mails (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method takes no folder ID; the folder comes from the EMail stored under the "Mail"
        /// key of oParams.
        /// </summary>
        public static bool gbReloadMail(ClientInfo oClientInfo, DynamicObject oParams)
        {
            try
            {
                // The cast and the lFolderID access sit inside the try, so a null oParams, a
                // missing Mail entry or a value of another type all end in the catch, which
                // records the exception and returns false.
                var oMail = (EMail)oParams.get_oProp("Mail");
                IMailFolderImap oMailProvider;
                // The provider is picked by the folder the mail currently belongs to.
                oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: oMail.lFolderID);
                if (oMailProvider is null)
                    return false;
                // A false reload is reported as a message about decryption failing, whatever the
                // provider's actual cause was.
                if (!oMailProvider.gbReloadMail(oClientInfo: oClientInfo, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Diese Nachricht konnte nicht entschlüsselt werden.";
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Verschiebt die E-Mail synchron.
        // '''</summary>
        // '''<param name="lSourceFolderID"></param>
        // '''<param name="lDestinationFolderID"></param>
        // '''<param name="sMailIDs">Durch Semi-Kolons (;) getrennte MailIDs.</param>
        // '''<remarks></remarks>
        public static bool gbMoveMails(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, string sMailIDs, DynamicObject oParams = null)
        {
            IMailFolderImap oMailProvider;
            // The provider comes from the source folder, and the destination folder ID is only
            // passed on as an argument.
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lSourceFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // The error text names only the source folder ID, e.g. "(SourceFolderID:7):" for
                // source 7.
                if (!oMailProvider.gbMoveMails(oClientInfo: oClientInfo, lSourceFolderID: lSourceFolderID, lDestinationFolderID: lDestinationFolderID, sMailIDs: sMailIDs, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Verschieben der E-Mails (SourceFolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lSourceFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Stost die Aktion zum Verschieben der E-Mail an
        // '''</summary>
        // '''<param name="lSourceFolderID"></param>
        // '''<param name="lDestinationFolderID"></param>
        // '''<param name="sMailIDs">Durch Semi-Kolons (;) getrennte MailIDs.</param>
        // '''<remarks></remarks>
        public static bool gbStartMoveMails(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, string sMailIDs, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            // Same provider selection by source folder as the synchronous move; the provider's
            // Start variant receives the call.
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lSourceFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                if (!oMailProvider.gbStartMoveMails(oClientInfo: oClientInfo, lSourceFolderID: lSourceFolderID, lDestinationFolderID: lDestinationFolderID, sMailIDs: sMailIDs, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Verschieben der E-Mails (SourceFolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lSourceFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Stost die Aktion zum Verschieben der E-Mail an
        // '''</summary>
        // '''<param name="lSourceFolderID"></param>
        // '''<param name="lDestinationFolderID"></param>
        // '''<param name="lMailID"></param>
        // '''<remarks></remarks>
        public static bool gbStartMoveMail(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, int lMailID, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lSourceFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // Single-mail Start variant of the move. On failure it records the shared move
                // error message with the source folder ID.
                if (!oMailProvider.gbStartMoveMail(oClientInfo: oClientInfo, lSourceFolderID: lSourceFolderID, lDestinationFolderID: lDestinationFolderID, lMailID: lMailID, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Verschieben der E-Mails (SourceFolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lSourceFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Verschiebt die E-Mail synchron.
        // '''</summary>
        // '''<param name="lSourceFolderID"></param>
        // '''<param name="lDestinationFolderID"></param>
        // '''<param name="lMailID"></param>
        // '''<remarks></remarks>
        public static bool gbMoveMail(ClientInfo oClientInfo, int lSourceFolderID, int lDestinationFolderID, int lMailID, DynamicObject oParams = null)
        {
            IMailFolderImap oMailProvider;
            // Unlike the other move wrappers, this one resolves the provider from the destination
            // folder, so the destination folder's type picks the implementation.
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lDestinationFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                if (!oMailProvider.gbMoveMail(oClientInfo: oClientInfo, lSourceFolderID: lSourceFolderID, lDestinationFolderID: lDestinationFolderID, lMailID: lMailID, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Verschieben der E-Mails (SourceFolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lSourceFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Stost die Aktion zum Hochladen der E-Mails an.
        // '''</summary>
        // '''<param name="lFolderID">Die Id des Ordners.</param>
        // '''<param name="sMailIDs">Die ID(n) der E-Mail oder der Emailverwaltung als Durch Semi-Kolons (;) getrennte MailIDs.</param>
        // '''<remarks></remarks>
        public static bool gbStartUploadMails(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // Upload Start variant; sMailIDs may hold mail IDs or IDs from the mail
                // management, separated by semicolons, and is passed on unsplit.
                if (!oMailProvider.gbStartUploadMails(oClientInfo: oClientInfo, lFolderID: lFolderID, sMailIDs: sMailIDs, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Hochladen der E-Mails (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as a provider exists. The provider's own result is discarded, and
        /// no try/catch surrounds the call.
        /// </summary>
        public static bool gbTryUploadMailAsync(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            // The bool from gbTryUploadMailAsync is ignored, so a failed upload attempt is not
            // reflected in this method's return value.
            oMailProvider.gbTryUploadMailAsync(oClientInfo: oClientInfo, lFolderID: lFolderID, lMailID: lMailID, oParams: oParams);
            return true;
        }

        // '''<summary>
        // ''' Lädt die E-Mail synchron auf den IMAP Server.
        // '''</summary>
        // '''<param name="lFolderID"></param>
        // '''<param name="lMailID"></param>
        // '''<remarks></remarks>
        public static bool gbUploadMail(ClientInfo oClientInfo, int lFolderID, int lMailID, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // Synchronous single-mail upload of lMailID into lFolderID, with the same error
                // handling as the other wrappers.
                if (!oMailProvider.gbUploadMail(oClientInfo: oClientInfo, lFolderID: lFolderID, lMailID: lMailID, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Hochladen der E-Mails (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Stost die Aktion zum Hochladen der E-Mailflags auf den IMAP Server an.
        // '''</summary>
        // '''<param name="lFolderID"></param>
        // '''<param name="sMailIDs">Durch Semi-Kolons (;) getrennte MailIDs.</param>
        // '''<remarks></remarks>
        public static bool gbStartUploadMailFlags(ClientInfo oClientInfo, int lFolderID, string sMailIDs, DynamicObject oParams)
        {
            IMailFolderImap oMailProvider;
            oMailProvider = moGetMailProvider(oClientInfo: oClientInfo, lFolderID: lFolderID);
            if (oMailProvider is null)
                return false;
            try
            {
                // Despite the Start name, this calls the provider's gbUploadMailFlags directly and
                // not a Start variant.
                if (!oMailProvider.gbUploadMailFlags(oClientInfo: oClientInfo, lFolderID: lFolderID, sMailIDs: sMailIDs, oParams: oParams))
                {
                    string sMessage;
                    sMessage = "Fehler beim Hochladen der E-Mails-Flags (FolderID:$1$):";
                    sMessage = StringFunctions.Replace(sMessage, "$1$", lFolderID);
                    oClientInfo.oErrors.bAdd(sMessage);
                    return false;
                }
            }
            catch (Exception exc)
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, exc.ToString()));
                return false;
            }

            return true;
        }

        // '''<summary>
        // ''' Holt den passenden IMAP-Provider anhand der MailFolderID.
        // '''</summary>
        // '''<param name="lFolderID"></param>
        // '''<returns></returns>
        // '''<remarks></remarks>
        private static IMailFolderImap moGetMailProvider(ClientInfo oClientInfo, int lFolderID)
        {
            try
            {
                // Zero and negative IDs are rejected with a logged system event before any
                // database access, and null is returned.
                if (!(lFolderID > 0))
                {
                    oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "MailFolder ID ist ungültig."));
                    return null;
                }

                // Reads the task class data tied to the folder's type. An empty recordset means no
                // type row matched, and null is returned.
                var oRs = mrsGetMailFolderTaskData(oClientInfo, lFolderID);
                if (oRs.EOF)
                    return null;
                // BusinessTask and BusinessTaskFullName are handed to BasicFunctions.CreateObject
                // as they stand. If the created object does not implement IMailFolderImap, the
                // cast throws and the catch below returns null.
                return (IMailFolderImap)BasicFunctions.CreateObject(oRs.get_Fields("BusinessTask").sValue, oRs.get_Fields("BusinessTaskFullName").sValue);
            }
            catch (Exception exc)
            {
                // Failures here only go to the system event log, not to oErrors, which is why
                // several callers return false with no user-visible error.
                oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "MailProvider kann nicht erzeugt werden: ") + exc.Message);
            }

            // Reached only through the catch, since every path inside the try returns on its own.
            return null;
        }

        /// <summary>
        /// Two-step lookup: the folder's type name first, then the task definition for that type
        /// name. On any exception it logs and returns null.
        /// </summary>
        private static Recordset mrsGetMailFolderTaskData(ClientInfo oClientInfo, int lFolderID)
        {
            try
            {
                // The folder ID is added to the filter text as a number string, e.g.
                // "MailFolderID=42".
                string sFolderTypeName = DataMethods.gsGetDBValue(oClientInfo, "MailFolderType", "tdMailFolders", "MailFolderID=" + Conversions.ToString(lFolderID));
                // gs2Sql formats the type name for use as a literal in the MailFolderTypeName
                // filter.
                return DataMethods.grsGetDBRecordset(oClientInfo, "BusinessTask,BusinessTaskFullName", "tsMailFolderTypes", "MailFolderTypeName=" + sFolderTypeName.gs2Sql());
            }
            catch (Exception exc)
            {
                oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, "TaskData kann nicht gelesen werden: ") + exc.Message);
            }

            // A null from here reaches moGetMailProvider, where reading EOF throws. That catch
            // then logs it and returns null.
            return null;
        }

        /// <summary>
        /// Creates a new message identifier through Rebex and returns only its Id string. No
        /// database or folder is involved.
        /// </summary>
        public static string GetMessageID()
        {
            var oMessageID = new Rebex.Mime.Headers.MessageId();
            return oMessageID.Id;
        }

        /// <summary>
        /// Builds a Rebex message from a stored mail by writing it to disk and loading it back. The
        /// result is null only if the mail info cannot be loaded or no path is written.
        /// </summary>
        public static Rebex.Mail.MailMessage GetMailMessage(ClientInfo oClientInfo, int lMailID, bool bIgnoreInvalidMailAddresses)
        {
            Rebex.Mail.MailMessage oMessage = null;
            var oMail = new EMail();
            // gbLoadInfo must succeed before gsSaveMailToDisk, which writes the loaded mail as a
            // file; bIgnoreInvalidMailAddresses is passed along for that step.
            if (oMail.gbLoadInfo(oClientInfo, lMailID))
            {
                string sPath = oMail.gsSaveMailToDisk(oClientInfo, bIgnoreInvalidMailAddresses);
                if (!string.IsNullOrEmpty(sPath))
                {
                    try
                    {
                        // The MailMessage is created before Load. If Load or the header updates
                        // throw, the empty catch hides the error, and the object is still returned
                        // in whatever state it reached.
                        oMessage = new Rebex.Mail.MailMessage();
                        oMessage.Load(sPath);
                        // sendedatum setzen
                        oMessage.Date = new Rebex.Mime.Headers.MailDateTime(DBFunctions.gdtGetMailDate(oClientInfo, lMailID));
                        // Messageid muss gesetzt werden sonst wird sie neu erzeugt
                        string sMessageID = DataMethods.gsGetDBValue(oClientInfo, "MessageID", "tdMailInfos", "MailID=" + Conversions.ToString(lMailID));
                        // The stored MessageID is set only when it is non-empty; otherwise the ID
                        // from the loaded file, or the one Rebex creates, remains.
                        if (!string.IsNullOrEmpty(sMessageID))
                            oMessage.MessageId = (Rebex.Mime.Headers.MessageId)sMessageID;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Cleanup runs whether loading succeeded or not. Errors during cleanup are
                        // also swallowed so they cannot replace the return value.
                        try
                        {
                            // Every file in the directory that holds sPath is deleted, not just
                            // the saved mail file, and then the directory itself is removed.
                            string sTempPath = Path.GetDirectoryName(sPath);
                            string[] files = Directory.GetFiles(sTempPath);
                            var files_loopTo = files.Length - 1;
                            for (int i = 0; i <= files_loopTo; i++)
                            {
                                var sFile = files[i];
                                File.Delete(sFile);
                            }

                            // Directory.Delete without the recursive flag throws if subdirectories
                            // remain. The surrounding catch absorbs that and leaves the directory
                            // in place.
                            Directory.Delete(sTempPath);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Returns the message built above, or null when no mail file was produced.
            return oMessage;
        }
    }
}
