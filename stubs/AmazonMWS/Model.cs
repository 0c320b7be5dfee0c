// Stands in for the request/response types of the Amazon MWS Feeds client library (MarketplaceWebService.Model).
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace MarketplaceWebService.Model
{
    public class IdList
    {
        public List<string> Id { get; set; } = new List<string>();
    }

    public class ResponseMetadata
    {
        public string RequestId { get; set; }
    }

    public class FeedSubmissionInfo
    {
        public string FeedSubmissionId { get; set; }
        public string FeedType { get; set; }
        public string SubmittedDate { get; set; }
        public string FeedProcessingStatus { get; set; }
        public string StartedProcessingDate { get; set; }
        public string CompletedProcessingDate { get; set; }
        /// <summary>
        /// Both IsSet methods here count an empty string as not set; the MWS client library's IsSet
        /// methods test only for null, so an empty value counts as set there.
        /// </summary>
        public bool IsSetCompletedProcessingDate() => !string.IsNullOrEmpty(CompletedProcessingDate);
        public bool IsSetFeedProcessingStatus() => !string.IsNullOrEmpty(FeedProcessingStatus);
        internal FeedSubmissionInfo Copy() => (FeedSubmissionInfo)MemberwiseClone();
        internal XElement ToXElement() => new XElement("FeedSubmissionInfo", new XElement("FeedSubmissionId", FeedSubmissionId), new XElement("FeedType", FeedType),
            new XElement("SubmittedDate", SubmittedDate), new XElement("FeedProcessingStatus", FeedProcessingStatus),
            IsSetCompletedProcessingDate() ? new XElement("CompletedProcessingDate", CompletedProcessingDate) : null);
    }

    /// <summary>Request fields set as With…(value).</summary>
    public abstract class MerchantRequest<T> where T : MerchantRequest<T>
    {
        public string Merchant { get; set; }
        public string MWSAuthToken { get; set; }
        public T WithMerchant(string s) { Merchant = s; return (T)this; }
        public T WithMWSAuthToken(string s) { MWSAuthToken = s; return (T)this; }
    }

    public class SubmitFeedRequest : MerchantRequest<SubmitFeedRequest>
    {
        public IdList MarketplaceIdList { get; set; }
        public Stream FeedContent { get; set; }
        public string FeedType { get; set; }
        public string FeedOptions { get; set; }
        public string ContentMD5 { get; set; }
        public SubmitFeedRequest WithMarketplaceIdList(IdList o) { MarketplaceIdList = o; return this; }
        public SubmitFeedRequest WithFeedContent(Stream o) { FeedContent = o; return this; }
        public SubmitFeedRequest WithFeedType(string s) { FeedType = s; return this; }
        public SubmitFeedRequest WithFeedOptions(string s) { FeedOptions = s; return this; }
        public SubmitFeedRequest WithContentMD5(string s) { ContentMD5 = s; return this; }
    }

    public class SubmitFeedResult
    {
        public FeedSubmissionInfo FeedSubmissionInfo { get; set; }
    }

    public class SubmitFeedResponse
    {
        public SubmitFeedResult SubmitFeedResult { get; set; }
        public ResponseMetadata ResponseMetadata { get; set; }
        public string ToXML() => new XElement("SubmitFeedResponse", new XElement("SubmitFeedResult", SubmitFeedResult.FeedSubmissionInfo.ToXElement()),
            new XElement("ResponseMetadata", new XElement("RequestId", ResponseMetadata.RequestId))).ToString();
    }

    public class GetFeedSubmissionListRequest : MerchantRequest<GetFeedSubmissionListRequest>
    {
        public IdList FeedSubmissionIdList { get; set; }
    }

    public class GetFeedSubmissionListResult
    {
        public List<FeedSubmissionInfo> FeedSubmissionInfo { get; set; } = new List<FeedSubmissionInfo>();
        public bool HasNext { get; set; }
        public string NextToken { get; set; }
    }

    public class GetFeedSubmissionListResponse
    {
        public GetFeedSubmissionListResult GetFeedSubmissionListResult { get; set; }
        public ResponseMetadata ResponseMetadata { get; set; }
        public string ToXML() => mXml.ToXML("GetFeedSubmissionListResponse", GetFeedSubmissionListResult.FeedSubmissionInfo, GetFeedSubmissionListResult.HasNext, GetFeedSubmissionListResult.NextToken, ResponseMetadata);
    }

    public class GetFeedSubmissionListByNextTokenRequest : MerchantRequest<GetFeedSubmissionListByNextTokenRequest>
    {
        public string NextToken { get; set; }
        public GetFeedSubmissionListByNextTokenRequest WithNextToken(string s) { NextToken = s; return this; }
    }

    public class GetFeedSubmissionListByNextTokenResult : GetFeedSubmissionListResult { }

    public class GetFeedSubmissionListByNextTokenResponse
    {
        public GetFeedSubmissionListByNextTokenResult GetFeedSubmissionListByNextTokenResult { get; set; }
        public ResponseMetadata ResponseMetadata { get; set; }
        public string ToXML() => mXml.ToXML("GetFeedSubmissionListByNextTokenResponse", GetFeedSubmissionListByNextTokenResult.FeedSubmissionInfo, GetFeedSubmissionListByNextTokenResult.HasNext, GetFeedSubmissionListByNextTokenResult.NextToken, ResponseMetadata);
    }

    internal static class mXml
    {
        internal static string ToXML(string sName, List<FeedSubmissionInfo> a, bool bHasNext, string sNextToken, ResponseMetadata oMeta) =>
            new XElement(sName, new XElement(sName.Replace("Response", "Result"), new XElement("HasNext", bHasNext), sNextToken == null ? null : new XElement("NextToken", sNextToken),
                a.ConvertAll(o => o.ToXElement())), new XElement("ResponseMetadata", new XElement("RequestId", oMeta.RequestId))).ToString();
    }

    public class GetFeedSubmissionResultRequest : MerchantRequest<GetFeedSubmissionResultRequest>
    {
        public string FeedSubmissionId { get; set; }
        public Stream FeedSubmissionResult { get; set; }
        public GetFeedSubmissionResultRequest WithFeedSubmissionId(string s) { FeedSubmissionId = s; return this; }
        public GetFeedSubmissionResultRequest WithFeedSubmissionResult(Stream o) { FeedSubmissionResult = o; return this; }
    }

    public class GetFeedSubmissionResultResult
    {
        public string ContentMD5 { get; set; }
    }

    public class GetFeedSubmissionResultResponse
    {
        public GetFeedSubmissionResultResult GetFeedSubmissionResultResult { get; set; }
        public ResponseMetadata ResponseMetadata { get; set; }
    }
}
