namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    /// <summary>Languages the webshop picture reference is shown in.</summary>
    public enum WebshopDocumentPictureDetails { AllLanguages = 0, DefaultLanguage = 1 }
}
