// Stand-in for the enums of Microsoft.Exchange.WebServices.Data (EWS Managed API) that part 022 uses.
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }
    /// <summary>
    /// Only five folders of the EWS enum are listed; Inbox and the other mail folders are absent
    /// here.
    /// </summary>
    public enum WellKnownFolderName { MsgFolderRoot, Calendar, Contacts, Tasks, PublicFoldersRoot }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum ChangeType { Create, Update, Delete }
    public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }
    public enum Importance { Low, Normal, High }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Day, Weekday, WeekendDay }
    public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }
    public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }
    public enum PhoneNumberKey { BusinessFax, BusinessPhone, BusinessPhone2, HomeFax, HomePhone, HomePhone2, MobilePhone, OtherFax }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum PhysicalAddressKey { Business, Home, Other }
    public enum SyncFolderItemsScope { NormalItems }
    public enum LogicalOperator { And, Or }
    public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }
    public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }
    public enum SendInvitationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }
    public enum SendInvitationsOrCancellationsMode { SendToNone, SendOnlyToAll, SendToAllAndSaveCopy }
    public enum FolderTraversal { Shallow, Deep }
    public enum BodyType { HTML, Text }
    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }
    /// <summary>
    /// Only four of the many EWS error codes are present.
    /// </summary>
    public enum ServiceError { NoError = 0, ErrorItemNotFound = 1, ErrorFolderNotFound = 2, ErrorInvalidUrl = 3 }
    [Flags] public enum TraceFlags : long { None = 0, EwsRequest = 1, EwsResponse = 2 }
}
