#pragma warning disable 1591

// *** This file is auto-generated. Do not edit directly. Any changes
// *** will be overwritten when the app is rebuilt.
// ************************************************************************

namespace DrabeFen.Droid {
    
    
    /// <summary>
    ///  This class has been automatically generated based on the contents of
    ///  your project. If you make any local changes, they will be lost.
    ///  
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
    public partial class Resource {
        static Resource() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
