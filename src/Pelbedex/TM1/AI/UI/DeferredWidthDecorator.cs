/*
 * Keeps the child's layout width fixed while the offered width is changing, and catches up 150 ms
 * after it stops. MeasureOverride records each offered width and restarts the timer on every
 * change. The timer's tick adopts the last offered width and invalidates measure. ArrangeOverride
 * always uses the held width, and anything wider is clipped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Pelbedex.TM1.AI.UI
{
	/// <summary>
	/// Measures and arranges its Child at a held width that follows the offered width only
	/// once the offered width has stopped changing, and clips what overflows.
	/// </summary>
	public class DeferredWidthDecorator : Decorator
	{
		// How long the offered width must stay still before the child follows it.
		private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(150);

		private readonly DispatcherTimer timer;

		private double holding = double.NaN;

		private double availableWidth = double.NaN;

		public DeferredWidthDecorator()
		{
			ClipToBounds = true;

			// Background priority: the settle tick runs only after the layout work already queued.
			timer = new DispatcherTimer(DispatcherPriority.Background);
			timer.Interval = Settle;
			timer.Tick += OnSettled;
		}

		/// <summary>
		/// Measures the child at the held width. While the offered width keeps moving, the
		/// settle wait restarts and the held width stays as it was.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			UIElement child = Child;

			if (child == null)
			{
				return new Size();
			}

			availableWidth = constraint.Width;

			// Nothing held yet, or no finite width on either side: hold the offered width as it is.
			if (!IsFinite(holding) || !IsFinite(availableWidth))
			{
				// When nothing finite is held or offered, the held width simply tracks the offered
				// one, for example infinity inside a horizontally scrolling parent, and no wait is
				// started.
				holding = availableWidth;
			}
			else if (!AreClose(availableWidth, holding))
			{
				// Restart the wait after every width change.
				timer.Stop();
				// For example, with 400 held and offers of 350, 320 and 300 each within 150 ms of
				// the last, the child stays measured at 400; 150 ms after the last change the tick
				// holds 300.
				timer.Start();
			}

			child.Measure(new Size(holding, constraint.Height));

			Size desired = child.DesiredSize;

			// Reported no wider than offered.
			return new Size(IsFinite(availableWidth) ? Math.Min(desired.Width, availableWidth) : desired.Width, desired.Height);
		}

		// The child is arranged at the held width; ClipToBounds cuts what overflows.
		protected override Size ArrangeOverride(Size arrangeSize)
		{
			UIElement child = Child;

			if (child != null)
			{
				// Falls back to the arranged width while no finite width is held.
				double width = IsFinite(holding) ? holding : arrangeSize.Width;

				child.Arrange(new Rect(0, 0, width, arrangeSize.Height));
			}

			return arrangeSize;
		}

		private void OnSettled(object sender, EventArgs e)
		{
			// Stopping first makes each tick one-shot; the next width change starts the timer
			// again.
			timer.Stop();

			// The offered width has been still long enough: hold it and measure again.
			if (IsFinite(availableWidth) && !AreClose(availableWidth, holding))
			{
				holding = availableWidth;

				InvalidateMeasure();
			}
		}

		private static bool IsFinite(double value)
		{
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}

		// Within 0.5 DIU counts as the same width, so rounding noise never restarts the wait.
		private static bool AreClose(double a, double b)
		{
			return Math.Abs(a - b) < 0.5;
		}
	}
}
