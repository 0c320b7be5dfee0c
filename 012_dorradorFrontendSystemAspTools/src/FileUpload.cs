/*
 * Stores a file posted with an HTTP request and offers helpers for upload checks. glAddFile reads
 * the posted file's name and type, can clean the name, and raises a before-upload event that may
 * take over the upload. If the event lets it continue, the file is either saved as binary data
 * through the database and certificate helpers (private) or written into a folder built from the
 * web path (public). Both of the size methods read the httpRuntime request limit. Name cleaning,
 * blocked-extension handling and the content-type allowlist are separate public methods that
 * glAddFile partly reuses.
 */
using System;
using System.Collections.Generic;
using System.Web;
using dorrador.Sys;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System.IO;
using dorrador.Sys.Main;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Document;
using System.Web.Configuration;

namespace dorrador.FrontendSystem.AspTools
{
	public class FileUpload
	{

		public FileUpload()
        {

        }


		// ''' <summary>
		// ''' add a file that comes from WebRequest
		// ''' </summary>
		// ''' <param name="oRequest"></param>
		// ''' <param name="sFileName"></param>
		// ''' <param name="sContentType"></param>
		// ''' <returns></returns>
		// ''' <remarks></remarks>
		public static int glAddFile(ClientInfo oClientInfo, string sWebPath, HttpRequest oRequest, ref string sFileName, ref string sContentType, string sXMLParam, bool bPrivate = false , int lDMSID = 0, int lFileID = 0)
		{
			return glAddFile(oClientInfo, sWebPath, oRequest, ref sFileName, ref sContentType, sXMLParam, bPrivate, lDMSID, lFileID, false);
		}
		/// <summary>
		/// Returns 0 when the request has no files, the event's PrivateDocID when the event stops
		/// the upload, the stored record ID for private files and -1 for files written to disk;
		/// sFileName and sContentType are handed back through ref, with ";" and the database name
		/// appended to sFileName.
		/// </summary>
		public static int glAddFile(ClientInfo oClientInfo, string sWebPath, HttpRequest oRequest, ref string sFileName, ref string sContentType, string sXMLParam, bool bPrivate, int lDMSID, int lFileID, bool bOrigFile)
		{
			int glAddFile = default;
			string sDatabase;
			string sTypePath;
            int lRecordID;
			byte[] alBinary;
			int lBinaryLength;
			if (oRequest.Files.Count == 0) return glAddFile;
			sDatabase = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            // GetFileName drops any directory part the client sent with the name.
            sFileName = FileSystem.GetFileName(oRequest.Files[lFileID].FileName);
            sContentType = oRequest.Files[lFileID].ContentType;

			//keep original file if config is set
			if (ClientValues.glGetClientValue(oClientInfo, "DocumentUploadKeepOrigFile", 0) == -1) bOrigFile = true;

			// Cleaned names contain no ";", so the first ";" in the returned sFileName marks where
			// the database name begins.
			if (!bOrigFile) sFileName = gsEncodeFileName(sFileName, bPrivate);

			DynamicObject oFile = new DynamicObject();
			oFile.set_Prop("FileName", sFileName);
			oFile.set_Prop("PostedFile", oRequest.Files[lFileID]);
			oFile.set_Prop("DocumentID", -1);
			oFile.set_Prop("DMSID", lDMSID);
			oFile.set_Prop("Private", bPrivate);

			// A false result means the event handled the upload; on this path the database name is
			// appended before it is encrypted, unlike on the later paths.
			if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Document", "Upload", sFileName, oFile)) 
			{
				sFileName = sFileName + ";" + sDatabase;
				ClientValues.gbSetClientValue(oClientInfo, "LastDMSDocumentID", oFile.get_sProp("DMSDocumentID", ""));
				glAddFile = oFile.get_lProp("PrivateDocID", 0);
				return glAddFile;
			}
			else
			{
				//may have been changed by event
				if (oFile.get_bProp("ChangeFileName", false)) sFileName = oFile.get_sProp("FileName", "");
			}


			// The encrypted database name fills the $1$ placeholder in the path and is also what
			// later gets appended to sFileName.
			sDatabase = StringFunctions.gsEncryptString(sDatabase);
            sWebPath = StringFunctions.Replace(sWebPath, "$1$", sDatabase, true);

			sTypePath = sWebPath;

			// The target folder must exist before SaveAs further down.
			mCreatePath(sTypePath);

			if (bPrivate)
			{
				sWebPath = sWebPath + sFileName;
				sFileName = sFileName + ";" + sDatabase;
				
				// The whole upload stream is read into one array sized by the stream length.
				lBinaryLength = DataTypeFunctions.glCInt(oRequest.Files[lFileID].InputStream.Length);
				alBinary = new byte[lBinaryLength - 1 + 1];
                oRequest.Files[lFileID].InputStream.Read(alBinary, 0, lBinaryLength);

				//for now store the certificate only in DB
				if ((oRequest.QueryString["SubDir"] == "ImportMailCertificate"))
				{
					// The SubDir query value decides whether the bytes go to the mail certificate
					// store or to the general binary store.
					lRecordID = dorrador.Sys.Email.MailCertificates.glAddCert(oClientInfo, alBinary);
				}
				else
				{
					lRecordID = mlAddBinaryToDB(oClientInfo, ref alBinary, oRequest.Files[lFileID].FileName);
				}
				glAddFile = lRecordID;
			}
			else
			{
				string sName = "";
				// sName is the text before the first dot; for a cleaned name such as
				// "my_report.pdf" that is "my_report".
				if (StringFunctions.InStr(-1, sFileName, ".", true) > 0)
                    sName = StringFunctions.Split(sFileName, ".")[0];
                else
                {
                    sName = sFileName;
                }
                // The extension gets ".htm" appended when it is on the blocked list, so "x.aspx"
                // is saved as "x.aspx.htm".
                string sExtension = gsGetFilenameExtension(sFileName);
                // Original names overwrite an existing file of the same name rather than being
                // renamed.
                if (bOrigFile)
                {
                    gCheckFilenameExtension(ref sFileName);
                    sWebPath = sWebPath + sFileName;

                    if (FileSystem.FileExists(sWebPath))
                    {
                        FileSystem.DeleteFile(sWebPath, true);
                    }
                }
                else if (StringFunctions.LCase(StringFunctions.Right(sWebPath, 9)) == "\\webshop\\")
                {
                    // In a folder ending in "\webshop\" (any case), an existing file is likewise
                    // replaced.
                    string sFileName1 = sName + sExtension;
                    sFileName = sFileName1;
                    sWebPath = sWebPath + sFileName;
                    //file with the same name, if yes, delete file
                    if (FileSystem.FileExists(sWebPath))
                    {
                        FileSystem.DeleteFile(sWebPath, true);
                    }
                }
                else
                {
                    //This is important because the imgcheck was wrong with the image due to that serachting failed
                    sName = StringFunctions.Replace(sName, "+", "_", true);
                    sName = StringFunctions.Replace(sName, "#", "_", true);
                    string sFileName1 = sName + sExtension;
                    // Elsewhere a free name is found by counting up: if "a.pdf" exists, "a_1.pdf"
                    // is tried, then "a_2.pdf".
                    int n = 0;
                    while (FileSystem.FileExists(sWebPath + sFileName1))
                    {
                        n = n + 1;
                        sFileName1 = sName + "_" + Convert.ToString(n) + sExtension;
                    }

                    sFileName = sFileName1;
                    sWebPath = sWebPath + sFileName;
                }
                sFileName = sFileName + ";" + sDatabase;
				oRequest.Files[lFileID].SaveAs(sWebPath);
				// -1 marks a file written to disk, as opposed to a database record ID.
				glAddFile = -1;
			}
			return glAddFile;
		}
        // ''' <summary>
        // ''' determines the maximum file upload size set in the web.config file
        // ''' </summary>
        // ''' <param name="oClientInfo"></param>
        // ''' <returns>a value in Bytes, default (if nothing set) is 40000000 Bytes</returns>
        // ''' <remarks></remarks>
        public static int glGetMaxUploadSize(ClientInfo oClientInfo)
		{
			// Starts from 40000 KB, used when the httpRuntime section is missing, which gives
			// 40,000,000 bytes after the multiplication below.
			int glGetMaxUploadSize = 40000;

			try
			{
				HttpRuntimeSection oHttpRunTime = (HttpRuntimeSection)System.Configuration.ConfigurationManager.GetSection("system.web/httpRuntime");
				if (oHttpRunTime is object)
				{
					glGetMaxUploadSize = oHttpRunTime.MaxRequestLength;
				}
                //'setting handed from web.config is in KB, but we return Bytes
                glGetMaxUploadSize = checked(glGetMaxUploadSize * 1000);
				return glGetMaxUploadSize;
			}
			catch (System.Exception excep)
			{
				// Reached when reading the section fails or when the checked multiplication
				// overflows int, which happens for limits above 2,147,483 KB.
				glGetMaxUploadSize = 40000000;
			}

			return glGetMaxUploadSize;
		}

