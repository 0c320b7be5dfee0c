using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Manufacturing.Components
{
    /// <summary>A position of a bill of materials (tdComponentPos): its columns in oMember.</summary>
    public class ComponentPos
    {
        public DynamicObject oMember = new DynamicObject();

        /// <summary>A new position of the type (PublicEnums.wfEnumComponentPosTypes), top level, quantity 1.</summary>
        public bool gbNew(ClientInfo oClientInfo, int lComponentPosTypeID)
        {
            oMember = new DynamicObject();
            oMember["ComponentPosTypeID"] = lComponentPosTypeID;
            oMember["ParentID"] = 0;
            oMember["Quantity"] = 1m;
            return true;
        }
    }
}
