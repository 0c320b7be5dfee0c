-- Sys.Main data: event handler and server process registrations, the admin user and its database row.
-- Event phases (EventType): 1 before, 2 after, 3 info. The class is found by its full name (ComponentName = its namespace).
INSERT INTO tsSysEvents (EventPublisher, EventName, EventType, EventIndex, ComponentName, ClassName) VALUES
('Timer', 'TimerEvent', 1, 10, 'dorrador.FrontendApp.WebPortal.BaseUpdates', 'dorrador.FrontendApp.WebPortal.BaseUpdates.TimerService'),
('Timer', 'TimerEvent', 1, 20, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.ExchangeConnectorTimerService'),
('Timer', 'TimerEvent', 1, 30, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.TimerSendMailReminders'),
('Timer', 'TimerEvent', 1, 40, 'dorrador.TalsaLor.Sales.Amazon', 'dorrador.TalsaLor.Sales.Amazon.EventTimerUpdate'),
('Timer', 'TimerEvent', 1, 50, 'dorrador.TalsaLor.Sales.Shipment', 'dorrador.TalsaLor.Sales.Shipment.ShipmentTimerService'),
('Timer', 'TimerEvent', 1, 60, 'dorrador.FrontendApp.ShopConnector', 'dorrador.FrontendApp.ShopConnector.TimerOrderImport'),
('Timer', 'TimerEvent', 1, 70, 'dorrador.FrontendApp.ShopConnector', 'dorrador.FrontendApp.ShopConnector.TimerStockExport'),
('Timer', 'TimerEvent', 1, 80, 'dorrador.FrontendApp.ShopConnector', 'dorrador.FrontendApp.ShopConnector.TimerProductProfile'),
('Timer', 'TimerEvent', 1, 90, 'dorrador.FrontendApp.ShopConnector', 'dorrador.FrontendApp.ShopConnector.TimerPurge'),
('Timer', 'TimerEvent', 1, 100, 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.MoveFiles'),
('WebPortal', 'DataSourceGeneralClause', 1, 110, 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.EventPartnerleadClause'),
('WebPortal', 'DataSourceGeneralClause', 1, 120, 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.EventPublicAppointmentClause'),
('WebPortal', 'DataSourceGeneralClause', 1, 130, 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.EventSupportCaseActionClause'),
('WebPortal', 'DataSourceGeneralClause', 1, 140, 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.EventSupportCaseClause'),
('WebPortal', 'DataSourceGeneralClause', 1, 150, 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.EventCRMEventClause'),
('WebPortal', 'DataSourceGeneralClause', 1, 160, 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.EventShipmentConditionsSource'),
('WebPortal', 'DataSourceGeneralClause', 1, 170, 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.SalesOrderEvent'),
('WebPortal', 'DataSourceGeneralClause', 1, 180, 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.TreeFilterEvent'),
('WebPortal', 'DataSourceGeneralClause', 1, 190, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.CatalogDataSourceEvent'),
('WebPortal', 'DataSourceClause', 1, 200, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.DataSourceEvent'),
('WebPortal', 'DataSourceOrder', 1, 210, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.DataSourceOrder'),
('WebPortal', 'DataSourceRecord', 1, 220, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.ProductRecordEvent'),
('WebPortal', 'FormListClause', 1, 230, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.FormListClauseEvent'),
('WebPortal', 'CheckShowCondition', 1, 240, 'dorrador.FrontendApp.WebPortal.Base', 'dorrador.FrontendApp.WebPortal.Base.ConditionEvent'),
('WebPortal', 'CheckShowCondition', 1, 250, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.ShowConditionEvent'),
('WebPortal', 'PageAction', 1, 260, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.PageActionEvent'),
('WebPortal', 'Logoff', 1, 270, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.LogoffEvent'),
('WebPortal', 'Login', 2, 280, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.LoginEvent'),
('AspCombo', 'gbGetDataComboValues', 1, 290, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.EventWebshopDataCombo'),
('Workplace', 'MainTree', 2, 300, 'dorrador.FrontendApp.AspGeneral', 'dorrador.FrontendApp.AspGeneral.EventPPSMenu'),
('SysLogin', 'AdditionalLoginMethod', 1, 310, 'dorrador.FrontendApp.AspGeneral', 'dorrador.FrontendApp.AspGeneral.SysLoginSessionAdditionalLoginMethod'),
('SysLogin', 'LoginCompleteCheckData', 1, 320, 'dorrador.FrontendApp.AspGeneral', 'dorrador.FrontendApp.AspGeneral.LoginCompleteCheckData'),
('SysLogin', 'Login', 1, 330, 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.TeamworkLogin'),
('SysLogin', 'Login', 1, 340, 'dorrador.FrontendApp.ASPRegistration', 'dorrador.FrontendApp.ASPRegistration.DemoUserLogin'),
('EntityDelete', '*', 2, 350, 'dorrador.Sys.Main', 'dorrador.Sys.Main.EntityDelete'),
('EntityDelete', 'Assets', 2, 360, 'dorrador.TalsaLor.Accounting.Assets', 'dorrador.TalsaLor.Accounting.Assets.AssetDelete'),
('EntityDelete', 'Addresses', 2, 370, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.AddressDelete'),
('EntityDelete', 'Contacts', 2, 380, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.ContactDelete'),
('EntityDelete', 'Tasks', 2, 390, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.ExchangeConnectorEntityDeleteSysEvent'),
('Appointment', 'Delete', 1, 400, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.AppointmentDelete'),
('Appointment', 'Save', 1, 410, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.AppointmentSave'),
('Appointment', 'Save', 2, 420, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.AppointmentSave'),
('BaseTask', 'DeleteTask', 2, 430, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.TaskDelete'),
('Task', 'Save', 2, 440, 'dorrador.TalsaLor.Base.ExchangeConnector', 'dorrador.TalsaLor.Base.ExchangeConnector.TaskSave'),
('Mail', 'SaveInfo', 2, 450, 'dorrador.TalsaLor.CRM.Main', 'dorrador.TalsaLor.CRM.Main.SupportMails'),
('Mail', 'SaveInfo', 2, 460, 'dorrador.TalsaLor.Accounting.AccountingImport', 'dorrador.TalsaLor.Accounting.AccountingImport.EventInvoiceMails'),
('Mail', 'SaveInfo', 2, 470, 'dorrador.TalsaLor.Sales.OrderTools', 'dorrador.TalsaLor.Sales.OrderTools.EventPurchaseOrderMails'),
('PurchaseOrder', 'Save', 1, 480, 'dorrador.TalsaLor.Purchase.OrderTools', 'dorrador.TalsaLor.Purchase.OrderTools.ExternalProduction'),
('PurchaseOrder', 'Save', 2, 490, 'dorrador.TalsaLor.Purchase.OrderTools', 'dorrador.TalsaLor.Purchase.OrderTools.ExternalProduction'),
('PurchaseOrder', 'Save', 2, 500, 'dorrador.TalsaLor.Sales.OrderTools', 'dorrador.TalsaLor.Sales.OrderTools.PurchaseOrderEvent'),
('PurchaseOrder', 'Save', 2, 510, 'dorrador.TalsaLor.CRM.Main', 'dorrador.TalsaLor.CRM.Main.EventPurchaseOrderSave'),
('PurchaseOrder', 'Delete', 1, 520, 'dorrador.TalsaLor.Purchase.OrderTools', 'dorrador.TalsaLor.Purchase.OrderTools.ExternalProductionDelete'),
('PurchaseOrder', 'Delete', 2, 530, 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.EventPPSOrderPurchase'),
('PurchaseOrderPos', 'SaveValuation', 1, 540, 'dorrador.TalsaLor.Purchase.OrderTools', 'dorrador.TalsaLor.Purchase.OrderTools.ExternalProductionRecalcValuation'),
('PurchaseOrderPos', 'StockMovement', 1, 550, 'dorrador.TalsaLor.Purchase.OrderTools', 'dorrador.TalsaLor.Purchase.OrderTools.ExternalProductionStockIn'),
('SalesOrder', 'Save', 1, 560, 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.EventPPSOrderSales'),
('SalesOrder', 'Save', 2, 570, 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.EventPPSOrderSales'),
('SalesOrderPos', 'Delete', 1, 580, 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.EventPPSOrderSales'),
('SalesOrder', 'Save', 1, 590, 'dorrador.TalsaLor.CRM.Main', 'dorrador.TalsaLor.CRM.Main.EventSalesOrderSave'),
('SalesOrder', 'Save', 2, 600, 'dorrador.TalsaLor.CRM.Main', 'dorrador.TalsaLor.CRM.Main.EventSalesOrderSave'),
('SalesOrder', 'Save', 2, 610, 'dorrador.TalsaLor.Sales.Amazon', 'dorrador.TalsaLor.Sales.Amazon.EventSaveSalesOrders'),
('generalpropertiesprocess.aspx', 'save', 2, 620, 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.GeneralPropertiesMain'),
('BaseEditMain', 'BaseNumberFormats', 1, 630, 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.NumberFormatsEdit'),
('BusinessLink2', 'SendPurchaseOrder', 1, 640, 'dorrador.TalsaLor.Sales.OrderTools', 'dorrador.TalsaLor.Sales.OrderTools.BusinessLinkEvent'),
('Workflow', 'ExecuteActionMail', 2, 650, 'dorrador.FrontendApp.AspWorkflow', 'dorrador.FrontendApp.AspWorkflow.EventExecuteActionMail');
INSERT INTO tsServerProcesses (ProcessName, ProcessDesc, ComponentName, ClassName) VALUES
('AssetBookingAccrual', 'Anlagen: Abschreibungen buchen', 'dorrador.TalsaLor.Accounting.Assets', 'dorrador.TalsaLor.Accounting.Assets.AssetBookingAccrual'),
('AssetBookingTransfer', 'Anlagen: Buchungen übertragen', 'dorrador.TalsaLor.Accounting.Assets', 'dorrador.TalsaLor.Accounting.Assets.AssetBookingTransfer'),
('AssetBookingTransferUndo', 'Anlagen: Übertragung zurücknehmen', 'dorrador.TalsaLor.Accounting.Assets', 'dorrador.TalsaLor.Accounting.Assets.AssetBookingTransferUndo'),
('BookingSession', 'Importsätze buchen', 'dorrador.TalsaLor.Accounting.AccountingImport', 'dorrador.TalsaLor.Accounting.AccountingImport.BookingSession'),
('BankDataCheck', 'Bankdaten und Mandate prüfen', 'dorrador.TalsaLor.Accounting.PaymentSEPA', 'dorrador.TalsaLor.Accounting.PaymentSEPA.BankDataCheck'),
('ClearLogRobots', 'Portal: Robot-Zugriffe aus dem Log entfernen', 'dorrador.FrontendApp.WebPortal.BaseUpdates', 'dorrador.FrontendApp.WebPortal.BaseUpdates.ClearLogRobots'),
('GetHostNameProcess', 'Portal: Hostnamen ermitteln', 'dorrador.FrontendApp.WebPortal.BaseUpdates', 'dorrador.FrontendApp.WebPortal.BaseUpdates.GetHostNameProcess'),
('ServerProcessCreateDirectNames', 'Portal: Direktnamen erzeugen', 'dorrador.FrontendApp.WebPortal.BaseUpdates', 'dorrador.FrontendApp.WebPortal.BaseUpdates.ServerProcessCreateDirectNames'),
('ServerProcessFormatNames', 'Portal: Direktnamen formatieren', 'dorrador.FrontendApp.WebPortal.BaseUpdates', 'dorrador.FrontendApp.WebPortal.BaseUpdates.ServerProcessFormatNames'),
('DoubleAddressAnalysis', 'Dublettenprüfung Adressen', 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.DoubleAddressAnalysis'),
('EUUStIDAnalysis', 'EU-USt-IdNr. prüfen', 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.EUUStIDAnalysis'),
('IBANProcess', 'IBAN ermitteln', 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.IBANProcess'),
('IBANProcessS', 'IBAN ermitteln (Lieferanten)', 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.IBANProcessS'),
('ProductDeleteProcess', 'Artikel löschen', 'dorrador.TalsaLor.Base.General', 'dorrador.TalsaLor.Base.General.ProductDeleteProcess'),
('DATEVLedgerTransferProcess', 'DATEV: Belege übertragen', 'dorrador.TalsaLor.Accounting.DatevOnline', 'dorrador.TalsaLor.Accounting.DatevOnline.DATEVLedgerTransferProcess'),
('ProcessConfirmStockEntries', 'PPS: Lagerbuchungen bestätigen', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessConfirmStockEntries'),
('ProcessCreateTempOpenOrderCalculations', 'PPS: Nachkalkulation offener Aufträge', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessCreateTempOpenOrderCalculations'),
('ProcessPPSOrderMaterialCheckup', 'PPS: Materialprüfung', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessPPSOrderMaterialCheckup'),
('ProcessPPSProposalAction', 'PPS: Vorschläge umsetzen', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessPPSProposalAction'),
('ProcessPPSSetBatchPrint', 'PPS: Stapeldruck', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessPPSSetBatchPrint'),
('ProcessPPSSetState', 'PPS: Status setzen', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessPPSSetState'),
('ProcessRefreshResourceTimes', 'PPS: Ressourcenzeiten aktualisieren', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessRefreshResourceTimes'),
('ProcessSubmitPPSPlanningEntries', 'PPS: Planung übernehmen', 'dorrador.TalsaLor.PPS.PPSOrders', 'dorrador.TalsaLor.PPS.PPSOrders.ProcessSubmitPPSPlanningEntries'),
('OrderReminderProcess', 'Einkauf: Mahnungen', 'dorrador.TalsaLor.Purchase.OrderTools', 'dorrador.TalsaLor.Purchase.OrderTools.OrderReminderProcess'),
('PriceRequestProcess', 'Einkauf: Preisanfragen', 'dorrador.TalsaLor.Purchase.OrderTools', 'dorrador.TalsaLor.Purchase.OrderTools.PriceRequestProcess'),
('SendShipmentProcess', 'Versand: Sendungen anmelden', 'dorrador.TalsaLor.Sales.Shipment', 'dorrador.TalsaLor.Sales.Shipment.SendShipmentProcess'),
('BatchTransferProcess', 'Belege an die Buchhaltung übertragen', 'dorrador.TalsaLor.OpenItems.TransferAccounting', 'dorrador.TalsaLor.OpenItems.TransferAccounting.BatchTransferProcess'),
('ReadOpenItemsCust', 'Offene Posten Kunden einlesen', 'dorrador.TalsaLor.OpenItems.TransferAccounting', 'dorrador.TalsaLor.OpenItems.TransferAccounting.ReadOpenItemsCust'),
('ReadOpenItemsSupp', 'Offene Posten Lieferanten einlesen', 'dorrador.TalsaLor.OpenItems.TransferAccounting', 'dorrador.TalsaLor.OpenItems.TransferAccounting.ReadOpenItemsSupp'),
('OpenItemClearingProcess', 'Offene Posten ausgleichen', 'dorrador.TalsaLor.OpenItems.TransferAccounting.FMS', 'dorrador.TalsaLor.OpenItems.TransferAccounting.FMS.OpenItemClearingProcess');
-- Administrator: user name admin, password admin (UserPwd = Base64(SHA-256('ADM:admin')), see UserPwd); change it after the first login.
INSERT INTO tsUsers (UserInitials, UserName, UserPwd, InActive, LoginFailures, UserLanguage, UserDesc, PwdNotExpires) VALUES
('ADM', 'admin', '0+tVeJllGbuljlU1ZICkTSLw3MsgNflYsCifkDjkkiQ=', 0, 0, 'DE', 'Administrator', -1);
INSERT INTO tsUserGroupMembers (UserGroup, MemberName, MemberType) VALUES ('AL001', 'ADM', 0);
INSERT INTO tsSecBaseData (PropertyName, PropertyValue) VALUES ('AdminUser', 'ADM'), ('UsePermissions', '-1');
INSERT INTO tsDatabases (DatabaseName, Edition, Country) VALUES ('dorrador', 'CRM7,WWS145,MIS5', 'DE');
INSERT INTO tsUserDatabases (UserID, DatabaseName) VALUES ('ADM', 'dorrador');
INSERT INTO tsUserEditions (UserName, UserType, Edition) VALUES ('ADM', 0, 'CRM7,WWS145,MIS5');
-- Accounting: the SEPA output event handlers of 005, DATEV online settings (the stand-in on 127.0.0.1).
-- The SEPA output events are raised by the payment batch pages with a DynamicObject (OutputType 2 = SEPA file, BatchID, BankAccountID, BookingDate …).
INSERT INTO tsSysEvents (EventPublisher, EventName, EventType, EventIndex, ComponentName, ClassName) VALUES
('PaymentBatches', 'Output', 1, 10, 'dorrador.TalsaLor.Accounting.PaymentSEPA', 'dorrador.TalsaLor.Accounting.PaymentSEPA.SEPAPayment'),
('PaymentDebtBatches', 'Output', 1, 10, 'dorrador.TalsaLor.Accounting.PaymentSEPA', 'dorrador.TalsaLor.Accounting.PaymentSEPA.SEPADebtPayment'),
('DebitAdviceBatches', 'Output', 1, 10, 'dorrador.TalsaLor.Accounting.PaymentSEPA', 'dorrador.TalsaLor.Accounting.PaymentSEPA.SEPAAdvice');
INSERT INTO tsSettings (Setting, SettingValue) VALUES
('DATEVOnline.URL', 'http://127.0.0.1:8093/datev/platform/v2'), ('DATEVOnline.TokenURL', 'http://127.0.0.1:8093/datev/token'),
('DATEVOnline.ClientID', 'dorrador'), ('DATEVOnline.ClientSecret', ''), ('DATEVOnline.RefreshToken', 'unset')
ON CONFLICT (Setting) DO NOTHING;
-- Stock: standard movement types (the parts use 1/2 as positive/negative correction, 16 stock-out, 22 stock-in from outside processing),
-- the usual weight units and the stock properties read by the purchase valuation.
INSERT INTO tdStockMovementTypes (MovementID, MovementName, MovementDesc, MenuPosition, AddPosition, RemovePosition, TransferWarehouse) VALUES
(1, 'Zugang', 'Zugang (Korrektur +)', 1, -1, 0, 0),
(2, 'Abgang', 'Abgang (Korrektur -)', 2, 0, -1, 0),
(3, 'Umlagern', 'Umlagerung', 3, 0, 0, -1),
(16, 'Ausbuchen', 'Ausbuchung', 0, 0, -1, 0),
(22, 'ZugangFF', 'Zugang Fremdfertigung', 0, -1, 0, 0)
ON CONFLICT (MovementID) DO NOTHING;
INSERT INTO tdUnits (UnitName, UnitDesc, KgConversion) VALUES ('Stk', 'Stück', 0), ('kg', 'Kilogramm', 1), ('g', 'Gramm', 0.001), ('t', 'Tonne', 1000)
ON CONFLICT (UnitName) DO NOTHING;
INSERT INTO tdStockProperties (PropertyName, PropertyValue) VALUES ('StockValuationPurchasePriceType', '0'), ('StockValuationPurchaseRecalcInvoiceMEK', '0'), ('AllowNegativeStock', '0')
ON CONFLICT (PropertyName) DO NOTHING;
-- Report pages of 038 that use the stock classes (011 MainReporting finds the class by ReportingName).
INSERT INTO tsReportingPage (ReportingName, ReportingDesc, BusinessComponent, BusinessTask, BusinessTaskFullName) VALUES
 ('HistoricValuation', 'HistoricValuation', 'wfRptStockInfo', 'HistoricValuation', 'dorrador.TalsaLor.Reporting.StockInfo.HistoricValuation'),
 ('MovementList', 'MovementList', 'wfRptStockInfo', 'MovementList', 'dorrador.TalsaLor.Reporting.StockInfo.MovementList'),
 ('ProductAvailList', 'ProductAvailList', 'wfRptStockInfo', 'ProductAvailList', 'dorrador.TalsaLor.Reporting.StockInfo.ProductAvailList'),
 ('SessionPosList', 'SessionPosList', 'wfRptStockInfo', 'SessionPosList', 'dorrador.TalsaLor.Reporting.StockInfo.SessionPosList'),
 ('StockChargeIndex', 'StockChargeIndex', 'wfRptStockInfo', 'StockChargeIndex', 'dorrador.TalsaLor.Reporting.StockInfo.StockChargeIndex'),
 ('StockChargeIndexAll', 'StockChargeIndexAll', 'wfRptStockInfo', 'StockChargeIndexAll', 'dorrador.TalsaLor.Reporting.StockInfo.StockChargeIndexAll'),
 ('StockProductList', 'StockProductList', 'wfRptStockInfo', 'StockProductList', 'dorrador.TalsaLor.Reporting.StockInfo.StockProductList'),
 ('StockWarehouseList', 'StockWarehouseList', 'wfRptStockInfo', 'StockWarehouseList', 'dorrador.TalsaLor.Reporting.StockInfo.StockWarehouseList'),
 ('WarehouseDevices', 'WarehouseDevices', 'wfRptStockInfo', 'WarehouseDevices', 'dorrador.TalsaLor.Reporting.StockInfo.WarehouseDevices'),
 ('WarehouseExpiration', 'WarehouseExpiration', 'wfRptStockInfo', 'WarehouseExpiration', 'dorrador.TalsaLor.Reporting.StockInfo.WarehouseExpiration'),
 ('WarehouseValuation', 'WarehouseValuation', 'wfRptStockInfo', 'WarehouseValuation', 'dorrador.TalsaLor.Reporting.StockInfo.WarehouseValuation')
ON CONFLICT (ReportingName) DO NOTHING;
-- Entities the change log names (tsEntities.EntityName -> EntityID).
INSERT INTO tsEntities (EntityID, EntityName) VALUES (1000, 'Addresses'), (1050, 'Contacts'), (1100, 'Customers'), (1200, 'Suppliers'), (2000, 'Products'),
  (3000, 'SalesOrders'), (4000, 'PurchaseOrders'), (6100, 'Projects'), (13100, 'Devices') ON CONFLICT DO NOTHING;
-- Mail folder types (046): the Outgoing/Income/Deleted/Draft flags choose the special folders.
INSERT INTO tsMailFolderTypes (MailFolderTypeName, MailFolderTypeDesc, Income, Outgoing, Deleted, Draft) VALUES
 ('mfIncome', 'Posteingang', -1, 0, 0, 0), ('mfOutgoing', 'Postausgang', 0, -1, 0, 0), ('mfDeleted', 'Gelöschte Objekte', 0, 0, -1, 0), ('mfDraft', 'Entwürfe', 0, 0, 0, -1),
 ('mfMainFolder', 'Postfach', 0, 0, 0, 0), ('mfIMAP', 'IMAP-Postfach', 0, 0, 0, 0), ('mfIMAPSub', 'IMAP-Ordner', 0, 0, 0, 0), ('mfEWS', 'Exchange-Postfach', 0, 0, 0, 0), ('mfEWSSub', 'Exchange-Ordner', 0, 0, 0, 0)
ON CONFLICT DO NOTHING;
-- Report pages (011 MainReporting finds the class by ReportingName; BusinessTaskFullName names it).
INSERT INTO tsReportingPage (ReportingName, ReportingDesc, BusinessComponent, BusinessTask, BusinessTaskFullName) VALUES
 ('SEPAAdviceReport', 'SEPAAdviceReport', 'PaymentSEPA', 'SEPAAdviceReport', 'dorrador.TalsaLor.Accounting.PaymentSEPA.SEPAAdviceReport'),
 ('SEPAPaymentReport', 'SEPAPaymentReport', 'PaymentSEPA', 'SEPAPaymentReport', 'dorrador.TalsaLor.Accounting.PaymentSEPA.SEPAPaymentReport'),
 ('SEPAPaymentReportDebt', 'SEPAPaymentReportDebt', 'PaymentSEPA', 'SEPAPaymentReportDebt', 'dorrador.TalsaLor.Accounting.PaymentSEPA.SEPAPaymentReportDebt'),
 ('CalculationBatches', 'CalculationBatches', 'Projects', 'CalculationBatches', 'dorrador.TalsaLor.Projects.CalculationBatches'),
 ('AccountSheet', 'AccountSheet', 'wfRptAccounting', 'AccountSheet', 'dorrador.TalsaLor.Reporting.Accounting.AccountSheet'),
 ('AccountSheetCust', 'AccountSheetCust', 'wfRptAccounting', 'AccountSheet', 'dorrador.TalsaLor.Reporting.Accounting.AccountSheet'),
 ('AccountSheetSupp', 'AccountSheetSupp', 'wfRptAccounting', 'AccountSheet', 'dorrador.TalsaLor.Reporting.Accounting.AccountSheet'),
 ('AccountSheetPeriod', 'AccountSheetPeriod', 'wfRptAccounting', 'AccountSheetPeriod', 'dorrador.TalsaLor.Reporting.Accounting.AccountSheetPeriod'),
 ('AccountSheets', 'AccountSheets', 'wfRptAccounting', 'AccountSheets', 'dorrador.TalsaLor.Reporting.Accounting.AccountSheets'),
 ('AccountSheetsCust', 'AccountSheetsCust', 'wfRptAccounting', 'AccountSheets', 'dorrador.TalsaLor.Reporting.Accounting.AccountSheets'),
 ('AccountSheetsSupp', 'AccountSheetsSupp', 'wfRptAccounting', 'AccountSheets', 'dorrador.TalsaLor.Reporting.Accounting.AccountSheets'),
 ('BalanceAcc', 'BalanceAcc', 'wfRptAccounting', 'BalanceAcc', 'dorrador.TalsaLor.Reporting.Accounting.BalanceAcc'),
 ('BalanceCust', 'BalanceCust', 'wfRptAccounting', 'BalanceCust', 'dorrador.TalsaLor.Reporting.Accounting.BalanceCust'),
 ('BalanceSupp', 'BalanceSupp', 'wfRptAccounting', 'BalanceSupp', 'dorrador.TalsaLor.Reporting.Accounting.BalanceSupp'),
 ('BookingJournal', 'BookingJournal', 'wfRptAccounting', 'BookingJournal', 'dorrador.TalsaLor.Reporting.Accounting.BookingJournal'),
 ('BookingLog', 'BookingLog', 'wfRptAccounting', 'BookingLog', 'dorrador.TalsaLor.Reporting.Accounting.BookingLog'),
 ('CostJournal', 'CostJournal', 'wfRptAccounting', 'CostJournal', 'dorrador.TalsaLor.Reporting.Accounting.CostJournal'),
 ('CostCenterJournal', 'CostCenterJournal', 'wfRptAccounting', 'CostJournal', 'dorrador.TalsaLor.Reporting.Accounting.CostJournal'),
 ('CostObjectiveJournal', 'CostObjectiveJournal', 'wfRptAccounting', 'CostJournal', 'dorrador.TalsaLor.Reporting.Accounting.CostJournal'),
 ('DatevOnlineTechnicalLog', 'DatevOnlineTechnicalLog', 'wfRptAccounting', 'DatevOnlineTechnicalLog', 'dorrador.TalsaLor.Reporting.Accounting.DatevOnlineTechnicalLog'),
 ('DatevOnlineTransferReport', 'DatevOnlineTransferReport', 'wfRptAccounting', 'DatevOnlineTransferReport', 'dorrador.TalsaLor.Reporting.Accounting.DatevOnlineTransferReport'),
 ('DatevTransferReport', 'DatevTransferReport', 'wfRptAccounting', 'DatevTransferReport', 'dorrador.TalsaLor.Reporting.Accounting.DatevTransferReport'),
 ('PeriodBalanceAcc', 'PeriodBalanceAcc', 'wfRptAccounting', 'PeriodBalanceAcc', 'dorrador.TalsaLor.Reporting.Accounting.PeriodBalanceAcc'),
 ('PeriodBalanceCust', 'PeriodBalanceCust', 'wfRptAccounting', 'PeriodBalanceCust', 'dorrador.TalsaLor.Reporting.Accounting.PeriodBalanceCust'),
 ('PeriodBalanceSupp', 'PeriodBalanceSupp', 'wfRptAccounting', 'PeriodBalanceSupp', 'dorrador.TalsaLor.Reporting.Accounting.PeriodBalanceSupp'),
 ('PeriodBalanceVersusOpenItemsCred', 'PeriodBalanceVersusOpenItemsCred', 'wfRptAccounting', 'PeriodBalanceVersusOpenItemsCred', 'dorrador.TalsaLor.Reporting.Accounting.PeriodBalanceVersusOpenItemsCred'),
 ('PeriodBalanceVersusOpenItemsDebt', 'PeriodBalanceVersusOpenItemsDebt', 'wfRptAccounting', 'PeriodBalanceVersusOpenItemsDebt', 'dorrador.TalsaLor.Reporting.Accounting.PeriodBalanceVersusOpenItemsDebt'),
 ('PeriodLog', 'PeriodLog', 'wfRptAccounting', 'PeriodLog', 'dorrador.TalsaLor.Reporting.Accounting.PeriodLog'),
 ('SessionJournal', 'SessionJournal', 'wfRptAccounting', 'SessionJournal', 'dorrador.TalsaLor.Reporting.Accounting.SessionJournal'),
 ('TaxEUReportList', 'TaxEUReportList', 'wfRptAccounting', 'TaxEUReportList', 'dorrador.TalsaLor.Reporting.Accounting.TaxEUReportList'),
 ('VATDeclaration', 'VATDeclaration', 'wfRptAccounting', 'VATDeclaration', 'dorrador.TalsaLor.Reporting.Accounting.VATDeclaration'),
 ('VATEUCustomersList', 'VATEUCustomersList', 'wfRptAccounting', 'VATEUCustomersList', 'dorrador.TalsaLor.Reporting.Accounting.VATEUCustomersList'),
 ('VATEURevenueList', 'VATEURevenueList', 'wfRptAccounting', 'VATEURevenueList', 'dorrador.TalsaLor.Reporting.Accounting.VATEURevenueList'),
 ('VATEURevenueListPreview', 'VATEURevenueListPreview', 'wfRptAccounting', 'VATEURevenueListPreview', 'dorrador.TalsaLor.Reporting.Accounting.VATEURevenueListPreview'),
 ('VATEUSuppliersList', 'VATEUSuppliersList', 'wfRptAccounting', 'VATEUSuppliersList', 'dorrador.TalsaLor.Reporting.Accounting.VATEUSuppliersList'),
 ('VATJournal', 'VATJournal', 'wfRptAccounting', 'VATJournal', 'dorrador.TalsaLor.Reporting.Accounting.VATJournal'),
 ('VATJournalIn', 'VATJournalIn', 'wfRptAccounting', 'VATJournalIn', 'dorrador.TalsaLor.Reporting.Accounting.VATJournalIn'),
 ('VATJournalPayment', 'VATJournalPayment', 'wfRptAccounting', 'VATJournalPayment', 'dorrador.TalsaLor.Reporting.Accounting.VATJournalPayment'),
 ('VATJournalPaymentIn', 'VATJournalPaymentIn', 'wfRptAccounting', 'VATJournalPaymentIn', 'dorrador.TalsaLor.Reporting.Accounting.VATJournalPaymentIn'),
 ('VATJournalSum', 'VATJournalSum', 'wfRptAccounting', 'VATJournalSum', 'dorrador.TalsaLor.Reporting.Accounting.VATJournalSum'),
 ('AssetBookingBatches', 'AssetBookingBatches', 'wfRptAssets', 'AssetBookingBatches', 'dorrador.TalsaLor.Reporting.Assets.AssetBookingBatches'),
 ('AssetBookingJournalPos', 'AssetBookingJournalPos', 'wfRptAssets', 'AssetBookingJournalPos', 'dorrador.TalsaLor.Reporting.Assets.AssetBookingJournalPos'),
 ('AssetBookingTransferProtocol', 'AssetBookingTransferProtocol', 'wfRptAssets', 'AssetBookingTransferProtocol', 'dorrador.TalsaLor.Reporting.Assets.AssetBookingTransferProtocol'),
 ('AssetBookingTransfered', 'AssetBookingTransfered', 'wfRptAssets', 'AssetBookingTransfered', 'dorrador.TalsaLor.Reporting.Assets.AssetBookingTransfered'),
 ('AssetPools', 'AssetPools', 'wfRptAssets', 'AssetPools', 'dorrador.TalsaLor.Reporting.Assets.AssetPools'),
 ('AssetsByAccount', 'AssetsByAccount', 'wfRptAssets', 'AssetsByAccount', 'dorrador.TalsaLor.Reporting.Assets.AssetsByAccount'),
 ('AssetsByBookingType', 'AssetsByBookingType', 'wfRptAssets', 'AssetsByBookingType', 'dorrador.TalsaLor.Reporting.Assets.AssetsByBookingType'),
 ('AssetsByType', 'AssetsByType', 'wfRptAssets', 'AssetsByType', 'dorrador.TalsaLor.Reporting.Assets.AssetsByType'),
 ('AttributesList', 'AttributesList', 'wfRptCRMBaseLists', 'AttributesList', 'dorrador.TalsaLor.Reporting.CRMBaseLists.AttributesList'),
 ('ContactsList', 'ContactsList', 'wfRptCRMBaseLists', 'ContactsList', 'dorrador.TalsaLor.Reporting.CRMBaseLists.ContactsList'),
 ('ContactsPhonesList', 'ContactsPhonesList', 'wfRptCRMBaseLists', 'ContactsPhonesList', 'dorrador.TalsaLor.Reporting.CRMBaseLists.ContactsPhonesList'),
 ('NotesList', 'NotesList', 'wfRptCRMBaseLists', 'NotesList', 'dorrador.TalsaLor.Reporting.CRMBaseLists.NotesList'),
 ('ProspectContactsList', 'ProspectContactsList', 'wfRptCRMBaseLists', 'ProspectContactsList', 'dorrador.TalsaLor.Reporting.CRMBaseLists.ProspectContactsList'),
 ('ProspectsList', 'ProspectsList', 'wfRptCRMBaseLists', 'ProspectsList', 'dorrador.TalsaLor.Reporting.CRMBaseLists.ProspectsList'),
 ('AktivitiesList', 'AktivitiesList', 'wfRptCRMMarketLists', 'AktivitiesList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.AktivitiesList'),
 ('AttribAddrsList', 'AttribAddrsList', 'wfRptCRMMarketLists', 'AttribAddrsList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.AttribAddrsList'),
 ('EventParticipantConfirmations', 'EventParticipantConfirmations', 'wfRptCRMMarketLists', 'EventParticipantConfirmations', 'dorrador.TalsaLor.Reporting.CRMMarketLists.EventParticipantConfirmations'),
 ('EventParticipants', 'EventParticipants', 'wfRptCRMMarketLists', 'EventParticipants', 'dorrador.TalsaLor.Reporting.CRMMarketLists.EventParticipants'),
 ('GroupsAddrsList', 'GroupsAddrsList', 'wfRptCRMMarketLists', 'GroupsAddrsList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.GroupsAddrsList'),
 ('QuestionnaireListAddress', 'QuestionnaireListAddress', 'wfRptCRMMarketLists', 'QuestionnaireListAddress', 'dorrador.TalsaLor.Reporting.CRMMarketLists.QuestionnaireListAddress'),
 ('QuestionnaireListQuestionnaire', 'QuestionnaireListQuestionnaire', 'wfRptCRMMarketLists', 'QuestionnaireListQuestionnaire', 'dorrador.TalsaLor.Reporting.CRMMarketLists.QuestionnaireListQuestionnaire'),
 ('TargetsAddrsList', 'TargetsAddrsList', 'wfRptCRMMarketLists', 'TargetsAddrsList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.TargetsAddrsList'),
 ('TargetsContactsList', 'TargetsContactsList', 'wfRptCRMMarketLists', 'TargetsContactsList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.TargetsContactsList'),
 ('EMailAddrsList', 'EMailAddrsList', 'wfRptCRMMarketLists', 'EMailAddrsList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.EMailAddrsList'),
 ('EMailList', 'EMailList', 'wfRptCRMMarketLists', 'EMailList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.EMailList'),
 ('EMailSendList', 'EMailSendList', 'wfRptCRMMarketLists', 'EMailSendList', 'dorrador.TalsaLor.Reporting.CRMMarketLists.EMailSendList'),
 ('ContactParticipatedEvents', 'ContactParticipatedEvents', 'wfRptCRMMarketLists', 'ContactParticipatedEvents', 'dorrador.TalsaLor.Reporting.CRMMarketLists.ContactParticipatedEvents'),
 ('AddressSourceQuality', 'AddressSourceQuality', 'wfRptCRMMarketLists', 'AddressSourceQuality', 'dorrador.TalsaLor.Reporting.CRMMarketLists.AddressSourceQuality'),
 ('OpenItemsCred', 'OpenItemsCred', 'wfRptOpenItems', 'OpenItemsCred', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsCred'),
 ('OpenItemsCredHist', 'OpenItemsCredHist', 'wfRptOpenItems', 'OpenItemsCredHist', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsCredHist'),
 ('OpenItemsCredSub', 'OpenItemsCredSub', 'wfRptOpenItems', 'OpenItemsCredSub', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsCredSub'),
 ('OpenItemsDebt', 'OpenItemsDebt', 'wfRptOpenItems', 'OpenItemsDebt', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsDebt'),
 ('OpenItemsDebtHist', 'OpenItemsDebtHist', 'wfRptOpenItems', 'OpenItemsDebtHist', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsDebtHist'),
 ('OpenItemsDebtSub', 'OpenItemsDebtSub', 'wfRptOpenItems', 'OpenItemsDebtSub', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsDebtSub'),
 ('OpenItemsDueDateOverview', 'OpenItemsDueDateOverview', 'wfRptOpenItems', 'OpenItemsDueDateOverview', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsDueDateOverview'),
 ('OpenItemsImpAcHist', 'OpenItemsImpAcHist', 'wfRptOpenItems', 'OpenItemsImpAcHist', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsImpAcHist'),
 ('OpenItemsPayments', 'OpenItemsPayments', 'wfRptOpenItems', 'OpenItemsPayments', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsPayments'),
 ('OpenItemsPaymentsCred', 'OpenItemsPaymentsCred', 'wfRptOpenItems', 'OpenItemsPaymentsCred', 'dorrador.TalsaLor.Reporting.OpenItems.OpenItemsPaymentsCred'),
 ('PaymentReceiptOpenItemsDebt', 'PaymentReceiptOpenItemsDebt', 'wfRptOpenItems', 'PaymentReceiptOpenItemsDebt', 'dorrador.TalsaLor.Reporting.OpenItems.PaymentReceiptOpenItemsDebt'),
 ('AmazonUploadOrdersLog', 'AmazonUploadOrdersLog', 'wfRptAmazon', 'AmazonUploadOrdersLog', 'dorrador.TalsaLor.Reporting.Amazon.AmazonUploadOrdersLog'),
 ('CentralTransactorsBatch', 'CentralTransactorsBatch', 'wfRptSalesOrders', 'CentralTransactorsBatch', 'dorrador.TalsaLor.Reporting.SalesOrders.CentralTransactorsBatch'),
 ('CentralTransactorsList', 'CentralTransactorsList', 'wfRptSalesOrders', 'CentralTransactorsList', 'dorrador.TalsaLor.Reporting.SalesOrders.CentralTransactorsList'),
 ('ChargeableDeliveries', 'ChargeableDeliveries', 'wfRptSalesOrders', 'ChargeableDeliveries', 'dorrador.TalsaLor.Reporting.SalesOrders.ChargeableDeliveries'),
 ('DelayedOrders', 'DelayedOrders', 'wfRptSalesOrders', 'DelayedOrders', 'dorrador.TalsaLor.Reporting.SalesOrders.DelayedOrders'),
 ('DeliverableOrders', 'DeliverableOrders', 'wfRptSalesOrders', 'DeliverableOrders', 'dorrador.TalsaLor.Reporting.SalesOrders.DeliverableOrders'),
 ('InputJournal', 'InputJournal', 'wfRptSalesOrders', 'InputJournal', 'dorrador.TalsaLor.Reporting.SalesOrders.InputJournal'),
 ('InvoiceJournal', 'InvoiceJournal', 'wfRptSalesOrders', 'InvoiceJournal', 'dorrador.TalsaLor.Reporting.SalesOrders.InvoiceJournal'),
 ('InvoiceJournalFinal', 'InvoiceJournalFinal', 'wfRptSalesOrders', 'InvoiceJournalFinal', 'dorrador.TalsaLor.Reporting.SalesOrders.InvoiceJournalFinal'),
 ('InvoiceJournalInfo', 'InvoiceJournalInfo', 'wfRptSalesOrders', 'InvoiceJournalInfo', 'dorrador.TalsaLor.Reporting.SalesOrders.InvoiceJournalInfo'),
 ('NotInvoicedDeliveries', 'NotInvoicedDeliveries', 'wfRptSalesOrders', 'NotInvoicedDeliveries', 'dorrador.TalsaLor.Reporting.SalesOrders.NotInvoicedDeliveries'),
 ('OpenOffers', 'OpenOffers', 'wfRptSalesOrders', 'OpenOffers', 'dorrador.TalsaLor.Reporting.SalesOrders.OpenOffers'),
 ('OrderJournal', 'OrderJournal', 'wfRptSalesOrders', 'OrderJournal', 'dorrador.TalsaLor.Reporting.SalesOrders.OrderJournal'),
 ('OrderStates', 'OrderStates', 'wfRptSalesOrders', 'OrderStates', 'dorrador.TalsaLor.Reporting.SalesOrders.OrderStates'),
 ('ProjectOrders', 'ProjectOrders', 'wfRptSalesOrders', 'ProjectOrders', 'dorrador.TalsaLor.Reporting.SalesOrders.ProjectOrders'),
 ('RptIntrastatLog', 'RptIntrastatLog', 'wfRptSalesOrders', 'RptIntrastatLog', 'dorrador.TalsaLor.Reporting.SalesOrders.RptIntrastatLog'),
 ('SalesCompletedOrders', 'SalesCompletedOrders', 'wfRptSalesOrders', 'SalesCompletedOrders', 'dorrador.TalsaLor.Reporting.SalesOrders.SalesCompletedOrders'),
 ('SalesDailyInvoices', 'SalesDailyInvoices', 'wfRptSalesOrders', 'SalesDailyInvoices', 'dorrador.TalsaLor.Reporting.SalesOrders.SalesDailyInvoices'),
 ('SalesOrderPosFinacialList', 'SalesOrderPosFinacialList', 'wfRptSalesOrders', 'SalesOrderPosFinacialList', 'dorrador.TalsaLor.Reporting.SalesOrders.SalesOrderPosFinacialList'),
 ('SalesOrdersInterim', 'SalesOrdersInterim', 'wfRptSalesOrders', 'SalesOrdersInterim', 'dorrador.TalsaLor.Reporting.SalesOrders.SalesOrdersInterim'),
 ('HistoricValuation', 'HistoricValuation', 'wfRptStockInfo', 'HistoricValuation', 'dorrador.TalsaLor.Reporting.StockInfo.HistoricValuation'),
 ('MovementList', 'MovementList', 'wfRptStockInfo', 'MovementList', 'dorrador.TalsaLor.Reporting.StockInfo.MovementList'),
 ('ProductAvailList', 'ProductAvailList', 'wfRptStockInfo', 'ProductAvailList', 'dorrador.TalsaLor.Reporting.StockInfo.ProductAvailList'),
 ('RptTargetStocksOpen', 'RptTargetStocksOpen', 'wfRptStockInfo', 'RptTargetStocksOpen', 'dorrador.TalsaLor.Reporting.StockInfo.RptTargetStocksOpen'),
 ('SessionPosList', 'SessionPosList', 'wfRptStockInfo', 'SessionPosList', 'dorrador.TalsaLor.Reporting.StockInfo.SessionPosList'),
 ('StockChargeIndex', 'StockChargeIndex', 'wfRptStockInfo', 'StockChargeIndex', 'dorrador.TalsaLor.Reporting.StockInfo.StockChargeIndex'),
 ('StockChargeIndexAll', 'StockChargeIndexAll', 'wfRptStockInfo', 'StockChargeIndexAll', 'dorrador.TalsaLor.Reporting.StockInfo.StockChargeIndexAll'),
 ('StockChargeTrace', 'StockChargeTrace', 'wfRptStockInfo', 'StockChargeTrace', 'dorrador.TalsaLor.Reporting.StockInfo.StockChargeTrace'),
 ('StockProductList', 'StockProductList', 'wfRptStockInfo', 'StockProductList', 'dorrador.TalsaLor.Reporting.StockInfo.StockProductList'),
 ('StockProductPurchaseInfo', 'StockProductPurchaseInfo', 'wfRptStockInfo', 'StockProductPurchaseInfo', 'dorrador.TalsaLor.Reporting.StockInfo.StockProductPurchaseInfo'),
 ('StockSerialNumberIndex', 'StockSerialNumberIndex', 'wfRptStockInfo', 'StockSerialNumberIndex', 'dorrador.TalsaLor.Reporting.StockInfo.StockSerialNumberIndex'),
 ('StockSerialNumberIndexAll', 'StockSerialNumberIndexAll', 'wfRptStockInfo', 'StockSerialNumberIndexAll', 'dorrador.TalsaLor.Reporting.StockInfo.StockSerialNumberIndexAll'),
 ('StockSerialNumberTrace', 'StockSerialNumberTrace', 'wfRptStockInfo', 'StockSerialNumberTrace', 'dorrador.TalsaLor.Reporting.StockInfo.StockSerialNumberTrace'),
 ('StockSerialNumberTraceAll', 'StockSerialNumberTraceAll', 'wfRptStockInfo', 'StockSerialNumberTraceAll', 'dorrador.TalsaLor.Reporting.StockInfo.StockSerialNumberTraceAll'),
 ('StockShelfLifeList', 'StockShelfLifeList', 'wfRptStockInfo', 'StockShelfLifeList', 'dorrador.TalsaLor.Reporting.StockInfo.StockShelfLifeList'),
 ('StockWarehouseList', 'StockWarehouseList', 'wfRptStockInfo', 'StockWarehouseList', 'dorrador.TalsaLor.Reporting.StockInfo.StockWarehouseList'),
 ('WarehouseDevices', 'WarehouseDevices', 'wfRptStockInfo', 'WarehouseDevices', 'dorrador.TalsaLor.Reporting.StockInfo.WarehouseDevices'),
 ('WarehouseExpiration', 'WarehouseExpiration', 'wfRptStockInfo', 'WarehouseExpiration', 'dorrador.TalsaLor.Reporting.StockInfo.WarehouseExpiration'),
 ('WarehouseValuation', 'WarehouseValuation', 'wfRptStockInfo', 'WarehouseValuation', 'dorrador.TalsaLor.Reporting.StockInfo.WarehouseValuation'),
 ('BatchReport', 'BatchReport', 'TransferAccounting', 'BatchReport', 'dorrador.TalsaLor.OpenItems.TransferAccounting.BatchReport'),
 ('OpenReport', 'OpenReport', 'TransferAccounting', 'OpenReport', 'dorrador.TalsaLor.OpenItems.TransferAccounting.OpenReport')
ON CONFLICT (ReportingName) DO NOTHING;
-- Portal demo data: the portal session user (Shop / WebShop, password 'web': UserPwd = Base64(SHA-256('SHOP:web'))),
-- the basic element types, and a demo portal "demo" with one page and a few elements (web.aspx?Key=demo/home.aspx).
INSERT INTO tsUsers (UserInitials, UserName, UserPwd, InActive, LoginFailures, UserLanguage, UserDesc, PwdNotExpires) VALUES
('Shop', 'WebShop', 'YZq/FsguE8XG+lXxFhIBFLHR5Xsw78YPH+O9Zp5RzzM=', 0, 0, 'DE', 'Web portal', -1);
INSERT INTO tsUserEditions (UserName, UserType, Edition) VALUES ('Shop', 0, 'CRM7,WWS145,MIS5');
INSERT INTO tdWPElementTypes (TypeID, TypeName, BusinessComponent, BusinessTaskFullName, IsContainer, AllowRobotCommands) VALUES
(1, 'HTML', 'dorrador.FrontendApp.WebPortal.Elements.Base', 'dorrador.FrontendApp.WebPortal.Elements.Base.HTML', 0, 0),
(2, 'Paragraph', 'dorrador.FrontendApp.WebPortal.Elements.Base', 'dorrador.FrontendApp.WebPortal.Elements.Base.Paragraph', 0, 0),
(3, 'H1', 'dorrador.FrontendApp.WebPortal.Elements.Base', 'dorrador.FrontendApp.WebPortal.Elements.Base.H1', 0, 0),
(4, 'HR', 'dorrador.FrontendApp.WebPortal.Elements.Base', 'dorrador.FrontendApp.WebPortal.Elements.Base.HR', 0, 0),
(5, 'Link', 'dorrador.FrontendApp.WebPortal.Elements.Base', 'dorrador.FrontendApp.WebPortal.Elements.Base.Link', 0, 0),
(6, 'Img', 'dorrador.FrontendApp.WebPortal.Elements.Base', 'dorrador.FrontendApp.WebPortal.Elements.Base.Img', 0, 0),
(7, 'PageContainer', 'dorrador.FrontendApp.WebPortal.Elements.Base', 'dorrador.FrontendApp.WebPortal.Elements.Base.PageContainer', -1, 0),
(8, 'Folder', 'dorrador.FrontendApp.WebPortal.Elements.Sys', 'dorrador.FrontendApp.WebPortal.Elements.Sys.Folder', -1, 0),
(9, 'LogIn', 'dorrador.FrontendApp.WebPortal.Elements.Sys', 'dorrador.FrontendApp.WebPortal.Elements.Sys.LogIn', 0, 0),
(10, 'LogOff', 'dorrador.FrontendApp.WebPortal.Elements.Sys', 'dorrador.FrontendApp.WebPortal.Elements.Sys.LogOff', 0, 0),
(11, 'SetParameter', 'dorrador.FrontendApp.WebPortal.Elements.Sys', 'dorrador.FrontendApp.WebPortal.Elements.Sys.SetParameter', 0, 0),
(12, 'ParamText', 'dorrador.FrontendApp.WebPortal.Elements.Sys', 'dorrador.FrontendApp.WebPortal.Elements.Sys.ParamText', 0, 0),
(13, 'CookieRequest', 'dorrador.FrontendApp.WebPortal.Elements.Sys', 'dorrador.FrontendApp.WebPortal.Elements.Sys.CookieRequest', 0, 0);
INSERT INTO tdWPLogValues (LogValueID, ValueName) VALUES (3, 'ProductID'), (4, 'CurrentCatalogID'), (5, 'TextID'), (6, 'TextGroup'), (8, 'HelpTopic');
INSERT INTO tdWebPortals (EntryID, PortalID, PortalName, PortalDesc, DatabaseName, DivisionNr, LanguageID) VALUES (1, 1, 'demo', 'Demo portal', 'dorrador', 0, 'D');
INSERT INTO tdWPPortals (PortalID, PortalName, PortalDesc, DefaultTitle, DefaultLanguage, StartPage, DocType, UseLogging) VALUES (1, 'demo', 'Demo portal', 'Demo', 'D', 1, '5', -1);
INSERT INTO tdWPPages (PageID, PortalID, PageDesc, ParentPage, PageIndex, ShowInMenu) VALUES (1, 1, 'Home', 0, 1, -1);
INSERT INTO tdWPPageNames (EntryID, PageID, LanguageID, PageName) VALUES (1, 1, 'D', 'home');
INSERT INTO tdWPElements (ElementID, PageID, ParentElement, ElementType, ElementName, ElementIndex, OverwriteElementID, InheritMode, ShowCondition, CheckRights) VALUES
(1, 1, 0, 3, 'Title', 1, 0, 0, 0, 0),
(2, 1, 0, 8, 'Content', 2, 0, 0, 0, 0),
(3, 1, 2, 2, 'Welcome', 1, 0, 0, 0, 0),
(4, 1, 2, 4, 'Line', 2, 0, 0, 0, 0),
(5, 1, 2, 1, 'Footer', 3, 0, 0, 0, 0),
(6, 1, 0, 9, 'Login', 3, 0, 0, 4, 0),
(7, 1, 0, 10, 'Logoff', 4, 0, 0, 3, 0),
(8, 1, 0, 13, 'Cookies', 5, 0, 0, 0, 0),
(9, 1, 2, 2, 'Summer', 4, 0, 0, 100, 0);
-- Show conditions: 3 logged in, 4 not logged in (built in); 100 portal parameter Campaign = summer (ConditionEvent).
INSERT INTO tdWPShowConditions (ConditionID, ConditionDesc, GeneralType) VALUES (100, 'Campaign summer', 'wpparam');
INSERT INTO tdWPShowConditionParams (ConditionID, ValueName, CompareType, CompareValue, DataType) VALUES (100, 'Campaign', '==', 'summer', 200);
INSERT INTO tdWPElementProperties (ElementID, PropertyName, PropertyValue) VALUES (6, 'AcceptEMail', '-1'), (8, 'TargetPageID', '1');
INSERT INTO tdWPElementTexts (ElementID, TextName, LanguageID, TextContent, TextContentLong) VALUES
(1, 'Text', 'D', 'Willkommen im Demo-Portal', NULL),
(3, 'Text', 'D', 'Dies ist die erste Seite des Portals.', 'Dies ist die erste Seite des Portals.'),
(5, 'Text', 'D', NULL, '<p class="footer">dorrador demo</p>'),
(9, 'Text', 'D', 'Sommeraktion', 'Sommeraktion');
INSERT INTO tsRecordIDs (TableName, LastID) VALUES ('tdWPElements', 9), ('tdWPPages', 1), ('tdWPPageNames', 1), ('tdWebPortals', 1)
ON CONFLICT (TableName) DO UPDATE SET LastID = GREATEST(tsRecordIDs.LastID, EXCLUDED.LastID);
-- SEO audit: the portal text checks (group 40).
INSERT INTO tdSEOCheckTasks (TaskID, ParentTaskID, TaskDesc) VALUES (40, 0, 'Portaltexte'), (41, 40, 'Doppelte Direktnamen'),
(42, 40, 'Texte ohne Direktname'), (43, 40, 'Texte ohne Meta-Beschreibung'), (44, 40, 'Texte ohne Meta-Keywords'), (45, 40, 'Textbilder ohne Alt-Text');
-- ERP web front end: the order page is saved as PDF by 009's handler when a page raises PDFDocument/OrderPage (after)
-- with DataSourceType, OrderID and PageHTML.
INSERT INTO tsSysEvents (EventPublisher, EventName, EventType, EventIndex, ComponentName, ClassName) VALUES
('PDFDocument', 'OrderPage', 2, 900, 'dorrador.Sys.Print.PdfDocument', 'dorrador.Sys.Print.PdfDocument.Events');
-- Base.General / CRM.Main: entities the support cases use (unique case number check, attributes, hiring times).
INSERT INTO tsEntities (EntityID, EntityName, DBTableName, DBIndexField, DBIndexFieldType, DataSource) VALUES
(7600, 'SupportCases', 'tdSupportCases', 'CaseID', 0, 2) ON CONFLICT DO NOTHING;
-- Einkauf: Belegarten, die die Werkzeuge anlegen (Preisanfrage 1, Bestellung 2, Mahnung 5), mit ihren Nummernkreisen.
INSERT INTO tdOrderNumberRanges (NumberRange, NumberInitials, DelimiterChar, StartNumber, DigitsYear, DigitsNumber) VALUES
  ('PRQ', 'AN', '-', 1, 2, 5), ('PO', 'BE', '-', 1, 2, 5), ('PRM', 'MA', '-', 1, 2, 5) ON CONFLICT DO NOTHING;
INSERT INTO tdPurchaseOrderTypes (OrderType, TypeInitials, TypeDesc, TypePrintDesc, NumberRange, StateInput, StateOutput, IsOffer, RevenueStat, QuantityStat) VALUES
  (1, 'AN', 'Preisanfrage', 'Preisanfrage', 'PRQ', 0, 0, -1, 0, 0),
  (2, 'BE', 'Bestellung', 'Bestellung', 'PO', 0, 1, 0, 1, 1),
  (5, 'MA', 'Mahnung', 'Liefermahnung', 'PRM', 0, 0, 0, 0, 0) ON CONFLICT DO NOTHING;
-- Shop connector (J74): the product export process (timer handlers are in data.sql), the Shopware connector classes by version.
INSERT INTO tsServerProcesses (ProcessName, ProcessDesc, ComponentName, ClassName) VALUES
('ShopConnectorProductExport', 'ShopConnector: Produktexport', 'dorrador.FrontendApp.ShopConnector', 'dorrador.FrontendApp.ShopConnector.ShopConnectorProductExport');
INSERT INTO tdSCShopTypeVersions (ShopTypeVersionID, ShopTypeID, VersionName, ClassName) VALUES
(1, 1, 'Shopware 5', 'dorrador.FrontendApp.ShopConnectorShopware.V5_4_6.Shopware'),
(2, 1, 'Shopware 6', 'dorrador.FrontendApp.ShopConnectorShopware.V6.Shopware'),
(3, 1, 'Shopware 6.4', 'dorrador.FrontendApp.ShopConnectorShopware.V6_4.Shopware');
-- Portal element types of the CRM elements (017, type IDs 1700…) and the list elements (018, 1800…); the class is found by its full name.
INSERT INTO tdWPElementTypes (TypeID, TypeName, BusinessComponent, BusinessTaskFullName, IsContainer, AllowRobotCommands) VALUES
(1701, 'ContractOrderAddress', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.ContractOrderAddress', 0, 0),
(1702, 'FormAppointmentCancel', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.FormAppointmentCancel', 0, 0),
(1703, 'FromAppointmentChoose', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.FromAppointmentChoose', 0, 0),
(1704, 'LeadAddressForm', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.LeadAddressForm', 0, 0),
(1705, 'LeadContactEdit', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.LeadContactEdit', 0, 0),
(1706, 'LeadContactForm', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.LeadContactForm', 0, 0),
(1707, 'LeadSearch', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.LeadSearch', 0, 0),
(1708, 'PublicAppointmentChooseNav', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.PublicAppointmentChooseNav', 0, 0),
(1709, 'PublicAppointmentClause', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.PublicAppointmentClause', 0, 0),
(1710, 'SelectedTimeSlotInfo', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SelectedTimeSlotInfo', 0, 0),
(1711, 'SendICSMail', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SendICSMail', 0, 0),
(1712, 'SetSupportCaseReference', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SetSupportCaseReference', 0, 0),
(1713, 'SupportCaseActionClause', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCaseActionClause', 0, 0),
(1714, 'SupportCaseActionForm', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCaseActionForm', 0, 0),
(1715, 'SupportCaseClause', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCaseClause', 0, 0),
(1716, 'SupportCaseCommentForm', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCaseCommentForm', 0, 0),
(1717, 'SupportCaseEdit', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCaseEdit', 0, 0),
(1718, 'SupportCaseForm', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCaseForm', 0, 0),
(1719, 'SupportCasePosEMail', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCasePosEMail', 0, 0),
(1720, 'SupportCaseReferences', 'dorrador.FrontendApp.WebPortal.Elements.CRM', 'dorrador.FrontendApp.WebPortal.Elements.CRM.SupportCaseReferences', 0, 0),
(1801, 'CRMEventClause', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.CRMEventClause', 0, 0),
(1802, 'CRMEventList', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.CRMEventList', 0, 0),
(1803, 'DBList', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.DBList', 0, 0),
(1804, 'DataViewList', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.DataViewList', 0, 0),
(1805, 'FormList', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.FormList', -1, 0),
(1806, 'FormListCounter', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.FormListCounter', 0, 0),
(1807, 'ListDateClause', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.ListDateClause', 0, 0),
(1808, 'ListFilterField', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.ListFilterField', 0, 0),
(1809, 'PageInfo', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.PageInfo', 0, 0),
(1810, 'PageNav', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.PageNav', 0, 0),
(1811, 'PageNavImg', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.PageNavImg', 0, 0),
(1812, 'PageNavNumbers', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.PageNavNumbers', 0, 0),
(1813, 'RecordCount', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.RecordCount', 0, 0),
(1814, 'RecordInfo', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.RecordInfo', 0, 0),
(1815, 'SalesOrderClause', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.SalesOrderClause', 0, 0),
(1816, 'SalesOrderPosList', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.SalesOrderPosList', 0, 0),
(1817, 'SetOrderField', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.SetOrderField', 0, 0),
(1818, 'SetOrderFieldDirect', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.SetOrderFieldDirect', 0, 0),
(1819, 'SetOrderFieldLinks', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.SetOrderFieldLinks', 0, 0),
(1820, 'SetUserClause', 'dorrador.FrontendApp.WebPortal.Elements.Lists', 'dorrador.FrontendApp.WebPortal.Elements.Lists.SetUserClause', 0, 0);
-- Web shop: cart types and the shop event registration the core data lacks (the page's product check after the header is drawn).
INSERT INTO tdWPShoppingCartTypes (TypeID, TypeDesc) VALUES (1, 'Warenkorb'), (2, 'Merkzettel'), (3, 'Anfrage'), (4, 'Bestellt');
INSERT INTO tsSysEvents (EventPublisher, EventName, EventType, EventIndex, ComponentName, ClassName) VALUES
('WebPortal', 'DrawPageHeader', 2, 285, 'dorrador.FrontendApp.WebPortal.Shop', 'dorrador.FrontendApp.WebPortal.Shop.DrawPageEvent');
-- Time units of the PPS times (UnitFactor = seconds per unit).
INSERT INTO tdTimeUnits (UnitName, UnitDesc, UnitFactor) VALUES ('s', 'Sekunden', 1), ('m', 'Minuten', 60), ('h', 'Stunden', 3600), ('d', 'Tage', 86400)
ON CONFLICT (UnitName) DO NOTHING;
-- The SOFORT API address (a setting read by 019 SOFORTTransaction): the local stand-in stubs/SOFORT, prefix http://127.0.0.1:8095/sofort/.
INSERT INTO tsSettings (Setting, SettingValue) VALUES ('SOFORTApiURL', 'http://127.0.0.1:8095/sofort/api/xml');
