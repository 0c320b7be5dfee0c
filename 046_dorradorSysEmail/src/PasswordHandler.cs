/*
 * Stores passwords with an XML-based encryption under one fixed key, treating a value as already
 * encrypted when it starts with "<wfXML>". The string methods convert only when needed and return
 * the input unchanged if an exception occurs. The database methods read a password and return it
 * in plain form. When the stored value is still plain, they write an encrypted copy back, either
 * to the given row or to every PWD row of the mail folder property table.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.DataTools;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.DataMethods2;
using static dorrador.Sys.Data.PublicEnums;
using Rebex;

namespace dorrador.Sys.Email
{
	public class PasswordHandler
	{
		public PasswordHandler()
		{
		}
		/// <summary>
		/// Every encrypt and decrypt call here uses this key, so stored values can only be read
		/// back with the same key.
		/// </summary>
		private const string msCryptoKey = "CRYPTO_KEY_PLACEHOLDER";
		private const string msTableName = "tdMailFolderProperties";
		public static string gsGetEncryptedPassword(string sPassword)
		{
			try
			{
				// Checking the marker first means a second call does not encrypt the value twice.
				if (! mbPWDIsEncrypted(sPassword))
				{
					return XmlFunctions.gsXMLEncrypt(sPassword, msCryptoKey);
				}

				return sPassword;
			}
			catch (Exception exc)
			{
				return sPassword;
			}
		}
		public static string gsGetDecryptedPassword(string sPassword)
		{
			try
			{
				if (mbPWDIsEncrypted(sPassword))
				{
					return XmlFunctions.gsXMLDecrypt(sPassword, msCryptoKey);
				}

				return sPassword;
			}
			catch (Exception exc)
			{
				return sPassword;
			}
		}
		private static bool mbPWDIsEncrypted(string sPwd)
		{
			// Null or empty counts as not encrypted, so gsGetEncryptedPassword sends such values
			// to gsXMLEncrypt.
			if (! string.IsNullOrEmpty(sPwd) && sPwd.StartsWith("<wfXML>"))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		public static string gsGetDecryptedPasswordEncryptDBEntry(ClientInfo oClientInfo, string sTableName, string sPasswordFieldName, string sClause)
		{
			string sDecryptedPassword = string.Empty;
			try
			{
				sDecryptedPassword = gsGetDBValue(oClientInfo, sPasswordFieldName, sTableName, sClause, "", wfEnumDataSources.wfDataSourceDefault);
				if (mbPWDIsEncrypted(sDecryptedPassword))
				{
					sDecryptedPassword = XmlFunctions.gsXMLDecrypt(sDecryptedPassword, msCryptoKey);
				}
				else
				{
					// A plain value is returned as read, and the field is rewritten under the same
					// clause, so the next read takes the decrypt branch.
					string sEncryptedXMLPassword = XmlFunctions.gsXMLEncrypt(sDecryptedPassword, msCryptoKey);
					string sSql = sPasswordFieldName + "=" + gsStr2Sql(sEncryptedXMLPassword);
					glDBUpdate(oClientInfo, sTableName, sSql, sClause);
				}
				return sDecryptedPassword;
			}
			catch (Exception exc)
			{
				// Returns empty if the read threw, or the raw stored text if decryption or the
				// update threw.
				return sDecryptedPassword;
			}
		}
		public static string gsGetDecryptedPasswordEncryptTable(ClientInfo oClientInfo, int lMailFolderID, bool bEncryptTable)
		{
			string sDecryptedPassword = string.Empty;
			try
			{
				// For folder 7 the clause is "MailFolderID=7 AND PropertyName=" followed by the
				// quoted PWD.
				sDecryptedPassword = gsGetDBValue(oClientInfo, "PropertyValue", msTableName, "MailFolderID=" + Conversions.ToString(lMailFolderID) + " AND PropertyName=" + gsStr2Sql("PWD"), "", wfEnumDataSources.wfDataSourceDefault);
				if (mbPWDIsEncrypted(sDecryptedPassword))
				{
					sDecryptedPassword = XmlFunctions.gsXMLDecrypt(sDecryptedPassword, msCryptoKey);
				}
				else
				{
					// The caller still gets the plain text.
					if (bEncryptTable)
						gbEncryptTablePasswords(oClientInfo);
				}
				return sDecryptedPassword;
			}
			catch (Exception exc)
			{
				return sDecryptedPassword;
			}
		}
		private static bool gbEncryptTablePasswords(ClientInfo oClientInfo)
		{
			try
			{
				Recordset oRecordset = grsGetDBRecordset(oClientInfo, "*", msTableName, "PropertyName=" + gsStr2Sql("PWD"));
				// Rewrites each unmarked PWD row by its folder id. Rows updated before an
				// exception stay encrypted, and the method returns false.
				while (! oRecordset.EOF)
				{
					if (! mbPWDIsEncrypted(oRecordset.get_Item("PropertyValue").sValue))
					{
						string sEncryptedXMLPassword = XmlFunctions.gsXMLEncrypt(oRecordset.get_Item("PropertyValue").sValue, msCryptoKey);
						string sSql = "PropertyValue=" + gsStr2Sql(sEncryptedXMLPassword);
						glDBUpdate(oClientInfo, msTableName, sSql, "MailFolderID=" + Conversions.ToString(oRecordset.get_Item("MailFolderID").lValue) + " AND PropertyName=" + gsStr2Sql("PWD"));
					}
					oRecordset.MoveNext();
				}
				return true;
			}
			catch (Exception exc)
			{
				return false;
			}
		}
	}
}
