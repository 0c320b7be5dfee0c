/*
 * Why one import file failed; None, the zero default, means success.
 */
namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    public enum FileImportErrorReason { None = 0, DeleteTempFileFailed, ExtensionNotAllowed, MappingFailed }
}
