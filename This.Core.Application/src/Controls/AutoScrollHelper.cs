/*
 * Scrolls a ScrollViewer automatically while the pointer is inside a band ScrollZoneSize wide
 * along any of its edges. CheckAutoScroll takes a pointer position, turns its depth into the band
 * into a per-millisecond speed for each axis, and starts or stops a DispatcherTimer. Each tick
 * moves the offsets by speed × elapsed ms × SpeedFactor and raises AutoScrolled with the deltas it
 * requested. LeftControl records where the pointer left, and a later tick stops scrolling once the
 * pointer is more than 20 units from that point. A tick that can move neither axis also stops the
 * timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace This.Controls
{
    public class AutoScrollHelper
    {
        /// <summary>
        /// Speed in offset units per millisecond: negative scrolls toward the start, positive
        /// toward the end, and zero means no scrolling. CheckAutoScroll sets it and Stop clears it.
        /// </summary>
        private double VerticalScrollAmount { get; set; }
        private double HorizontalScrollAmount { get; set; }
        /// <summary>
        /// Width of each edge band, in the same units as the positions passed to CheckAutoScroll.
        /// </summary>
        public double ScrollZoneSize { get; set; } = 32.0;
        public double SpeedFactor { get; set; }

        public event EventHandler<AutoScrollEventArgs> AutoScrolled;

        private DispatcherTimer timer;
        private ScrollViewer scrollViewer;
        /// <summary>
        /// Shared by all instances. It goes up only when a timer actually starts and down only when
        /// one actually stops, so repeated Start or Stop calls keep it balanced.
        /// </summary>
        private static int runCount;
        /// <summary>
        /// Environment.TickCount at the start or at the last tick, used to scale movement by the
        /// real time elapsed.
        /// </summary>
        private int lastUpdate;
        /// <summary>
        /// Pointer position recorded by LeftControl. It is null while positions keep arriving
        /// through CheckAutoScroll.
        /// </summary>
        private Point? leftAtPoint;

        public AutoScrollHelper(ScrollViewer scrollViewer)
        {
            SpeedFactor = 1;
            this.scrollViewer = scrollViewer;
            timer = new DispatcherTimer(DispatcherPriority.Input);
            timer.Tick += OnTick;
        }

        public bool IsRunning
        {
            get { return timer.IsEnabled; }
        }

        public bool CanHorizontalScroll
        {
            // These only check that the offset is inside its range; they don't check whether the
            // requested direction still has room, which OnTick does.
            get { return scrollViewer.HorizontalOffset >= 0.0 && scrollViewer.HorizontalOffset <= scrollViewer.ScrollableWidth; }
        }

        public bool CanVerticalScroll
        {
            get { return scrollViewer.VerticalOffset >= 0.0 && scrollViewer.VerticalOffset <= scrollViewer.ScrollableHeight; }
        }

        public void Start()
        {
            // Restarting the clock here makes the first tick's elapsed time count from now, not
            // from an old tick.
            lastUpdate = Environment.TickCount;
            leftAtPoint = null;
            if (!timer.IsEnabled)
            {
                timer.Start();
                runCount++;
            }
        }

        public void LeftControl()
        {
            leftAtPoint = MouseUtilities.GetMousePosition();
        }

        public void Stop()
        {
            if (timer.IsEnabled)
            {
                timer.Stop();
                runCount--;
                HorizontalScrollAmount = 0.0;
                VerticalScrollAmount = 0.0;
                leftAtPoint = null;
            }
        }

        public void CheckAutoScroll(Point position)
        {
            // A fresh position means the pointer is over the control again, so the leave-distance
            // check is turned off.
            leftAtPoint = null;

            if (scrollViewer == null)
                return;

            double scrollSize = ScrollZoneSize;            

            // The right and bottom checks run after the left and top ones, so if the viewer is
            // narrower than two bands, the far edge wins where the bands overlap.
            HorizontalScrollAmount = 0.0;
            VerticalScrollAmount = 0.0;
            if (position.X < scrollSize && CanHorizontalScroll)
                HorizontalScrollAmount = -Interpolate(Math.Abs(position.X - scrollSize));
            if (position.Y < scrollSize && CanVerticalScroll)
                VerticalScrollAmount = -Interpolate(Math.Abs(position.Y - scrollSize));
            if (position.X > scrollViewer.ActualWidth - scrollSize && CanHorizontalScroll)
                HorizontalScrollAmount = Interpolate(Math.Abs(position.X - (scrollViewer.ActualWidth - scrollSize)));
            if (position.Y > scrollViewer.ActualHeight - scrollSize && CanVerticalScroll)
                VerticalScrollAmount = Interpolate(Math.Abs(position.Y - (scrollViewer.ActualHeight - scrollSize)));

            bool shouldScroll = HorizontalScrollAmount != 0.0 || VerticalScrollAmount != 0.0;
           
            // The timer only starts or stops when the need changes; a running timer simply picks
            // up the new speeds on its next tick.
            if (!IsRunning && shouldScroll)
                Start();
            else if (IsRunning && !shouldScroll)
                Stop();
        }

        private double Interpolate(double value)
        {
            // Speed grows by 0.01 per unit of depth and is capped at 2.0, which is reached 200
            // units past the band's inner edge.
            double y = Math.Min(value * 0.01, 2.0);
            return y;
        }

        private void OnTick(object sender, EventArgs e)
        {
            Point position = MouseUtilities.GetMousePosition();
            // Stops once the pointer has moved more than 20 units on either axis from where it
            // left the control.
            if (leftAtPoint.HasValue && (Math.Abs(position.X - leftAtPoint.Value.X) > 20.0 || Math.Abs(position.Y - leftAtPoint.Value.Y) > 20.0))
            {
                Stop();
            }
            else
            {
                // If no tick count has passed, ms is raised to 1 so the tick still moves. Example:
                // speed 0.2, 16 ms and SpeedFactor 1 move the offset by 3.2.
                int ms = Environment.TickCount - lastUpdate;
                double dX = 0;
                double dY = 0;
                bool scrolled = false;
                if (ms == 0)
                    ms = 1;
                // Scrolls only if that direction still has room: positive below ScrollableWidth,
                // negative above 0. The && pairs bind before the ||.
                if (HorizontalScrollAmount > 0 && scrollViewer.HorizontalOffset < scrollViewer.ScrollableWidth || HorizontalScrollAmount < 0.0 && scrollViewer.HorizontalOffset > 0.0)
                {
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + HorizontalScrollAmount * ms * SpeedFactor);
                    // This is the requested change, computed before any clamping the ScrollViewer
                    // applies to the new offset.
                    dX = HorizontalScrollAmount * ms * SpeedFactor;
                    scrolled = true;
                }
                if (VerticalScrollAmount > 0.0 && scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight || VerticalScrollAmount < 0.0 && scrollViewer.VerticalOffset > 0.0)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + VerticalScrollAmount * ms * SpeedFactor);
                    dY = VerticalScrollAmount * ms * SpeedFactor;
                    scrolled = true;
                }
                // Neither axis could move, so both relevant ends are reached; Stop also clears the
                // speeds.
                if (!scrolled)
                {
                    Stop();
                }
                else
                {
                    if (AutoScrolled != null)
                        AutoScrolled(this, new AutoScrollEventArgs(dX, dY));
                }
                // Skipped on the stop path above; there Start resets the clock before the timer
                // runs again.
                lastUpdate = Environment.TickCount;
            }
        }
    }
}
