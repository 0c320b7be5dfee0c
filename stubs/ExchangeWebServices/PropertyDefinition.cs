// Stand-in for EWS PropertyDefinition and the schemas part 022 names: a property read from an item for filters.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class PropertyDefinition
    {
        internal readonly string msName;
        /// <summary>
        /// Reads the value from an item so that filters run locally, where EWS filters on the
        /// server. The AppointmentSchema getters give null for an item that is not an appointment.
        /// </summary>
        internal readonly Func<object, object> mGet;
        internal PropertyDefinition(string sName, Func<object, object> oGet) { msName = sName; mGet = oGet; }
        public override string ToString() => msName;
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id", o => ((Item)o).Id?.UniqueId);
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject", o => ((Item)o).Subject);
        public static readonly PropertyDefinition TextBody = new PropertyDefinition("TextBody", o => ((Item)o).TextBody);
        public static readonly PropertyDefinition DateTimeCreated = new PropertyDefinition("DateTimeCreated", o => ((Item)o).DateTimeCreated);
        public static readonly PropertyDefinition LastModifiedTime = new PropertyDefinition("LastModifiedTime", o => ((Item)o).LastModifiedTime);
    }

    public static class AppointmentSchema
    {
        public static readonly PropertyDefinition Start = new PropertyDefinition("Start", o => (o as Appointment)?.Start);
        public static readonly PropertyDefinition End = new PropertyDefinition("End", o => (o as Appointment)?.End);
        public static readonly PropertyDefinition ICalUid = new PropertyDefinition("ICalUid", o => (o as Appointment)?.ICalUid);
    }

    public static class ContactSchema
    {
        public static readonly PropertyDefinition Birthday = new PropertyDefinition("Birthday", o => (o as Contact)?.Birthday);
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName", o => ((Folder)o).DisplayName);
        public static readonly PropertyDefinition FolderClass = new PropertyDefinition("FolderClass", o => ((Folder)o).FolderClass);
    }
}
