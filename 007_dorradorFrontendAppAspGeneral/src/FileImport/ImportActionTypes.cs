namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    /// <summary>Handling of documents the product already holds under the same file name.</summary>
    public enum ImportActionTypes { SkipExisting = 0, ReplaceExisting = 1, DeleteAllAndAdd = 2 }
}
