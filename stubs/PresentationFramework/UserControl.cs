// Stand-in for WPF's PresentationFramework, for the net10.0 tests and example only: the net48
// libraries compile against the real one, but WPF does not run here. It lets .NET load the
// options types, whose CreatePrefsEditor returns a WPF control, so they can be serialized.
namespace System.Windows.Controls
{
	public class UserControl
	{
	}
}
