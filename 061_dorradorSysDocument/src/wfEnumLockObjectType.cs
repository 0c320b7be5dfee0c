namespace dorrador.Sys.Document
{
    /// <summary>Document reference types (tsDocumentReferenceTypes.TypeID) used in code.</summary>
    public enum wfEnumLockObjectType
    {
        DOCLOCKOBJ_SO = 20,
        DOCLOCKOBJ_SC_POSITION = 21
    }
}
