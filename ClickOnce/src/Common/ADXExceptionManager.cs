/*
 * Builds and shows a modal error dialog instead of a standard message box. ShowDialog lays out a
 * form holding the exception message, an optional system icon from GetIcon and one button per
 * DialogResult from GetResults. It then sizes the form to fit and returns the result of the button
 * the user clicked. The caption is taken from the owner only when the owner implements
 * IApplicationContext.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ObroVik.Projects.Common
{
	/// <summary>
	/// Shows errors to the user.
	/// </summary>
	public static class ADXExceptionManager
	{
		public enum UserErrorDefaultButton
		{
			Default,
		}

		/// <summary>
		/// Shows a modal dialog with the error message, captioned with the module name of the owner.
		/// </summary>
		public static DialogResult ShowDialog(IWin32Window owner, Exception e, MessageBoxButtons buttons,
			MessageBoxIcon icon, UserErrorDefaultButton defaultButton)
		{
			IApplicationContext context = owner as IApplicationContext;
			using (Form form = new Form())
			{
				// An owner that is not an IApplicationContext, null included, gives an empty
				// caption.
				form.Text = context != null ? context.ModuleName : string.Empty;
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.StartPosition = FormStartPosition.CenterScreen;
				form.MinimizeBox = false;
				form.MaximizeBox = false;
				form.ShowInTaskbar = false;

				Label label = new Label();
				label.Text = e.Message;
				// The message is measured with wrapping at 360 pixels and unbounded height, so a
				// long message grows the label downward rather than sideways.
				label.Size = TextRenderer.MeasureText(e.Message, label.Font, new Size(360, 0), TextFormatFlags.WordBreak);
				label.Location = new Point(56, 12);
				FlowLayoutPanel panel = new FlowLayoutPanel();
				panel.FlowDirection = FlowDirection.RightToLeft;
				panel.Dock = DockStyle.Bottom;
				panel.Height = 40;
				form.Controls.AddRange(new Control[] { label, panel });
				Icon image = GetIcon(icon);
				if (image != null)
				{
					PictureBox picture = new PictureBox();
					picture.Image = image.ToBitmap();
					picture.SetBounds(12, 12, 32, 32);
					form.Controls.Add(picture);
				}

				DialogResult[] results = GetResults(buttons);
				// Buttons are added last to first into a right-to-left panel, so they appear left
				// to right in array order. AcceptButton is reassigned on each pass and ends on
				// results[0], for example OK for OKCancel.
				for (int i = results.Length - 1; i >= 0; i--)
				{
					Button button = new Button();
					button.Text = results[i].ToString();
					button.DialogResult = results[i];
					panel.Controls.Add(button);
					form.AcceptButton = button;
				}
				// Width is the larger of the label plus its 56-pixel offset and a 12-pixel margin,
				// or 88 pixels per button plus 12; three buttons need 88*3+12 = 276. Height keeps
				// at least 32 for the icon, plus 24 of padding and the 40-pixel button panel.
				form.ClientSize = new Size(Math.Max(label.Width + 68, 88 * results.Length + 12),
					Math.Max(label.Height, 32) + 24 + panel.Height);
				return form.ShowDialog(owner);
			}
		}

		static Icon GetIcon(MessageBoxIcon icon)
		{
			switch (icon)
			{
				case MessageBoxIcon.Hand: return SystemIcons.Hand;
				case MessageBoxIcon.Question: return SystemIcons.Question;
				case MessageBoxIcon.Exclamation: return SystemIcons.Exclamation;
				case MessageBoxIcon.Asterisk: return SystemIcons.Asterisk;
				// Error, Warning and Information share values with Hand, Exclamation and Asterisk,
				// so they are matched above; None and any other value give no picture.
				default: return null;
			}
		}

		static DialogResult[] GetResults(MessageBoxButtons buttons)
		{
			switch (buttons)
			{
				case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
				case MessageBoxButtons.AbortRetryIgnore: return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
				case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
				case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
				case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
				// OK and any value not listed fall back to a single OK button.
				default: return new DialogResult[] { DialogResult.OK };
			}
		}
	}
}
