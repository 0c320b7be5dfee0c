namespace dorrador.Sys.Main
{
    /// <summary>One lock of a SysLockCol; bLocked while SysLocks holds it.</summary>
    public class SysLockColItem
    {
        public PublicEnums.wfEnumSysLockTypes nLockType;
        public string sLockName;
        public string sLockID;
        public bool bLocked;
    }
}
