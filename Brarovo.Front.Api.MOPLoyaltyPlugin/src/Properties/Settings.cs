/*
 * Exposes read-only application settings for the plugin through one shared, synchronized
 * Settings.Default instance. Each property reads its value by key from the ApplicationSettingsBase
 * indexer and casts it to the declared type. When the application config file gives no value, the
 * DefaultSettingValue attribute text is converted instead. List-valued settings are
 * StringCollections whose defaults are XML-serialized string arrays, each entry a pipe-separated
 * text that this class returns raw without splitting. Because every setting is application scoped,
 * none has a setter, and none can be changed or saved at runtime through this class.
 */
using System;
using System.Configuration;

namespace Brarovo.Front.Api.MOPLoyaltyPlugin.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Created once during type initialization and wrapped by Synchronized, so every caller
        /// shares one thread-safe wrapper instead of the bare instance.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// Returns the single shared instance held in the static field; no new Settings object is
        /// ever created per call.
        /// </summary>
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Kept as a string, so callers receive the configured text as written, with no numeric
        /// parsing here.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("64390035")]
        public string store_id {
            get {
                // The indexer key must match the property name exactly; an unknown key makes
                // ApplicationSettingsBase throw SettingsPropertyNotFoundException on access rather
                // than return null.
                return ((string)(this["store_id"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string rem {
            get {
                return ((string)(this["rem"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MOP")]
        public string discount_type {
            get {
                return ((string)(this["discount_type"]));
            }
        }
        
        /// <summary>
        /// The default holds two entries, each a name and a number separated by '|', for example
        /// COUNTER|1.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www." +
            "w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  <" +
            "string>COUNTER|1</string>\r\n  <string>CSO|8</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection order_source_mapping {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["order_source_mapping"]));
            }
        }
        
        /// <summary>
        /// Boolean defaults are stored as the text True or False and converted to bool by the
        /// settings infrastructure before the getter's cast.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool kiosk {
            get {
                return ((bool)(this["kiosk"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("40000100")]
        public string mandatory_modifier_number {
            get {
                return ((string)(this["mandatory_modifier_number"]));
            }
        }
        
        /// <summary>
        /// Defaults to true, unlike kiosk and remove_offer_from_list_on_order_close, which default
        /// to false.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool is_enabled {
            get {
                return ((bool)(this["is_enabled"]));
            }
        }
        
        /// <summary>
        /// This code and from_external_mapping_code below are separate plain strings, one for each
        /// direction, with nothing linking them here.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("VIT_NOMENCLATURE")]
        public string to_external_mapping_code {
            get {
                return ((string)(this["to_external_mapping_code"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("EXT_TO_BRARATRO")]
        public string from_external_mapping_code {
            get {
                return ((string)(this["from_external_mapping_code"]));
            }
        }
        
        /// <summary>
        /// The defaults of this URL and the two below end with '/'. coupons_url and redeem_url
        /// share the same default value but stay separate keys, so either can be overridden alone.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://adapter-api.example/braratro/")]
        public string transactions_url {
            get {
                return ((string)(this["transactions_url"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://adapter-api.example/api/v1/")]
        public string coupons_url {
            get {
                return ((string)(this["coupons_url"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://adapter-api.example/api/v1/")]
        public string redeem_url {
            get {
                return ((string)(this["redeem_url"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool remove_offer_from_list_on_order_close {
            get {
                return ((bool)(this["remove_offer_from_list_on_order_close"]));
            }
        }
        
        /// <summary>
        /// The default holds five entries of three pipe-separated fields each. The last entry has
        /// '*' in its first two fields and 0 in the third. StringCollection keeps config order, so
        /// a first-to-last scan meets the named entries before that all-'*' one.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www." +
            "w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  <" +
            "string>Партнер DFF|MOP|2</string>\r\n  <string>С собой|*|1</string>\r\n  <string>Автор" +
            "аздача|*|1</string>\r\n  <string>В зале|*|0</string>\r\n  <string>*|*|0</string>\r\n</Ar" +
            "rayOfString>")]
        public global::System.Collections.Specialized.StringCollection order_type_mapping {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["order_type_mapping"]));
            }
        }
        
        /// <summary>
        /// The default MOP matches the discount_type default and the middle field of the first
        /// order_type_mapping entry, but all three are independent keys.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MOP")]
        public string order_source_for_mobile_orders {
            get {
                return ((string)(this["order_source_for_mobile_orders"]));
            }
        }
        
        /// <summary>
        /// The default is the single entry *|*|POS, three pipe-separated fields like
        /// order_type_mapping.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www." +
            "w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  " +
            "<string>*|*|POS</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection order_key_mapping {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["order_key_mapping"]));
            }
        }
        
        /// <summary>
        /// Unlike the three-field mappings above, the default entry here has four pipe-separated
        /// fields, all '*' except a final 0.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsd=\"http://www." +
            "w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\r\n  " +
            "<string>*|*|*|0</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection order_pod_mapping {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["order_pod_mapping"]));
            }
        }
        
        /// <summary>
        /// Converted from hh:mm:ss text, so the default 00:01:00 means one minute, not one hour or
        /// one second.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:01:00")]
        public global::System.TimeSpan mapping_load_interval {
            get {
                return ((global::System.TimeSpan)(this["mapping_load_interval"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool useMainCashforDataTransfer {
            get {
                return ((bool)(this["useMainCashforDataTransfer"]));
            }
        }
        
        /// <summary>
        /// A plain count of minutes, default 120 (two hours). Unlike mapping_load_interval it is
        /// not a TimeSpan, so callers convert the units themselves.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("120")]
        public int mapping_refresh_interval_minutes {
            get {
                return ((int)(this["mapping_refresh_interval_minutes"]));
            }
        }
    }
}
