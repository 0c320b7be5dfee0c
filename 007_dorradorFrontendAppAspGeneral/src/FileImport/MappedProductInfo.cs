namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    /// <summary>A product a file was mapped to, with the names taken from the templates and the import result.</summary>
    public class MappedProductInfo
    {
        public int ProductID { get; set; }
        public string ProductNumber { get; set; }
        public string NewFileName { get; set; }
        public string AltText { get; set; }
        public int NewDocumentID { get; set; }
        public MappedProductErrorReason ErrorReason { get; set; }
    }
}
