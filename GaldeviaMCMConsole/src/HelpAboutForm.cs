/*
 * Builds the About dialog entirely in code: a label with the product name and the version of the
 * assembly this code runs in, and an OK button.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Galdevia.MCM.Console
{
	/// <summary>
	/// Help > About MCM: the product's name and version
	/// </summary>
	public class HelpAboutForm : Form
	{
		public HelpAboutForm()
		{
			Label labelProduct = new Label();
			labelProduct.Text = "Multimedia Convergence Manager\r\n\r\nVersion " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
			labelProduct.Location = new Point(16, 16);
			labelProduct.Size = new Size(280, 64);

			Button buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.DialogResult = DialogResult.OK;
			buttonOK.Location = new Point(221, 88);

			this.Controls.Add(labelProduct);
			this.Controls.Add(buttonOK);
			// As AcceptButton with DialogResult.OK, the button closes a modal ShowDialog with OK,
			// whether the user presses Enter or clicks it.
			this.AcceptButton = buttonOK;
			this.ClientSize = new Size(312, 124);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "About MCM";
		}
	}
}
