#pragma warning disable 1591

namespace edax_analyzer_Show {
    
    
    public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
    }
}
#pragma warning restore 1591
