/*
 * Describes a project activity by ID, number and description, with an inactive flag; each value is
 * read and written under a key equal to its property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProjectActivity : DataObject
    {
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public string ProjectActivityDesc { get => mS("ProjectActivityDesc"); set => mSet("ProjectActivityDesc", value); }
        public int ProjectActivityID { get => mL("ProjectActivityID"); set => mSet("ProjectActivityID", value); }
        public string ProjectActivityNumber { get => mS("ProjectActivityNumber"); set => mSet("ProjectActivityNumber", value); }
    }
}
