-- Framework tables (dorrador.Sys.Data and the login), plainest form. T-SQL booleans are int -1/0.
CREATE TABLE tsClients (
  ClientID varchar(50) PRIMARY KEY,
  AppName varchar(100),
  UserInitials varchar(50),
  DatabaseName varchar(100),
  ClientInfo text,
  LoginDate timestamp,
  LastAccess timestamp,
  CMSUsed int DEFAULT 0,
  ClientCookie varchar(100)
);
CREATE TABLE tsClientHistory (
  ClientID varchar(50),
  AppName varchar(100),
  UserName varchar(50),
  DatabaseName varchar(100),
  LoginDate timestamp,
  LastAccess timestamp,
  LogoffDate timestamp
);
CREATE TABLE tsClientValues (
  ClientID varchar(50),
  ValueName varchar(255),
  ClientValue text,
  PRIMARY KEY (ClientID, ValueName)
);
CREATE TABLE tsRecordIDs (
  TableName varchar(128) PRIMARY KEY,
  LastID int NOT NULL
);
CREATE TABLE tsUserDatabases (
  UserID varchar(50),
  DatabaseName varchar(100),
  PRIMARY KEY (UserID, DatabaseName)
);
-- Sys.Main / Sys.Permissions: event and process registrations, settings, users, permissions, entities.
CREATE TABLE IF NOT EXISTS tsSysEvents (EventPublisher varchar(100) NOT NULL, EventName varchar(100) NOT NULL, EventType int NOT NULL,
  EventIndex int NOT NULL DEFAULT 0, ComponentName varchar(255), ClassName varchar(255) NOT NULL, PartnerID varchar(50), ModuleID varchar(50));
CREATE TABLE IF NOT EXISTS tsServerProcesses (ProcessName varchar(100) PRIMARY KEY, ProcessDesc varchar(255), ComponentName varchar(255), ClassName varchar(255) NOT NULL);
CREATE TABLE IF NOT EXISTS tsSettings (Setting varchar(100) PRIMARY KEY, SettingValue text);
CREATE TABLE IF NOT EXISTS tsBackgroundProcesses (ProcessID int PRIMARY KEY, UserName varchar(50), ProcessDesc varchar(255), CanCancel int DEFAULT 0,
  ReferenceType varchar(50), StartDate timestamp, EndDate timestamp, LastProgressDate timestamp, IsRunning int DEFAULT 0, RecordCount int DEFAULT 0, CurrentRecord int DEFAULT 0);
CREATE TABLE IF NOT EXISTS tsUsers (UserInitials varchar(50) PRIMARY KEY, UserName varchar(100), UserPwd varchar(255), InActive int DEFAULT 0,
  LoginFailures int DEFAULT 0, LoginFailureDate timestamp, UserLanguage varchar(10), UserDesc varchar(255), UserName1 varchar(100), UserName2 varchar(100),
  UserFunction varchar(100), UserEMail varchar(255), UserTelephone varchar(50), UserMobilePhone varchar(50), UserFax varchar(50), AspDatabaseName varchar(100),
  PwdNotExpires int DEFAULT 0, LastPwdChangeDate timestamp, UseTwoFactorAuth int DEFAULT 0, TwoFactorAuthSecretKey varchar(100), LastAuthenticationCode varchar(50));