		// ''' <summary>
		// ''' returns MaxUploadSize as Long, because some users need larger files
		// ''' </summary>
		// ''' <param name="oClientInfo"></param>
		// ''' <returns></returns>
		// ''' <remarks></remarks>
		public static long glGetMaxUploadSizeASLong(ClientInfo oClientInfo)
		{
			// Same calculation in long arithmetic, so an int MaxRequestLength times 1000 cannot
			// overflow and large limits are returned unchanged, for example 4,194,304 KB gives
			// 4,194,304,000.
			long glGetMaxUploadSizeASLong = 40000;

			try
			{
				HttpRuntimeSection oHttpRunTime = (HttpRuntimeSection)System.Configuration.ConfigurationManager.GetSection("system.web/httpRuntime");
				if (oHttpRunTime is object)
				{
					glGetMaxUploadSizeASLong = oHttpRunTime.MaxRequestLength;
				}
                //'setting handed from web.config is in KB, but we return Bytes
                glGetMaxUploadSizeASLong = glGetMaxUploadSizeASLong * 1000;
				return glGetMaxUploadSizeASLong;
			}
			catch (System.Exception excep)
			{
				glGetMaxUploadSizeASLong = 40000000L;
			}

			return glGetMaxUploadSizeASLong;
		}
		private static int mlAddBinaryToDB(ClientInfo oClientInfo, ref byte[] alBuffer)
		{
			return mlAddBinaryToDB(oClientInfo, ref alBuffer, string.Empty);
		}
		/// <summary>
		/// Both overloads hand the bytes to the document storage and return its record ID; the
		/// shorter one passes an empty name.
		/// </summary>
		private static int mlAddBinaryToDB(ClientInfo oClientInfo, ref byte[] alBuffer, string sFileName)
		{			
			return DocStorage.glStoreBinary(oClientInfo, alBuffer, sFileName);
		}
		/// <summary>
		/// First tries to create the full path in one call and returns if it already exists; if
		/// creation throws, each prefix of the path is created in turn.
		/// </summary>
		private static void mCreatePath(string sPath)
		{
			string[] sDir;
			int i;
			int lPos = 0;
			string s = "";
			try
			{
				if (!FileSystem.FolderExists(sPath)) FileSystem.CreateFolder(sPath); else { return; }
			}
			catch (System.Exception excep)
			{
			}

			// "C:\a\b\" splits into "C:", "a", "b", "" and the loop checks "C:", "C:\a", "C:\a\b"
			// and "C:\a\b\".
			sDir = StringFunctions.Split(sPath, "\\");

			// For a UNC path "\\srv\share\dir" the server part is joined up front and the loop
			// starts at the share, so "\\srv" itself is never tested or created; with fewer than
			// three parts the method returns.
			if (StringFunctions.Left(sPath, 2) == @"\\")
			{
				if (BasicFunctions.UBound(sDir) < 2) { return; }
				s = "\\\\" + sDir[2];
				lPos = 3;
			}

			for (i = lPos; i <= BasicFunctions.UBound(sDir); i++)
			{
				if (s != "") { s = s + "\\"; }
				s = s + sDir[i];
				if (s != "")
					if (!FileSystem.FolderExists(s)) FileSystem.CreateFolder(s);
			}
			return;
		}

