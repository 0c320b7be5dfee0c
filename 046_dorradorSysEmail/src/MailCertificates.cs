/*
 * Stores, completes and reads mail certificates in the tdMailCertificates table, and wraps RSA
 * encryption around one named key container. Importing takes two calls: glAddCert inserts a
 * placeholder row holding only ID, Owner and the encrypted certificate bytes. gbAddCert then finds
 * the placeholder through the client value LastMailCertificateID, opens it with the password and
 * fills in the descriptive columns. A placeholder is a row whose SerialNumber is still NULL, and
 * gbAddCert deletes such rows when an import fails. goGetX509Certificate2 and goGetCertificateData
 * decrypt and open stored rows. gsGetCertDescription reports the signing certificate of a mail, or
 * the S/MIME parts stored with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.CompilerServices;

using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace dorrador.Sys.Email
{
    public class MailCertificates
    {
        /// <summary>
        /// Key container name shared by every RSA helper below, so data encrypted by maEncrypt can
        /// only be decrypted through the same persisted container.
        /// </summary>
        private const string msKeyContainer = "DorraDorKeyContainer";

        /// <summary>
        /// Loads the decrypted bytes through goGetCertificateData and opens them as a
        /// password-protected certificate. The private key is exportable and stored persistently in
        /// the machine key set. A missing row, bad data or a wrong password all land in the catch,
        /// which adds one translated user error, logs the details and returns null.
        /// </summary>
        public static X509Certificate2 goGetX509Certificate2(ClientInfo oClientInfo, int lCertificateID, string sPwd)
        {
            X509Certificate2 GoGetX509CertificateRet;

            try
            {
                GoGetX509CertificateRet = new X509Certificate2(MailCertificates.goGetCertificateData(oClientInfo, lCertificateID), sPwd, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                return GoGetX509CertificateRet;
            }
            catch (Exception ex)
            {
                // The VB runtime error state is set and cleared around each handler, as in every
                // catch in this class.
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                {
                    var withBlock = oClientInfo;
                    withBlock.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das angeforderte Zertifikat wurde nicht gefunden oder das angegebene Kennwort ist falsch"));
                    withBlock.LogSysEvent(e.ToString());
                }

                ProjectData.ClearProjectError();
            }

            return null;
        }

        public static byte[] goGetCertificateData(ClientInfo oClientInfo, int lCertificateID)
        {
            try
            {
                // Reads only the CertificateData column of the row with this ID from the client
                // data source and decrypts the first field. The method returns null when no row
                // exists or an exception is logged.
                FastRecordset oFastRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "CertificateData", "tdMailCertificates", "ID=" + Conversions.ToString(lCertificateID), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (oFastRS.EOF == false)
                    return BasicFunctions.gabDecrypt(oFastRS[0].abyValue, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                oClientInfo.LogSysEvent(e.ToString());
                ProjectData.ClearProjectError();
            }

            return null;
        }

        /// <summary>
        /// Prefers the stored description of the certificate referenced by
        /// tdMailInfos.SignCertificate. Only when that is 0 does it parse the mail's stored S/MIME
        /// parts. The result is an empty string when neither source yields anything or on any
        /// error, where only the message is logged.
        /// </summary>
        public static string gsGetCertDescription(ClientInfo oClientInfo, int lMailID)
        {
            try
            {
                int lCertificateID = DataMethods.glGetDBValue(oClientInfo, "SignCertificate", "tdMailInfos", "MailID=" + Conversions.ToString(lMailID), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lCertificateID > 0)
                    return DataMethods.gsGetDBValue(oClientInfo, "CertificateDescription", "tdMailCertificates", "ID=" + Conversions.ToString(lCertificateID), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else
                {
                    // search for certificates in tdMailContents
                    FastRecordset oFastRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "PrivateDocID", "tdMailContents", "ContentTypeName like 'smime.p7_' AND MailID=" + Conversions.ToString(lMailID), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // In SQL LIKE the underscore matches one character, so parts such as smime.p7s
                    // and smime.p7m both qualify. Each part's PrivateDocID is loaded as binary
                    // data.
                    if (oFastRS.EOF == false)
                    {
                        StringBuilder sbCertViews = new StringBuilder();
                        while (oFastRS.EOF == false)
                        {
                            var abbyCert = DocStorage.galGetBinaryData(oClientInfo, oFastRS[0].lValue, true);
                            if (abbyCert is not null)
                            {
                                // A part that is not a parsable certificate throws here, which
                                // jumps to the catch. Lines already collected are then discarded
                                // and the method returns an empty string.
                                X509Certificate2 xCert = new X509Certificate2(abbyCert);
                                sbCertViews.AppendLine(xCert.ToString(false));
                            }

                            oFastRS.MoveNext();
                        }

                        return sbCertViews.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                oClientInfo.LogSysEvent(e.Message);
                ProjectData.ClearProjectError();
            }

            return string.Empty;
        }

        /// <summary>
        /// Buffers over 80000 bytes are rejected before any database work, with an error added and
        /// 0 returned.
        /// </summary>
        public static int glAddCert(ClientInfo oClientInfo, byte[] abBuffer)
        {
            if (abBuffer.Length > 80000)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Zertifikat konnte nicht auf den Server geladen werden.\\n - die Datei ist größer als 80 kB"));
                return 0;
            }

            string sUserName = oClientInfo.oClientProperties.sCurrentUser;

            // The ID is taken before the transaction starts, so it is not returned to the sequence
            // on rollback.
            int lCertificateID = RecordID.glGetNextRecordID(oClientInfo, "tdMailCertificates");
            string sSQL = "INSERT INTO tdMailCertificates(ID,Owner) VALUES(" + Conversions.ToString(lCertificateID) + "," + Extensions.gs2Sql(sUserName, 5) + ")";

            // The insert and the binary update share one transaction. Only when the insert affects
            // exactly one row and the binary write succeeds is the transaction committed and the
            // new ID returned.
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            try
            {
                // Insert new Row ...
                if (DataMethods2.glDBExecute(oClientInfo, sSQL) == 1)
                {
                    // Store Certificate in encrypted form
                    abBuffer = BasicFunctions.gabEncrypt(abBuffer, "");
                    if (DataMethods2.gbUpdateBinary(oClientInfo, "tdMailCertificates", "CertificateData", abBuffer, "ID =" + Conversions.ToString(lCertificateID)) == true)
                    {
                        oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                        return lCertificateID;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                oClientInfo.LogSysEvent(e.ToString());
                ProjectData.ClearProjectError();
            }

            // Reached when the insert count is not 1, the binary update returns false, or an
            // exception was logged. The error is added and the transaction rolled back, and 0
            // signals failure.
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Zertifikat konnte nicht auf den Server geladen werden.\\n - Fehler beim Speichern der Daten"));
            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            return 0;
        }

        /// <summary>
        /// Uses strict mode, so a certificate that fails verification is not imported.
        /// </summary>
        public static bool gbAddCert(ClientInfo oClientInfo, int lFolderID, string sFileName, string sPassword)
        {
            return MailCertificates.gbAddCert(oClientInfo, lFolderID, sFileName, sPassword, false);
        }

        /// <summary>
        /// Completes the placeholder row whose ID is stored in LastMailCertificateID. It returns
        /// false when the file name is empty, that ID is 0, or the row is not an open placeholder
        /// of the current user. On most later failures the placeholder is deleted, so a failed
        /// import leaves no half-filled row.
        /// </summary>
        public static bool gbAddCert(ClientInfo oClientInfo, int lFolderID, string sFileName, string sPassword, bool bAcceptAll)
        {
            if (string.IsNullOrEmpty(sFileName))
                return false;

            int lCertificateID = ClientValues.glGetClientValue(oClientInfo, "LastMailCertificateID", 0);
            if (lCertificateID == 0)
                return false;

            // The clause matches placeholders: no serial number yet, owned by the current user.
            // The cleanup before it keeps only the current placeholder.
            string sClause = "SerialNumber IS NULL AND Owner=" + Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser);

            // delete all invalid entries
            DataMethods2.glDBDelete(oClientInfo, "tdMailCertificates", DataTools.gsClauseAnd(sClause, "ID<>" + Conversions.ToString(lCertificateID)));

            // From here on sClause addresses just this placeholder. Later deletes and the final
            // update therefore touch no other row.
            sClause = DataTools.gsClauseAnd(sClause, "ID=" + Conversions.ToString(lCertificateID));

            bool bOK = DataMethods.gbDBExists(oClientInfo, "ID", "tdMailCertificates", sClause, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (bOK == false)
                return false;

            try
            {
                var oCert = MailCertificates.goGetX509Certificate2(oClientInfo, lCertificateID, sPassword);

                // delete the placeholder
                if (oCert is null)
                {
                    // A null certificate means wrong password or unreadable data;
                    // goGetX509Certificate2 has already added the user error.
                    DataMethods2.glDBDelete(oClientInfo, "tdMailCertificates", sClause);
                    return false;
                }

                // no need to doublicate the cert
                if (DataMethods.gbDBExists(oClientInfo, "id", "tdMailCertificates", "SerialNumber=" + Extensions.gs2Sql(oCert.SerialNumber) + " AND Owner=" + Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    // Duplicates are judged only by serial number among the current user's
                    // certificates, and the new placeholder is removed.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Zertifikat wurde bereits importiert."));
                    DataMethods2.glDBDelete(oClientInfo, "tdMailCertificates", sClause);
                    return false;
                }

                // check the certificate integrity
                if (oCert.Verify() == false)
                {
                    // With bAcceptAll the failure is only a warning and the row is kept. Without
                    // it, the placeholder is deleted and false follows once chain details have
                    // been reported.
                    if (bAcceptAll != false)
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dieses Zertifikat kann nicht verifiziert werden."));
                    else
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dieses Zertifikat kann nicht verifiziert werden und wird nicht importiert."));
                        DataMethods2.glDBDelete(oClientInfo, "tdMailCertificates", sClause);
                    }

                    // add some errors ...
                    try
                    {
                        // The chain is built with the default policy only to turn each ChainStatus
                        // entry into a user message. Its Build result is not used, and an
                        // exception here just adds one more message.
                        X509Chain xChain = new X509Chain();
                        xChain.Build(oCert);
                        foreach (var item in xChain.ChainStatus)
                            oClientInfo.oErrors.bAdd(item.StatusInformation);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception e = ex;
                        oClientInfo.oErrors.bAdd(e.Message);
                        ProjectData.ClearProjectError();
                    }

                    if (bAcceptAll != true)
                        return false;
                }

                int iHasPrivateKey;
                // -1 and 0 follow the numeric boolean convention that gbHasAnyPrivateCertificate
                // queries with HasPrivateKey=-1.
                if (oCert.HasPrivateKey == true)
                    iHasPrivateKey = -1;
                else
                    iHasPrivateKey = 0;

                // Now get/update some variables
                string sName = oCert.GetNameInfo(X509NameType.SimpleName, false);
                string sMail = oCert.GetNameInfo(X509NameType.EmailName, false);

                var sOwner = "";
                // With no folder the current user owns the certificate. Otherwise the folder's
                // owner does, so the completed row may leave the current user's scope.
                if (lFolderID == 0)
                    sOwner = oClientInfo.oClientProperties.sCurrentUser;
                else
                {
                    sOwner = FolderFunctions.gsGetFolderOwner(oClientInfo, lFolderID);
                }

                // Update the tdMailCertificates entry
                var sbMain = new StringBuilder("Owner=");
                // The SET list is applied only to rows matching sClause. Writing SerialNumber here
                // turns the placeholder into a completed row, which later cleanups and the
                // placeholder check no longer match.
                sbMain.Append(Extensions.gs2Sql(sOwner, 5));
                sbMain.Append(",");
                sbMain.Append("FileName=");
                sbMain.Append(Extensions.gs2Sql(sFileName, 255));
                sbMain.Append(",");
                sbMain.Append("CertificateName=");
                sbMain.Append(Extensions.gs2Sql(sName, 50));
                sbMain.Append(",");
                sbMain.Append("CertificateIssuer=");
                sbMain.Append(Extensions.gs2Sql(oCert.Issuer, 150));
                sbMain.Append(",");
                sbMain.Append("DateFrom=");
                sbMain.Append(Extensions.gs2Sql(oCert.NotBefore, true));
                sbMain.Append(",");
                sbMain.Append("DateTo=");
                sbMain.Append(Extensions.gs2Sql(oCert.NotAfter, true));
                sbMain.Append(",");
                sbMain.Append("SerialNumber=");
                sbMain.Append(Extensions.gs2Sql(oCert.SerialNumber, 50));
                sbMain.Append(",");
                sbMain.Append("HasPrivateKey=");
                sbMain.Append(iHasPrivateKey);
                sbMain.Append(",");
                sbMain.Append("EMail=");
                sbMain.Append(Extensions.gs2Sql(sMail, 80));

                DataMethods2.glDBUpdate(oClientInfo, "tdMailCertificates", sbMain.ToString(), sClause);
                // The readable certificate text is stored separately by ID as a memo.
                // gsGetCertDescription later returns it for signing certificates.
                DataMethods2.gbUpdateMemo(oClientInfo, "tdMailCertificates", "CertificateDescription", oCert.ToString(false), "ID=" + Conversions.ToString(lCertificateID));
            }
            catch (Exception ex)
            {
                // Any exception while completing the row adds the translated message, deletes the
                // placeholder and returns false.
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, e.Message));
                DataMethods2.glDBDelete(oClientInfo, "tdMailCertificates", sClause);
                ProjectData.ClearProjectError();
                return false;
            }

            return true;
        }

        public static bool gbHasAnyPrivateCertificate(ClientInfo oClientInfo)
        {
            // Counts both the current user's certificates and shared ones whose owner is the
            // literal '*'.
            bool bOK = DataMethods.gbDBExists(oClientInfo, "ID", "tdMailCertificates", "HasPrivateKey=-1 and Owner IN ('*', " + Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser) + ")", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return bOK;
        }

        /// <summary>
        /// Raw RSA encryption with the shared container key; the caller chooses OAEP or PKCS#1
        /// padding. RSA encrypts only a block smaller than the key, so large data throws.
        /// </summary>
        private static byte[] maEncrypt(byte[] aData, bool DoOAEPPadding)
        {
            var CspParams = new CspParameters
            {
                KeyContainerName = msKeyContainer
            };
            var RSA = new RSACryptoServiceProvider(CspParams);
            return RSA.Encrypt(aData, DoOAEPPadding);
        }

        /// <summary>
        /// Encodes the string as UTF-16, two bytes per character for common text, before OAEP
        /// encryption. Only short strings fit into one RSA block. Failures are logged and return
        /// null.
        /// </summary>
        internal static byte[] maEncrypt(ClientInfo oClientInfo, string sData)
        {
            // Encrypt the string using the RSA algorithm
            try
            {
                var CspParams = new CspParameters
                {
                    KeyContainerName = msKeyContainer
                };
                var RSA = new RSACryptoServiceProvider(CspParams);
                byte[] abBuffer = System.Text.Encoding.Unicode.GetBytes(sData);
                return RSA.Encrypt(abBuffer, true);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                oClientInfo.LogSysEvent(e.ToString());
                ProjectData.ClearProjectError();
            }

            return null;
        }

        /// <summary>
        /// Reverses maEncrypt(ClientInfo, string): OAEP decryption with the same container key,
        /// then UTF-16 decoding. Data from another container or other padding fails, which is
        /// logged, and null is returned.
        /// </summary>
        internal static string msDecrypt(ClientInfo oClientInfo, byte[] aData)
        {
            try
            {
                var CspParams = new CspParameters
                {
                    KeyContainerName = msKeyContainer
                };
                var RSA = new RSACryptoServiceProvider(CspParams);
                return Encoding.Unicode.GetString(RSA.Decrypt(aData, true));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                oClientInfo.LogSysEvent(e.ToString());
                ProjectData.ClearProjectError();
            }

            return null;
        }

        /// <summary>
        /// Raw counterpart to the private maEncrypt. The padding flag must match the one used for
        /// encryption.
        /// </summary>
        private static byte[] maDecrypt(byte[] aData, bool DoOAEPPadding)
        {
            var CspParams = new CspParameters
            {
                KeyContainerName = msKeyContainer
            };
            var RSA = new RSACryptoServiceProvider(CspParams);
            return RSA.Decrypt(aData, DoOAEPPadding);
        }

        private static string msGetFileFullName(ClientInfo oClientInfo, string sFile)
        {
            string sDB = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            // The path is document root, then encrypted current database name, then Import, then
            // the file name.
            return Path.Combine(oClientInfo.sDocPath, StringFunctions.gsEncryptString(sDB), "Import", sFile);
        }

        /// <summary>
        /// Checks a certificate for encryption use with online revocation checking, waiting up to
        /// one minute for URL retrieval. A chain that does not build fails. Any KeyUsage extension
        /// must allow data or key encipherment. For example, DigitalSignature alone masks to 0 and
        /// returns false. A certificate without a KeyUsage extension passes once its chain builds.
        /// </summary>
        private static bool mbValidateRecipientCertificates(X509Certificate2 cert)
        {
            var xChain = new X509Chain();

            xChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            xChain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);

            if (xChain.Build(cert) == false)
                return false;

            var oEnumerator = cert.Extensions.GetEnumerator();
            while (oEnumerator.MoveNext())
            {
                var oExtension = oEnumerator.Current;

                if (oExtension is X509KeyUsageExtension)
                {
                    var keyUsage_ = (X509KeyUsageExtension)oExtension;
                    if ((keyUsage_.KeyUsages & (X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment)) == 0)
                        return false;
                }
            }

            return true;
        }
    }
}
