namespace HIUpdater.Properties {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("HIUpdater.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        internal static System.Drawing.Bitmap MG_ProductBranding_HILINK {
            get {
                object obj = ResourceManager.GetObject("MG_ProductBranding_HILINK", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap MG_ProductBranding_HISMART {
            get {
                object obj = ResourceManager.GetObject("MG_ProductBranding_HISMART", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap MG_ProductBranding_HISENS {
            get {
                object obj = ResourceManager.GetObject("MG_ProductBranding_HISENS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap MG_ProductBranding_HILINK_LIGHT {
            get {
                object obj = ResourceManager.GetObject("MG_ProductBranding_HILINK_LIGHT", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap MG_ProductBranding_GYKOPRO {
            get {
                object obj = ResourceManager.GetObject("MG_ProductBranding_GYKOPRO", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Valvorix_Colour_CMYK {
            get {
                object obj = ResourceManager.GetObject("Valvorix_Colour_CMYK", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
