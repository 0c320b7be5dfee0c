/*
 * Two classes turn Newtonsoft JSON tokens into read-only objects: a protocol entry with text,
 * type, context, filename and time, and validation details with a title, a detail and a map from
 * affected element names to reasons. Each constructor reads its token once, and the getters only
 * return the stored fields. A null token leaves every field at its default.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;

using Newtonsoft.Json.Linq;

namespace dorrador.TalsaLor.Accounting.DatevOnline
{
    public class ProtocolEntry
    {
        #region private fields
        private string _text;
        private string _type;
        private string _context;
        private string _filename;
        private DateTime _time;
        #endregion

        #region Public Methods
        public string Text { get { return _text; } }
        public string Type { get { return _type; } }
        public string Context { get { return _context; } }
        public string Filename { get { return _filename; } }
        public DateTime Time { get { return _time; } }
        #endregion

        public ProtocolEntry(ClientInfo oClientInfo, JToken oEntry)
        {
            if (oEntry != null)
            {
                // The explicit string cast gives null when the key is missing.
                _text = (string)oEntry["text"];
                var timeToken = oEntry.SelectToken("time");
                if (timeToken != null)
                {
                    // Time is set only when the token is already a JSON date; otherwise it stays
                    // DateTime.MinValue.
                    if (timeToken.Type == JTokenType.Date)
                        _time = (DateTime)timeToken;
                }
                _type = (string)oEntry["type"];
                _context = (string)oEntry["context"];
                _filename = (string)oEntry["filename"];
            }
        }
    }

    internal class ValidationDetails
    {
        #region private fields
        private string _title;
        private string _detail;
        private Dictionary<string, string> _affectedElements;
        #endregion

        #region Public Methods
        public string Title { get { return _title; } }
        public string Detail { get { return _detail; } }
        public Dictionary<string, string> AffectedElements { get { return _affectedElements; } }
        #endregion

        public ValidationDetails(JToken oValidationDetails)
        {
            if (oValidationDetails != null)
            {
                _title = (string)oValidationDetails["title"];
                _detail = (string)oValidationDetails["detail"];

                // The cast throws if affected_elements is present but not an array.
                var eAffectedElements = (JArray)oValidationDetails["affected_elements"];
                // When the array is missing or empty, AffectedElements stays null rather than
                // empty.
                if (eAffectedElements != null && eAffectedElements.Count > 0)
                {
                    _affectedElements = new Dictionary<string, string>();
                    foreach (JToken eAffectedElement in eAffectedElements.Children())
                    {
                        string sName = (string)eAffectedElement["name"];
                        string sReason = (string)eAffectedElement["reason"];
                        // Elements without a name are skipped; their reason may still be null.
                        if (!string.IsNullOrEmpty(sName))
                        {
                            // Add throws on a duplicate name, e.g. two elements both named "x".
                            _affectedElements.Add(sName, sReason);
                        }
                    }

                }
            }
        }
    }

}