CREATE TABLE IF NOT EXISTS tsUserEditions (UserName varchar(50) PRIMARY KEY, UserType int DEFAULT 0, Edition varchar(255));
CREATE TABLE IF NOT EXISTS tsDatabases (DatabaseName varchar(100) PRIMARY KEY, Edition varchar(255), Country varchar(10), PackageID int DEFAULT 0);
CREATE TABLE IF NOT EXISTS tsUserGroupMembers (UserGroup varchar(50) NOT NULL, MemberName varchar(50) NOT NULL, MemberType int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS tsSecBaseData (PropertyName varchar(100) PRIMARY KEY, PropertyValue varchar(255));
CREATE TABLE IF NOT EXISTS tsSecPermissions (PermissionName varchar(255) NOT NULL, UserName varchar(50) NOT NULL, UserType int NOT NULL DEFAULT 0, Permission int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS tsSecItemApprovals (EntityID int NOT NULL, ItemID int NOT NULL, UserName varchar(50) NOT NULL, UserType int NOT NULL DEFAULT 0, Permission int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS tsAddInModules (PartnerID varchar(50) NOT NULL, ModuleID varchar(50) NOT NULL, ModuleDesc varchar(255), InActive int DEFAULT 0);
CREATE TABLE IF NOT EXISTS tsEntities (EntityID int PRIMARY KEY, EntityName varchar(100) NOT NULL, ItemDescription varchar(255), DBTableName varchar(100),
  DBIndexField varchar(100), DBIndexFieldType int DEFAULT 0, ExternalIndexField varchar(100), DescriptionField varchar(255), DescriptionTable varchar(255),
  DescriptionClause varchar(255), DBDefaultClause varchar(255), DBInActiveField varchar(100), UniqueField varchar(100), DataSource int DEFAULT 0, GroupTreeField varchar(100));
CREATE TABLE IF NOT EXISTS tsEntityTrees (EntityName varchar(100), SubTreeField varchar(100));
CREATE TABLE IF NOT EXISTS tsEntityDelete (EntityName varchar(100) NOT NULL, DeleteIndex int NOT NULL DEFAULT 0, PartnerID varchar(50), ModuleID varchar(50),
  ExistsQuery text, TrueAction text, FalseAction text, MessageText varchar(255), DataSource int DEFAULT 0);
CREATE TABLE IF NOT EXISTS tdPeriods (Period int PRIMARY KEY, FiscalYear int, PeriodDesc varchar(50), StartDate timestamp, EndDate timestamp,
  YearEndPeriod int DEFAULT 0, PeriodClosed int DEFAULT 0, IsLocked int DEFAULT 0);
-- Tables of the framework parts 052 and 060-067 (documents, binary storage, workflow rules, data views, notifications).
CREATE TABLE IF NOT EXISTS tdDocuments (
  DocumentID int PRIMARY KEY,
  DocumentPath varchar(500),
  DocumentDesc varchar(255),
  DocumentType int,
  DocumentTypeDesc varchar(100),
  DocumentGroup varchar(100),
  PrivateDocID int DEFAULT 0,
  SystemDoc int DEFAULT 0,
  FromMail int DEFAULT 0,
  UserName varchar(50),
  DocumentVersion int DEFAULT 1,
  VersionSize numeric(19,4) DEFAULT 0,
  PortalAdressID int,
  PortalContactID int,
  CreationDate timestamp,
  CreationUser varchar(50)
);
CREATE TABLE IF NOT EXISTS tdDocumentReferences (
  DocumentID int NOT NULL,
  ReferenceID int NOT NULL,
  TypeID int NOT NULL,
  IsMainPicture int DEFAULT 0,
  ShowLanguage varchar(10),
  PRIMARY KEY (DocumentID, ReferenceID, TypeID)
);
CREATE TABLE IF NOT EXISTS tdDocumentBinary (
  PrivateDocID int PRIMARY KEY,
  BinaryData bytea,
  FileName varchar(255)
);
CREATE TABLE IF NOT EXISTS tsDocumentTypes (
  DocumentTypeID int PRIMARY KEY,
  DocumentType varchar(50),
  DocumentTypeDescIIS varchar(100),
  FileExtensions varchar(100),
  Image int DEFAULT 0
);
INSERT INTO tsDocumentTypes (DocumentTypeID, DocumentType, DocumentTypeDescIIS, FileExtensions, Image) VALUES
  (1, 'Image', 'image/jpeg', ';jpg;jpeg;', -1),
  (2, 'PDF', 'application/pdf', ';pdf;', 0),
  (3, 'Word', 'application/msword', ';doc;docx;', 0),
  (4, 'Excel', 'application/vnd.ms-excel', ';xls;xlsx;', 0),
  (5, 'Text', 'text/plain', ';txt;csv;', 0),
  (6, 'HTML', 'text/html', ';htm;html;', 0),
  (7, 'ZIP', 'application/zip', ';zip;', 0),
  (8, 'XML', 'text/xml', ';xml;', 0),
  (9, 'Image', 'image/gif', ';gif;', -1),
  (10, 'Calendar', 'text/calendar', ';ics;', 0),
  (11, 'Mail', 'message/rfc822', ';eml;msg;', 0),
  (27, 'Image', 'image/png', ';png;', -1),
  (28, 'Image', 'image/bmp', ';bmp;', -1)
ON CONFLICT DO NOTHING;
CREATE TABLE IF NOT EXISTS tsDocumentReferenceTypes (
  TypeID int PRIMARY KEY,
  TypeDesc varchar(100),
  EntityName varchar(100),
  MainGroupID int DEFAULT 0
);
INSERT INTO tsDocumentReferenceTypes (TypeID, TypeDesc, EntityName, MainGroupID) VALUES
  (2, 'Artikel', 'Products', 0),
  (3, 'Kataloge', 'ProductCatalogs', 0),
  (10, 'Supportfälle', 'SupportCases', 0),
  (20, 'Aufträge', 'SalesOrders', 0),
  (21, 'Warenkorbpositionen', 'ShoppingCartPositions', 0),
  (45, 'Buchungen', 'SessionPos', 0)
ON CONFLICT DO NOTHING;
CREATE TABLE IF NOT EXISTS tdWorkflowRules (
  RuleID int PRIMARY KEY,
  EventID int NOT NULL,
  EntityID int DEFAULT 0,
  ActionName varchar(100),
  ActionParams text,
  InActive int DEFAULT 0
);
CREATE TABLE IF NOT EXISTS tdDataViews (
  DataViewID int PRIMARY KEY,
  DataViewName varchar(100),
  DataSource varchar(1000),
  WhereClause varchar(2000),
  OrderBy varchar(500)
);
CREATE TABLE IF NOT EXISTS tdDataViewFields (
  DataViewID int NOT NULL,
  FieldID int NOT NULL,
  FieldName varchar(255),
  FieldDesc varchar(255),
  SortIndex int DEFAULT 0,
  PRIMARY KEY (DataViewID, FieldID)
);
CREATE TABLE IF NOT EXISTS tsNotifications (
  NotificationID int PRIMARY KEY,
  UserName varchar(50),
  NotificationType varchar(50),
  RecordID int,
  CreationDate timestamp,
  ReadState int DEFAULT 0
);
-- Reporting: the report runner (011 MainReporting/MainExport) and the report interface (053 ReportingTools).
CREATE TABLE IF NOT EXISTS tsReportingPage (ReportingName varchar(100) PRIMARY KEY, ReportingDesc varchar(255), BusinessComponent varchar(255),
  BusinessTask varchar(255), BusinessTaskFullName varchar(255), RecordsPerPage int DEFAULT 0, FontSize varchar(20), FixedLineHeight int DEFAULT 0,
  CompanyInfo int DEFAULT 0, IsLandscape int DEFAULT 0, UserColWidths varchar(1000), UserSettings int DEFAULT 0, PDFPageFormat varchar(20));
CREATE TABLE IF NOT EXISTS tsReportingPageDialogs (ReportingName varchar(100) NOT NULL, TemplateName varchar(255));
CREATE TABLE IF NOT EXISTS tsReportingSettings (SettingID int PRIMARY KEY, ReportingSettingName varchar(255) NOT NULL, UserName varchar(50) NOT NULL,
  RecordsPerPage int DEFAULT 0, FontSize varchar(20), CompanyInfo int, IsLandscape int, FixedLineHeight int);
CREATE TABLE IF NOT EXISTS tsReportingSettingCols (SettingID int NOT NULL, ColDesc varchar(255) NOT NULL, ShowCol int DEFAULT -1, ColWidth varchar(20), NewDesc varchar(255));
-- Attributes (Kennzeichen): tdAttributeValues has one column Attr_<AttributeName> per attribute, added when the attribute is created.
CREATE TABLE IF NOT EXISTS tdAttributes (AttributeName varchar(50) PRIMARY KEY, AttributeDesc varchar(255), AttributeType int DEFAULT 0, AttributeGroup varchar(50), SortKey int DEFAULT 0);
CREATE TABLE IF NOT EXISTS tdAttributeTargets (AttributeName varchar(50) NOT NULL, AttributeEntity int NOT NULL);
CREATE TABLE IF NOT EXISTS tdAttributeValues (EntityID int NOT NULL, RecordID int NOT NULL);
CREATE TABLE IF NOT EXISTS tsEntityOptionalFields (EntityName varchar(100) NOT NULL, PosIndex int NOT NULL, FieldName varchar(1000) NOT NULL,
  FieldDesc varchar(255), FieldTranslation varchar(255), FieldType int DEFAULT 0, PartnerID varchar(50), ModuleID varchar(50));
