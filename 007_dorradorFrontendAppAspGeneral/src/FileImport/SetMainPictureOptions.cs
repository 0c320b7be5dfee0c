namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    /// <summary>Which imported picture becomes the product's main picture.</summary>
    public enum SetMainPictureOptions { None = 0, IfNoMainPicture = 1, Always = 2 }
}
