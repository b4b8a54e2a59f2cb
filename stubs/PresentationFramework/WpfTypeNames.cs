// Stand-in for WPF's PresentationFramework, for programs that run where WPF is missing (the example and the tests).
// It only names the WPF types that plug-in method signatures use, so that the plug-in types declaring those methods
// load; nothing here works as WPF does, and no WPF code runs here.
namespace System.Windows
{
    public class Window
    {
    }
}

namespace System.Windows.Controls
{
    public class Page
    {
    }
}
