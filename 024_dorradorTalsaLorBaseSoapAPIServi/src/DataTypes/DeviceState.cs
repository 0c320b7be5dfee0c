/*
 * Holds a device state's int ID and description, each kept in the inherited oDyn under its own
 * property name.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class DeviceState : DataObject
    {
        public string StateDesc { get => mS("StateDesc"); set => mSet("StateDesc", value); }
        public int StateID { get => mL("StateID"); set => mSet("StateID", value); }
    }
}
