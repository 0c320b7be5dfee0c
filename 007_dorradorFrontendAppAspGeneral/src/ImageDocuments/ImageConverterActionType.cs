namespace dorrador.FrontendApp.AspGeneral.ImageDocuments
{
    /// <summary>What to do when the image already exists in the target size.</summary>
    public enum ImageConverterActionType
    {
        Skip = 0,
        Override = 1
    }
}
