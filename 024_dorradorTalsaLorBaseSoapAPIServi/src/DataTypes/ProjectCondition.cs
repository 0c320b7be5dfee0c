/*
 * Filters projects by a project number range and by a list of projects that starts empty; neither
 * bound is checked against the other.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProjectCondition : DataObject
    {
        public string ProjectNumberFrom { get => mS("ProjectNumberFrom"); set => mSet("ProjectNumberFrom", value); }
        public string ProjectNumberTo { get => mS("ProjectNumberTo"); set => mSet("ProjectNumberTo", value); }
        public List<Project> Projects { get; set; } = new List<Project>();
    }
}
