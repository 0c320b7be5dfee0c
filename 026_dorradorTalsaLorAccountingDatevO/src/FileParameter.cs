namespace dorrador.TalsaLor.Accounting.DatevOnline
{
    /// <summary>A file to upload: content, name and MIME type.</summary>
    public class FileParameter
    {
        public byte[] Data { get; }
        public string FileName { get; }
        public string ContentType { get; }

        public FileParameter(byte[] abyData, string sFileName, string sContentType)
        {
            Data = abyData;
            FileName = sFileName;
            ContentType = sContentType;
        }
    }
}
