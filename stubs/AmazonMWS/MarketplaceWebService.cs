// Stands in for the Amazon MWS Feeds client library (MarketplaceWebService): feeds are taken and processed in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MarketplaceWebService.Model;

namespace MarketplaceWebService
{
    /// <summary>The feed calls of MWS.</summary>
    public interface MarketplaceWebService
    {
        SubmitFeedResponse SubmitFeed(SubmitFeedRequest request);
        GetFeedSubmissionListResponse GetFeedSubmissionList(GetFeedSubmissionListRequest request);
        GetFeedSubmissionListByNextTokenResponse GetFeedSubmissionListByNextToken(GetFeedSubmissionListByNextTokenRequest request);
        GetFeedSubmissionResultResponse GetFeedSubmissionResult(GetFeedSubmissionResultRequest request);
    }

    public class MarketplaceWebServiceConfig
    {
        public string ServiceURL { get; private set; }
        public string UserAgent { get; private set; }

        public MarketplaceWebServiceConfig WithServiceURL(string sURL) { ServiceURL = sURL; return this; }
        public bool IsSetServiceURL() => !string.IsNullOrEmpty(ServiceURL);

        public void SetUserAgentHeader(string sApplicationName, string sApplicationVersion, string sProgrammingLanguage)
        {
            if (string.IsNullOrEmpty(sApplicationName) || string.IsNullOrEmpty(sApplicationVersion)) throw new ArgumentException("ApplicationName and ApplicationVersion are required");
            UserAgent = sApplicationName + "/" + sApplicationVersion + " (Language=" + sProgrammingLanguage + ")";
        }
    }

    /// <summary>
    /// The MWS service address is fixed in the callers; no request leaves this process. Feeds are kept per merchant, are
    /// processed at once (an XML feed: each Message succeeds) and answered like MWS (_SUBMITTED_, then _DONE_ with a ProcessingReport).
    /// </summary>
    public class MarketplaceWebServiceClient : MarketplaceWebService
    {
        private class Feed { public FeedSubmissionInfo Info; public string Merchant; public byte[] Content; }
        private static readonly List<Feed> maFeeds = new List<Feed>();
        private const int mlPageSize = 100;

        public MarketplaceWebServiceClient(string sAccessKey, string sSecretKey, string sApplicationName, string sApplicationVersion, MarketplaceWebServiceConfig oConfig)
        {
            if (string.IsNullOrEmpty(sAccessKey) || string.IsNullOrEmpty(sSecretKey)) throw new ArgumentException("AWS access key and secret key are required");
        }

        protected MarketplaceWebServiceClient() { }

        public static string CalculateContentMD5(Stream oContent)
        {
            long lPos = oContent.Position;
            oContent.Position = 0;
            using (var oMD5 = MD5.Create())
            {
                string s = Convert.ToBase64String(oMD5.ComputeHash(oContent));
                oContent.Position = lPos;
                return s;
            }
        }

        private static ResponseMetadata moMeta() => new ResponseMetadata { RequestId = Guid.NewGuid().ToString() };

        public SubmitFeedResponse SubmitFeed(SubmitFeedRequest request)
        {
            if (string.IsNullOrEmpty(request.Merchant) || string.IsNullOrEmpty(request.FeedType) || request.FeedContent == null) throw new MarketplaceWebServiceException("Merchant, FeedType and FeedContent are required");
            byte[] aby;
            using (var ms = new MemoryStream()) { request.FeedContent.CopyTo(ms); aby = ms.ToArray(); }
            request.FeedContent.Position = 0;
            if (!string.IsNullOrEmpty(request.ContentMD5) && request.ContentMD5 != CalculateContentMD5(new MemoryStream(aby))) throw new MarketplaceWebServiceException("ContentMD5 does not match the feed content");
            // Submission ids are numbered in sequence within this process, and all feeds sit in a
            // static list shared by every client and never cleared, so feeds from earlier calls in
            // the same process stay listed.
            var oInfo = new FeedSubmissionInfo { FeedSubmissionId = (50000000000L + maFeeds.Count + 1).ToString(), FeedType = request.FeedType, SubmittedDate = DateTime.UtcNow.ToString("o"), FeedProcessingStatus = "_SUBMITTED_" };
            lock (maFeeds) maFeeds.Add(new Feed { Info = oInfo, Merchant = request.Merchant, Content = aby });
            return new SubmitFeedResponse { SubmitFeedResult = new SubmitFeedResult { FeedSubmissionInfo = oInfo.Copy() }, ResponseMetadata = moMeta() };
        }

        /// <summary>The submissions of the merchant (of the ids asked for), now processed: _DONE_.</summary>
        private static List<FeedSubmissionInfo> maList(string sMerchant, IdList oIDs)
        {
            lock (maFeeds)
                return maFeeds.Where(o => o.Merchant == sMerchant && (oIDs == null || oIDs.Id.Count == 0 || oIDs.Id.Contains(o.Info.FeedSubmissionId))).Select(o =>
                {
                    // The status goes straight from _SUBMITTED_ to _DONE_ the first time a
                    // submission is listed or its result is fetched, without the _IN_PROGRESS_
                    // state that MWS reports while a feed is being processed.
                    if (!o.Info.IsSetCompletedProcessingDate()) { o.Info.StartedProcessingDate = o.Info.CompletedProcessingDate = DateTime.UtcNow.ToString("o"); o.Info.FeedProcessingStatus = "_DONE_"; }
                    return o.Info.Copy();
                }).ToList();
        }

