/*
 * Lookup entry for a contact topic, holding an ID, a description and an Inactive flag through
 * inherited keyed accessors.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesContactTopic : DataObject
    {
        public bool Inactive { get => mB("Inactive"); set => mSet("Inactive", value); }
        public string TopicDesc { get => mS("TopicDesc"); set => mSet("TopicDesc", value); }
        public int TopicID { get => mL("TopicID"); set => mSet("TopicID", value); }
    }
}