		/// <summary>
		/// A new list is built on each call; entries are lower case with the leading dot.
		/// </summary>
		private static List<String> moGetBadFilenameExtensions()
		{
			List<String> List = new List<String>();
			List.Add(".vb");
			List.Add(".cs");
			List.Add(".php");
			List.Add(".asp");
			List.Add(".aspx");
			List.Add(".asm");
			List.Add(".asmx");
			List.Add(".ash");
			List.Add(".ashx");
			List.Add(".asc");
			List.Add(".ascx");
			List.Add(".config");
			return List;
		}
		/// <summary>
		/// Returns the extension including its dot, with ".htm" appended when it is blocked
		/// (checked case-insensitively, original case kept, so ".ASPX" becomes ".ASPX.htm"); a name
		/// FileInfo rejects yields "".
		/// </summary>
		public static string gsGetFilenameExtension(string sFileName)
		{
			string gsGetFilenameExtension;
			List<String> oBadExtension = moGetBadFilenameExtensions();
			FileInfo oInfo;
			try
			{
				oInfo = new FileInfo(sFileName);
			}
			catch (System.Exception excep)
			{
				return string.Empty;
			}
			if (oBadExtension.Contains(oInfo.Extension.ToLower()))
			{
				gsGetFilenameExtension = oInfo.Extension + ".htm";
			}
			else
			{
				gsGetFilenameExtension = oInfo.Extension;
			}
			return gsGetFilenameExtension;
		}

