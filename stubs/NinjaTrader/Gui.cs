// Stand-in for NinjaTrader 8 (the host program), NinjaTrader.Gui: the Control Center and workspace types.
// Compiled against WPF, not run.
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace NinjaTrader.Gui
{
	public class ControlCenter : Window
	{
		public object FindFirst(string name) => FindName(name);
	}

	public class WorkspaceOptions
	{
	}

	public interface IWorkspacePersistence
	{
		void Restore(XDocument document, XElement element);
		void Save(XDocument document, XElement element);
		WorkspaceOptions WorkspaceOptions { get; set; }
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class NTMenuItem : MenuItem
	{
	}
}
