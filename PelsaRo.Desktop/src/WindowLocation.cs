/*
 * Extension methods on Form that restore a position saved under a label in Settings.Current,
 * center the form when that spot is off-screen, and save the position back.
 */
using PelsaRo.Utilities;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelsaRo.Desktop
{
	public static class WindowLocation
	{
		public static bool VisibleOnScreen(this Form form)
		{
			// The form must lie wholly within one screen, so a form straddling two monitors counts
			// as not visible.
			return Screen.AllScreens.Any(el => el.Bounds.Contains(form.Bounds));
		}

		public static void PositionOnScreen(this Form form, string settingsLabel)
		{
			form.Location = Settings.Current.Position(settingsLabel).Point;

			if (!form.VisibleOnScreen())
			{
				Log.Write(Microsoft.Extensions.Logging.LogLevel.Warning, string.Format("{0} screen not visible on screen - moving to center of current display", settingsLabel));
				form.CenterOnScreen();
				// The corrected point is stored in memory only; SaveLocation is what persists it.
				Settings.Current.Position(settingsLabel).Point = form.Location;
			}
		}

		public static void CenterOnScreen(this Form form)
		{
			Rectangle screen = Screen.FromControl(form).WorkingArea;
			// Max keeps the top-left corner inside the working area. For example, a 2000-wide form
			// on a 1920-wide area at x 0 gives (1920-2000)/2 = -40, and Max makes it 0.
			form.Location = new Point()
			{
				X = Math.Max(screen.X, screen.X + (screen.Width - form.Width) / 2),
				Y = Math.Max(screen.Y, screen.Y + (screen.Height - form.Height) / 2)
			};
		}

		public static void SaveLocation(this Form form, string settingLabel)
		{
			Settings.Current.Position(settingLabel).Point = form.Location;
			Settings.Current.Save();
		}

	}
}
