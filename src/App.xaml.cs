using System.Windows;

namespace PCPreview
{
	public partial class App : Application
	{
	}
}
