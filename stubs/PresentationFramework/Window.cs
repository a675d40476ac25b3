// Stand-in for WPF's PresentationFramework on Mono, which has no WPF. Mono lays a class out only when it can load the
// type of each of its fields, so a class that keeps a WPF window in a field (part 008's payment processor, and the
// cached routed event handler of its lambdas: see ../PresentationCore) cannot even be created there. These assemblies
// hold just those types, with no members: nothing here shows a window, and code that opens one still cannot run under
// Mono (it is followed through the code). FrontHost and the tests copy them beside them; nothing compiles against them.
namespace System.Windows
{
    public class Window
    {
    }
}
