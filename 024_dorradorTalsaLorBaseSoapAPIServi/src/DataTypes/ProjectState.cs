/*
 * Describes a project state by name and description; Project refers to a state through its
 * ProjectStateName.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProjectState : DataObject
    {
        public string ProjectStateDesc { get => mS("ProjectStateDesc"); set => mSet("ProjectStateDesc", value); }
        public string ProjectStateName { get => mS("ProjectStateName"); set => mSet("ProjectStateName", value); }
    }
}
