using System.Drawing;
using System.Windows.Forms;

namespace PelsaRo.Desktop
{
	internal static class UiHelpers
	{
		/// <summary>
		/// Shows a modal message box as a child window of a hidden top-most form.
		/// This bypasses Windows' foreground restrictions when called from background processes.
		/// </summary>
		public static DialogResult ShowForegroundMessage(
			IWin32Window owner,
			string message,
			string title,
			MessageBoxButtons buttons = MessageBoxButtons.OK,
			MessageBoxIcon icon = MessageBoxIcon.None,
			bool ensureOwnerVisible = true,
			bool makeMessageBoxTopMost = true)
		{
			return ShowForegroundMessageInternal(owner, message, title, buttons, icon, ensureOwnerVisible, makeMessageBoxTopMost);
		}

		/// <summary>
		/// Shows a modal message box without an owner (uses a hidden top-most holder form).
		/// useEmbeddedDialog asks for that holder even when makeMessageBoxTopMost is false.
		/// suppressSoftwareNotice is accepted for its callers; these boxes carry no software
		/// notice, so there is nothing to leave out.
		/// </summary>
		public static DialogResult ShowForegroundMessage(
			string message,
			string title,
			MessageBoxButtons buttons = MessageBoxButtons.OK,
			MessageBoxIcon icon = MessageBoxIcon.None,
			bool makeMessageBoxTopMost = true,
			bool suppressSoftwareNotice = false,
			bool useEmbeddedDialog = false)
		{
			return ShowForegroundMessageInternal(null, message, title, buttons, icon, false, makeMessageBoxTopMost || useEmbeddedDialog);
		}

		/// <summary>
		/// setTag leaves the message in the owner's Tag, so a form hidden after the warning keeps
		/// why.
		/// </summary>
		public static void ShowForegroundWarning(
			IWin32Window owner,
			string message,
			string title,
			bool ensureOwnerVisible = true,
			bool topMost = true,
			bool setTag = false)
		{
			if (setTag && owner is Control ownerControl && !ownerControl.IsDisposed)
				ownerControl.Tag = message;
			ShowForegroundMessageInternal(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning, ensureOwnerVisible, topMost);
		}

		private static DialogResult ShowForegroundMessageInternal(
			IWin32Window? owner,
			string message,
			string title,
			MessageBoxButtons buttons,
			MessageBoxIcon icon,
			bool ensureOwnerVisible,
			bool makeMessageBoxTopMost)
		{
			// A disposed owner cannot marshal calls, so the box is shown with no owner.
			if (owner is Control ownerControl)
			{
				if (ownerControl.IsDisposed)
				{
					owner = null;
				}
				else
				{
					DialogResult result = DialogResult.None;
					// Invoke runs the box synchronously on the owner's UI thread, so result is set
					// before it is returned.
					ownerControl.InvokeIfRequired(() =>
					{
						result = ShowForegroundMessageCore(owner, message, title, buttons, icon, ensureOwnerVisible, makeMessageBoxTopMost);
					});

					return result;
				}
			}

			return ShowForegroundMessageCore(owner, message, title, buttons, icon, ensureOwnerVisible, makeMessageBoxTopMost);
		}

		private static DialogResult ShowForegroundMessageCore(
			IWin32Window? owner,
			string message,
			string title,
			MessageBoxButtons buttons,
			MessageBoxIcon icon,
			bool ensureOwnerVisible,
			bool makeMessageBoxTopMost)
		{
			// Only an undisposed Form owner is affected; a minimized or hidden one is restored,
			// shown and activated first.
			if (ensureOwnerVisible && owner is Form ownerForm && !ownerForm.IsDisposed)
			{
				if (ownerForm.WindowState == FormWindowState.Minimized)
					ownerForm.WindowState = FormWindowState.Normal;

				if (!ownerForm.Visible)
					ownerForm.Show();

				ownerForm.Activate();
			}

			// The hidden holder, not the caller's owner, then owns the box, and the box stays
			// above other windows through it.
			if (makeMessageBoxTopMost)
			{
				using (Form topMostOwner = new Form())
				{
					// One pixel, borderless, off-screen and hidden on Load, so only the message
					// box is ever seen.
					topMostOwner.StartPosition = FormStartPosition.Manual;
					topMostOwner.Size = new Size(1, 1);
					topMostOwner.Location = new Point(-2000, -2000);
					topMostOwner.ShowInTaskbar = false;
					topMostOwner.FormBorderStyle = FormBorderStyle.None;
					topMostOwner.TopMost = true;
					topMostOwner.Load += (_, __) => topMostOwner.Visible = false;

					topMostOwner.Show();
					topMostOwner.Activate();

					// The using block disposes the holder only after the modal box closes.
					return MessageBox.Show(topMostOwner, message, title, buttons, icon);
				}
			}

			return MessageBox.Show(owner, message, title, buttons, icon);
		}
	}
}
