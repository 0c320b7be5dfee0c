/*
 * Describes a project by ID, number, matchcode, customer, division, price list, manager, and group
 * and state names, plus an attribute list that starts empty. Group and state are referenced by
 * name rather than by ID, which matches the name properties on ProjectGroup and ProjectState.
 * Scalars go through the keyed base accessors.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Project : DataObject
    {
        public List<Attribute> Attributes { get; set; } = new List<Attribute>();
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public int DivisionNr { get => mL("DivisionNr"); set => mSet("DivisionNr", value); }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public int PriceList { get => mL("PriceList"); set => mSet("PriceList", value); }
        public string ProjectGroupName { get => mS("ProjectGroupName"); set => mSet("ProjectGroupName", value); }
        public int ProjectID { get => mL("ProjectID"); set => mSet("ProjectID", value); }
        public string ProjectManager { get => mS("ProjectManager"); set => mSet("ProjectManager", value); }
        public string ProjectNumber { get => mS("ProjectNumber"); set => mSet("ProjectNumber", value); }
        public string ProjectStateName { get => mS("ProjectStateName"); set => mSet("ProjectStateName", value); }
    }
}
