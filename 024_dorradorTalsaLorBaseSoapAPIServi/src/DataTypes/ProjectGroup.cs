/*
 * Describes a project group by name, description and tree string; Project refers to a group
 * through its ProjectGroupName.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProjectGroup : DataObject
    {
        public string ProjectGroupDesc { get => mS("ProjectGroupDesc"); set => mSet("ProjectGroupDesc", value); }
        public string ProjectGroupName { get => mS("ProjectGroupName"); set => mSet("ProjectGroupName", value); }
        public string ProjectGroupTree { get => mS("ProjectGroupTree"); set => mSet("ProjectGroupTree", value); }
    }
}
