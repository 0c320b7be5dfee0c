/*
 * Holds one error entry: number, text, source, kind and level, as Errors.bAdd fills it.
 */
namespace dorrador.Sys.Data
{
    /// <summary>One entry of <see cref="Errors"/>.</summary>
    public class ErrorItem
    {
        public int lNumber;
        public string sText;
        public string sSource;
        public PublicEnums.wfEnumErrorTypes nType;
        public int lLevel;
    }
}
