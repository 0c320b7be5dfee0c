-- The schema: the tables and columns the jobs use, in their plainest form (T-SQL booleans are int -1/0, money numeric(19,4)).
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
CREATE TABLE tsClientSysLocks (
  ClientID varchar(50),
  DatabaseName varchar(100),
  LockName varchar(255),
  LockObjectID varchar(255),
  UserName varchar(50),
  LockType int DEFAULT 0,
  LockCount int DEFAULT 0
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
CREATE TABLE tsSysEvents (
  EventPublisher varchar(100) NOT NULL,
  EventName varchar(100) NOT NULL,
  EventType int NOT NULL,
  EventIndex int NOT NULL DEFAULT 0,
  ComponentName varchar(255),
  ClassName varchar(255) NOT NULL,
  PartnerID varchar(50),
  ModuleID varchar(50)
);
CREATE TABLE tsServerProcesses (
  ProcessName varchar(100) PRIMARY KEY,
  ProcessDesc varchar(255),
  ComponentName varchar(255),
  ClassName varchar(255) NOT NULL
);
CREATE TABLE tsSettings (
  Setting varchar(100) PRIMARY KEY,
  SettingValue text
);
CREATE TABLE tsBackgroundProcesses (
  ProcessID int PRIMARY KEY,
  UserName varchar(50),
  ProcessDesc varchar(255),
  CanCancel int DEFAULT 0,
  ReferenceType varchar(50),
  StartDate timestamp,
  EndDate timestamp,
  LastProgressDate timestamp,
  IsRunning int DEFAULT 0,
  RecordCount int DEFAULT 0,
  CurrentRecord int DEFAULT 0
);
CREATE TABLE tsUsers (
  UserInitials varchar(50) PRIMARY KEY,
  UserName varchar(100),
  UserPwd varchar(255),
  InActive int DEFAULT 0,
  LoginFailures int DEFAULT 0,
  LoginFailureDate timestamp,
  UserLanguage varchar(10),
  UserDesc varchar(255),
  UserName1 varchar(100),
  UserName2 varchar(100),
  UserFunction varchar(100),
  UserEMail varchar(255),
  UserTelephone varchar(50),
  UserMobilePhone varchar(50),
  UserFax varchar(50),
  AspDatabaseName varchar(100),
  PwdNotExpires int DEFAULT 0,
  LastPwdChangeDate timestamp,
  UseTwoFactorAuth int DEFAULT 0,
  TwoFactorAuthSecretKey varchar(100),
  LastAuthenticationCode varchar(50)
);
CREATE TABLE tsUserEditions (
  UserName varchar(50) PRIMARY KEY,
  UserType int DEFAULT 0,
  Edition varchar(255)
);
CREATE TABLE tsDatabases (
  DatabaseName varchar(100) PRIMARY KEY,
  Edition varchar(255),
  Country varchar(10),
  PackageID int DEFAULT 0
);
CREATE TABLE tsUserGroupMembers (
  UserGroup varchar(50) NOT NULL,
  MemberName varchar(50) NOT NULL,
  MemberType int NOT NULL DEFAULT 0
);
CREATE TABLE tsSecBaseData (
  PropertyName varchar(100) PRIMARY KEY,
  PropertyValue varchar(255)
);
CREATE TABLE tsSecPermissions (
  PermissionName varchar(255) NOT NULL,
  UserName varchar(50) NOT NULL,
  UserType int NOT NULL DEFAULT 0,
  Permission int NOT NULL DEFAULT 0
);
CREATE TABLE tsSecItemApprovals (
  EntityID int NOT NULL,
  ItemID int NOT NULL,
  UserName varchar(50) NOT NULL,
  UserType int NOT NULL DEFAULT 0,
  Permission int NOT NULL DEFAULT 0
);
CREATE TABLE tsAddInModules (
  PartnerID varchar(50) NOT NULL,
  ModuleID varchar(50) NOT NULL,
  ModuleDesc varchar(255),
  InActive int DEFAULT 0
);
CREATE TABLE tsEntities (
  EntityID int PRIMARY KEY,
  EntityName varchar(100) NOT NULL,
  ItemDescription varchar(255),
  DBTableName varchar(100),
  DBIndexField varchar(100),
  DBIndexFieldType int DEFAULT 0,
  ExternalIndexField varchar(100),
  DescriptionField varchar(255),
  DescriptionTable varchar(255),
  DescriptionClause varchar(255),
  DBDefaultClause varchar(255),
  DBInActiveField varchar(100),
  UniqueField varchar(100),
  DataSource int DEFAULT 0,
  GroupTreeField varchar(100)
);
CREATE TABLE tsEntityTrees (
  EntityName varchar(100),
  SubTreeField varchar(100)
);
CREATE TABLE tsEntityDelete (
  EntityName varchar(100) NOT NULL,
  DeleteIndex int NOT NULL DEFAULT 0,
  PartnerID varchar(50),
  ModuleID varchar(50),
  ExistsQuery text,
  TrueAction text,
  FalseAction text,
  MessageText varchar(255),
  DataSource int DEFAULT 0
);
CREATE TABLE tdPeriods (
  Period int PRIMARY KEY,
  FiscalYear int,
  PeriodDesc varchar(50),
  StartDate timestamp,
  EndDate timestamp,
  YearEndPeriod int DEFAULT 0,
  PeriodClosed int DEFAULT 0,
  IsLocked int DEFAULT 0,
  ReOpened int DEFAULT 0
);
CREATE TABLE tdDocuments (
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
CREATE TABLE tdDocumentReferences (
  DocumentID int NOT NULL,
  ReferenceID int NOT NULL,
  TypeID int NOT NULL,
  IsMainPicture int DEFAULT 0,
  ShowLanguage varchar(10),
  PRIMARY KEY (DocumentID, ReferenceID, TypeID)
);
CREATE TABLE tdDocumentBinary (
  PrivateDocID int PRIMARY KEY,
  BinaryData bytea,
  FileName varchar(255)
);
CREATE TABLE tsDocumentTypes (
  DocumentTypeID int PRIMARY KEY,
  DocumentType varchar(50),
  DocumentTypeDescIIS varchar(100),
  FileExtensions varchar(100),
  Image int DEFAULT 0
);
CREATE TABLE tsDocumentReferenceTypes (
  TypeID int PRIMARY KEY,
  TypeDesc varchar(100),
  EntityName varchar(100),
  MainGroupID int DEFAULT 0
);
CREATE TABLE tdWorkflowRules (
  RuleID int PRIMARY KEY,
  EventID int NOT NULL,
  EntityID int DEFAULT 0,
  ActionName varchar(100),
  ActionParams text,
  InActive int DEFAULT 0
);
CREATE TABLE tdDataViews (
  DataViewID int PRIMARY KEY,
  DataViewName varchar(100),
  DataSource varchar(1000),
  WhereClause varchar(2000),
  OrderBy varchar(500)
);
CREATE TABLE tdDataViewFields (
  DataViewID int NOT NULL,
  FieldID int NOT NULL,
  FieldName varchar(255),
  FieldDesc varchar(255),
  SortIndex int DEFAULT 0,
  PRIMARY KEY (DataViewID, FieldID)
);
CREATE TABLE tsNotifications (
  NotificationID int PRIMARY KEY,
  UserName varchar(50),
  NotificationType varchar(50),
  RecordID int,
  CreationDate timestamp,
  ReadState int DEFAULT 0
);
CREATE TABLE tsReportingPage (
  ReportingName varchar(100) PRIMARY KEY,
  ReportingDesc varchar(255),
  BusinessComponent varchar(255),
  BusinessTask varchar(255),
  BusinessTaskFullName varchar(255),
  RecordsPerPage int DEFAULT 0,
  FontSize varchar(20),
  FixedLineHeight int DEFAULT 0,
  CompanyInfo int DEFAULT 0,
  IsLandscape int DEFAULT 0,
  UserColWidths varchar(1000),
  UserSettings int DEFAULT 0,
  PDFPageFormat varchar(20)
);
CREATE TABLE tsReportingPageDialogs (
  ReportingName varchar(100) NOT NULL,
  TemplateName varchar(255)
);
CREATE TABLE tsReportingSettings (
  SettingID int PRIMARY KEY,
  ReportingSettingName varchar(255) NOT NULL,
  UserName varchar(50) NOT NULL,
  RecordsPerPage int DEFAULT 0,
  FontSize varchar(20),
  CompanyInfo int,
  IsLandscape int,
  FixedLineHeight int
);
CREATE TABLE tsReportingSettingCols (
  SettingID int NOT NULL,
  ColDesc varchar(255) NOT NULL,
  ShowCol int DEFAULT -1,
  ColWidth varchar(20),
  NewDesc varchar(255)
);
CREATE TABLE tdAttributes (
  AttributeName varchar(50) PRIMARY KEY,
  AttributeDesc varchar(255),
  AttributeType int DEFAULT 0,
  AttributeGroup varchar(50),
  SortKey int DEFAULT 0
);
CREATE TABLE tdAttributeTargets (
  AttributeName varchar(50) NOT NULL,
  AttributeEntity int NOT NULL
);
CREATE TABLE tdAttributeValues (
  EntityID int NOT NULL,
  RecordID int NOT NULL
);
CREATE TABLE tsEntityOptionalFields (
  EntityName varchar(100) NOT NULL,
  PosIndex int NOT NULL,
  FieldName varchar(1000) NOT NULL,
  FieldDesc varchar(255),
  FieldTranslation varchar(255),
  FieldType int DEFAULT 0,
  PartnerID varchar(50),
  ModuleID varchar(50)
);
CREATE TABLE tdCustomers (
  CustomerID int PRIMARY KEY,
  CustomerNumber varchar(20),
  CustomerGroup varchar(50),
  Division int DEFAULT 0,
  InActive int DEFAULT 0,
  AddressID int,
  PriceList int DEFAULT 0,
  DiscountList int DEFAULT 0,
  PaymentConditions int DEFAULT 0,
  CurrencyUnit varchar(10),
  Taxation int DEFAULT 0,
  Matchcode varchar(50),
  CentralTransactor int,
  CreationDate timestamp,
  CreationUser varchar(50),
  Discount numeric(19,4) DEFAULT 0,
  PriceListID int DEFAULT 0,
  DiscountListID int DEFAULT 0,
  InvoiceTo int DEFAULT 0,
  PriceGroup varchar(50),
  CreditLimit numeric(19,4) DEFAULT 0,
  ShipmentCondition varchar(50),
  GroupAccount varchar(20),
  PriceType int DEFAULT 0,
  TaxEUCountry varchar(2),
  EUVATNumber varchar(50),
  ChangeDate timestamp,
  ABCCategory varchar(1),
  DefaultShipmentAddress int DEFAULT 0,
  DefaultPaymentAddress int DEFAULT 0
);
CREATE TABLE tdCustomerGroups (
  CustomerGroupName varchar(50) PRIMARY KEY,
  CustomerGroupTree varchar(255)
);
CREATE TABLE tdBankData (
  BankDataID int PRIMARY KEY,
  CustomerID int,
  Bank varchar(100),
  BankNumber varchar(20),
  BankAccountNumber varchar(30),
  BankAccountOwner varchar(100),
  BankIBAN varchar(34),
  BankBIC varchar(11),
  SEPAMandat varchar(35),
  SEPADate timestamp,
  SEPASequenceType int DEFAULT 0,
  DefaultBank int DEFAULT 0,
  DebitAdviceAllowed int DEFAULT 0,
  ErrorCodeID int,
  MandateCheckDate timestamp,
  ChangeDate timestamp,
  CreationDate timestamp,
  BankCountry varchar(3)
);
CREATE TABLE tdBankAccounts (
  BankAccountID int PRIMARY KEY,
  IBAN varchar(34),
  BIC varchar(11),
  BankXSD2 text,
  CompanyIdentifier varchar(35),
  CMMNumber varchar(35),
  SEPA_AddPostalAddress int DEFAULT 0,
  AddressID int,
  AccountHolder varchar(100),
  BankAccountDesc varchar(100)
);
CREATE TABLE tdDebitAdviceBatches (
  BatchID int PRIMARY KEY,
  BatchNumber varchar(30),
  BookingDate timestamp,
  DueDate timestamp,
  BatchState int DEFAULT 0,
  OutputType int DEFAULT 0,
  BankAccountID int,
  OutputContent bytea,
  OutputFileName varchar(255),
  OutputReportData text
);
CREATE TABLE tdDebitAdviceBatchPos (
  PosID int PRIMARY KEY,
  BatchID int,
  OpenItemID int,
  CustomerBankID int,
  DebitAdviceDesc varchar(255),
  CurrUnit varchar(3),
  DebitAdviceAmount numeric(19,4),
  SumPosID int
);
CREATE TABLE tdDebitAdviceBaseData (
  BaseDataName varchar(50),
  DivisionNr int DEFAULT 0,
  BaseDataValue varchar(255)
);
CREATE TABLE tdTransferAccountingSettings (
  Setting varchar(100),
  DivisionNr int DEFAULT 0,
  SettingValue varchar(255)
);
CREATE TABLE tdTransferAccountingFiles (
  FileID int PRIMARY KEY,
  FileName varchar(255),
  FileContent text,
  DATEVGuid varchar(50)
);
CREATE TABLE tdDATEVTechnicalLog (
  Date timestamp,
  UserName varchar(50),
  Description varchar(255),
  StatusCode int,
  Message text,
  Type varchar(20),
  DivisionNr int DEFAULT 0
);
CREATE TABLE tdTransferAccounting (
  TransferID int PRIMARY KEY,
  ItemType int,
  ItemID int,
  TransferStatus int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  LogDate timestamp,
  TransferDate timestamp,
  ExternalID varchar(50),
  ErrorMessage varchar(255)
);
CREATE TABLE tdTransferAccountingBatches (
  BatchID int PRIMARY KEY,
  UserID varchar(50),
  BatchDesc varchar(255),
  BatchDate timestamp,
  DivisionNr int DEFAULT 0
);
CREATE TABLE tdTransferAccountingBatchItems (
  BatchItemID int PRIMARY KEY,
  BatchID int,
  TransferID int,
  TransferDate timestamp,
  TargetApp int,
  TransferStatus int,
  ErrorMessage varchar(255),
  ExternalID varchar(50)
);
CREATE TABLE tdTransferAccountingApps (
  AppID int PRIMARY KEY,
  AppComponent varchar(100),
  AppDesc varchar(255)
);
CREATE TABLE tdGeneralProperties (
  PropertyName varchar(100) NOT NULL,
  FiscalYear int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  PropertyValue varchar(1000)
);
CREATE TABLE tdAddresses (
  AddressID int PRIMARY KEY,
  Name1 varchar(100),
  Name2 varchar(100),
  Street varchar(100),
  Street2 varchar(100),
  PostalCode varchar(20),
  City varchar(100),
  Country int,
  InActive int DEFAULT 0,
  NoNewsletters int DEFAULT 0,
  Matchcode varchar(50),
  PhoneNr varchar(50),
  FaxNr varchar(50),
  AddressNumber varchar(20),
  AddrRepresentativeID int,
  EMail varchar(255),
  CMSEntry int DEFAULT 0,
  Language varchar(10),
  AllowPortalURLLogin int DEFAULT 0,
  FromImport int DEFAULT 0,
  CreationDate timestamp,
  CreationUser varchar(50),
  POBox varchar(50),
  POPostalCode varchar(20),
  POCity varchar(100),
  Homepage varchar(255),
  AddrTitle varchar(50),
  MapLat numeric(19,6) DEFAULT 0,
  MapLng numeric(19,6) DEFAULT 0,
  FormOfAddress varchar(100),
  ContactName varchar(100),
  MarketingAttribute varchar(50),
  IsFavorite int DEFAULT 0,
  AddressGroup varchar(10),
  NewsletterRegistrationState int DEFAULT 0,
  NewsletterRegistrationDate timestamp,
  NewsletterReferenceType int DEFAULT 0,
  NewsletterReferenceID int DEFAULT 0,
  NewsletterRegistrationComment varchar(255),
  IsPrivateAddress int DEFAULT 0,
  ChangeDate timestamp,
  MatchcodeAdd varchar(50)
);
CREATE TABLE tdCountries (
  CountryID int PRIMARY KEY,
  CountryISO2 varchar(2),
  TaxEUCountry varchar(2),
  CountryGroup varchar(50)
);
CREATE TABLE tdOpenItemsDebtMain (
  OpenItemID int PRIMARY KEY,
  OpenItemNr varchar(50),
  CustomerID int,
  VATNOTDue int DEFAULT 0,
  AddressID int,
  DivisionNr int DEFAULT 0,
  Period int,
  BookingID int,
  BookingSource int DEFAULT 0,
  InitialDate timestamp,
  DueDate timestamp,
  DueDateCashDiscount1 timestamp,
  DueDateCashDiscount2 timestamp,
  CashDiscountPercentage1 numeric(19,4) DEFAULT 0,
  CashDiscountPercentage2 numeric(19,4) DEFAULT 0,
  PaymentCondition int DEFAULT 0,
  CollectionType varchar(20),
  RepresentativeID int DEFAULT 0,
  CurrUnit varchar(10),
  DocumentNr varchar(50),
  MemoText text,
  ReferenceText varchar(255),
  SumInvoiced numeric(19,4) DEFAULT 0,
  SumInvoicedInternal numeric(19,4) DEFAULT 0,
  SumPayed numeric(19,4) DEFAULT 0,
  SumPayedInternal numeric(19,4) DEFAULT 0,
  SumCashDiscount numeric(19,4) DEFAULT 0,
  SumInvoicedCashDiscountable numeric(19,4) DEFAULT 0,
  HasSumCashDiscountable int DEFAULT 0,
  TaxKey int DEFAULT 0,
  OPBankDataID int DEFAULT 0,
  CreditCard varchar(50),
  CreditCardNumber varchar(50),
  CreditCardCheckNumber varchar(10),
  CreditCardValidTo int DEFAULT 0,
  CreditCardPermission varchar(50),
  CreditCardHolder varchar(100),
  Completed int DEFAULT 0
);
CREATE TABLE tdSuppliers (
  SupplierID int PRIMARY KEY,
  SupplierNumber varchar(20),
  AddressID int,
  PaymentConditions int DEFAULT 0,
  ABCCategory varchar(1),
  LastActivity timestamp,
  SupplierGroup varchar(50),
  Taxation int DEFAULT 0,
  CurrencyUnit varchar(10),
  PriceType int DEFAULT 0,
  TaxEUCountry varchar(10),
  EUVATNumber varchar(30),
  TourID int DEFAULT 0,
  ReferenceNumber varchar(50),
  CostCenter varchar(20),
  CostObjective varchar(20),
  ExpenseCode varchar(20),
  DeliveryCondition int DEFAULT 0,
  ShipmentCondition int DEFAULT 0,
  Representative varchar(50),
  SalesDistrictID int DEFAULT 0,
  InvoiceFrom int DEFAULT 0,
  Division int DEFAULT 0
);
CREATE TABLE tdOpenItemsCredMain (
  OpenItemID int PRIMARY KEY,
  OpenItemNr varchar(50),
  SupplierID int,
  AddressID int,
  DivisionNr int DEFAULT 0,
  Period int,
  BookingID int,
  BookingSource int DEFAULT 0,
  InitialDate timestamp,
  DueDate timestamp,
  DueDateCashDiscount1 timestamp,
  DueDateCashDiscount2 timestamp,
  CashDiscountPercentage1 numeric(19,4) DEFAULT 0,
  CashDiscountPercentage2 numeric(19,4) DEFAULT 0,
  PaymentCondition int DEFAULT 0,
  CollectionType varchar(20),
  RepresentativeID int DEFAULT 0,
  CurrUnit varchar(10),
  DocumentNr varchar(50),
  MemoText text,
  ReferenceText varchar(255),
  SumInvoiced numeric(19,4) DEFAULT 0,
  SumInvoicedInternal numeric(19,4) DEFAULT 0,
  SumPayed numeric(19,4) DEFAULT 0,
  SumPayedInternal numeric(19,4) DEFAULT 0,
  SumCashDiscount numeric(19,4) DEFAULT 0,
  SumInvoicedCashDiscountable numeric(19,4) DEFAULT 0,
  HasSumCashDiscountable int DEFAULT 0,
  TaxKey int DEFAULT 0,
  OPBankDataID int DEFAULT 0,
  CreditCard varchar(50),
  CreditCardNumber varchar(50),
  CreditCardCheckNumber varchar(10),
  CreditCardValidTo int DEFAULT 0,
  CreditCardPermission varchar(50),
  CreditCardHolder varchar(100),
  Completed int DEFAULT 0,
  VATNotDue int DEFAULT 0
);
CREATE TABLE tdBankDataS (
  BankDataID int PRIMARY KEY,
  SupplierID int,
  BankAccountOwner varchar(100),
  BankIBAN varchar(34),
  BankBIC varchar(11)
);
CREATE TABLE tdPaymentBatches (
  BatchID int PRIMARY KEY,
  BatchNumber varchar(30),
  DueDate timestamp,
  OutputType int DEFAULT 0,
  BankAccountID int,
  OutputContent bytea,
  OutputFileName varchar(255),
  OutputReportData text
);
CREATE TABLE tdPaymentBatchPos (
  PosID int PRIMARY KEY,
  BatchID int,
  OpenItemID int,
  SupplierBankID int,
  PaymentDesc varchar(255),
  CurrUnit varchar(3),
  PaymentAmount numeric(19,4),
  SumPosID int
);
CREATE TABLE tdPaymentDebtBatches (
  BatchID int PRIMARY KEY,
  BatchNumber varchar(30),
  DueDate timestamp,
  OutputType int DEFAULT 0,
  BankAccountID int,
  OutputContent bytea,
  OutputFileName varchar(255),
  OutputReportData text
);
CREATE TABLE tdPaymentDebtBatchPos (
  PosID int PRIMARY KEY,
  BatchID int,
  OpenItemID int,
  CustomerBankID int,
  PaymentDesc varchar(255),
  CurrUnit varchar(3),
  PaymentAmount numeric(19,4),
  SumPosID int
);
CREATE TABLE tdAssets (
  AssetID int PRIMARY KEY,
  AssetIDVirtualPool int DEFAULT 0,
  AssetNumber varchar(50),
  AssetAccrualVariantName varchar(50),
  CurrentValue numeric(19,4),
  AssetDesc varchar(255),
  AssetGroupName varchar(50),
  AssetStateName varchar(50),
  Lifetime int DEFAULT 0,
  LifetimePercental numeric(19,4) DEFAULT 0,
  PurchaseDate timestamp,
  PurchasePrice numeric(19,4) DEFAULT 0,
  DepreciationStart timestamp,
  RetirementDate timestamp,
  AssetAccountID int DEFAULT 0,
  AccrualAccountID int DEFAULT 0,
  AssetAccrualTableID int DEFAULT 0,
  IsVirtualPool int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  AccrualVariantChangeDate timestamp,
  LinearVariantName varchar(50),
  LastCarryingAmount numeric(19,4) DEFAULT 0,
  AssetCostCenterID int DEFAULT 0,
  AssetCostObjectiveID int DEFAULT 0,
  AssetAfACostCenterID int DEFAULT 0,
  AssetAfACostObjectiveID int DEFAULT 0,
  SetNotExist int DEFAULT 0
);
CREATE TABLE tdPeriodLog (
  LogID int PRIMARY KEY,
  UserName varchar(50),
  Period int,
  IsLocked int,
  LogDate timestamp
);
CREATE TABLE tdYearsClosed (
  YearNumber int,
  DivisionNr int DEFAULT 0,
  IsClosed int DEFAULT 0
);
CREATE TABLE tdBookingSessions (
  SessionID int PRIMARY KEY,
  SessionDesc varchar(100),
  SessionType int DEFAULT 0,
  BookingPeriod int,
  BookingJournalID int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  IsFixed int DEFAULT 0,
  BookingDate timestamp,
  UserName varchar(50),
  ProcessType int DEFAULT 0,
  ReferenceID int DEFAULT 0
);
CREATE TABLE tdBookingSessionPos (
  PosID int PRIMARY KEY,
  SessionID int,
  PosState int DEFAULT 0,
  PosStateText text,
  BookingDate timestamp,
  DocumentNumber varchar(50),
  DocumentDate timestamp,
  BookingText varchar(255),
  DebitAccount int,
  DebitAccountType int,
  CreditAccount int,
  CreditAccountType int,
  CurrUnit varchar(10),
  BookingAmount numeric(19,4),
  BookingAmountInternal numeric(19,4),
  DatevBatchID int,
  DivisionNr int DEFAULT 0,
  UserName varchar(50),
  BookingPeriod int,
  DocumentNumber2 varchar(50),
  BookingMemo text,
  ReferenceText varchar(255),
  CurrRate numeric(19,6) DEFAULT 1,
  FixCurrAmount int DEFAULT 0,
  TaxKey int DEFAULT 0,
  TaxType int DEFAULT 0,
  TaxDirection int DEFAULT 0,
  TaxAmount numeric(19,4) DEFAULT 0,
  TaxAmountInternal numeric(19,4) DEFAULT 0,
  BookingSplitNet int DEFAULT 0,
  BalanceCarry int DEFAULT 0,
  EUTriangularTrade varchar(10),
  OpenItemType int DEFAULT 0,
  SessionPosFlags int DEFAULT 0,
  SessionPosSource int DEFAULT 0,
  BookingTemplateID int DEFAULT 0,
  ReferenceEntityID int DEFAULT 0,
  ReferenceID int DEFAULT 0,
  ReferenceID2 int DEFAULT 0
);
CREATE TABLE tdBookingJournalPos (
  PosID int PRIMARY KEY,
  JournalID int,
  SessionPosID int,
  AccountID int,
  AccountType int,
  ContraAccountID int,
  ContraAccountType int,
  BookingDate timestamp,
  BookingPeriod int,
  DivisionNr int DEFAULT 0,
  CurrUnit varchar(10),
  DebitAmount numeric(19,4) DEFAULT 0,
  CreditAmount numeric(19,4) DEFAULT 0,
  BalanceCarry numeric(19,4) DEFAULT 0,
  DebitAmountInternal numeric(19,4) DEFAULT 0,
  CreditAmountInternal numeric(19,4) DEFAULT 0,
  BalanceCarryInternal numeric(19,4) DEFAULT 0,
  JournalPosType int DEFAULT 0,
  OpenItemID int,
  OpenItemTaxKey int,
  OpenItemPayment numeric(19,4) DEFAULT 0,
  BookingText varchar(255),
  BookingMemo text,
  DocumentDate timestamp,
  DocumentNumber varchar(50),
  DocumentNumber2 varchar(50),
  EUTriangularTrade varchar(10),
  CurrRate numeric(19,6) DEFAULT 1,
  TaxType int DEFAULT 0,
  TaxKey int DEFAULT 0,
  TaxAmount numeric(19,4) DEFAULT 0,
  TaxAmountInternal numeric(19,4) DEFAULT 0
);
CREATE TABLE tdImpersonalAccounts (
  AccountID int PRIMARY KEY,
  CurrUnit varchar(10),
  VATDeclarationPos varchar(10),
  AdditionalVATDeclarationPos varchar(10),
  AccountNumber varchar(20),
  AccountDesc varchar(255),
  TaxKey int DEFAULT 0,
  OpenItemAccount int DEFAULT 0,
  CostCenter int DEFAULT 0,
  CostObjective int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  DATEVAccount varchar(20)
);
CREATE TABLE tdTaxKeys (
  TaxKey int PRIMARY KEY,
  PaymentVATDeclarationPos varchar(10),
  TaxRate numeric(19,4) DEFAULT 0,
  TaxGroup int DEFAULT 0,
  StartDate timestamp,
  TaxEUCountry varchar(10),
  TaxCalculation int DEFAULT 0
);
CREATE TABLE tdVATDeclarationPos (
  PosNr varchar(10) PRIMARY KEY,
  CalcPosNr varchar(10),
  IsTaxPos int DEFAULT 0,
  IsPurchasePos int DEFAULT 0,
  ChangeSign int DEFAULT 0,
  NoNegative int DEFAULT 0,
  VATShowOnly int DEFAULT 0,
  TaxKey int
);
CREATE TABLE tdVATDeclarationList (
  ListID int PRIMARY KEY,
  DivisionNr int DEFAULT 0,
  UserName varchar(50),
  CreationDate timestamp,
  ListYear int,
  ListMonth int,
  ListQuarter int,
  IsNotPeriodClosed int
);
CREATE TABLE tdVATDeclarationListPos (
  PosID int PRIMARY KEY,
  ListID int,
  VATPosNr varchar(10),
  Amount numeric(19,4)
);
CREATE TABLE tdBookingJournalPosTax (
  PosID int PRIMARY KEY,
  JournalPosID int,
  SessionPosID int,
  SplitPosID int DEFAULT 0,
  TaxType int DEFAULT 0,
  TaxKey int DEFAULT 0,
  NetAmount numeric(19,4) DEFAULT 0,
  NetAmountInternal numeric(19,4) DEFAULT 0,
  TaxAmount numeric(19,4) DEFAULT 0,
  TaxAmountInternal numeric(19,4) DEFAULT 0,
  GrossAmount numeric(19,4) DEFAULT 0,
  GrossAmountInternal numeric(19,4) DEFAULT 0,
  PosFlags int DEFAULT 0,
  PrePayment int DEFAULT 0
);
CREATE TABLE tdBookingJournalCostAcc (
  PosID int PRIMARY KEY,
  JournalPosID int,
  SessionPosID int,
  SessionPosSplitID int,
  ImpersonalAccountID int,
  BookingDate timestamp,
  BookingPeriod int,
  DivisionNr int DEFAULT 0,
  CurrUnit varchar(10),
  CostCenter int DEFAULT 0,
  CostObjective int DEFAULT 0,
  ProjectID int DEFAULT 0,
  DebitAmount numeric(19,4) DEFAULT 0,
  DebitAmountInternal numeric(19,4) DEFAULT 0,
  CreditAmount numeric(19,4) DEFAULT 0,
  CreditAmountInternal numeric(19,4) DEFAULT 0,
  BookingSource int DEFAULT 0,
  CostSessionPosID int DEFAULT 0
);
CREATE TABLE tdSalesOrderTypes (
  OrderType int PRIMARY KEY,
  OrderTypeDesc varchar(100),
  TypeDesc varchar(100),
  OrderTypeInitials varchar(10),
  IsOffer int DEFAULT 0,
  Fincancials int DEFAULT 0,
  WarehouseStock int DEFAULT 0,
  StateOutput int DEFAULT 0,
  RevenueStat int DEFAULT 0,
  DirectPayment int DEFAULT 0,
  DocumentCodeContentType int DEFAULT 0,
  HeaderText text,
  FooterText text,
  LastNumber int DEFAULT 0
);
CREATE TABLE tdSalesOrders (
  OrderID int PRIMARY KEY,
  OrderType int,
  OrderNumber varchar(50),
  OrderDate timestamp,
  BookingDate timestamp,
  BookingPeriod int,
  CustomerID int DEFAULT 0,
  InvoiceTo int DEFAULT 0,
  ProspectID int DEFAULT 0,
  IsProspect int DEFAULT 0,
  ContactID int DEFAULT 0,
  AddressID int,
  CustomerNumber varchar(20),
  CustomerGroup varchar(50),
  Matchcode varchar(100),
  Name1 varchar(100),
  Name2 varchar(100),
  Street varchar(100),
  Street2 varchar(100),
  PostalCode varchar(20),
  City varchar(100),
  Country varchar(10),
  DeliveryAddressID int DEFAULT 0,
  DAName1 varchar(100),
  DAName2 varchar(100),
  DAStreet varchar(100),
  DAStreet2 varchar(100),
  DAPostalCode varchar(20),
  DACity varchar(100),
  DACountry varchar(10),
  PaymentAddressID int DEFAULT 0,
  PAName1 varchar(100),
  PAName2 varchar(100),
  PAStreet varchar(100),
  PAStreet2 varchar(100),
  PAPostalCode varchar(20),
  PACity varchar(100),
  PACountry varchar(10),
  Language varchar(10),
  CurrUnit varchar(10),
  CurrRate numeric(19,6) DEFAULT 1,
  PriceType int DEFAULT 0,
  Taxation int DEFAULT 0,
  TaxEUCountry varchar(10),
  PaymentCondition int DEFAULT 0,
  ShipmentCondition varchar(50),
  DeliveryDate timestamp,
  ProjectID int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  RepresentativeID int DEFAULT 0,
  OrderState int DEFAULT 0,
  ManualOrderState int DEFAULT 0,
  OrderCompleted int DEFAULT 0,
  ReferenceOrderID int DEFAULT 0,
  OrderSource varchar(50),
  ReferenceText varchar(255),
  ReferenceSign varchar(100),
  ReferenceOrderNumber varchar(100),
  MemoText text,
  HeaderText text,
  FooterText text,
  OrderSum numeric(19,4) DEFAULT 0,
  TaxSum numeric(19,4) DEFAULT 0,
  OrderSumGross numeric(19,4) DEFAULT 0,
  CentralTransactor int DEFAULT 0,
  UserName varchar(50),
  CreationDate timestamp,
  ChangeDate timestamp,
  CollectiveInvoiceTypeOrder varchar(50),
  ConsignmentWarehouse int DEFAULT 0,
  ContactName varchar(100),
  DeliveryCondition varchar(50),
  ManualOpenItemNumber varchar(50),
  OrderCompleted1 int DEFAULT 0,
  OrderTypeDesc varchar(100),
  OrderTypeInitials varchar(10),
  PartDelivery int DEFAULT 0,
  PriceList int DEFAULT 0,
  ValutaDate timestamp,
  WeightSum numeric(19,4) DEFAULT 0
);
CREATE TABLE tdSalesOrderPos (
  OrderPosID int PRIMARY KEY,
  OrderID int NOT NULL,
  PosIndex int,
  PosNumber varchar(20),
  PosType int,
  MainPosID int DEFAULT 0,
  ProductID int DEFAULT 0,
  ProductNumber varchar(50),
  ProductGroup varchar(50),
  Name1 varchar(255),
  Name2 varchar(255),
  PosText text,
  Quantity numeric(19,4) DEFAULT 0,
  Unit varchar(10),
  BaseUnit varchar(10),
  UnitConversion numeric(19,6) DEFAULT 1,
  BaseQuantity numeric(19,4) DEFAULT 0,
  Price numeric(19,4) DEFAULT 0,
  PriceUnit numeric(19,4) DEFAULT 1,
  ManualPrice int DEFAULT 0,
  Discount numeric(19,4) DEFAULT 0,
  DiscountID int DEFAULT 0,
  PriceS numeric(19,4) DEFAULT 0,
  DiscountS numeric(19,4) DEFAULT 0,
  Turnover numeric(19,4) DEFAULT 0,
  CombinationsMark int DEFAULT 0,
  ValuationPrice numeric(19,4) DEFAULT 0,
  TaxKey int DEFAULT 0,
  WarehouseID int DEFAULT 0,
  DeliveryDate timestamp,
  ProjectID int DEFAULT 0,
  CostCenter varchar(50),
  CostObjective varchar(50),
  HasVariants int DEFAULT 0,
  HasSerialNumbers int DEFAULT 0,
  IsInternalPos int DEFAULT 0,
  PosWeight numeric(19,4) DEFAULT 0,
  PositionFlags int DEFAULT 0,
  PosCompleted int DEFAULT 0,
  CouponNumberID int DEFAULT 0,
  CouponNumberIDSales int DEFAULT 0,
  ReferenceOrderID int DEFAULT 0,
  ReferencePosID int DEFAULT 0,
  Devices varchar(255),
  HasMainVariants int DEFAULT 0,
  PosCompleted1 int DEFAULT 0
);
CREATE TABLE tdSalesOrderPosVariants (
  PosVarID int PRIMARY KEY,
  OrderPosID int NOT NULL,
  VariantID int DEFAULT 0,
  Quantity numeric(19,4) DEFAULT 0,
  VariantWeight numeric(19,4) DEFAULT 0,
  SerialNumbers text
);
CREATE TABLE tdSalesOrderTaxes (
  OrderID int NOT NULL,
  TaxKey int NOT NULL,
  TaxRate numeric(19,4) DEFAULT 0,
  TaxBase numeric(19,4) DEFAULT 0,
  TaxValue numeric(19,4) DEFAULT 0
);
CREATE TABLE tdSalesOrderPayments (
  PaymentID int PRIMARY KEY,
  OrderID int NOT NULL,
  PaymentCondition int,
  CollectionType int,
  CashDiscountPercent1 numeric(19,4),
  CashDiscountPercent2 numeric(19,4),
  CashDiscountDuration1 int,
  CashDiscountDuration2 int,
  PaymentTarget int,
  BankDataID int DEFAULT 0,
  CreditCard varchar(50),
  CreditCardNumber varchar(50),
  CreditCardValidTo int,
  CreditCardHolder varchar(100),
  CreditCardCheckNumber varchar(10),
  IsDefault int DEFAULT 0,
  PaymentSum numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPaymentConditions (
  ConditionID int PRIMARY KEY,
  ConditionDesc varchar(100),
  CollectionType int DEFAULT 0,
  CashDiscountPercent1 numeric(19,4) DEFAULT 0,
  CashDiscountPercent2 numeric(19,4) DEFAULT 0,
  CashDiscountDuration1 int DEFAULT 0,
  CashDiscountDuration2 int DEFAULT 0,
  PaymentTarget int DEFAULT 0
);
CREATE TABLE tdCollectionTypes (
  CollectionTypeID int PRIMARY KEY,
  CollectionTypeDesc varchar(100),
  IsCreditCard int DEFAULT 0,
  IsCreditCardPayment int DEFAULT 0,
  HasBankAccountPayment int DEFAULT 0,
  PaymentSystem int DEFAULT 0,
  HasBankAccount int DEFAULT 0
);
CREATE TABLE tdCurrencies (
  CurrUnit varchar(10) PRIMARY KEY,
  CurrRate numeric(19,6) DEFAULT 1
);
CREATE TABLE tdDiscounts (
  DiscountID int PRIMARY KEY,
  DiscountDesc varchar(100),
  DiscountPercent numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPriceLists (
  PriceListID int PRIMARY KEY,
  PriceListDesc varchar(100),
  CurrUnit varchar(10),
  PriceType int DEFAULT 0,
  IsDefault int DEFAULT 0,
  ReplacePriceListID int DEFAULT 0,
  ReplaceDate timestamp,
  ActionOf int DEFAULT 0,
  ValidFrom timestamp,
  ValidTo timestamp
);
CREATE TABLE tdPriceListProducts (
  PriceListID int NOT NULL,
  ProductID int NOT NULL,
  VariantID int DEFAULT 0,
  Unit varchar(10) DEFAULT '',
  MinQuantity numeric(19,4) DEFAULT 0,
  Price numeric(19,4) DEFAULT 0,
  ValidFrom timestamp,
  ValidTo timestamp
);
CREATE TABLE tdDiscountListProducts (
  DiscountListID int NOT NULL,
  ProductID int NOT NULL,
  MinQuantity numeric(19,4) DEFAULT 0,
  Discount numeric(19,4) DEFAULT 0,
  ValidFrom timestamp
);
CREATE TABLE tdCoupons (
  CouponID int PRIMARY KEY,
  CouponDesc varchar(100),
  ProductID int,
  MultiUse int DEFAULT 0,
  ValidFrom timestamp,
  ValidTo timestamp,
  CouponValue numeric(19,4) DEFAULT 0,
  CouponPercent numeric(19,4) DEFAULT 0,
  MinPosSum numeric(19,4) DEFAULT 0,
  CurrUnit varchar(10),
  PriceType int DEFAULT 0
);
CREATE TABLE tdCouponNumbers (
  NumberID int PRIMARY KEY,
  CouponID int NOT NULL,
  CouponNumber varchar(50),
  CouponUsed int DEFAULT 0,
  UsedDate timestamp,
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0
);
CREATE TABLE tdProducts (
  ProductID int PRIMARY KEY,
  ProductNumber varchar(50),
  Matchcode varchar(100),
  Name1 varchar(255),
  Name2 varchar(255),
  BaseUnit varchar(10),
  ProductGroup varchar(50),
  PriceUnit numeric(19,4) DEFAULT 1,
  SalesPrice numeric(19,4) DEFAULT 0,
  ValuationPrice numeric(19,4) DEFAULT 0,
  Taxation int DEFAULT 1,
  BaseDecimals int DEFAULT 0,
  StockUnit varchar(10),
  ProductType int DEFAULT 0,
  DivisionDependency int DEFAULT 0,
  VariantPrices int DEFAULT 0,
  RevenueBase int DEFAULT 0,
  WeightUnit varchar(10),
  ProductWeight numeric(19,6) DEFAULT 0,
  MatchcodeAdd varchar(100),
  EANNumber varchar(50),
  ManufacturerNumber varchar(100),
  MainSupplier int DEFAULT 0,
  InActive int DEFAULT 0,
  ManufacturerID int DEFAULT 0,
  MemoText text,
  ABCCategory varchar(1),
  IsManual int DEFAULT 0,
  NotCashDiscountable int DEFAULT 0,
  CostCenter varchar(20),
  CostObjective varchar(20),
  ExpenseCode varchar(20),
  PurchaseAccountID int DEFAULT 0,
  QuantityFormula varchar(255),
  ProductNetWeight numeric(19,6) DEFAULT 0,
  IsInternalPos int DEFAULT 0,
  SalesUnit varchar(10),
  ChangeDate timestamp,
  ProductState int DEFAULT 0,
  GetsDiscount int DEFAULT 0
);
CREATE TABLE tdTaxMatrix (
  TaxProduct int NOT NULL,
  TaxBusinessPartner int NOT NULL,
  SalesTax int NOT NULL,
  TaxGroup int DEFAULT 0,
  TaxGroupThreshold int DEFAULT 0
);
CREATE TABLE tdProductCombinations (
  MainProductID int NOT NULL,
  SubProductID int NOT NULL,
  Quantity numeric(19,4) DEFAULT 1,
  VariantID int DEFAULT 0
);
CREATE TABLE tdProductDesc (
  ProductID int NOT NULL,
  Language varchar(10) NOT NULL,
  Name1 varchar(255),
  Name2 varchar(255),
  PRIMARY KEY (ProductID, Language)
);
CREATE TABLE tdShipmentConditions (
  ShipmentCondName varchar(50) PRIMARY KEY,
  ShipmentCondDesc varchar(255),
  CalculationBase int DEFAULT 0,
  IncludesVAT int DEFAULT 0
);
CREATE TABLE tdShipmentCountries (
  ShipmentCondName varchar(50) NOT NULL,
  CountryID varchar(10) NOT NULL,
  ExemptAmount numeric(19,4) DEFAULT 0
);
CREATE TABLE tdShipmentCountryScalePrices (
  ShipmentCondName varchar(50) NOT NULL,
  CountryID varchar(10) NOT NULL,
  ScaleAmount numeric(19,4) DEFAULT 0,
  SalesAmount numeric(19,4) DEFAULT 0
);
CREATE TABLE tdShipmentCountryGroups (
  ShipmentCondName varchar(50) NOT NULL,
  CountryGroupName varchar(50) NOT NULL,
  ExemptAmount numeric(19,4) DEFAULT 0,
  SalesAmount numeric(19,4) DEFAULT 0
);
CREATE TABLE tdShipmentCountryGroupPrices (
  ShipmentCondName varchar(50) NOT NULL,
  CountryGroupName varchar(50) NOT NULL,
  ScaleAmount numeric(19,4) DEFAULT 0,
  SalesAmount numeric(19,4) DEFAULT 0
);
CREATE TABLE tdManufacturers (
  ManufacturerID int PRIMARY KEY,
  ManufacturerName varchar(100)
);
CREATE TABLE tdProductGroups (
  ProductGroupName varchar(50) PRIMARY KEY,
  ProductGroupDesc varchar(255),
  ProductGroupTree varchar(255)
);
CREATE TABLE tdProductTypes (
  ProductTypeID int PRIMARY KEY,
  ProductTypeDesc varchar(100),
  IsStock int DEFAULT 0
);
CREATE TABLE tdUnits (
  UnitName varchar(10) PRIMARY KEY,
  UnitDesc varchar(100),
  KgConversion numeric(19,9) DEFAULT 0
);
CREATE TABLE tdProductUnits (
  ProductID int NOT NULL,
  Unit varchar(10) NOT NULL,
  UnitConversion numeric(19,6) DEFAULT 1,
  UnitDecimals int DEFAULT 0,
  UnitEANNumber varchar(50),
  PRIMARY KEY (ProductID, Unit)
);
CREATE TABLE tdProductVariants (
  VariantID int PRIMARY KEY,
  ProductID int,
  MainVariantID int DEFAULT 0,
  VariantDesc varchar(255),
  EANNumber varchar(50),
  IsExpired int DEFAULT 0
);
CREATE TABLE tdDimensionTypes (
  DimensionTypeID int PRIMARY KEY,
  IsCharge int DEFAULT 0,
  IsSerialNumber int DEFAULT 0
);
CREATE TABLE tdDimensions (
  DimensionID int PRIMARY KEY,
  DimensionType int,
  DimensionName varchar(100),
  DimensionDesc varchar(255),
  Mandetory int DEFAULT 0
);
CREATE TABLE tdProductDimensions (
  ProductID int NOT NULL,
  DimensionID int NOT NULL,
  OrderIndex int DEFAULT 0,
  DefaultValueID int DEFAULT 0,
  PRIMARY KEY (ProductID, DimensionID)
);
CREATE TABLE tdDimensionValues (
  ValueID int PRIMARY KEY,
  DimensionID int,
  ValueDesc varchar(255),
  OrderIndex int DEFAULT 0,
  IsExpired int DEFAULT 0
);
CREATE TABLE tdDimensionCombinations (
  VariantID int NOT NULL,
  DimensionID int NOT NULL,
  DimensionValueID int,
  PRIMARY KEY (VariantID, DimensionID)
);
CREATE TABLE tdWarehouses (
  WarehouseID int PRIMARY KEY,
  WarehouseDesc varchar(100),
  ParentID int DEFAULT 0,
  MainParentID int,
  WarehouseGroup varchar(50),
  NoDispo int DEFAULT 0,
  AllowNegativeStock int DEFAULT 0,
  WarehouseType int DEFAULT 0,
  WarehouseDeviceType int DEFAULT 0
);
CREATE TABLE tdWarehouseGroups (
  WarehouseGroupName varchar(50) PRIMARY KEY,
  WarehouseGroupTree varchar(255)
);
CREATE TABLE tdWarehouseDeviceTypes (
  DeviceType int PRIMARY KEY,
  DeviceTypeDesc varchar(100)
);
CREATE TABLE tdProductStockNotifications (
  ProductID int NOT NULL,
  VariantID int NOT NULL DEFAULT 0,
  DivisionNr int NOT NULL DEFAULT 0,
  StockNotification numeric(19,6) DEFAULT 0,
  StockNotificationMax numeric(19,6) DEFAULT 0,
  PRIMARY KEY (ProductID, VariantID, DivisionNr)
);
CREATE TABLE tdWarehouseDivisions (
  WarehouseID int NOT NULL,
  DivisionID int NOT NULL,
  PRIMARY KEY (WarehouseID, DivisionID)
);
CREATE TABLE tdStockProperties (
  PropertyName varchar(100) PRIMARY KEY,
  PropertyValue varchar(255)
);
CREATE TABLE tdStockMovementTypes (
  MovementID int PRIMARY KEY,
  MovementName varchar(10),
  MovementDesc varchar(100),
  MenuPosition int DEFAULT 0,
  AddPosition int DEFAULT 0,
  RemovePosition int DEFAULT 0,
  TransferWarehouse int DEFAULT 0
);
CREATE TABLE tdStockSessions (
  SessionID int PRIMARY KEY,
  SessionDesc varchar(255),
  EditDate timestamp,
  MovementDate timestamp,
  UserName varchar(50),
  DivisionNr int DEFAULT 0,
  MovementType int DEFAULT 0,
  ProcessMode int DEFAULT 0,
  ReadOnly int DEFAULT 0
);
CREATE TABLE tdStockSessionPos (
  PosID int PRIMARY KEY,
  SessionID int,
  DivisionNr int DEFAULT 0,
  ProductID int,
  SourceWarehouseID int DEFAULT 0,
  TargetWarehouseID int DEFAULT 0,
  Quantity numeric(19,6) DEFAULT 0,
  Unit varchar(10),
  Price numeric(19,4) DEFAULT 0,
  MovementType int,
  EditDate timestamp,
  MovementDate timestamp,
  ReferenceInfo varchar(100),
  ReferenceEntity varchar(100),
  PosState int DEFAULT 0,
  ProductInfo text,
  StockInfoID int DEFAULT 0,
  ReservationPosID int DEFAULT 0,
  SoapAPILogID int DEFAULT 0
);
CREATE TABLE tdStockMain (
  StockMainID int PRIMARY KEY,
  ProductID int,
  DivisionNr int DEFAULT 0,
  PosID int,
  MovementDate timestamp,
  Quantity numeric(19,6) DEFAULT 0,
  Price numeric(19,6) DEFAULT 0
);
CREATE TABLE tdStockWarehouses (
  StockWarehouseID int PRIMARY KEY,
  StockMainID int,
  WarehouseID int,
  VariantID int DEFAULT 0,
  WarehouseQuantity numeric(19,6) DEFAULT 0,
  WarehouseUnit varchar(10)
);
CREATE TABLE tdStockJournalMain (
  JournalMainID int PRIMARY KEY,
  PosID int,
  ProductID int,
  StockMainID int,
  DivisionNr int DEFAULT 0,
  MovementDate timestamp,
  QuantityAdded numeric(19,6) DEFAULT 0,
  QuantityRemoved numeric(19,6) DEFAULT 0,
  Price numeric(19,6) DEFAULT 0,
  Unit varchar(10)
);
CREATE TABLE tdStockJournalWarehouse (
  JournalWarehouseID int PRIMARY KEY,
  JournalMainID int,
  WarehouseID int,
  VariantID int DEFAULT 0,
  QuantityAdded numeric(19,6) DEFAULT 0,
  QuantityRemoved numeric(19,6) DEFAULT 0,
  Unit varchar(10),
  InternalProductValue numeric(19,4) DEFAULT 0
);
CREATE TABLE tdStockSerialNumbers (
  StockWarehouseID int NOT NULL,
  IdentGroup int NOT NULL,
  PRIMARY KEY (StockWarehouseID, IdentGroup)
);
CREATE TABLE tdStockJournalSerialNumbers (
  JournalWarehouseID int NOT NULL,
  IdentGroup int NOT NULL,
  PRIMARY KEY (JournalWarehouseID, IdentGroup)
);
CREATE TABLE tsTempStockHistoricValuation (
  ProductID int,
  WarehouseID int,
  VariantID int DEFAULT 0,
  Quantity numeric(19,6) DEFAULT 0,
  Price numeric(19,6) DEFAULT 0
);
CREATE TABLE tdProductStockInfo (
  ProductID int NOT NULL,
  VariantID int NOT NULL DEFAULT 0,
  DivisionNr int NOT NULL DEFAULT 0,
  Stock numeric(19,6) DEFAULT 0,
  ValuationPrice numeric(19,6) DEFAULT 0,
  MeanPurchasePrice numeric(19,6) DEFAULT 0,
  AverageStockPrice numeric(19,6) DEFAULT 0,
  LastPurchasePrice numeric(19,6) DEFAULT 0,
  AveragePurchasePrice numeric(19,6) DEFAULT 0,
  CalcPurchasePrice numeric(19,6) DEFAULT 0,
  CalcPurchasePrice2 numeric(19,6) DEFAULT 0,
  AverageManufacturingPrice numeric(19,6) DEFAULT 0,
  LastManufacturingPrice numeric(19,6) DEFAULT 0,
  MainWarehouse int DEFAULT 0,
  ManufacturingWarehouseIn int DEFAULT 0,
  ManufacturingWarehouseOut int DEFAULT 0,
  PRIMARY KEY (ProductID, VariantID, DivisionNr)
);
CREATE TABLE tdProductPlanning (
  PlanningID int PRIMARY KEY,
  OrderPosID int DEFAULT 0,
  OrderPosID2 int DEFAULT 0,
  PlanningType int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  ProductID int,
  VariantID int DEFAULT 0,
  DeliveryDate timestamp,
  Quantity numeric(19,6) DEFAULT 0,
  MainPosID int DEFAULT 0,
  ProjectID int DEFAULT 0,
  AssignedQuantity numeric(19,6) DEFAULT 0,
  ReservationPosID int DEFAULT 0,
  IsConfirmed int DEFAULT 0
);
CREATE TABLE tdStockReservations (
  ReservationID int PRIMARY KEY,
  ReservationNumber varchar(50),
  ReservationDate timestamp,
  DivisionNr int DEFAULT 0,
  AddressID int DEFAULT 0
);
CREATE TABLE tdStockReservationPositions (
  ReservationPosID int PRIMARY KEY,
  ReservationID int,
  ProductID int,
  RelReferenceID int DEFAULT 0,
  RelReferenceEntityID int DEFAULT 0,
  BaseQuantity numeric(19,6) DEFAULT 0,
  Quantity numeric(19,6) DEFAULT 0,
  Unit varchar(10),
  ReservationUntil timestamp,
  DeliveryDate timestamp
);
CREATE TABLE tdStockReservationPositionVariants (
  ReservationPosID int NOT NULL,
  MainVariantID int NOT NULL,
  BaseQuantity numeric(19,6) DEFAULT 0
);
CREATE TABLE tdStockReservationPosAssignments (
  ReservationPosAssignID int PRIMARY KEY,
  ReservationPosID int NOT NULL,
  AssignDate timestamp
);
CREATE TABLE tdStockReservationAssignStocks (
  AssignStockID int PRIMARY KEY,
  ReservationPosAssignID int NOT NULL,
  WarehouseID int,
  VariantID int DEFAULT 0,
  BaseQuantity numeric(19,6) DEFAULT 0,
  QuantityRemoved numeric(19,6) DEFAULT 0
);
CREATE TABLE tdSerialNumbers (
  IdentGroup int PRIMARY KEY,
  ProductID int,
  VariantID int DEFAULT 0,
  DimensionID int DEFAULT 0,
  SerialNumber varchar(100),
  StockWarehouseID int DEFAULT 0,
  isUsed int DEFAULT 0,
  isPreselected int DEFAULT 0
);
CREATE TABLE tdInventory (
  InventoryID int PRIMARY KEY,
  InventoryDesc varchar(100),
  IsClosed int DEFAULT 0,
  StockSessionID int DEFAULT 0,
  Memo text
);
CREATE TABLE tdInventoryPos (
  PosID int PRIMARY KEY,
  InventoryID int,
  WarehouseID int,
  ProductID int,
  FixVariantID int DEFAULT 0,
  StockCount numeric(19,6) DEFAULT 0,
  BalanceCount numeric(19,6),
  AverageValue numeric(19,4) DEFAULT 0,
  Locked int DEFAULT 0
);
CREATE TABLE tdPurchaseOrderTypes (
  OrderType int PRIMARY KEY,
  Fincancials int DEFAULT 0,
  TypeInitials varchar(10),
  TypeDesc varchar(100),
  TypePrintDesc varchar(100),
  NumberRange varchar(20),
  StateInput int DEFAULT 0,
  StateOutput int DEFAULT 0,
  WarehouseStock int DEFAULT 0,
  RevenueStat int DEFAULT 0,
  InitialOrder int DEFAULT 0,
  CreateInDialog int DEFAULT 0,
  MenuPosition int DEFAULT 0,
  Validity int DEFAULT 0,
  ShowPrices int DEFAULT 0,
  PlanningOperation int DEFAULT 0,
  IsOffer int DEFAULT 0,
  QuantityStat int DEFAULT 0,
  CurrRateRefresh int DEFAULT 0,
  DefaultState int DEFAULT 0,
  NoTransform int DEFAULT 0,
  SetCompleted int DEFAULT 0,
  ShowDeliveryDate int DEFAULT 0,
  HeaderText text,
  FooterText text
);
CREATE TABLE tdPurchaseOrders (
  OrderID int PRIMARY KEY,
  OrderType int,
  BookingDate timestamp,
  SupplierID int DEFAULT 0,
  OrderNumber varchar(30),
  BookingPeriod int DEFAULT 0,
  OrderState int DEFAULT 0,
  ApprovalID int DEFAULT 0,
  ApprovalLevelID int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  UserName varchar(50),
  CurrUnit varchar(10),
  CurrRate float DEFAULT 1,
  OrderSumGross numeric(19,4) DEFAULT 0,
  TaxSum numeric(19,4) DEFAULT 0,
  StockSessionID int DEFAULT 0,
  TmpXmlOrder text,
  DeliveryDateConfirmation timestamp
);
CREATE TABLE tdPurchaseOrderPos (
  OrderPosID int PRIMARY KEY,
  OrderID int,
  ProductID int,
  BaseQuantity numeric(19,6) DEFAULT 0,
  InternalTurnover numeric(19,4) DEFAULT 0,
  PosType int DEFAULT 1,
  PosDeleted int DEFAULT 0,
  PosIndex int DEFAULT 0,
  PosNumber varchar(20),
  Quantity numeric(19,6) DEFAULT 0,
  MainPosID int DEFAULT 0,
  DeliveryDate timestamp,
  DeliveryRequestDate timestamp,
  DeliveryDateConfirmed int DEFAULT 0,
  CountDeliveryDateChange int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  Unit varchar(10),
  BaseUnit varchar(10),
  Name1 varchar(255)
);
CREATE TABLE tsChangeLog (
  LogID int PRIMARY KEY,
  EntityID int DEFAULT 0,
  RecordID int,
  SubEntity varchar(100),
  FieldName varchar(128),
  OldValue text,
  NewValue text,
  ChangeType int,
  ChangeDate timestamp,
  UserName varchar(50)
);
CREATE TABLE tsChangeLogEntities (
  EntityID int PRIMARY KEY,
  WithValues int DEFAULT 0
);
CREATE TABLE tsTasks (
  TaskID int PRIMARY KEY,
  TaskType int DEFAULT 0,
  TaskCycle int DEFAULT 0,
  TaskDesc varchar(1000),
  TaskCommand varchar(255),
  UserName varchar(50),
  CreatorName varchar(50),
  TaskDate timestamp,
  TaskDueDate timestamp,
  CreationDate timestamp,
  TaskState int DEFAULT 0,
  ResourcePlanningID int DEFAULT 0,
  TaskSeriesID int DEFAULT 0,
  TaskText text,
  TaskDone int DEFAULT 0,
  ReminderDate timestamp,
  TaskLocation varchar(100),
  Importance int DEFAULT 0,
  IsPrivate int DEFAULT 0,
  PercentComplete numeric(19,4) DEFAULT 0,
  ChangeDate timestamp,
  ChangeUser varchar(50),
  ImportedFromExchangeConnectionID int DEFAULT 0,
  TaskUID varchar(255),
  Remind int DEFAULT 0,
  TaskTeam int DEFAULT 0,
  CalendarID int DEFAULT 0,
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0,
  EntityName varchar(50),
  EntityID int DEFAULT 0,
  TaskTimeFrom varchar(10),
  TaskTimeTo varchar(10),
  TaskCycleCount int DEFAULT 0
);
CREATE TABLE tdResourceTypes (
  ResourceTypeID int PRIMARY KEY,
  ResourceTypeDesc varchar(100),
  AutoAgree int DEFAULT 0
);
CREATE TABLE tdResources (
  ResourceID int PRIMARY KEY,
  ResourceTypeID int DEFAULT 0,
  ResourceDesc varchar(255),
  UserInitials varchar(50),
  TimeModelID int DEFAULT 0,
  ResourceGroupID int DEFAULT 0,
  CostCenter varchar(50),
  DivisionID int DEFAULT 0,
  EntityName varchar(100),
  EntityID int DEFAULT 0,
  InActive int DEFAULT 0
);
CREATE TABLE tdTimeModelEntries (
  TimeModelID int NOT NULL,
  IsDay int DEFAULT -1,
  IsDate timestamp,
  FromTime timestamp,
  ToTime timestamp,
  Available int DEFAULT -1
);
CREATE TABLE tdResourcePlannings (
  PlanningID int PRIMARY KEY,
  PlanningDesc varchar(255),
  PlanningType int DEFAULT 0,
  FromTime timestamp,
  ToTime timestamp,
  Owner varchar(50),
  CreationDate timestamp
);
CREATE TABLE tdResourcePlanningAllocation (
  PlanningID int NOT NULL,
  PlanningAllocationID int NOT NULL,
  ResourceID int,
  FromTime timestamp,
  ToTime timestamp,
  PlanningAllocationDesc varchar(255),
  Amount numeric(19,4) DEFAULT 0,
  State int DEFAULT 0,
  PRIMARY KEY (PlanningID, PlanningAllocationID)
);
CREATE TABLE tdResourceAllocation (
  AllocationID int PRIMARY KEY,
  AllocationPlanID int,
  PlanningAllocationID int,
  ResourceID int,
  FromTime timestamp,
  ToTime timestamp,
  AllocationDesc varchar(255),
  AllocationReminderDate timestamp
);
CREATE TABLE tdResourcePlanningLog (
  LogID int PRIMARY KEY,
  PlanningID int,
  PlanningAllocationID int,
  LogDate timestamp,
  UserName varchar(50),
  LogText text
);
CREATE TABLE tdPrintForms (
  FormID int PRIMARY KEY,
  FormDesc varchar(255),
  FormArea varchar(100),
  FormType int DEFAULT 0,
  IsDefault int DEFAULT 0,
  FormDefinition text,
  SystemForm int DEFAULT 0,
  Manual varchar(50),
  DesignType int DEFAULT 0,
  PageSize varchar(20),
  PDFBackgroundDoc int DEFAULT 0,
  PDFBackgroundDocFirstPage int DEFAULT 0,
  PDFAppendDoc int DEFAULT 0,
  PDFMarginLeftCM numeric(19,4) DEFAULT 0,
  PDFMarginRightCM numeric(19,4) DEFAULT 0,
  PDFMarginTopCM numeric(19,4) DEFAULT 0,
  PDFMarginBottomCM numeric(19,4) DEFAULT 0,
  PDFFixWidthCM numeric(19,4) DEFAULT 0,
  PDFFixHeightCM numeric(19,4) DEFAULT 0
);
CREATE TABLE tdSmartReports (
  ReportID int PRIMARY KEY,
  ReportDesc varchar(255),
  FormArea varchar(100),
  FormType int DEFAULT 0,
  IsDefault int DEFAULT 0,
  PDFBackgroundDoc int DEFAULT 0,
  PDFBackgroundDocFirstPage int DEFAULT 0,
  PDFAppendDoc int DEFAULT 0,
  PDFNoBackgroundColors int DEFAULT 0,
  UseIEEngine int DEFAULT 0
);
CREATE TABLE tdCustomReports (
  ReportID int PRIMARY KEY,
  ReportDesc varchar(255),
  DataSourceType int DEFAULT 0,
  FormID int DEFAULT 0,
  UserDataviewID int DEFAULT 0,
  Owner varchar(50),
  ReportingPage varchar(100)
);
CREATE TABLE tdPrinterDefinitions (
  PrinterDefID int PRIMARY KEY,
  PrinterDesc varchar(100),
  PrinterName varchar(255)
);
CREATE TABLE tdPrintBatches (
  BatchID int PRIMARY KEY,
  BatchLabel varchar(255),
  BatchType int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  UserName varchar(50),
  CreationDate timestamp,
  Printed int DEFAULT 0,
  PrinterDefID int DEFAULT 0,
  PrintDate timestamp
);
CREATE TABLE tdPrintBatchData (
  DataID int PRIMARY KEY,
  BatchID int,
  BatchType int DEFAULT 0,
  OrderType varchar(50),
  RecordID int DEFAULT 0,
  FormID varchar(20),
  DataDesc varchar(255),
  Params text
);
CREATE TABLE tdDesignerSections (
  SectionID int PRIMARY KEY,
  SectionDesc varchar(255),
  SectionDefinition text
);
CREATE TABLE tdSalesContacts (
  ContactID int PRIMARY KEY,
  AddressID int,
  ContactDate timestamp,
  ContactType int,
  ContactTopic int,
  ContactDesc varchar(255),
  ContactDescText text,
  UserName varchar(50),
  RepresentativeID varchar(50),
  SalesProject varchar(100),
  ContactPartner int DEFAULT 0,
  ContactPartnerDesc varchar(50),
  ContactResult int,
  ResultComment varchar(255),
  ResultComment2 varchar(255),
  ProjectID int,
  CreationDate timestamp,
  CreationUser varchar(50),
  ChangeDate timestamp,
  ChangeUser varchar(50)
);
CREATE TABLE tdSalesContactResults (
  ResultID int PRIMARY KEY,
  ResultDesc varchar(100),
  FollowUpDays int DEFAULT 0
);
CREATE TABLE tdMarketingScores (
  ScoreID int PRIMARY KEY,
  AddressID int,
  ContactID int DEFAULT 0,
  ObjectType int,
  ObjectID int,
  ScoreValue numeric(19,4),
  ScoreDate timestamp
);
CREATE TABLE tdMarketingTargetGroups (
  TargetGroupID int PRIMARY KEY,
  TargetGroupDesc varchar(255)
);
CREATE TABLE tdMarketingTargetAssignments (
  TargetGroupID int NOT NULL,
  AddressID int NOT NULL,
  ContactID int NOT NULL DEFAULT 0,
  PRIMARY KEY (TargetGroupID, AddressID, ContactID)
);
CREATE TABLE tdDevices (
  DeviceID int PRIMARY KEY,
  DeviceNumber varchar(50),
  DeviceDesc varchar(255),
  ProductID int DEFAULT 0,
  VariantID int DEFAULT 0,
  DimensionID int DEFAULT 0,
  SerialNumber varchar(100),
  IdentGroup int DEFAULT 0,
  CustomerID int DEFAULT 0,
  SupplierID int DEFAULT 0,
  ProjectID int DEFAULT 0,
  LocationAddressID int DEFAULT 0,
  SalesOrderContractID int DEFAULT 0,
  DeviceStateID int DEFAULT 0,
  CreationDate timestamp,
  CreationUser varchar(50)
);
CREATE TABLE tdDevicePartAssignments (
  AssignmentID int PRIMARY KEY,
  DeviceID int,
  ProductID int,
  VariantID int DEFAULT 0,
  IdentGroup int DEFAULT 0,
  Quantity numeric(19,4),
  AssignmentDate timestamp
);
CREATE TABLE tdProductSuppliers (
  ProductID int NOT NULL,
  SupplierID int NOT NULL,
  PurchaseUnit varchar(20),
  Price numeric(19,4) DEFAULT 0,
  PriceUnit numeric(19,4) DEFAULT 1,
  PriceDecimals int DEFAULT 2,
  CurrUnit varchar(10),
  Discount numeric(19,4) DEFAULT 0,
  ProductPurchaseNumber varchar(100),
  DescriptionText text,
  ProcurementTime int DEFAULT 0,
  MinQuantity numeric(19,4) DEFAULT 0,
  ExternalProduction int DEFAULT 0,
  Comment varchar(255),
  Discountable int,
  BundleQuantity numeric(19,6) DEFAULT 0,
  OrderUnit varchar(10),
  ProductPurchaseName1 varchar(255),
  ProductPurchaseName2 varchar(255),
  PRIMARY KEY (ProductID, SupplierID)
);
CREATE TABLE tdProductSupplierPrices (
  PriceID int PRIMARY KEY,
  SupplierID int,
  ProductID int,
  VariantID int DEFAULT 0,
  Quantity numeric(19,4),
  Price numeric(19,4)
);
CREATE TABLE tdProductSupplierDiscounts (
  DiscountID int PRIMARY KEY,
  SupplierID int,
  ProductID int,
  VariantID int DEFAULT 0,
  Quantity numeric(19,4),
  Discount numeric(19,4)
);
CREATE TABLE tdBaseNumberFormats (
  EntityName varchar(100) PRIMARY KEY,
  FieldName varchar(100),
  Numeric int DEFAULT 0,
  NumberPrefix varchar(20),
  NumberDigits int DEFAULT 0,
  LowerBound varchar(50),
  UpperBound varchar(50)
);
CREATE TABLE tdOpenItemsDebtSub (
  OpenItemSubID int PRIMARY KEY,
  OpenItemID int,
  BookingID int,
  BookingSource int DEFAULT 0,
  BookingDate timestamp,
  DocumentNr varchar(50),
  DocumentDate timestamp,
  Invoiced numeric(19,4) DEFAULT 0,
  InvoicedInternal numeric(19,4) DEFAULT 0,
  Payed numeric(19,4) DEFAULT 0,
  PayedInternal numeric(19,4) DEFAULT 0,
  CashDiscount numeric(19,4) DEFAULT 0,
  CashDiscountInternal numeric(19,4) DEFAULT 0,
  AccountID int DEFAULT 0,
  Booked int DEFAULT -1
);
CREATE TABLE tdOpenItemsImpAcMain (
  OpenItemID int PRIMARY KEY,
  OpenItemNr varchar(50),
  AccountID int,
  DivisionNr int DEFAULT 0,
  Period int,
  CurrUnit varchar(10),
  BookingID int,
  BookingSource int DEFAULT 0,
  DocumentNr varchar(50),
  Completed int DEFAULT 0
);
CREATE TABLE tdOpenItemsImpAcSub (
  OpenItemSubID int PRIMARY KEY,
  OpenItemID int,
  BookingID int,
  BookingSource int DEFAULT 0,
  BookingDate timestamp,
  DocumentNr varchar(50),
  DocumentDate timestamp,
  Debt numeric(19,4) DEFAULT 0,
  DebtInternal numeric(19,4) DEFAULT 0,
  Cred numeric(19,4) DEFAULT 0,
  CredInternal numeric(19,4) DEFAULT 0
);
CREATE TABLE tdOpenItemsCredSub (
  OpenItemSubID int PRIMARY KEY,
  OpenItemID int,
  BookingID int,
  BookingSource int DEFAULT 0,
  BookingDate timestamp,
  DocumentNr varchar(50),
  DocumentDate timestamp,
  Invoiced numeric(19,4) DEFAULT 0,
  InvoicedInternal numeric(19,4) DEFAULT 0,
  Payed numeric(19,4) DEFAULT 0,
  PayedInternal numeric(19,4) DEFAULT 0,
  CashDiscount numeric(19,4) DEFAULT 0,
  CashDiscountInternal numeric(19,4) DEFAULT 0,
  AccountID int DEFAULT 0,
  Booked int DEFAULT -1
);
CREATE TABLE tdContacts (
  ContactID int PRIMARY KEY,
  AddressID int,
  InActive int DEFAULT 0,
  NoNewsletters int DEFAULT 0,
  EMail varchar(255),
  FirstName varchar(100),
  LastName varchar(100),
  CMSEntry int DEFAULT 0,
  Language varchar(10),
  AllowPortalURLLogin int DEFAULT 0
);
CREATE TABLE tsMailFolderTypes (
  MailFolderTypeName varchar(50) PRIMARY KEY,
  MailFolderTypeDesc varchar(255),
  Income int DEFAULT 0,
  Outgoing int DEFAULT 0,
  Deleted int DEFAULT 0,
  Draft int DEFAULT 0,
  CreateManual int DEFAULT 0,
  Spam int DEFAULT 0,
  BusinessTask varchar(255),
  BusinessTaskFullName varchar(255)
);
CREATE TABLE tdMailFolders (
  MailFolderID int PRIMARY KEY,
  MailFolderName varchar(255),
  MailFolderDesc varchar(255),
  MailFolderType varchar(50),
  Owner varchar(50),
  ParentFolderID int DEFAULT 0,
  MasterFolderID int DEFAULT 0,
  InActive int DEFAULT 0,
  Synchronize int DEFAULT 0,
  SupportFolder int DEFAULT 0,
  Invoice int DEFAULT 0,
  PurchaseOrder int DEFAULT 0,
  CreateContact int DEFAULT 0,
  ContactType int DEFAULT 0,
  ContactTopic int DEFAULT 0,
  ContactResult int DEFAULT 0
);
CREATE TABLE tdMailFolderProperties (
  MailFolderID int NOT NULL,
  PropertyName varchar(100) NOT NULL,
  PropertyValue text,
  PRIMARY KEY (MailFolderID, PropertyName)
);
CREATE TABLE tdMailFolderTrees (
  Owner varchar(50),
  MailFolderID int
);
CREATE TABLE tdMailDefaultProperties (
  UserID varchar(50) NOT NULL,
  PropertyName varchar(100) NOT NULL,
  PropertyValue text,
  PRIMARY KEY (UserID, PropertyName)
);
CREATE TABLE tdMailInfos (
  MailID int PRIMARY KEY,
  FolderID int,
  MessageID varchar(800),
  MessageProviderID varchar(255),
  Subject varchar(255),
  MailDate timestamp,
  ContentType varchar(255),
  ContentBoundary varchar(255),
  PrivateDocID int DEFAULT 0,
  Priority int DEFAULT 1,
  MailPermission int DEFAULT 0,
  Owner varchar(50),
  IsDraft int DEFAULT 0,
  OrigFolderID int,
  ReceivedDate timestamp,
  ToSendNotification int DEFAULT 0,
  AddionalInfo text,
  AnswerMailID int DEFAULT 0,
  MailType varchar(50),
  MailTypeParam varchar(255),
  FromAdd varchar(255),
  IsSigned int,
  IsEncrypted int,
  ServerReceivedDate timestamp,
  IsAutoSubmitted int,
  MailSize int,
  SignCertificate int
);
CREATE TABLE tdMailAddresses (
  MailAddressID serial PRIMARY KEY,
  MailID int,
  AddressType int,
  AddressEMail varchar(255),
  AddressAlias varchar(255),
  AddressID int DEFAULT 0,
  SalesContactID int DEFAULT 0,
  MailingListID int DEFAULT 0,
  OrderIndex int DEFAULT 0,
  PrivateMailAddressID int DEFAULT 0
);
CREATE TABLE tdMailContents (
  MailID int NOT NULL,
  ContentID int NOT NULL,
  ContentIDProvider varchar(255),
  ContentType varchar(255),
  ContentTypeCharset varchar(50),
  ContentTypeName varchar(255),
  ContentTypeBoundary varchar(255),
  ContentTransferEncoding varchar(50),
  ContentDisposition varchar(50),
  ContentDispositionFileName varchar(255),
  PrivateDocID int DEFAULT 0,
  DocumentID int DEFAULT 0,
  PRIMARY KEY (MailID, ContentID)
);
CREATE TABLE tdMailCertificates (
  ID int PRIMARY KEY,
  Owner varchar(50),
  CertificateDescription varchar(255),
  CertificateData bytea,
  aPwd bytea,
  HasPrivateKey int DEFAULT 0
);
CREATE TABLE tdMailTemplates (
  MailTemplateID int PRIMARY KEY,
  MailTemplateName varchar(100),
  MailTemplateFrom varchar(255),
  MailTemplateSubject varchar(255),
  MailTemplateText text,
  MailTemplateDocuments varchar(255),
  CreateContact int DEFAULT 0,
  ContactDesc varchar(255),
  ContactType varchar(20),
  ContactTopic varchar(20),
  ContactResult varchar(20)
);
CREATE TABLE tdMailTemplateAddressListPos (
  MailTemplateID int NOT NULL,
  AddressType int,
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0,
  SubMailingListID int DEFAULT 0
);
CREATE TABLE tsTempGeneral (
  TempType varchar(50),
  UserInitials varchar(50),
  MainID int,
  Date1 timestamp,
  Text1 text,
  Text2 text
);
CREATE TABLE tdDatevTransferBatches (
  BatchID int PRIMARY KEY,
  CreationDate timestamp,
  UserName varchar(50),
  DivisionNr int DEFAULT 0
);
CREATE TABLE tdAmazonOrdersUpload (
  AmazonOrderID varchar(50),
  Marketplace varchar(50),
  OrderNumber varchar(50),
  DocumentType varchar(20),
  UploadDateTime timestamp,
  UploadStatus varchar(50),
  ErrorMessage varchar(1000),
  UserName varchar(50)
);
CREATE TABLE tsDictionary (
  LanguageID varchar(10),
  OriginalTerm varchar(255),
  TermCategory varchar(50),
  TranslatedTerm varchar(255),
  LogState int DEFAULT 0
);
CREATE TABLE tsUserPreferences (
  UserName varchar(50) NOT NULL,
  Preference varchar(255) NOT NULL,
  PrefValue varchar(1000),
  DivisionNr int DEFAULT 0
);
CREATE TABLE tsUserPreferencesGlobal (
  UserName varchar(50) NOT NULL,
  Preference varchar(255) NOT NULL,
  PrefValue varchar(1000)
);
CREATE TABLE tdDivisions (
  DivisionID int PRIMARY KEY,
  DivisionDesc varchar(255),
  ProductTaxEUCountry varchar(10),
  DivisionTemplateCustomer int DEFAULT 0
);
CREATE TABLE tdAssetBookingBatches (
  BatchID int PRIMARY KEY,
  BatchDesc varchar(255),
  DivisionNr int DEFAULT 0,
  BookingDate timestamp,
  UserName varchar(50)
);
CREATE TABLE tdAssetBookingBatchErrPos (
  AssetID int,
  BatchID int,
  ErrorText varchar(1000)
);
CREATE TABLE tdAssetAccrualVariants (
  AssetAccrualVariantName varchar(50) PRIMARY KEY,
  AssetAccrualVariantDesc varchar(255),
  AccrualType int DEFAULT 0,
  BookingInterval int DEFAULT 0
);
CREATE TABLE tdAssetBookings (
  AssetBookingID int PRIMARY KEY,
  AssetID int,
  BatchID int,
  ErrorText varchar(1000),
  BookingDate timestamp,
  BookingText varchar(255),
  BookingAmount numeric(19,4),
  BookingPosID int,
  BookingType int,
  BookingPeriod int,
  BookingAmountInternal numeric(19,4) DEFAULT 0,
  TaxAmountInternal numeric(19,4) DEFAULT 0,
  TaxAmount numeric(19,4) DEFAULT 0,
  TaxKey int DEFAULT 0,
  PosDate timestamp,
  DocumentNumber varchar(50),
  DebitAccount int DEFAULT 0,
  DebitAccountType int DEFAULT 0,
  CreditAccount int DEFAULT 0,
  CreditAccountType int DEFAULT 0,
  CostCenter int DEFAULT 0,
  CostObjective int DEFAULT 0,
  CurrUnit varchar(10),
  AssetAccrualVariantName varchar(50),
  UserName varchar(50),
  DivisionNr int DEFAULT 0,
  NotTransferable int DEFAULT 0,
  TransferErrorText varchar(1000)
);
CREATE TABLE tdCentralTransactors (
  TransactorID int PRIMARY KEY,
  TransactorName varchar(50),
  TransactorDesc varchar(255)
);
CREATE TABLE tdProspects (
  ProspectID int PRIMARY KEY,
  ProspectNumber varchar(20),
  AddressID int,
  MatchcodeAdd varchar(50),
  ProspectGroup varchar(50),
  ProspectSource varchar(50),
  Representative int,
  InActive int DEFAULT 0
);
CREATE TABLE tdRepresentatives (
  RepresentativeID int PRIMARY KEY,
  RepresentativeNumber varchar(20),
  AddressID int
);
CREATE TABLE tdCMSRobots (
  BlockRobot int DEFAULT 0,
  RobotKey int,
  RobotUserAgent varchar(255)
);
CREATE TABLE tdCMSUserRights (
  GroupID int,
  PermChange int DEFAULT 0,
  PermDenied int DEFAULT 0,
  PermRead int DEFAULT 0,
  RecordEntityID int,
  RecordID int
);
CREATE TABLE tdCMSUsers (
  CMSAccount int,
  CMSAccountType int
);
CREATE TABLE tdCMSUsersPassword (
  CMSAccount int,
  CMSAccountType int,
  ChangeDate timestamp,
  FailedLogins int,
  IsPasswordSetByUser int DEFAULT 0,
  LastFailedAttempt timestamp,
  LockedUntil timestamp,
  Password varchar(255),
  PasswordResetToken varchar(255),
  TwoFactorAuthenticationSecretKey varchar(255),
  TwoFactorAuthenticationState int,
  PasswordResetTokenValidTo timestamp
);
CREATE TABLE tdWPCookiePolicies (
  CookieGUID varchar(255),
  CookiePolicy int,
  CookiePolicyDetails varchar(255),
  CookieSetDate timestamp,
  PortalID int,
  RemoteIP varchar(255)
);
CREATE TABLE tdWPElementProperties (
  ElementID int,
  PropertyName varchar(255),
  PropertyValue varchar(255)
);
CREATE TABLE tdWPElementStyles (
  ElementID int,
  SubName varchar(100),
  StyleTag varchar(255),
  StyleContent text
);
CREATE TABLE tdWPElementTexts (
  ElementID int,
  LanguageID varchar(255),
  TextContent text,
  TextContentLong text,
  TextName varchar(255)
);
CREATE TABLE tdWPElementTypes (
  TypeID int,
  TypeName varchar(255),
  AllowRobotCommands int DEFAULT 0,
  BusinessComponent varchar(255),
  BusinessTaskFullName varchar(255),
  InitialName varchar(255),
  IsContainer int
);
CREATE TABLE tdWPElements (
  ElementID int,
  PageID int,
  ParentElement int,
  CheckRights int DEFAULT 0,
  ElementIndex int,
  ElementName varchar(255),
  ElementType int,
  InheritMode int DEFAULT 0,
  OverwriteElementID int,
  ShowCondition int,
  ShowDateFrom timestamp,
  ShowDateTo timestamp,
  StyleText text
);
CREATE TABLE tdWPGeneralDirectNames (
  DirectCallName varchar(255),
  EntityID int,
  MetaDescription varchar(255),
  MetaKeywords varchar(255),
  RecordID int
);
CREATE TABLE tdWPImportIDs (
  NewID int,
  OrigID int,
  RecordID int,
  PortalID int,
  TypeID int,
  ImportSessionID int
);
CREATE TABLE tdWPImportSessions (
  SessionDate timestamp,
  SessionDesc varchar(255),
  SessionID int
);
CREATE TABLE tdWPLog (
  PortalID int,
  ContactID int,
  LastLogPosID int,
  LogDate timestamp,
  AddressID int,
  ClientID varchar(255),
  FirstHit timestamp,
  FirstLogPosID int,
  HostName varchar(255),
  LogID int,
  MarketingKey varchar(255),
  Referer text,
  RefererShort text,
  RemoteIP varchar(255),
  RepeatVisitor int DEFAULT 0,
  UserAgent text,
  WPPageCount int
);
CREATE TABLE tdWPLogPos (
  ClickDate timestamp,
  LeaveDate timestamp,
  LogID int,
  LogPosID int,
  LogValue varchar(255),
  NextLogPosID int,
  PageID int,
  TextID int
);
CREATE TABLE tdWPLogPosInfos (
  LogID int,
  LogPosID int,
  LogType int,
  MarketingKey varchar(255),
  SearchClause text,
  campaign varchar(255),
  content text,
  medium varchar(255),
  source varchar(255),
  term varchar(255)
);
CREATE TABLE tdWPLogValues (
  LogValueID int,
  AllowedByLoginSQL text,
  ValueName varchar(255)
);
CREATE TABLE tdWPLoginParameterFails (
  EntryID int,
  FailDate timestamp,
  RemoteIP varchar(255)
);
CREATE TABLE tdWPPageNames (
  EntryID int,
  LanguageID varchar(255),
  PageID int,
  PageName varchar(255)
);
CREATE TABLE tdWPPageRedirects (
  ConditionID int,
  PageID int,
  TargetPageID int,
  SortIndex int
);
CREATE TABLE tdWPPageTexts (
  LanguageID varchar(255),
  PageID int,
  TextContent text,
  TextContentLong text,
  TextName varchar(255)
);
CREATE TABLE tdWPPages (
  AllowPortalURLLogin int DEFAULT 0,
  BadDetailCallAction int,
  CanonicalURL varchar(255),
  CheckRights int DEFAULT 0,
  DetailNotAllowedPageID int,
  DrawOnlyElements int DEFAULT 0,
  FallbackPage int,
  HTMLHeaderText text,
  InheritContainer int,
  InheritsLayout int DEFAULT 0,
  IsIntranetPage int,
  LogValueID int,
  MarketingScore numeric(19,4),
  MenuAction int,
  PageDesc varchar(255),
  PageID int,
  PageIndex int,
  ParentPage int,
  PortalID int,
  RedirectPage int,
  ShowCondition int,
  ShowInMenu int DEFAULT 0,
  StyleText text,
  TextGroupASPageName int DEFAULT 0,
  UseParentPageDirectName int DEFAULT 0
);
CREATE TABLE tdWPPortalFrameAncestor (
  PortalID int,
  AncestorURL varchar(255)
);
CREATE TABLE tdWPPortalJQueryIncludes (
  PortalID int,
  SortIndex int,
  IncludeDesc varchar(255),
  IncludePath varchar(255),
  IncludeID int
);
CREATE TABLE tdWPPortalTexts (
  IncludePosition int,
  LanguageID varchar(255),
  PortalID int,
  SortIndex int,
  TextContent text,
  TextContentLong text,
  TextName varchar(255)
);
CREATE TABLE tdWPPortals (
  AddJQueryFirst int DEFAULT 0,
  AddLanguageMetaTag int DEFAULT 0,
  AllowPortalURLLogin int DEFAULT 0,
  BadURLSuffix varchar(255),
  Charset varchar(255),
  DefaultLanguage varchar(255),
  DefaultTitle varchar(255),
  DocType varchar(20),
  DontUseCookies int DEFAULT 0,
  ErrorPageNotFound int,
  ErrorPagePermission int,
  FallbackShopID int,
  FixRedirectPageID int,
  Framework varchar(255),
  HTMLHeaderText text,
  HTMLHeaderText1 text,
  HTMLPreHeaderText text,
  HTMLTagAdd text,
  HostCountryID varchar(255),
  JQueryInclude varchar(255),
  JQueryUIInclude varchar(255),
  JQueryUITheme varchar(255),
  LabelTag varchar(255),
  LinkURL varchar(255),
  LinkURLSSL varchar(255),
  MultipleProductDetailPages int DEFAULT 0,
  PasswordChangePageID int,
  PasswordSetByUserRequired int DEFAULT 0,
  PortalDesc varchar(255),
  PortalID int,
  PortalName varchar(255),
  ProductCatalogHierarchy varchar(255),
  ProductDetailPage int,
  ProductSearchCacheFields varchar(255),
  ProductSearchCacheStartCatalog varchar(255),
  RedirectOtherDomains int DEFAULT 0,
  SearchGetParamUsage varchar(255),
  SearchValueCombination varchar(255),
  SetCatalogID int,
  StartPage int,
  UseAbsoluteLinks int DEFAULT 0,
  UseApprovals int DEFAULT 0,
  UseFrameAncestors int DEFAULT 0,
  UseGlobalCache int DEFAULT 0,
  UseLogging int DEFAULT 0,
  UsePageLeaveLogging int DEFAULT 0,
  UseProductSearchCache int DEFAULT 0,
  CompressCSS int DEFAULT 0
);
CREATE TABLE tdWPShowConditionParams (
  ConditionID int,
  CompareType varchar(10),
  CompareValue varchar(255),
  DataType int,
  ValueName varchar(255)
);
CREATE TABLE tdWPShowConditions (
  ConditionID int,
  ConditionDesc varchar(255),
  BusinessComponent varchar(255),
  BusinessTaskFullName varchar(255),
  GeneralType varchar(50),
  SQLClause text
);
CREATE TABLE tdWPTextContents (
  DirectCallName varchar(255),
  LanguageID varchar(255),
  MetaDescription varchar(255),
  MetaKeywords varchar(255),
  TextHeader text,
  TextID int,
  TextLong text,
  TextShort text
);
CREATE TABLE tdWPTextGroupDirectNames (
  DirectCallName varchar(255),
  Language varchar(255),
  MetaDescription varchar(255),
  MetaKeywords varchar(255),
  TextGroupName varchar(255)
);
CREATE TABLE tdWPTextGroupWPPages (
  GroupName varchar(255),
  PortalID int,
  PageID int,
  TextGroupName varchar(255)
);
CREATE TABLE tdWPTextGroups (
  DirectCallName varchar(255),
  GroupDesc varchar(255),
  GroupName varchar(255),
  GroupTree varchar(255)
);
CREATE TABLE tdWPTexts (
  Inactive int DEFAULT 0,
  TextDesc text,
  TextGroup varchar(255),
  TextID int
);
CREATE TABLE tdWebPortals (
  DatabaseName varchar(255),
  DivisionNr int,
  EntryID int,
  LanguageID varchar(255),
  PortalDesc varchar(255),
  PortalID int,
  PortalName varchar(255)
);
CREATE TABLE tdWebPortalURLFilter (
  HostURL varchar(255),
  DBName varchar(100)
);
CREATE TABLE tdSEOCheckTasks (
  TaskID int PRIMARY KEY,
  ParentTaskID int DEFAULT 0,
  TaskDesc varchar(255)
);
CREATE TABLE tdSEOCheckProfileTasks (
  ProfileID int NOT NULL,
  TaskID int NOT NULL,
  IsEnabled int DEFAULT 0,
  LastRunDate timestamp
);
CREATE TABLE tdSEOCheckTaskSettings (
  ProfileID int NOT NULL,
  TaskID int NOT NULL,
  PropertyName varchar(100) NOT NULL,
  PropertyValue text
);
CREATE TABLE tdSEOCheckResults (
  PosID int PRIMARY KEY,
  ProfileID int,
  TaskID int,
  RecordID varchar(50),
  EntityID int,
  InfoMsg text,
  TaskCommand text
);
CREATE TABLE tsTwoFactorEmergencyCodes (
  CodeID int PRIMARY KEY,
  UserInitials varchar(50),
  CodeIndex int,
  Code varchar(20),
  CodeUsed int DEFAULT 0
);
CREATE TABLE tdWPImageSizes (
  SizeName varchar(50) PRIMARY KEY,
  SizeDesc varchar(100),
  Width int DEFAULT 0,
  Height int DEFAULT 0
);
CREATE TABLE tdWebShopProductImages (
  MainDocumentID int,
  ImageDocumentID int,
  ImageSizeName varchar(50),
  CreatedByWizzard int DEFAULT 0
);
CREATE TABLE tdBaseImports (
  ImportID int PRIMARY KEY,
  ImportType varchar(50),
  ImportName varchar(60),
  ImportDesc varchar(255),
  UserInitials varchar(50),
  ImportDate timestamp,
  ImportEndDate timestamp
);
CREATE TABLE tdBaseImportErrorLines (
  ImportErrorID int PRIMARY KEY,
  ImportID int,
  ImportLine text
);
CREATE TABLE tdBaseImportDuplicateLines (
  ImportDuplicateID int PRIMARY KEY,
  ImportID int,
  ImportLine text
);
CREATE TABLE tdBaseImportBaseDataCreated (
  ImportDataID int PRIMARY KEY,
  ImportID int,
  Entity varchar(100),
  KeyName varchar(100),
  KeyDisplay varchar(255)
);
CREATE TABLE tdBookingSessionPosSplit (
  SplitPosID int PRIMARY KEY,
  SessionPosID int,
  AccountID int,
  BookingAmount numeric(19,4) DEFAULT 0,
  BookingAmountInternal numeric(19,4) DEFAULT 0,
  TaxKey int DEFAULT 0,
  TaxAmount numeric(19,4) DEFAULT 0,
  TaxAmountInternal numeric(19,4) DEFAULT 0,
  SplitBookingText varchar(255),
  SplitPosFlags int DEFAULT 0,
  CostCenter int DEFAULT 0,
  CostObjective int DEFAULT 0,
  ProjectID int DEFAULT 0
);
CREATE TABLE tdBookingSessionPosOpenItems (
  OpenItemPosID int PRIMARY KEY,
  SessionPosID int,
  IsAccOpenItem int DEFAULT 0,
  OpenItemNumber varchar(50),
  TaxKey int DEFAULT 0,
  ValutaDate timestamp,
  PaymentCondition int DEFAULT 0,
  PaymentTarget int DEFAULT 0,
  CollectionType varchar(20),
  CashDiscountPercent1 numeric(19,4) DEFAULT 0,
  CashDiscountDuration1 int DEFAULT 0,
  CashDiscountPercent2 numeric(19,4) DEFAULT 0,
  CashDiscountDuration2 int DEFAULT 0,
  InvoicedAmount numeric(19,4) DEFAULT 0,
  InvoicedAmountInternal numeric(19,4) DEFAULT 0,
  InvoicedCashDiscountable numeric(19,4) DEFAULT 0,
  HasSumCashDiscountable int DEFAULT 0,
  PayedAmount numeric(19,4) DEFAULT 0,
  PayedAmountInternal numeric(19,4) DEFAULT 0,
  CashDiscount numeric(19,4) DEFAULT 0,
  CashDiscountInternal numeric(19,4) DEFAULT 0,
  RemainAmount numeric(19,4) DEFAULT 0,
  RemainAmountInternal numeric(19,4) DEFAULT 0,
  SetCompleted int DEFAULT 0,
  CompletedAccountID int DEFAULT 0,
  ClearingAccountID int DEFAULT 0,
  OpenItemID int DEFAULT 0,
  BankDataID int DEFAULT 0,
  RepresentativeID int DEFAULT 0,
  CreditCard varchar(50),
  CreditCardNumber varchar(50),
  CreditCardValidTo int DEFAULT 0,
  CreditCardPermission varchar(50),
  CreditCardHolder varchar(100),
  CreditCardCheckNumber varchar(10)
);
CREATE TABLE tdBookingSessionPosCostAcc (
  PosID int PRIMARY KEY,
  SessionPosID int,
  CostCenter int DEFAULT 0,
  CostObjective int DEFAULT 0,
  ProjectID int DEFAULT 0,
  DebitAmount numeric(19,4) DEFAULT 0,
  DebitAmountInternal numeric(19,4) DEFAULT 0,
  CreditAmount numeric(19,4) DEFAULT 0,
  CreditAmountInternal numeric(19,4) DEFAULT 0
);
CREATE TABLE tdBookingSessionPosSourceTypes (
  SourceID int PRIMARY KEY,
  SourceDesc varchar(100)
);
CREATE TABLE tdBookingTemplates (
  TemplateID int PRIMARY KEY,
  TemplateDesc varchar(100),
  ShortName varchar(20),
  InActive int DEFAULT 0,
  DebitAccount int DEFAULT 0,
  DebitAccountType int DEFAULT 0,
  CreditAccount int DEFAULT 0,
  CreditAccountType int DEFAULT 0,
  OpenItemType int DEFAULT 0,
  TaxKey int DEFAULT 0,
  BookingText varchar(255)
);
CREATE TABLE tdBookingJournals (
  JournalID int PRIMARY KEY,
  JournalDesc varchar(100),
  DivisionNr int DEFAULT 0
);
CREATE TABLE tdBookingAccounts (
  AccountName varchar(50),
  DivisionNr int DEFAULT 0,
  ImpersonalAccountID int
);
CREATE TABLE tdGroupAccounts (
  GroupAccountName varchar(50) PRIMARY KEY,
  ImpersonalAccountID int
);
CREATE TABLE tdGroupAccountsS (
  GroupAccountName varchar(50) PRIMARY KEY,
  ImpersonalAccountID int
);
CREATE TABLE tdCustomerDivisionData (
  CustomerID int,
  DivisionNr int DEFAULT 0,
  GroupAccount varchar(50)
);
CREATE TABLE tdSupplierDivisionData (
  SupplierID int,
  DivisionNr int DEFAULT 0,
  GroupAccount varchar(50)
);
CREATE TABLE tdAdjustmentBookingMainPos (
  PosID int PRIMARY KEY,
  SrcSessionPosID int,
  MainSessionPosID int
);
CREATE TABLE tdAdjustmentBookingSubPos (
  PosID int PRIMARY KEY,
  MainPosID int,
  SubSessionPosID int
);
CREATE TABLE tsTempImportBookingSession (
  ImportPosID int PRIMARY KEY,
  ImportUserInitials varchar(50),
  DivisionNr int DEFAULT 0,
  BookingDate timestamp,
  DocumentDate timestamp,
  DocumentNumber varchar(50),
  DocumentNumber2 varchar(50),
  DebitAccountID int DEFAULT 0,
  DebitAccountType int DEFAULT 0,
  CreditAccountID int DEFAULT 0,
  CreditAccountType int DEFAULT 0,
  BookingAmount numeric(19,4) DEFAULT 0,
  BookingText varchar(255),
  BookingMemo text,
  TaxKey varchar(20),
  CurrUnit varchar(10),
  CurrRate numeric(19,6) DEFAULT 1,
  BookingTemplate varchar(100),
  PaymentCondition int DEFAULT 0,
  CostCenterId int DEFAULT 0,
  CostObjectiveId int DEFAULT 0,
  ProjectID int DEFAULT 0
);
CREATE TABLE tsTempImportBookingSessionAttr (
  PosID int,
  Name varchar(100),
  Value varchar(255)
);
CREATE TABLE tdOpenItemClearingBatches (
  BatchID int PRIMARY KEY,
  SessionID int,
  CustomerID int DEFAULT 0,
  SupplierID int DEFAULT 0
);
CREATE TABLE tdOpenItemClearingBatchPos (
  PosID int PRIMARY KEY,
  BatchID int,
  CreationDate timestamp,
  SessionPosID int
);
CREATE TABLE tdSNCDivisions (
  Code varchar(20),
  DivisionID int
);
CREATE TABLE tdSNCRevenueExpenditureCodes (
  ID int PRIMARY KEY,
  DivisionNr int DEFAULT 0,
  Account varchar(20),
  Code varchar(10),
  TaxCode varchar(10),
  AccountID int DEFAULT 0,
  ExpenseAccountID int DEFAULT 0
);
CREATE TABLE tdBookingImportTaxCodes (
  BookingTemplateID int,
  DivisionNr int DEFAULT 0,
  Code varchar(20),
  TaxKey int
);
CREATE TABLE tsTaskUsers (
  TaskID int,
  UserInitials varchar(50),
  TaskDone int DEFAULT 0
);
CREATE TABLE tsTaskLog (
  TaskID int,
  LogDate timestamp,
  UserName varchar(50),
  LogText text
);
CREATE TABLE tdExchangeConnections (
  ExchangeConnectionID int PRIMARY KEY,
  ConnectionDesc varchar(100),
  Mailaddress varchar(255),
  Loginname varchar(255),
  LoginPassword varchar(500),
  TenantName varchar(255),
  ClientId varchar(255),
  ClientSecret varchar(500),
  OwnerUserInitial varchar(50),
  InActive int DEFAULT 0,
  CreationDate timestamp,
  CreationUser varchar(50),
  SyncDataType varchar(20),
  SyncDirection int DEFAULT 0,
  AddressSyncFromDorrador varchar(20),
  CalendarExchangeFolderID varchar(500),
  ResourceID int DEFAULT 0,
  TransferPreviousItems int DEFAULT 0,
  LogInfo int DEFAULT 0,
  ErrorCount int DEFAULT 0,
  LastErrorDate timestamp,
  SetInaktivOption int DEFAULT 0,
  TransferIsRunning int DEFAULT 0,
  LastTransferStart timestamp,
  LastSyncDate timestamp,
  SyncState text,
  LastDays int
);
CREATE TABLE tdExchangeRecordItems (
  ExchangeRecordItemID int PRIMARY KEY,
  ExchangeConnectionID int,
  EntityID int,
  RecordID int,
  ExchangeItemID varchar(500),
  LastSyncDate timestamp
);
CREATE TABLE tdExchangePendingDeletes (
  PendingDeleteItemID int PRIMARY KEY,
  DeletedExchangeItemID varchar(500),
  Entity varchar(20),
  ExchangeConnectionID int
);
CREATE TABLE tdExchangeURLs (
  Domain varchar(255) PRIMARY KEY,
  ExchangeURL varchar(500)
);
CREATE TABLE tdExchangeFolders (
  DomainName varchar(255),
  isPublic int,
  FolderType varchar(20),
  FolderID varchar(500),
  PublicFolderName varchar(255),
  Mailaddress varchar(255)
);
CREATE TABLE tdMoveFiles (
  MoveKey varchar(50) PRIMARY KEY,
  MoveSource varchar(500),
  MoveTarget varchar(500),
  MoveInterval int DEFAULT 0,
  MoveNextTime timestamp
);
CREATE TABLE tdIBANBatches (
  BatchID int PRIMARY KEY,
  UserName varchar(50),
  StartDate timestamp,
  BatchDesc varchar(50),
  BatchType int DEFAULT 0
);
CREATE TABLE tdIBANBatchPos (
  PosID int PRIMARY KEY,
  BatchID int,
  BankDataID int,
  BankDataType int DEFAULT 0,
  BankNumber varchar(20),
  AccountNumber varchar(30),
  BICOrig varchar(11),
  IBANOrig varchar(34),
  BICNew varchar(11),
  IBANNew varchar(34),
  CheckState int DEFAULT 0
);
CREATE TABLE tsBankNumbers (
  CountryID varchar(3),
  BankNumber varchar(20),
  BankBIC varchar(11),
  BankName varchar(100)
);
CREATE TABLE tdSupportCases (
  CaseID int PRIMARY KEY,
  CaseNumber varchar(50),
  CaseDesc varchar(100),
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0,
  CreationDate timestamp,
  CreationUser varchar(50),
  TakingUser varchar(50),
  HandlingUser varchar(50),
  IsActive int DEFAULT 0,
  CasePriority int DEFAULT 0,
  CaseState int DEFAULT 0,
  Category1 int DEFAULT 0,
  SupportSource int DEFAULT 0,
  SupportDepartment int DEFAULT 0,
  DueDate timestamp,
  CompletedDate timestamp,
  ChangeDate timestamp,
  ChangeUser varchar(50),
  SupportQuestion text,
  SupportReply text
);
CREATE TABLE tdSupportCasePos (
  PosID int PRIMARY KEY,
  CaseID int,
  PosDate timestamp,
  PosDueDate timestamp,
  PosType int DEFAULT 0,
  PosDesc varchar(255),
  PosState int DEFAULT 0,
  PosComment text,
  CreationUser varchar(50),
  UserName varchar(50),
  MailID int DEFAULT 0,
  SendMailID int DEFAULT 0
);
CREATE TABLE tdSupportCaseGeneralProperties (
  PropertyName varchar(100) PRIMARY KEY,
  PropertyValue varchar(1000)
);
CREATE TABLE tdSupportCasePosTypes (
  TypeID int PRIMARY KEY,
  TypeDesc varchar(100)
);
CREATE TABLE tdSupportPosMethodTypes (
  EntityName varchar(50),
  MethodName varchar(50),
  PosTypeID int
);
CREATE TABLE tdSupportCaseLinks (
  CaseID int,
  LinkedCaseID int
);
CREATE TABLE tdSupportCaseAssignCategories (
  CaseID int,
  CategoryID int,
  MyCategoryID int
);
CREATE TABLE tdHiringTimes (
  HiringTimeID int PRIMARY KEY,
  EntityID int,
  RecordID int
);
CREATE TABLE tdSupportTimeBalanceTypes (
  TypeID int PRIMARY KEY,
  TypeDesc varchar(100),
  Interval int DEFAULT 0,
  Expires int DEFAULT 0,
  Amount numeric(19,4) DEFAULT 0
);
CREATE TABLE tdSupportTimeBalances (
  BalanceID int PRIMARY KEY,
  CustomerID int,
  TypeID int,
  StartDate timestamp,
  EndDate timestamp,
  InActive int DEFAULT 0,
  Chargeable int DEFAULT 0,
  SalesOrderPosID int DEFAULT 0
);
CREATE TABLE tdSupportTimeBalanceActivities (
  ActivityID int PRIMARY KEY,
  BalanceID int,
  Amount numeric(19,4) DEFAULT 0,
  Date timestamp,
  Type int DEFAULT 0,
  RecordID int,
  EntityID int
);
CREATE TABLE tsTaskSeries (
  TaskSeriesID int PRIMARY KEY,
  TaskID int,
  SeriesEndDate timestamp,
  TaskCycleCount int DEFAULT 0,
  SeriesDayMode int DEFAULT 0,
  SeriesDayCount int DEFAULT 0,
  SeriesWeekCount int DEFAULT 0,
  Monday int DEFAULT 0,
  Tuesday int DEFAULT 0,
  Wednesday int DEFAULT 0,
  Thursday int DEFAULT 0,
  Friday int DEFAULT 0,
  Saturday int DEFAULT 0,
  Sunday int DEFAULT 0,
  SeriesMonthMode int DEFAULT 0,
  SeriesMonthCount int DEFAULT 0,
  SeriesMonthDayCount int DEFAULT 0,
  SeriesMonthWeekID int DEFAULT 0,
  SeriesMonthDayID int DEFAULT 0,
  SeriesYearMode int DEFAULT 0,
  SeriesYearCount int DEFAULT 0,
  SeriesYearDayCount int DEFAULT 0,
  SeriesYearMonthID int DEFAULT 0,
  SeriesYearWeekID int DEFAULT 0,
  SeriesYearDayID int DEFAULT 0
);
CREATE TABLE tsSoapAPILog (
  LogID int PRIMARY KEY,
  DatabaseName varchar(100),
  MethodID int DEFAULT 0,
  UserName varchar(50),
  CallStart timestamp,
  CallEnd timestamp,
  TimeElapsed int DEFAULT 0,
  CallIP varchar(50),
  ErrMsg text
);
CREATE TABLE tsSecSoapAPIPermissionUsers (
  MethodID int NOT NULL,
  UserName varchar(50) NOT NULL,
  UserType int DEFAULT 0,
  UserRightCall int DEFAULT 0
);
CREATE TABLE tdDeliveryAddresses (
  AddressID int NOT NULL,
  DeliveryAddressID int NOT NULL,
  LinkType int DEFAULT 0
);
CREATE TABLE tdSalesOrderStates (
  StateID int PRIMARY KEY,
  StateDesc varchar(100)
);
CREATE TABLE tdSalesOrderAddresses (
  OrderID int PRIMARY KEY,
  SAName1 varchar(100),
  SAName2 varchar(100),
  SAStreet varchar(100),
  SAStreet2 varchar(100),
  SAPostalCode varchar(20),
  SACity varchar(100),
  SACountry int,
  SAContactName varchar(100),
  PAName1 varchar(100),
  PAName2 varchar(100),
  PAStreet varchar(100),
  PAStreet2 varchar(100),
  PAPostalCode varchar(20),
  PACity varchar(100),
  PACountry int,
  PAContactName varchar(100)
);
CREATE TABLE tdPPSGeneralProperties (
  PropertyName varchar(100) PRIMARY KEY,
  PropertyValue varchar(255)
);
CREATE TABLE tdPPSOrderConfigTemplateValues (
  PPSOrderConfigID int NOT NULL,
  PropertyName varchar(100) NOT NULL,
  PropertyValue varchar(255),
  PRIMARY KEY (PPSOrderConfigID, PropertyName)
);
CREATE TABLE tdPPSOrders (
  PPSOrderID int PRIMARY KEY,
  PPSOrderNumber varchar(50),
  PPSOrderConfigID int DEFAULT 0,
  ComponentID int DEFAULT 0,
  ProductID int DEFAULT 0,
  VariantID int DEFAULT 0,
  DescriptionText varchar(255),
  BaseQuantity numeric(19,4) DEFAULT 0,
  BaseUnit varchar(10),
  ParentPPSOrderID int DEFAULT 0,
  ParentPPSOrderPosID int DEFAULT 0,
  MainPPSOrderID int DEFAULT 0,
  OrderSubLevel int DEFAULT 0,
  OrderPosPrefix varchar(50),
  SalesOrderPosID int DEFAULT 0,
  MainSalesOrderPosID int DEFAULT 0,
  PPSProposalID int DEFAULT 0,
  ProjectID int DEFAULT 0,
  IsTemporary int DEFAULT 0,
  IsClosed int DEFAULT 0,
  IsDirectProposal int DEFAULT 0,
  DivisionNr int DEFAULT 0,
  ScrapPercentage numeric(19,4) DEFAULT 0,
  ScrapProductID int DEFAULT 0,
  ScrapVariantID int DEFAULT 0,
  ScrapUnit varchar(10),
  ScrapWarehouseID int DEFAULT 0,
  WarehouseIn int DEFAULT 0,
  ReservationID int DEFAULT 0,
  PPSVariantMatching int DEFAULT 0,
  NextEnddate timestamp,
  CreationDate timestamp,
  CreationUser varchar(50)
);
CREATE TABLE tdPPSOrderStates (
  PPSOrderID int PRIMARY KEY,
  State_1 numeric(19,4) DEFAULT 0,
  State1 numeric(19,4) DEFAULT 0,
  State2 numeric(19,4) DEFAULT 0,
  State3 numeric(19,4) DEFAULT 0,
  State4 numeric(19,4) DEFAULT 0,
  State5 numeric(19,4) DEFAULT 0,
  StatePrint numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPPSOrderPositions (
  PPSOrderPosID int PRIMARY KEY,
  PPSOrderID int NOT NULL,
  ParentPosID int DEFAULT 0,
  PosIndex int DEFAULT 0,
  PosNumber varchar(50),
  OrderPosIndex int DEFAULT 0,
  ComponentPosID int DEFAULT 0,
  ComponentPosTypeID int DEFAULT 0,
  ReferenceKeyID int DEFAULT 0,
  ReferenceKeyVariantID int DEFAULT 0,
  ReferenceIsFixed int DEFAULT 0,
  PPSSubOrderID int DEFAULT 0,
  DescriptionText varchar(255),
  PosQuantity numeric(19,4) DEFAULT 0,
  PosUnit varchar(10),
  ComponentQuantity numeric(19,4) DEFAULT 0,
  BaseComponentQuantity numeric(19,6) DEFAULT 0,
  BaseQuantity numeric(19,4) DEFAULT 0,
  BaseUnit varchar(10),
  BaseDecimals int DEFAULT 0,
  IsQuantityFixed int DEFAULT 0,
  ExternalProduction int DEFAULT 0,
  KeepTogether int DEFAULT 0,
  KeepTogetherState2 int DEFAULT 0,
  KeepTogetherState3 int DEFAULT 0,
  KeepTogetherState4 int DEFAULT 0,
  KeepTogetherState5 int DEFAULT 0,
  ReduceQuantityType int DEFAULT 0,
  ShowConfirm int DEFAULT -1,
  ShowPrint int DEFAULT -1,
  WorkCenterID int DEFAULT 0,
  CreationDate timestamp,
  CreationUser varchar(50)
);
CREATE TABLE tdPPSOrderPosStates (
  PPSOrderPosID int PRIMARY KEY,
  State1 numeric(19,4) DEFAULT 0,
  State2 numeric(19,4) DEFAULT 0,
  State3 numeric(19,4) DEFAULT 0,
  State4 numeric(19,4) DEFAULT 0,
  State5 numeric(19,4) DEFAULT 0,
  StatePrint numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPPSOrderPosTimes (
  PPSOrderPosTimeID int PRIMARY KEY,
  PPSOrderPosID int NOT NULL,
  TimeTypeID int DEFAULT 0,
  TimeValue numeric(19,4) DEFAULT 0,
  TimeUnit varchar(10),
  BaseTimeValue numeric(19,4) DEFAULT 0,
  ResourceID int DEFAULT 0,
  ResourceGroupID int DEFAULT 0,
  ResourceCatalogID int DEFAULT 0,
  WorkProcessResourceTimeID int DEFAULT 0,
  CostTypeID int DEFAULT 0,
  WagePerTime numeric(19,4) DEFAULT 0,
  WageTimeUnit varchar(10)
);
CREATE TABLE tdPPSOrderPosCosts (
  PPSOrderPosCostID int PRIMARY KEY,
  PPSOrderPosID int NOT NULL,
  CostTypeID int DEFAULT 0,
  CostValue numeric(19,4) DEFAULT 0,
  ResourceID int DEFAULT 0,
  WorkProcessResourceCostID int DEFAULT 0
);
CREATE TABLE tdPPSJournalOrderStates (
  PPSJournalID int DEFAULT 0,
  PPSOrderID int NOT NULL,
  StateField varchar(20),
  Quantity numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPPSOrderCalculation (
  PPSOrderID int NOT NULL,
  PPSOrderPosID int DEFAULT 0,
  PPSJournalID int DEFAULT 0
);
CREATE TABLE tdPPSProposals (
  PPSProposalID int PRIMARY KEY,
  ProductID int DEFAULT 0,
  VariantID int DEFAULT 0,
  Unit varchar(10),
  Quantity numeric(19,4) DEFAULT 0,
  BaseQuantity numeric(19,4) DEFAULT 0,
  QuantityPPSOrder numeric(19,4) DEFAULT 0,
  QuantityPurchaseOrder numeric(19,4) DEFAULT 0,
  SupplierID int DEFAULT 0,
  PPSOrderConfigID int DEFAULT 0,
  SalesOrderPosID int DEFAULT 0,
  ProjectID int DEFAULT 0,
  IsClosed int DEFAULT 0
);
CREATE TABLE tdPPSProposalOrders (
  PPSProposalOrderID int PRIMARY KEY,
  PPSProposalID int NOT NULL,
  PPSOrderID int DEFAULT 0,
  OrderID int DEFAULT 0,
  BaseQuantity numeric(19,4) DEFAULT 0,
  QuantityPurchaseOrder numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPPSProposalReferences (
  PPSProposalReferenceID int PRIMARY KEY,
  PPSProposalID int NOT NULL,
  PlanningType varchar(10),
  OrderPosID varchar(20)
);
CREATE TABLE tdComponentPosExternalProductionTypes (
  ExternalProductionTypeID int PRIMARY KEY,
  ComponentPosTypeID int DEFAULT 0,
  IsDefault int DEFAULT 0,
  IsStockReturn int DEFAULT 0,
  IsExternalProduction int DEFAULT 0,
  IsInformation int DEFAULT 0
);
CREATE TABLE tdHiringTimeTypes (
  TimeTypeID int PRIMARY KEY,
  TimeTypeDesc varchar(100),
  ProductID int DEFAULT 0,
  CalcUnit varchar(10)
);
CREATE TABLE tdPurchaseOrderPosReferences (
  OrderPosID int NOT NULL,
  ReferenceType int DEFAULT 0,
  ReferenceID int DEFAULT 0
);
CREATE TABLE tdOrderApprovals (
  ApprovalID int PRIMARY KEY,
  ApprovalDesc varchar(100),
  ForbidOwnUser int DEFAULT 0,
  InActive int DEFAULT 0
);
CREATE TABLE tdOrderApprovalLevels (
  LevelID int PRIMARY KEY,
  ApprovalID int NOT NULL,
  OrderValue numeric(19,4) DEFAULT 0,
  UserName varchar(50),
  InActive int DEFAULT 0
);
CREATE TABLE tdOrderApprovalLevelUsers (
  LevelID int NOT NULL,
  UserName varchar(50) NOT NULL
);
CREATE TABLE tdOrderApprovalLevelUserGroups (
  LevelID int NOT NULL,
  UserGroup varchar(50) NOT NULL
);
CREATE TABLE tdOrderStateLog (
  LogID int PRIMARY KEY,
  OrderID int NOT NULL,
  AreaID int DEFAULT 1,
  ActionType int,
  OrderState int DEFAULT 0,
  ApprovalLevelID int DEFAULT 0,
  UserName varchar(50),
  UserName2 varchar(50),
  LogDate timestamp
);
CREATE TABLE tdOrderNumberRanges (
  NumberRange varchar(20) PRIMARY KEY,
  NumberInitials varchar(10),
  DelimiterChar varchar(5),
  IncludeDivision int DEFAULT 0,
  StartNumber int DEFAULT 1,
  DigitsYear int DEFAULT 4,
  DigitsNumber int DEFAULT 5,
  DigitsDivision int DEFAULT 0,
  OrderNumberTemplate varchar(50)
);
CREATE TABLE tdOrderNumberRangeNumbers (
  NumberRange varchar(20) NOT NULL,
  FiscalYear int NOT NULL,
  DivisionNr int NOT NULL DEFAULT 0,
  OrderNumber int NOT NULL,
  PRIMARY KEY (NumberRange, FiscalYear, DivisionNr)
);
CREATE TABLE tdStatPurchaseSuppliers (
  OrderID int NOT NULL,
  SupplierID int NOT NULL,
  PurchasePeriod int NOT NULL,
  Turnover numeric(19,4) DEFAULT 0,
  Quantity numeric(19,6) DEFAULT 0
);
CREATE TABLE tdStatPurchaseDetail (
  OrderID int NOT NULL,
  OrderPosID int NOT NULL,
  SupplierID int,
  ProductID int,
  PurchasePeriod int,
  Quantity numeric(19,6) DEFAULT 0,
  Turnover numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPriceRequestProducts (
  RequestID int NOT NULL,
  ProductID int NOT NULL,
  BaseQuantity numeric(19,6) DEFAULT 0,
  BaseUnit varchar(10),
  VariantID int DEFAULT 0
);
CREATE TABLE tdPriceRequestSuppliers (
  RequestID int NOT NULL,
  SupplierID int NOT NULL
);
CREATE TABLE tdPriceRequestJournal (
  RequestID int NOT NULL,
  OrderID int NOT NULL,
  CreationDate timestamp
);
CREATE TABLE tsPlaceholders (
  PlaceholderName varchar(50) PRIMARY KEY,
  PlaceholderDesc varchar(100),
  PlaceholderType int DEFAULT 0,
  PlaceholderField varchar(255),
  PlaceholderTable varchar(100),
  PlaceholderRelTyp int DEFAULT 0,
  PlaceholderRelTable varchar(100),
  PlaceholderRelField varchar(100),
  PlaceholderRelFieldValue varchar(255),
  PlaceholderRelFieldValueTyp int DEFAULT 0,
  PlaceholderRelDestTyp int DEFAULT 0,
  PlaceholderRelDestTable varchar(100),
  PlaceholderRelDestField varchar(100),
  PlaceHolderTableClause varchar(255),
  PlaceHolderRelTableClause varchar(255),
  PartnerID varchar(50),
  ModuleID varchar(50)
);
CREATE TABLE tdDocumentGroups (
  DocumentGroupName varchar(100) PRIMARY KEY,
  AddPurchaseOrderReference int DEFAULT 0
);
CREATE TABLE tdPurchaseOrderTypeDivisions (
  OrderType int NOT NULL,
  DivisionNr int NOT NULL,
  IsForbidden int DEFAULT 0,
  TargetDivision int DEFAULT 0
);
CREATE TABLE tdPurchaseOrderPayments (
  PaymentID int NOT NULL,
  OrderID int NOT NULL,
  PaymentTarget int DEFAULT 0,
  ValutaDate timestamp,
  PaymentSum numeric(19,4) DEFAULT 0,
  IsDefault int DEFAULT 0,
  IsFixedDate int DEFAULT 0,
  CollectionType int DEFAULT 0,
  PaymentAccountID int DEFAULT 0
);
CREATE TABLE tdPurchaseOrderTaxes (
  OrderID int NOT NULL,
  TaxKey int DEFAULT 0,
  TaxRate numeric(19,4) DEFAULT 0,
  TaxBase numeric(19,4) DEFAULT 0,
  TaxSum numeric(19,4) DEFAULT 0,
  TaxValue numeric(19,4) DEFAULT 0
);
CREATE TABLE tdPurchaseOrderStates (
  OrderID int NOT NULL,
  OrderPosID int DEFAULT 0,
  State1 numeric(19,6) DEFAULT 0,
  State2 numeric(19,6) DEFAULT 0,
  State3 numeric(19,6) DEFAULT 0,
  State4 numeric(19,6) DEFAULT 0
);
CREATE TABLE tdSCShopTypeVersions (
  ShopTypeVersionID int PRIMARY KEY,
  ShopTypeID int DEFAULT 0,
  VersionName varchar(50),
  ClassName varchar(255)
);
CREATE TABLE tdSCShops (
  ShopID int PRIMARY KEY,
  ShopName varchar(100),
  ShopTypeVersionID int DEFAULT 0,
  DivisionID int DEFAULT 0,
  APIURL varchar(255),
  APIUserName varchar(100),
  APIPassword varchar(255),
  APIWebsiteTLS varchar(10),
  AutomaticOrderImportActive int DEFAULT 0,
  AutomaticOrderImportMinutesBack int DEFAULT 0,
  TimerOrderImport int DEFAULT 0,
  TimerOrderImportLastExec timestamp,
  OrderImportFromDate timestamp,
  ImportOrderStateIDs varchar(255),
  SalesOrderImportConfig int DEFAULT 0,
  SalesOrderImportCustomerConfig int DEFAULT 0,
  SalesOrderTypeID int DEFAULT 0,
  NewSalesOrderState int DEFAULT 0,
  OrderEmployeeID int DEFAULT 0,
  OrderSource varchar(50),
  OrderReferenceText varchar(255),
  ManualOpenItemNumberReferenceText varchar(255),
  CommentTextOrderPos int DEFAULT 0,
  CommentTextPraefix varchar(100),
  PreventFinalSave int DEFAULT 0,
  SetDivisionToSalesOrder int DEFAULT 0,
  UseDorraDorPrice int DEFAULT 0,
  UseShopShipmentCosts int DEFAULT 0,
  TemplateProductID int DEFAULT 0,
  TemplateCustomerNumber varchar(50),
  TemplateAddressNumber varchar(50),
  GuestCustomerID int DEFAULT 0,
  GuestCustomerUsage int DEFAULT 0,
  B2CB2BDifferentiationConfig int DEFAULT 0,
  B2BNameFieldConfig int DEFAULT 0,
  B2BMatchcodeFieldConfig int DEFAULT 0,
  B2CNameFieldConfig int DEFAULT 0,
  B2CMatchcodeFieldConfig int DEFAULT 0,
  B2CIsPrivateAddress int DEFAULT 0,
  B2BTemplateCustomerID int DEFAULT 0,
  B2CTemplateCustomerID int DEFAULT 0,
  B2BContactConfig int DEFAULT 0,
  B2CContactConfig int DEFAULT 0,
  CompanyAddrTitle varchar(50),
  CustomerAssignmentField varchar(50),
  CustomerAssignmentAttribute varchar(50),
  ProductAssignmentField varchar(50),
  ProductAssignmentAttribute varchar(50),
  CatalogAssignmentField varchar(50),
  CatalogAssignmentAttribute varchar(50),
  ExportProductStocks int DEFAULT 0,
  ExportProductStocksTimer int DEFAULT 0,
  ExportProductStocksLastExec timestamp,
  AutoUpdateWebshopProductsOnly int DEFAULT 0,
  ProductStockWarehouseID varchar(50),
  ProductStockCalc int DEFAULT 0,
  NegativeProductStockConfig int DEFAULT 0,
  NegativeProductStockAttribute varchar(50),
  NullProductStockConfig int DEFAULT 0,
  NullProductStockAttribute varchar(50),
  TimerPurgeLastExec timestamp
);
CREATE TABLE tdSCShopProperties (
  ShopID int PRIMARY KEY,
  RequestLogging int DEFAULT 0,
  StoreviewID varchar(255),
  ProductIDVoucher int DEFAULT 0,
  ProductPriceField int DEFAULT 0,
  OverrideStockBackorderOnLowStock int DEFAULT 0
);
CREATE TABLE tdSCShopCurrencies (
  ShopID int,
  ShopValue varchar(100),
  CurrUnit varchar(10)
);
CREATE TABLE tdSCLog (
  LogID serial PRIMARY KEY,
  ShopID int,
  LogType int,
  Message text,
  UserName varchar(50),
  InsertDate timestamp
);
CREATE TABLE tdSCOrders (
  ConnectorOrderID int PRIMARY KEY,
  ShopID int,
  ShopOrderID varchar(100),
  ShopOrderNumber varchar(100),
  OrderState int DEFAULT 0,
  ShopState varchar(50),
  SAState varchar(50),
  CustomerID int DEFAULT 0,
  ContactID int DEFAULT 0,
  ShopCustomerID varchar(100),
  CustomerState int DEFAULT 0,
  CustomerAccountMode int DEFAULT 0,
  ShopLanguage varchar(20),
  CurrCode varchar(10),
  ShopPaymentAddress varchar(100),
  ShopShippingAddress varchar(100),
  ShopPaymentMethod varchar(100),
  ShopShippingMethod varchar(100),
  PaymentRefInfo varchar(255),
  ShipmentCost numeric(19,4) DEFAULT 0,
  ShipmentCostNet numeric(19,4) DEFAULT 0,
  GrandTotal numeric(19,4) DEFAULT 0,
  ShopCustomerComment text,
  Data text,
  CreationDate timestamp,
  UpdateDate timestamp,
  SalesOrderID int DEFAULT 0
);
CREATE TABLE tdSCOrderPos (
  ConnectorOrderPositionID int PRIMARY KEY,
  ConnectorOrderID int,
  ShopID int,
  PositionNumber int DEFAULT 0,
  ShopProductID varchar(100),
  ShopVariantID varchar(100),
  ShopProductNumber varchar(100),
  ShopPosText varchar(500),
  AdditionalText text,
  CouponNumber varchar(100),
  PosMatchType int DEFAULT 0,
  WarehouseID int DEFAULT 0,
  PositionQuantity numeric(19,4) DEFAULT 0,
  PositionUnitPrice numeric(19,4) DEFAULT 0,
  PositionDiscount numeric(19,4) DEFAULT 0
);
CREATE TABLE tdSCProducts (
  ShopID int,
  ProductID int,
  VariantID int DEFAULT 0,
  ShopProductID varchar(100),
  ShopVariantID varchar(100),
  SyncDate timestamp
);
CREATE TABLE tdSCCustomers (
  ShopID int,
  CustomerID int,
  ShopCustomerID varchar(100),
  SyncDate timestamp
);
CREATE TABLE tdSCAddresses (
  ShopID int,
  AddressID int,
  ShopAddressID varchar(100),
  SyncDate timestamp
);
CREATE TABLE tdSCCatalogs (
  ShopID int,
  CatalogID int,
  ShopCatalogID varchar(100),
  ShopLevelParentID varchar(100),
  ShopLevelParentPosition int DEFAULT 0,
  SyncDate timestamp
);
CREATE TABLE tdSCStocks (
  ShopID int,
  ProductID int,
  VariantID int DEFAULT 0,
  InsertDate timestamp
);
CREATE TABLE tdSCStockTransactions (
  ShopID int,
  ProductID int,
  VariantID int DEFAULT 0,
  InsertDate timestamp
);
CREATE TABLE tdSCOrderStates (
  ShopID int,
  OrderStateID int,
  ShopOrderState varchar(100)
);
CREATE TABLE tdSCPaymentMethods (
  ShopID int,
  ShopPaymentMethod varchar(100),
  ConditionID int
);
CREATE TABLE tdSCPaymentConditions (
  ConditionID int PRIMARY KEY,
  SalesOrderTypeID int DEFAULT 0,
  ProductID int DEFAULT 0
);
CREATE TABLE tdSCPaymentConditionPrices (
  ShopID int,
  ConditionID int,
  CountryID varchar(10),
  Price numeric(19,4) DEFAULT 0
);
CREATE TABLE tdSCShipmentMethods (
  ShopID int,
  ShopShippingMethod varchar(100),
  ShipmentCondName varchar(50)
);
CREATE TABLE tdSCShipmentConditions (
  ShipmentCondName varchar(50) PRIMARY KEY,
  ProductID int DEFAULT 0
);
CREATE TABLE tdSCShipmentConditionPrices (
  ShopID int,
  ShipmentCondName varchar(50),
  CountryID varchar(10),
  Price numeric(19,4) DEFAULT 0
);
CREATE TABLE tdSCProductProfiles (
  ProductProfileID int PRIMARY KEY,
  ShopID int,
  Inactive int DEFAULT 0,
  FilterProductID int DEFAULT 0,
  FilterProductCatalogID int DEFAULT 0,
  FilterProductGroup int DEFAULT 0,
  FilterManufacturerID int DEFAULT 0,
  ExportSubCatalogProducts int DEFAULT 0,
  ExportSubProductGroups int DEFAULT 0,
  ExportOnlyChangedProducts int DEFAULT 0,
  LastStartTime timestamp,
  LastEndTime timestamp,
  LastTimerTick timestamp
);
CREATE TABLE tdSCProfileSchedules (
  ScheduleID int PRIMARY KEY,
  ProductProfileID int,
  StartTimeHour int DEFAULT 0,
  StartTimeDays int DEFAULT 8
);
CREATE TABLE tdSCProductProfileLog (
  ProductProfileID int,
  ProductID int,
  Result int DEFAULT 0,
  UserName varchar(50),
  InsertDate timestamp
);
CREATE TABLE tdSCProductFields (
  FieldID int PRIMARY KEY,
  FieldName varchar(100),
  TableName varchar(100),
  FieldType int DEFAULT 0,
  FieldDesc varchar(255)
);
CREATE TABLE tdSCShopTypeFields (
  ShopTypeFieldID int PRIMARY KEY,
  ShopTypeID int DEFAULT 0,
  FieldName varchar(100),
  FieldDesc varchar(255)
);
CREATE TABLE tdSCProductProfileFieldAssignments (
  AssignmentID serial PRIMARY KEY,
  ProductProfileID int,
  FieldID int,
  ShopTypeFieldID int,
  ShopFieldName varchar(100),
  FixText varchar(500),
  ValueMapping int DEFAULT 0,
  ForceEmpty int DEFAULT 0,
  MaxFieldLength int DEFAULT 0,
  Decimals int DEFAULT 0,
  Param1Name varchar(50),
  Param1Value varchar(255),
  Param2Name varchar(50),
  Param2Value varchar(255),
  Param3Name varchar(50),
  Param3Value varchar(255),
  Param4Name varchar(50),
  Param4Value varchar(255)
);
CREATE TABLE tdSCProductProfileFieldMappings (
  mfValue varchar(255),
  ShopValue varchar(255)
);
CREATE TABLE tdProductCatalogs (
  CatalogID int PRIMARY KEY,
  CatalogName varchar(100),
  CatalogDesc varchar(255),
  CatalogTree varchar(100),
  CatalogTitle varchar(255),
  ParentCatalog int DEFAULT 0,
  DirectCallName varchar(255),
  DocumentIDSmall int DEFAULT 0,
  DocumentIDLarge int DEFAULT 0
);
CREATE TABLE tdProductCatalogProducts (
  CatalogID int,
  ProductID int,
  OrderField int DEFAULT 0
);
CREATE TABLE tdWebshopProducts (
  ProductID int PRIMARY KEY,
  HideProduct int DEFAULT 0,
  DirectCallName varchar(255),
  WebDescription text,
  LastSearchCache timestamp
);
CREATE TABLE tdWPDataSources (
  DataSourceName varchar(100) PRIMARY KEY,
  DBTables text,
  DefaultClause text,
  SettingClause text,
  ItemClause varchar(255),
  SelectAllFields int DEFAULT 0,
  OrderField varchar(255),
  GroupField varchar(255),
  FilterEntity int DEFAULT 0,
  UseWebshopProductFields int DEFAULT 0
);
CREATE TABLE tdWPDataSourceFields (
  DataSourceName varchar(100),
  FieldName varchar(100),
  SQLField varchar(255),
  FieldDesc varchar(100)
);
CREATE TABLE tdWPDataSourceClauses (
  ClauseName varchar(100) PRIMARY KEY,
  DataSourceName varchar(100),
  SQLClause text,
  ClauseDesc varchar(100)
);
CREATE TABLE tdWPDataSourceOrderFields (
  OrderFieldID int PRIMARY KEY,
  DataSourceName varchar(100),
  OrderFieldDesc varchar(100),
  OrderFieldSQL varchar(255),
  OrderFieldDirection int DEFAULT 0
);
CREATE TABLE tdShipmentCarriers (
  ShipmentCarrier varchar(50) PRIMARY KEY,
  ShipmentCarrierLive int DEFAULT 0,
  ShipmentCarrierUser varchar(100),
  ShipmentCarrierPassword varchar(255),
  ShipmentCarrierLanguage varchar(10),
  ShipmentCarrierAuthToken varchar(255) DEFAULT '',
  ShipmentCarrierAuthTokenValidDate timestamp,
  ShipmentCarrierReference varchar(255),
  TrackingStatusTimerUpdate int DEFAULT 0,
  UseExternalSender int DEFAULT 0
);
CREATE TABLE tdShipmentCarrierTracking (
  ShipmentCarrier varchar(50),
  TrackingNumber varchar(50),
  StatusInfo text,
  StatusDate timestamp,
  ContactInfo varchar(255),
  ShipmentInfo varchar(255),
  CurrentStatus int DEFAULT 0,
  InsertDate timestamp
);
CREATE TABLE tdShipmentCarrierLog (
  CarrierLogID int PRIMARY KEY,
  ShipmentCondition varchar(50),
  OrderID varchar(50),
  OrderNumber varchar(50),
  EntryDate timestamp,
  UserInitials varchar(20),
  EntryText text,
  ErrorCode varchar(50),
  TrackingNumber varchar(50),
  ShipmentCarrier varchar(50),
  PackageType varchar(50),
  ShipmentTemplate varchar(50)
);
CREATE TABLE tdCRMEvents (
  CRMEventID int PRIMARY KEY,
  CRMEventName varchar(255),
  CRMEventDescShort varchar(255),
  CRMEventDate timestamp,
  CRMEventDateTo timestamp,
  CRMEventCity varchar(100),
  CRMEventGroup varchar(50),
  CRMEventManager varchar(50),
  MetaDescription varchar(255),
  MetaKeywords varchar(255)
);
CREATE TABLE tdWPShops (
  ShopID int PRIMARY KEY,
  ShopName varchar(100),
  DivisionNr int DEFAULT 0,
  TemplateCustomer int DEFAULT 0,
  StartCatalog int DEFAULT 0,
  RedirectPageType int DEFAULT 0,
  ShowSubCatalogs int DEFAULT 0,
  ShowNoSubCatalogsStart int DEFAULT 0,
  NoShipmentCondAdr int DEFAULT 0,
  NoShipmentCosts int DEFAULT 0,
  IgnoreCouponForShippingCost int DEFAULT 0,
  MaxCouponAmount numeric(19,4) DEFAULT 0,
  OldPriceListID int DEFAULT 0,
  OrderPriceList int DEFAULT 0,
  OrderReferenceText varchar(255),
  OrderSource varchar(50),
  PaymentTaxitionType int DEFAULT 0,
  ShipmentTaxitionType int DEFAULT 0,
  SalesOrderType int DEFAULT 0,
  SeperateRepresentativeCustomerCarts int DEFAULT 0,
  WarehouseID int DEFAULT 0,
  CartDecimals int DEFAULT 2,
  OrderArchiveDocuments int DEFAULT 0,
  CreateNewCustomer int DEFAULT 0,
  FormatSEPAMandat varchar(100),
  UseCustomerDivisionsId int DEFAULT 0,
  AddObligatoryProducts int DEFAULT 0
);
CREATE TABLE tdWPShopPaymentConditions (
  ShopID int NOT NULL,
  ConditionID int NOT NULL,
  SortIndex int DEFAULT 0
);
CREATE TABLE tdWPShopShipmentConditions (
  ShopID int NOT NULL,
  ShipmentCondName varchar(50) NOT NULL,
  SortIndex int DEFAULT 0
);
CREATE TABLE tdWPShoppingCartTypes (
  TypeID int PRIMARY KEY,
  TypeDesc varchar(100)
);
CREATE TABLE tdWPShoppingCarts (
  ShoppingCartID int PRIMARY KEY,
  CartType int DEFAULT 1,
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0,
  ShopID int DEFAULT 0,
  PortalID int DEFAULT 0,
  RepresentativeCustomerID int DEFAULT 0,
  DeliveryAddressID int DEFAULT 0,
  PaymentAddressID int DEFAULT 0,
  ShipmentCondition varchar(50),
  PaymentCondition int DEFAULT 0,
  ShipmentCost numeric(19,4) DEFAULT 0,
  ShipmentValue numeric(19,4) DEFAULT 0,
  ShipmentExemptAmount numeric(19,4) DEFAULT 0,
  ShipmentExemptAmountMissingSum numeric(19,4) DEFAULT 0,
  PaymentCost numeric(19,4) DEFAULT 0,
  PaymentValue numeric(19,4) DEFAULT 0,
  CartSumNet numeric(19,4) DEFAULT 0,
  CartSumGross numeric(19,4) DEFAULT 0,
  TaxSum numeric(19,4) DEFAULT 0,
  WeightS numeric(19,6) DEFAULT 0,
  CurrUnit varchar(10),
  DescText text,
  ReferenceText varchar(255),
  ReferenceSign varchar(255),
  ReferenceOrderNumber varchar(100),
  DeliveryDate timestamp,
  OrderID int DEFAULT 0,
  OrderDate timestamp,
  CreationDate timestamp,
  ChangeDate timestamp
);
CREATE TABLE tdWPShoppingCartPos (
  PosID int PRIMARY KEY,
  ShoppingCartID int NOT NULL,
  MainPosID int DEFAULT 0,
  LinkedPosID int DEFAULT 0,
  ProductID int DEFAULT 0,
  VariantID int DEFAULT 0,
  Quantity numeric(19,4) DEFAULT 0,
  Unit varchar(10),
  Price numeric(19,4) DEFAULT 0,
  Discount numeric(19,4) DEFAULT 0,
  PriceS numeric(19,4) DEFAULT 0,
  TaxKey int DEFAULT 0,
  TaxRate numeric(19,4) DEFAULT 0,
  TaxAmount numeric(19,4) DEFAULT 0,
  Name1 varchar(255),
  TextInfo text,
  FixedPos int DEFAULT 0,
  NoOrderPos int DEFAULT 0,
  CouponNumberID int,
  SaleCouponID int DEFAULT 0,
  SaleCouponNumberID int DEFAULT 0,
  SaleCouponLayoutID int DEFAULT 0,
  ProductOrderLock int DEFAULT 0,
  ProductOrderLockInfoText varchar(255),
  CreationDate timestamp
);
CREATE TABLE tdWPShoppingCartPayment (
  ShoppingCartID int PRIMARY KEY,
  Bank varchar(100),
  BankIBAN varchar(34),
  BankBIC varchar(11),
  BankAccountOwner varchar(100)
);
CREATE TABLE tdProductStates (
  StateID int PRIMARY KEY,
  StateDesc varchar(100),
  WebPortalLock int DEFAULT 0,
  PurchaseOrderLock int DEFAULT 0,
  PurchaseOrderLockDesc varchar(255)
);
CREATE TABLE tdPaymentConditionCountries (
  ConditionID int NOT NULL,
  CountryID varchar(10) NOT NULL,
  PriceType int DEFAULT 0,
  Price numeric(19,4) DEFAULT 0,
  CurrUnit varchar(10),
  AddPercent numeric(19,4) DEFAULT 0
);
CREATE TABLE tdWPMailReminders (
  MailReminderID int PRIMARY KEY,
  InActive int DEFAULT 0,
  AutomaticMailingActive int DEFAULT 0,
  MailTemplateID int DEFAULT 0,
  ShoppingCartTypeID int DEFAULT 0,
  DateFrom timestamp,
  DelayValue int DEFAULT 0,
  DelayType int DEFAULT 0,
  AutomaticMailingTestAddressID int DEFAULT 0,
  PortalID int DEFAULT 0,
  CreateContact int DEFAULT 0,
  ContactType varchar(50),
  ContactTopic varchar(50),
  ContactResult varchar(50),
  ContactDesc varchar(255)
);
CREATE TABLE tdWPMailReminderMails (
  MailReminderMailID int PRIMARY KEY,
  MailReminderID int,
  ShoppingCartID int,
  MailID int
);
CREATE TABLE tdWPProductNotifications (
  NotificationID int PRIMARY KEY,
  ProductID int,
  VariantID int DEFAULT 0,
  EMail varchar(255),
  RegistrationDate timestamp,
  ElementID int DEFAULT 0,
  LanguageID varchar(10),
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0,
  CustomerID int DEFAULT 0,
  LoggedIn int DEFAULT 0,
  IsCompleted int DEFAULT 0,
  LastCheckDate timestamp
);
CREATE TABLE tdSmartReportSections (
  ReportID int NOT NULL,
  SectionID int NOT NULL,
  SectionType int DEFAULT 0,
  SortIndex int DEFAULT 0,
  SectionSQL text,
  SectionHTML text
);
CREATE TABLE tdTimeUnits (
  UnitName varchar(10) PRIMARY KEY,
  UnitDesc varchar(50),
  UnitFactor numeric(19,4) DEFAULT 1
);
CREATE TABLE tdAssetBookingTypes (
  TypeID int PRIMARY KEY,
  TypeDesc varchar(255),
  IsCalcPurchase int DEFAULT 0,
  BookingDirection int DEFAULT 0,
  AttributionType int DEFAULT 0,
  SignRevers int DEFAULT 0,
  BookingTemplateID int DEFAULT 0
);
CREATE TABLE tdAssetStates (
  AssetStateName varchar(50) PRIMARY KEY,
  AssetStateDesc varchar(255),
  AssetAccrualLock int DEFAULT 0
);
CREATE TABLE tdAssetAccrualRates (
  VariantName varchar(50),
  Year int,
  Rate numeric(19,4) DEFAULT 0
);
CREATE TABLE tdAmazonProperties (
  PropertyName varchar(100),
  PropertyValue varchar(255),
  DivisionNr int DEFAULT 0
);
CREATE TABLE tdAmazonMarketplaces (
  MarketplaceID int PRIMARY KEY,
  AmazonMarketplaceID varchar(50),
  MarketplaceName varchar(100),
  AmazonMerchantID varchar(255),
  AmazonAccessKey varchar(255),
  AmazonSecretKey varchar(255),
  AmazonMWSToken varchar(255),
  AmazonMWSUrl varchar(255),
  NetConnAccountID varchar(100),
  FBASalesChannel varchar(100),
  OrderSourcePrime varchar(50),
  PriceListID int DEFAULT 0,
  OrderTypeID int DEFAULT 0
);
CREATE TABLE tdAmazonSystemMarketplaces (
  MarketplaceKey varchar(50) PRIMARY KEY,
  MarketplaceName varchar(100),
  MarketplaceMWSURL varchar(255)
);
CREATE TABLE tdAmazonMWSProtocol (
  CallID int PRIMARY KEY,
  AmazonRequestID varchar(100),
  FeedSubmissionID varchar(100),
  CallTime timestamp,
  SubmitTime timestamp,
  SuccessTime varchar(40),
  WebServiceType varchar(50),
  FeedType varchar(100),
  ProcessingStatus varchar(50),
  IsManuallyCalled int DEFAULT 0,
  LogSendFile varchar(255),
  LogReceiveFile varchar(255),
  MarketplaceID int DEFAULT 0,
  Records int DEFAULT 0
);
CREATE TABLE tdAmazonMarketplaceProducts (
  MarketplaceProductID int PRIMARY KEY,
  MarketplaceID int,
  ProductID int,
  VariantID int DEFAULT 0,
  ActiveCallID int,
  LastSubmit timestamp
);
CREATE TABLE tdEmployees (
  EmployeeID int PRIMARY KEY,
  AddressID int DEFAULT 0,
  UserAccount varchar(50)
);
CREATE TABLE tdPartners (
  PartnerID int PRIMARY KEY,
  AddressID int DEFAULT 0,
  InActive int DEFAULT 0
);
CREATE TABLE tdLeads (
  LeadID int PRIMARY KEY,
  LeadNumber varchar(50),
  LeadDesc varchar(50),
  LeadSource int DEFAULT 0,
  LeadState int DEFAULT 0,
  AddressID int DEFAULT 0,
  FirstContactDate timestamp,
  LastContactDate timestamp,
  NextDueDate timestamp,
  TransferDate timestamp,
  Result varchar(50),
  PartnerID int DEFAULT 0,
  MemoText text,
  CreationDate timestamp,
  CreationUser varchar(50),
  SenderPartnerID int DEFAULT 0,
  ReceiverPartnerID int DEFAULT 0,
  UserName varchar(50),
  DivisionNr int DEFAULT 0
);
CREATE TABLE tdLeadTransfers (
  TransferID int PRIMARY KEY,
  LeadID int,
  PartnerID int,
  TransferDate timestamp,
  LastContactDate timestamp,
  NextContactDate timestamp
);
CREATE TABLE tdPublicAppointmentProposals (
  PublicProposalID int PRIMARY KEY,
  Description varchar(255),
  DescriptionLong text,
  Location varchar(255),
  Duration int DEFAULT 0,
  DurationBefore int DEFAULT 0,
  DurationAfter int DEFAULT 0,
  ReminderMinutes int DEFAULT 0,
  MailTemplateID int DEFAULT 0,
  AppointmentType int DEFAULT 0,
  DateFirstProposal timestamp,
  DateLastProposal timestamp,
  ProposalSpan int DEFAULT 0,
  TimeModelID int DEFAULT 0,
  FirstProposalDelay int DEFAULT 0,
  PorposalOffset int DEFAULT 0,
  ResourceID int DEFAULT 0,
  ResourceCatalogID int DEFAULT 0
);
CREATE TABLE tdPublicAppointmentBookings (
  BookingID int PRIMARY KEY,
  PublicProposalID int,
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0,
  CreationDate timestamp,
  ResourceID int DEFAULT 0,
  FromDate timestamp,
  ToDate timestamp,
  TaskID int DEFAULT 0,
  BeforeTaskID int DEFAULT 0,
  AfterTaskID int DEFAULT 0,
  CaseID int DEFAULT 0,
  State int DEFAULT 0,
  CancelComment varchar(1024)
);
CREATE TABLE tdWebShopProductDesc (
  ProductID int NOT NULL,
  Language varchar(10) NOT NULL,
  WebDescription text,
  Description text
);
CREATE TABLE tdCustomerPaymentConditions (
  CustomerID int NOT NULL,
  ConditionID int NOT NULL
);
CREATE TABLE tdCustomerShipmentConditions (
  CustomerID int NOT NULL,
  ShipmentCondName varchar(50) NOT NULL
);
CREATE TABLE tdWPShopPaymentOrderTypes (
  ShopID int NOT NULL,
  ConditionID int NOT NULL,
  OrderType int DEFAULT 0,
  OrderState int DEFAULT 0
);
CREATE TABLE tdCountryGroups (
  CountryGroupName varchar(50) NOT NULL,
  CountryID varchar(10),
  DefaultCustomer int DEFAULT 0,
  DefaultCustomerVATID varchar(50)
);
CREATE TABLE tdCouponPrintLayouts (
  LayoutID int PRIMARY KEY,
  SmartReportID int DEFAULT 0
);
CREATE TABLE tdCustomerGroupPaymentConditions (
  CustomerGroupName varchar(50) NOT NULL,
  ConditionID int NOT NULL
);
CREATE TABLE tdCustomerGroupShipmentConditions (
  CustomerGroupName varchar(50) NOT NULL,
  ShipmentCondName varchar(50) NOT NULL
);
CREATE TABLE tdPaymentConditionDesc (
  ConditionID int NOT NULL,
  LanguageID varchar(10) NOT NULL,
  ShortDesc varchar(255),
  LongDesc text
);
CREATE TABLE tdProductCatalogDesc (
  CatalogID int NOT NULL,
  Language varchar(10) NOT NULL,
  CatalogDesc varchar(255),
  CatalogTitle varchar(255),
  DirectCallName varchar(255),
  MetaDescription text,
  MetaKeywords text
);
CREATE TABLE tdProductCatalogWPPages (
  CatalogID int NOT NULL,
  PortalID int NOT NULL,
  PageID int DEFAULT 0
);
CREATE TABLE tdProductCustomerVariants (
  ProductID int NOT NULL,
  CustomerID int DEFAULT 0,
  VariantID int DEFAULT 0,
  CustomerPurchaseNumber varchar(100),
  CustomerVariantDesc varchar(255)
);
CREATE TABLE tdProductCustomers (
  ProductID int NOT NULL,
  CustomerID int NOT NULL,
  ReferenceNumber varchar(100),
  Name1 varchar(255),
  Name2 varchar(255),
  DescriptionText text,
  PriceText varchar(255),
  PriceDate timestamp,
  PriceDecimals int DEFAULT 2,
  CurrUnit varchar(10),
  CustomerUnit varchar(10),
  CustSalesMinQuantity numeric(19,4) DEFAULT 0
);
CREATE TABLE tdProductGroupDesc (
  ProductGroupName varchar(50) NOT NULL,
  Language varchar(10) NOT NULL,
  ProductGroupDesc varchar(255)
);
CREATE TABLE tdProductProducts (
  MainProductID int NOT NULL,
  SubProductID int NOT NULL,
  ProductID int,
  ProductNumber varchar(50),
  RelationType int DEFAULT 0,
  Quantity numeric(19,4) DEFAULT 1,
  Unit varchar(10),
  IsQuantityFixed int DEFAULT 0,
  IsInternal int DEFAULT 0,
  AdditionalInformation text
);
CREATE TABLE tdShipmentCountryZones (
  ZoneID int PRIMARY KEY,
  ShipmentCondName varchar(50),
  CountryID varchar(10),
  HideInPortal int DEFAULT 0
);
CREATE TABLE tdShipmentCountryZonePostalCodes (
  ZoneID int NOT NULL,
  PostalCodeFrom varchar(20),
  PostalCodeTo varchar(20)
);
CREATE TABLE tdWPLastProducts (
  EntryID int PRIMARY KEY,
  PortalID int,
  ClientID varchar(100),
  AddressID int DEFAULT 0,
  ContactID int DEFAULT 0,
  CartID int DEFAULT 0,
  ProductID int,
  VariantID int DEFAULT 0,
  Type int DEFAULT 0,
  EntryDate timestamp
);
CREATE TABLE tdWPPerquisiteProducts (
  OriginProductID int NOT NULL,
  TargetProductID int NOT NULL
);
CREATE TABLE tdWPProductSearchCache (
  EntryID int PRIMARY KEY,
  SearchTerm varchar(255),
  LanguageID varchar(10),
  ProductID int
);
CREATE TABLE tdWPSearchProductFields (
  FieldID int PRIMARY KEY,
  FieldSQL varchar(255),
  FieldDesc varchar(255)
);
CREATE TABLE tdWPShopProductOrderLocks (
  ShopProductOrderLockID int PRIMARY KEY,
  ShowConditionID int DEFAULT 0,
  ReverseCondition int DEFAULT 0
);
CREATE TABLE tdWPShopProductOrderLockTexts (
  ShopProductOrderLockID int NOT NULL,
  LanguageID varchar(10) NOT NULL,
  InfoText text,
  GeneralErrorText text
);
CREATE TABLE tdWPTextDocuments (
  TextID int NOT NULL,
  DocumentID int NOT NULL,
  PosIndex int DEFAULT 0
);
CREATE TABLE tdWebShopCatalogAssigns (
  ShopID int NOT NULL,
  CatalogID int NOT NULL
);
CREATE TABLE tdWebShopCatalogApprovals (
  CatalogID int NOT NULL,
  ProductID int DEFAULT 0,
  CustomerID int DEFAULT 0,
  CustomerGroupName varchar(50),
  RepresentativeID int DEFAULT 0,
  RepresentativeGroupName varchar(50),
  ManualRemoved int DEFAULT 0
);
CREATE TABLE tdWebShopProductApprovals (
  ProductID int NOT NULL,
  CatalogID int DEFAULT 0,
  CustomerID int DEFAULT 0,
  CustomerNumber varchar(20),
  CustomerGroupName varchar(50),
  RepresentativeID int DEFAULT 0,
  RepresentativeGroupName varchar(50),
  ManualRemoved int DEFAULT 0
);
CREATE TABLE tdWebShopProductDocuments (
  PosID int PRIMARY KEY,
  ProductID int NOT NULL,
  DocumentID int NOT NULL,
  Master int DEFAULT 0,
  Detail int DEFAULT 0
);
CREATE TABLE tdWebShopProductUnits (
  ProductID int NOT NULL,
  Unit varchar(10) NOT NULL,
  HideInWebShop int DEFAULT 0,
  HideUnitConversion int DEFAULT 0
);
CREATE TABLE tdProductDocumentImportPlan (
  EntryID int PRIMARY KEY,
  FileFullName varchar(1000)
);
CREATE TABLE tdProductDocumentImport (
  ImportID int PRIMARY KEY,
  ImportDesc varchar(255),
  ImportDate timestamp,
  UserName varchar(50),
  Settings text
);
CREATE TABLE tdProductDocumentImportPos (
  PosID int PRIMARY KEY,
  ImportID int,
  FileFullName varchar(1000),
  ProductID int,
  ProductNumber varchar(50),
  NewDocumentID int,
  ErrorText varchar(500)
);
CREATE TABLE tdWPPortalSiteMaps (
  MainID int PRIMARY KEY,
  PortalID int,
  LastMod timestamp,
  ChangeFreq varchar(20),
  UseTimerservice int DEFAULT 0
);
CREATE TABLE tdWebShopProductDirectNames (
  ProductID int,
  LanguageID varchar(10),
  DirectCallName varchar(255),
  MetaKeywords varchar(1000),
  MetaDescription varchar(1000)
);
CREATE TABLE tsWorkplaceTabs (
  TabID int PRIMARY KEY,
  TabDesc varchar(255),
  Edition varchar(255),
  NotEdition varchar(255)
);
CREATE TABLE tsWorkplaceTabRows (
  TabID int,
  RowID int,
  RowHeight varchar(20),
  Edition varchar(255),
  NotEdition varchar(255)
);
CREATE TABLE tsWorkplaceTabCols (
  TabID int,
  RowID int,
  ColID int,
  ColWidth varchar(20),
  InfoViewName varchar(100),
  Edition varchar(255),
  NotEdition varchar(255),
  ColSpan int DEFAULT 0
);
CREATE TABLE tsInfoViews (
  InfoViewName varchar(100) PRIMARY KEY,
  Caption varchar(255),
  SqlFields text,
  SqlFrom text,
  SqlWhere text,
  SqlOrder varchar(255)
);
CREATE TABLE tdWorkplacePages (
  PageName varchar(100) PRIMARY KEY,
  PageDesc varchar(255),
  CMSGroupID int DEFAULT 0,
  Changeable int DEFAULT 0,
  PageIndex int DEFAULT 0,
  Edition varchar(255),
  PageType int DEFAULT 0,
  IsOptional int DEFAULT 0
);
CREATE TABLE tdWorkplacePageUsers (
  UserName varchar(50),
  PageName varchar(100),
  CMSSiteID int DEFAULT 0,
  ShowType int DEFAULT 0,
  ChangeType int DEFAULT 0
);
CREATE TABLE tdWorkplacePageUserGroups (
  GroupName varchar(50),
  PageName varchar(100),
  ShowType int DEFAULT 0,
  ChangeType int DEFAULT 0
);
CREATE TABLE tdWorkplaceUserSettings (
  UserName varchar(50),
  PageName varchar(100),
  PageIndex int DEFAULT 0,
  ShowPage int DEFAULT 0
);
CREATE TABLE tdCMSSites (
  SiteID int PRIMARY KEY,
  SiteDesc varchar(255),
  LayoutID int,
  MainSiteGroupID int
);
CREATE TABLE tdCMSSiteGroups (
  SiteGroupID int PRIMARY KEY,
  SiteTypeID int,
  ListLayoutID int
);
CREATE TABLE tdCMSLayouts (
  LayoutID int PRIMARY KEY,
  LayoutDesc varchar(255),
  SiteTypeID int,
  DesignerID int
);
CREATE TABLE tdCMSSiteGroupSites (
  SiteID int,
  SiteGroupID int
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
INSERT INTO tsDocumentReferenceTypes (TypeID, TypeDesc, EntityName, MainGroupID) VALUES
  (2, 'Artikel', 'Products', 0),
  (3, 'Kataloge', 'ProductCatalogs', 0),
  (10, 'Supportfälle', 'SupportCases', 0),
  (20, 'Aufträge', 'SalesOrders', 0),
  (21, 'Warenkorbpositionen', 'ShoppingCartPositions', 0),
  (45, 'Buchungen', 'SessionPos', 0)
ON CONFLICT DO NOTHING;
CREATE OR REPLACE FUNCTION spwfGetNextNumberRangeNumber(snumberrange text, lfiscalyear int, ldivision int, INOUT lnumber int, lstartnumber int) AS $$
  INSERT INTO tdOrderNumberRangeNumbers (NumberRange, FiscalYear, DivisionNr, OrderNumber) VALUES (snumberrange, lfiscalyear, ldivision, GREATEST(lstartnumber, 1))
  ON CONFLICT (NumberRange, FiscalYear, DivisionNr) DO UPDATE SET OrderNumber = GREATEST(tdOrderNumberRangeNumbers.OrderNumber + 1, lstartnumber)
  RETURNING OrderNumber;
$$ LANGUAGE sql;
