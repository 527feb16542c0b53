using System.Windows.Forms;

namespace Galdevia.MCM.Console
{
	/// <summary>
	/// The application context that the console runs without arguments; its main form is a MainForm.
	/// </summary>
	public class AppContext : ApplicationContext
	{
		public AppContext()
			: base(new MainForm())
		{
		}
	}
}
