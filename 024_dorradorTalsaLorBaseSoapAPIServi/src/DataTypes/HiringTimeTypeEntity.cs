/*
 * Pairs an entity ID with its description, as one element of a time type's entity list.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class HiringTimeTypeEntity : DataObject
    {
        public string EntityDesc { get => mS("EntityDesc"); set => mSet("EntityDesc", value); }
        public int EntityID { get => mL("EntityID"); set => mSet("EntityID", value); }
    }
}
