using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Reactive.Linq;

namespace WinPanel.Views
{
	public class CenterOwnerWindow: Window
	{
		private bool _opened = false;
		private int _positionChangedCount = 0;

		public CenterOwnerWindow()
		{
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// Work around windows opening erratically, causing visible "scooting" from 0,0 to the center of the owner.
			// PositionChanged is raised repeatedly before the window settles, so the window is re-centered
			// on the first few of these events after it has opened.
			this.Opened += (object sender, EventArgs e) =>
			{
				_opened = true;
				Center();
			};
			PositionChanged += (object sender, PixelPointEventArgs e) => Center();
			this.GetObservable(WindowStateProperty).Subscribe(WindowStateChanged);
		}

		private void Center()
		{
			if (Owner is not Window owner) return;
			if (!_opened) return;
			// At most five re-centerings, the one from Opened included; later moves are left
			// alone.
			if (++_positionChangedCount > 5) return;
			// E.g. owner at (100,100) sized 800x600 with a 400x200 window gives (300,300).
			double x = owner.Position.X + (owner.Width - this.Width) / 2;
			double y = owner.Position.Y + (owner.Height - this.Height) / 2;
			Position = new PixelPoint((int)x, (int)y);
		}

		/// <summary>
		/// Focus is requested each time the control joins the visual tree.
		/// </summary>
		protected static void SetDefaultControl(Control defaultControl)
			=> defaultControl.AttachedToVisualTree += (s, e) => defaultControl.Focus();

		private void WindowStateChanged(WindowState state)
		{
			// Minimizing this window also minimizes its owner; restoring does not restore it.
			if (Owner is Window owner && state == WindowState.Minimized)
			{
				owner.WindowState = WindowState.Minimized;
			}
		}
	}
}
