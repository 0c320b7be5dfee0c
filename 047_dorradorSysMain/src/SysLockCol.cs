using System.Collections.Generic;

namespace dorrador.Sys.Main
{
    /// <summary>Locks taken all or nothing by SysLocks.gbSetSysLockCol.</summary>
    public class SysLockCol : List<SysLockColItem>
    {
    }
}
