namespace dorrador.TalsaLor.Sales.Shipment.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.11.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://trace.shipping.example/Interfaces/SAP_DPDShipmentService/wsdl/FS_SO_CO_DPD_DEPOT_SH" +
            "IP_STORE_OUT.wsdl")]
        public string wfSalesShipment_DPDShipmentService_ShipmentService_Public_4_3 {
            get {
                return ((string)(this["wfSalesShipment_DPDShipmentService_ShipmentService_Public_4_3"]));
            }
        }
    }
}
