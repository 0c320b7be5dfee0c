namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    /// <summary>Placeholder of the templates ({ProductNumber}) and the product field it stands for.</summary>
    public class FieldTemplatePlaceholder
    {
        public string Placeholder { get; set; }
        public string SQLField { get; set; }
    }
}