		/// <summary>
		/// Makes the same blocked-extension check but extends the whole name in place, and leaves
		/// it unchanged when FileInfo rejects it.
		/// </summary>
		public static void gCheckFilenameExtension(ref string sFileName)
		{
			List<String> oBadExtension = moGetBadFilenameExtensions();
			FileInfo oInfo;
			try
			{
				oInfo = new FileInfo(sFileName);
			}
			catch (System.Exception excep)
			{
				return;
			}
			if (oBadExtension.Contains(oInfo.Extension.ToLower()))
			{
				sFileName = sFileName + ".htm";
			}
		}


		/// <summary>
		/// Private names only have ";" replaced; public names also lose every dot but the last and
		/// have several characters replaced or transliterated.
		/// </summary>
		public static string gsEncodeFileName(string sFileName, bool bPrivate)
		{
			string gsEncodeFileName;
			string sFile = "";
			if (bPrivate)
			{
				sFileName = StringFunctions.Replace(sFileName, ";", ",", true);
				return sFileName;
			}
			// "a.b.c.txt" becomes "a_b_c.txt"; a name without a dot skips this step.
			if (StringFunctions.InStr(-1, sFileName, ".", true) > 0)
			{
				string[] sTemp = StringFunctions.Split(sFileName, ".");
				for (int i = 0; i <= BasicFunctions.UBound(sTemp) - 1; i++)
				{
					if (sFile != "") { sFile = sFile + "_"; }
					sFile = sFile + sTemp[i];
				}
				sFile = sFile + "." + sTemp[BasicFunctions.UBound(sTemp)];
			}
			else
			{
				sFile = sFileName;
			}
			// Apostrophes are removed, and spaces, "%" and ":" become "_"; umlauts and ß are
			// spelled out in two letters.
			sFile = StringFunctions.Replace(sFile, "'", "",true);
			sFile = StringFunctions.Replace(sFile, " ", "_",true);
			sFile = StringFunctions.Replace(sFile, ";", ",",true);
			sFile = StringFunctions.Replace(sFile, "%", "_",true);
			sFile = StringFunctions.Replace(sFile, ":", "_",true);
			sFile = StringFunctions.Replace(sFile, "ä", "ae",true);
			sFile = StringFunctions.Replace(sFile, "ü", "ue",true);
			sFile = StringFunctions.Replace(sFile, "ö", "oe",true);
			sFile = StringFunctions.Replace(sFile, "Ä", "Ae",true);
			sFile = StringFunctions.Replace(sFile, "Ü", "Ue",true);
			sFile = StringFunctions.Replace(sFile, "Ö", "Oe",true);
			sFile = StringFunctions.Replace(sFile, "ß", "ss",true);

			gsEncodeFileName = sFile;
			return gsEncodeFileName;
		}
		/// <summary>
		/// Returns "" when the type is allowed and a translated error text otherwise; an empty
		/// FileUploadAllowedContentTypes property allows every type, while an empty content type is
		/// rejected once a list exists.
		/// </summary>
		public static string gsUploadTypeAllowed(ClientInfo oClientInfo, string sContentType)
		{
			string sAllowed = GeneralProperties.gsGetGeneralPropertyMemo(oClientInfo, "FileUploadAllowedContentTypes", "");
			if (sAllowed == "") return "";

			if (sContentType == "") return Dictionary.gsTranslate(oClientInfo, "Der Typ der Datei konnte nicht ermittelt werden.");
			// The list is searched as plain text, so any content type that appears inside the
			// stored memo passes, including one that is only part of a longer entry.
			if (StringFunctions.InStr(-1, sAllowed, sContentType, false) < 1)
			{
				string sError = Dictionary.gsTranslate(oClientInfo, "Dateien vom Typ $1 dürfen nicht hochgeladen werden.");
				sError = StringFunctions.Replace(sError, "$1", sContentType, true);
				return sError;
			}
			return "";
		}

	}
}
