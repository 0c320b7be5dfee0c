namespace dorrador.FrontendApp.AspGeneral.ImageDocuments {
    /// <summary>
    /// Requested target size and scaling rules for a resized image document. Nothing here enforces
    /// positive dimensions.
    /// </summary>
    public class ImageSize {
        public int lWidthInPx { get; set; }
        public int lHeightInPx { get; set; }
        public string sDesc { get; set; }
        public string sName { get; set; }
        public bool bKeepResolution { get; set; } // zwingend im gleichen Format wie die ang. Auflösung ansonsten würde das Bild ggf verzerrt
        public bool bNoEnlarge { get; set; } // nicht vergrößern wenn Bild kleiner als lWidthInPx, lHeightInPx
    }

}
