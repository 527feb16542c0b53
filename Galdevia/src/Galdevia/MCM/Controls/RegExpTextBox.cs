/*
 * A text box that keeps a pass/fail flag by matching its current text against a configurable
 * regular expression. It re-checks whenever the text or the pattern changes, and once when the
 * control's layout is initialized. Each check that has a pattern raises OnErrorStateChanged with
 * the new flag. A separate key filter, active only when AllowedKeys has entries, drops typed
 * characters that are not in that list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Galdevia.MCM.Controls
{
	/// <summary>
	/// Text box control extension with Regexp validation
	/// </summary>
	public class RegExpTextBox : TextBox
	{
		#region Private Fields
		/// <summary>
		/// Container created by InitializeComponent and disposed together with the control.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private const string PROPERTIES_CATEGORY="Validation";
		private const string ERROR_MESSAGE_DESCRIPTION="Error message to be displayed in message box if OK is pressed, but text is still incorrect";
		private const string ERROR_MESSAGE_CAPTION_DESCRIPTION="Caption of message box to be displayed if OK is pressed, but text is still incorrect";
		private const string REGULAR_EXPRESSION_DESCRIPTION="Regular expression to validate text againts it";
		private const string ALLOWED_KEYS_DESCRIPTION="List containing collection of chars allowed to be entered to text,others are ignored. Backspace, Delete are always allowed";
		/// <summary>
		/// Null means no pattern, and Validate then sets the flag to true.
		/// </summary>
		private string regularExpression=null;
		private bool isStateCorrect;
		private string errorMessage=null;
		private string errorMessageCaption=null;
		#endregion

		#region dispose pattern
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}
		#endregion

		#region Component Designer generated code
		private void InitializeComponent()
		{
			components=new System.ComponentModel.Container();
		}
		#endregion

		#region Properties
		[Browsable(true),Category(PROPERTIES_CATEGORY),Description(REGULAR_EXPRESSION_DESCRIPTION)]
		public string RegularExpression
		{
			get
			{
				return this.regularExpression;
			}
			set
			{
				this.regularExpression=value;
				// Re-checks at once so the flag and any listeners reflect the new pattern against
				// the text already present.
				this.Validate();
			}
		}
		/// <summary>
		/// A value set here lasts only until the next Validate run overwrites it.
		/// </summary>
		[Browsable(false)]
		public bool IsStateCorrect
		{
			get
			{
				return this.isStateCorrect;
			}
			set
			{
				this.isStateCorrect=value;
			}
		}
		[Browsable(true),Category(PROPERTIES_CATEGORY),Description(ERROR_MESSAGE_DESCRIPTION)]
		public string ErrorMessage
		{
			get
			{
				return this.errorMessage;
			}
			set
			{
				this.errorMessage=value;
			}
		}

		[Browsable(true),Category(PROPERTIES_CATEGORY),Description(ERROR_MESSAGE_CAPTION_DESCRIPTION)]
		public string ErrorMessageCaption
		{
			get
			{
				return this.errorMessageCaption;
			}
			set
			{
				this.errorMessageCaption=value;
			}
		}

		/// <summary>
		/// List containing collection of chars allowed to be entered to text,others are ignored. Backspace, Delete are always allowed
		/// </summary>
		private List<char> allowedKeys = new List<char>();
		/// <summary>
		/// An empty list turns key filtering off; the setter replaces the list reference itself.
		/// </summary>
		[Browsable(true), Category(PROPERTIES_CATEGORY), Description(ALLOWED_KEYS_DESCRIPTION)]
		public List<char> AllowedKeys
		{
			get
			{
				return this.allowedKeys;
			}
			set
			{
				this.allowedKeys = value;
			}
		}
		#endregion

		#region Events
		public delegate void ErrorStateChangedEventHandler(object sender, ErrorStateChangedEventArgs e);

		[Category(PROPERTIES_CATEGORY), Browsable(true)]
		public event ErrorStateChangedEventHandler OnErrorStateChanged;
		#endregion

		#region constructors
		public RegExpTextBox()
		{
			InitializeComponent();
		}

		public RegExpTextBox(System.ComponentModel.IContainer container)
		{
			// Registers with the designer container so that the container disposes this control.
			container.Add(this);
			InitializeComponent();
		}
		#endregion

		#region validation
		public void Validate()
		{
			// Without a pattern the text counts as correct and no event is raised.
			if(this.regularExpression != null)
			{
				try
				{
					// The pattern is compiled again on every call, and IsMatch succeeds when any
					// substring matches, so a pattern such as [0-9]+ accepts "a1" unless it is
					// anchored with ^ and $.
					Regex reg=new Regex(this.regularExpression);
					this.isStateCorrect=reg.IsMatch(this.Text);
				}
				catch(ArgumentException)
				{
					// An invalid pattern makes the Regex constructor throw ArgumentException, and
					// the text then counts as failing.
					this.isStateCorrect=false;
				}
				// Raised on every check with a pattern, even when the flag did not change.
				if(this.OnErrorStateChanged != null)
					this.OnErrorStateChanged(this,new ErrorStateChangedEventArgs(this.isStateCorrect));
			}
			else
			{
				this.isStateCorrect=true;
			}
		}
		#endregion

		#region implemented Events
		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			this.Validate();
		}
		protected override void InitLayout()
		{
			base.InitLayout();
			// Validates the initial text once the control is laid out.
			this.Validate();
		}
		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			// No filtering happens while the list is empty.
			if (allowedKeys.Count == 0)
			{
				return;
			}
			if (allowedKeys.Contains(e.KeyChar) || e.KeyChar == (char)Keys.Back || e.KeyChar.Equals(Keys.Delete))
			{
				// pass throug :)
			}
			else
			{
				// Marking the key press handled keeps the character out of the text.
				e.Handled = true;
			}
		}
		#endregion
	}
}