        public GetFeedSubmissionListResponse GetFeedSubmissionList(GetFeedSubmissionListRequest request)
        {
            var a = maList(request.Merchant, request.FeedSubmissionIdList);
            // The next token is just the count of entries to skip, for example "100" for the
            // second page, kept per merchant and reusable; MWS gives opaque tokens instead.
            var oResult = new GetFeedSubmissionListResult { FeedSubmissionInfo = a.Take(mlPageSize).ToList(), HasNext = a.Count > mlPageSize, NextToken = a.Count > mlPageSize ? mlPageSize.ToString() : null };
            if (oResult.HasNext) moTokens[oResult.NextToken + "|" + request.Merchant] = request.FeedSubmissionIdList;
            return new GetFeedSubmissionListResponse { GetFeedSubmissionListResult = oResult, ResponseMetadata = moMeta() };
        }

        private static readonly Dictionary<string, IdList> moTokens = new Dictionary<string, IdList>();

        public GetFeedSubmissionListByNextTokenResponse GetFeedSubmissionListByNextToken(GetFeedSubmissionListByNextTokenRequest request)
        {
            if (!moTokens.TryGetValue(request.NextToken + "|" + request.Merchant, out IdList oIDs)) throw new MarketplaceWebServiceException("NextToken is invalid");
            int lSkip = int.Parse(request.NextToken);
            var a = maList(request.Merchant, oIDs);
            bool bNext = a.Count > lSkip + mlPageSize;
            if (bNext) moTokens[(lSkip + mlPageSize) + "|" + request.Merchant] = oIDs;
            return new GetFeedSubmissionListByNextTokenResponse
            {
                GetFeedSubmissionListByNextTokenResult = new GetFeedSubmissionListByNextTokenResult { FeedSubmissionInfo = a.Skip(lSkip).Take(mlPageSize).ToList(), HasNext = bNext, NextToken = bNext ? (lSkip + mlPageSize).ToString() : null },
                ResponseMetadata = moMeta()
            };
        }

        /// <summary>Writes the ProcessingReport of the feed to the request's stream: every Message of an XML feed processed without error.</summary>
        public GetFeedSubmissionResultResponse GetFeedSubmissionResult(GetFeedSubmissionResultRequest request)
        {
            Feed oFeed;
            lock (maFeeds) oFeed = maFeeds.FirstOrDefault(o => o.Merchant == request.Merchant && o.Info.FeedSubmissionId == request.FeedSubmissionId);
            if (oFeed == null) throw new MarketplaceWebServiceException("FeedSubmissionId " + request.FeedSubmissionId + " not found");
            maList(request.Merchant, new IdList { Id = { request.FeedSubmissionId } });
            // Only literal "<Message>" tags are counted, so a Message tag with attributes or a
            // flat-file feed reports zero messages, and no message ever has an error or a warning,
            // unlike MWS, which validates each message.
            int lMessages = Regex.Matches(Encoding.UTF8.GetString(oFeed.Content), "<Message>").Count;
            string sReport = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><AmazonEnvelope><Header><DocumentVersion>1.02</DocumentVersion><MerchantIdentifier>" + oFeed.Merchant
                + "</MerchantIdentifier></Header><MessageType>ProcessingReport</MessageType><Message><MessageID>1</MessageID><ProcessingReport><DocumentTransactionID>" + oFeed.Info.FeedSubmissionId
                + "</DocumentTransactionID><StatusCode>Complete</StatusCode><ProcessingSummary><MessagesProcessed>" + lMessages + "</MessagesProcessed><MessagesSuccessful>" + lMessages
                + "</MessagesSuccessful><MessagesWithError>0</MessagesWithError><MessagesWithWarning>0</MessagesWithWarning></ProcessingSummary></ProcessingReport></Message></AmazonEnvelope>";
            byte[] aby = Encoding.UTF8.GetBytes(sReport);
            request.FeedSubmissionResult.Write(aby, 0, aby.Length);
            request.FeedSubmissionResult.Flush();
            return new GetFeedSubmissionResultResponse { GetFeedSubmissionResultResult = new GetFeedSubmissionResultResult { ContentMD5 = CalculateContentMD5(new MemoryStream(aby)) }, ResponseMetadata = moMeta() };
        }
    }

    public class MarketplaceWebServiceException : Exception
    {
        public MarketplaceWebServiceException(string sMessage) : base(sMessage) { }
    }
}

namespace MarketplaceWebService.Mock
{
    /// <summary>The test session of MWS (Amazon property MockSession): answers as the client does, without keys.</summary>
    public class MarketplaceWebServiceMock : MarketplaceWebServiceClient
    {
        public MarketplaceWebServiceMock() { }
    }
}
