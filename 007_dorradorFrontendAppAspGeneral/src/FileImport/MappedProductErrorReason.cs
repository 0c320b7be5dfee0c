/*
 * Per-product result codes of a file import; None is the default.
 */
namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    public enum MappedProductErrorReason { None = 0, ExistingDocumentSkipped, NoUniqueExistingDocumentFound, CreateDocumentFailed, DeleteExistingDocumentFailed, CopyFileFailed }
}
