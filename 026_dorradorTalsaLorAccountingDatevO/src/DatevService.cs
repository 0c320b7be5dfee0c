/*
 * Sends accounting files to DATEV online over REST. Requests carry a bearer token only after
 * bGetToken has succeeded. bDataTransfer opens a dxso job for a consultant-client pair on its
 * first upload and adds each file to that job, and bFinalizeDataTransfer or bDeleteDataTransferJob
 * then ends it. The open job's ID is kept in a client value keyed by consultant number and client
 * ID, so it outlasts this object until the job is finalized or deleted. Every request runs through
 * mExecute, which checks the URL, adds the token, logs the call and turns any non-2xx answer into
 * a collected error and a null result.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace dorrador.TalsaLor.Accounting.DatevOnline
{
    /// <summary>
    /// Client of DATEV online (accounting dxso jobs): OAuth token by refresh token, one upload job per
    /// DATEV client (consultant-client), files into it, then finalize or delete. Settings DATEVOnline.URL,
    /// .TokenURL, .ClientID, .ClientSecret, .RefreshToken; every call is written to tdDATEVTechnicalLog.
    /// </summary>
    public class DatevService
    {
        private readonly ClientInfo moClientInfo;
        /// <summary>
        /// Null until bGetToken stores an access token; while it is null, mExecute sends requests
        /// without an Authorization header.
        /// </summary>
        private string msToken;

        public DatevService(ClientInfo oClientInfo)
        {
            moClientInfo = oClientInfo;
        }

        /// <summary>Gets an access token; the refresh token sent back replaces the stored one.</summary>
        public bool bGetToken()
        {
            RestRequest oReq = new RestRequest(Method.POST);
            oReq.AddParameter("grant_type", "refresh_token");
            oReq.AddParameter("refresh_token", Settings.gsGetSetting(moClientInfo, "DATEVOnline.RefreshToken"));
            oReq.AddParameter("client_id", Settings.gsGetSetting(moClientInfo, "DATEVOnline.ClientID"));
            oReq.AddParameter("client_secret", Settings.gsGetSetting(moClientInfo, "DATEVOnline.ClientSecret"));
            // A failed token call has already added an error and a log row in mExecute, so this
            // method only has to return false.
            IRestResponse oResp = mExecute(Settings.gsGetSetting(moClientInfo, "DATEVOnline.TokenURL"), oReq, "Token");
            if (oResp == null) return false;
            JObject o = JObject.Parse(oResp.Content);
            msToken = (string)o["access_token"];
            // The stored refresh token is replaced only when the answer holds a non-empty one, so
            // an answer without it keeps the old setting usable.
            if (!string.IsNullOrEmpty((string)o["refresh_token"]))
                Settings.gbSetSetting(moClientInfo, "DATEVOnline.RefreshToken", (string)o["refresh_token"]);
            return !string.IsNullOrEmpty(msToken);
        }

        /// <summary>Uploads one file into the open job of the DATEV client, opening a job first if none is open.</summary>
        public bool bDataTransfer(string sClientID, string sConsultantNumber, FileParameter oFile)
        {
            string sJob = msJobID(sClientID, sConsultantNumber);
            // An empty stored ID means no job is open for this pair, so one is created with data
            // category accounting and its returned id is saved before the upload.
            if (sJob.Length == 0)
            {
                IRestResponse oResp = mExecute(msClientUrl(sClientID, sConsultantNumber) + "/dxso-jobs", new RestRequest(Method.POST).AddJsonBody(new { data_category_id = "accounting" }), "CreateJob");
                if (oResp == null) return false;
                sJob = (string)JObject.Parse(oResp.Content)["id"];
                ClientValues.gbSetClientValue(moClientInfo, msJobKey(sClientID, sConsultantNumber), sJob);
            }
            RestRequest oReq = new RestRequest(Method.POST);
            oReq.AddFile("file", oFile.Data, oFile.FileName, oFile.ContentType);
            // Example: consultant 12345 and client 99 post to
            // URL/clients/12345-99/dxso-jobs/{job}/files; the result is true only for a 2xx
            // answer.
            return mExecute(msClientUrl(sClientID, sConsultantNumber) + "/dxso-jobs/" + sJob + "/files", oReq, "Upload " + oFile.FileName) != null;
        }

        /// <summary>Marks the open job ready; DATEV then imports its files. The protocol entries are logged.</summary>
        public bool bFinalizeDataTransfer(string sClientID, string sConsultantNumber)
        {
            string sJob = msJobID(sClientID, sConsultantNumber);
            if (sJob.Length == 0) return mbError("Kein offener DATEV-Übertragungsauftrag.");
            string sUrl = msClientUrl(sClientID, sConsultantNumber) + "/dxso-jobs/" + sJob;
            // The stored job ID is cleared only after the PUT succeeds, so a failed finalize
            // leaves the job open for another attempt, and the next upload after a success opens a
            // new job.
            if (mExecute(sUrl, new RestRequest(Method.PUT).AddJsonBody(new { ready = true }), "Finalize") == null) return false;
            ClientValues.gbClearClientValue(moClientInfo, msJobKey(sClientID, sConsultantNumber));
            IRestResponse oResp = mExecute(sUrl + "/protocol-entries", new RestRequest(Method.GET), "Protocol");
            // Protocol entries are parsed only when the body is a JSON array; a failed protocol
            // call does not change the true result, though mExecute has already recorded its
            // error.
            if (oResp != null && oResp.Content.TrimStart().StartsWith("["))
                foreach (JToken oEntry in JArray.Parse(oResp.Content))
                {
                    ProtocolEntry o = new ProtocolEntry(moClientInfo, oEntry);
                    mLog("Protocol " + o.Filename, (int)oResp.StatusCode, o.Text, o.Type);
                }
            return true;
        }

        /// <summary>Deletes the open job (nothing was uploaded); no open job is no error.</summary>
        public bool bDeleteDataTransferJob(string sClientID, string sConsultantNumber)
        {
            string sJob = msJobID(sClientID, sConsultantNumber);
            if (sJob.Length == 0) return true;
            // The stored ID is cleared before the DELETE, so the next upload opens a new job even
            // if the DELETE fails.
            ClientValues.gbClearClientValue(moClientInfo, msJobKey(sClientID, sConsultantNumber));
            return mExecute(msClientUrl(sClientID, sConsultantNumber) + "/dxso-jobs/" + sJob, new RestRequest(Method.DELETE), "DeleteJob") != null;
        }

        /// <summary>
        /// The key and the URL both use consultant number, then client ID, joined by a hyphen, e.g.
        /// DATEVOnline_Job_12345-99.
        /// </summary>
        private static string msJobKey(string sClientID, string sConsultantNumber) => $"DATEVOnline_Job_{sConsultantNumber}-{sClientID}";
        private string msJobID(string sClientID, string sConsultantNumber) => ClientValues.gsGetClientValue(moClientInfo, msJobKey(sClientID, sConsultantNumber));
        /// <summary>
        /// With an empty URL setting this yields only "/clients/…", which the "://" check in
        /// mExecute rejects as not configured.
        /// </summary>
        private string msClientUrl(string sClientID, string sConsultantNumber) => Settings.gsGetSetting(moClientInfo, "DATEVOnline.URL").TrimEnd('/') + $"/clients/{sConsultantNumber}-{sClientID}";

        /// <summary>Runs the request; null (error added, log written) unless DATEV answers 2xx.</summary>
        private IRestResponse mExecute(string sUrl, IRestRequest oReq, string sDesc)
        {
            if (string.IsNullOrEmpty(sUrl) || !sUrl.Contains("://")) { mbError("DATEV online ist nicht eingerichtet."); return null; }
            if (msToken != null) oReq.AddHeader("Authorization", "Bearer " + msToken);
            IRestResponse oResp = new RestClient(sUrl).Execute(oReq);
            int lStatus = (int)oResp.StatusCode;
            bool bOk = lStatus >= 200 && lStatus < 300;
            // The message is the transport error if there is one, otherwise the title and detail
            // of a DATEV validation body; on success it is empty.
            string sMsg = bOk ? "" : oResp.ErrorMessage ?? mValidation(oResp.Content);
            mLog(sDesc, lStatus, sMsg, bOk ? "info" : "error");
            if (bOk) return oResp;
            mbError($"DATEV: {sDesc} {lStatus} {sMsg}");
            return null;
        }

        /// <summary>
        /// Any body that is not a JSON object, or that ValidationDetails cannot read, comes back
        /// unchanged as the message.
        /// </summary>
        private static string mValidation(string sContent)
        {
            try
            {
                ValidationDetails o = new ValidationDetails(JObject.Parse(sContent));
                return o.Title + " " + o.Detail;
            }
            catch (Exception) { return sContent; }
        }

        /// <summary>
        /// Returns false so a caller can add the error and return in one statement.
        /// </summary>
        private bool mbError(string sMsg)
        {
            moClientInfo.oErrors.bAdd(sMsg);
            return false;
        }

        private void mLog(string sDesc, int lStatus, string sMsg, string sType)
        {
            // One row per call with the current time, user and division; a null message is stored
            // as an empty string.
            QueryParams oParams = new QueryParams("Date", DateTime.Now);
            oParams.AddParamString("UserName", moClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamString("Description", sDesc);
            oParams.AddParamInt("StatusCode", lStatus);
            oParams.AddParamString("Message", sMsg ?? "");
            oParams.AddParamString("Type", sType);
            oParams.AddParamInt("DivisionNr", moClientInfo.oClientProperties.lDivisionNr);
            DataMethods2.glDBExecutePQ(moClientInfo, "INSERT INTO tdDATEVTechnicalLog (Date,UserName,Description,StatusCode,Message,Type,DivisionNr) VALUES (@Date,@UserName,@Description,@StatusCode,@Message,@Type,@DivisionNr)", oParams);
        }
    }
}
