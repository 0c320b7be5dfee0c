using System.Text.RegularExpressions;

namespace dorrador.Sys.Tools
{
    /// <summary>A regular expression kept for repeated checks.</summary>
    public class RegEx
    {
        private readonly Regex mRegex;

        public RegEx(string sPattern) { mRegex = new Regex(sPattern); }

        /// <summary>True when the pattern is found in the text (an empty text never matches).</summary>
        public bool bMatches(string sText) { return !string.IsNullOrEmpty(sText) && mRegex.IsMatch(sText); }
    }
}
