namespace dorrador.Sys.Xml
{
    /// <summary>Reason why the last load of an XmlDocument failed.</summary>
    public class XmlParseError
    {
        public string reason = "";
    }
}
