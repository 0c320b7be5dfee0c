namespace dorrador.Sys.Print.PdfDocument.My_Project
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resource
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("dorrador.Sys.Print.PdfDocument.My_Project.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string factur_x_extension_v1
        {
            get
            {
                return ResourceManager.GetString("factur_x_extension_v1", resourceCulture);
            }
        }

        internal static string xrechnung_extension_v1p2
        {
            get
            {
                return ResourceManager.GetString("xrechnung_extension_v1p2", resourceCulture);
            }
        }

        internal static string ZUGFeRD_extension
        {
            get
            {
                return ResourceManager.GetString("ZUGFeRD_extension", resourceCulture);
            }
        }

        internal static string ZUGFeRD_extension_v2
        {
            get
            {
                return ResourceManager.GetString("ZUGFeRD_extension_v2", resourceCulture);
            }
        }
    }
}
