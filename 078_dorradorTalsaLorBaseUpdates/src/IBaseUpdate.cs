using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Base.Updates.wfIBaseUpdate
{
    /// <summary>Handler the base edit dialog calls after saving a record (registered per edit page).</summary>
    public interface IBaseUpdate
    {
        bool gbBaseUpdate(ClientInfo oClientInfo, BaseUpdateInfo oUpdate);
    }
}
