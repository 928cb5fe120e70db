/*
 * Carries the horizontal and vertical offset changes applied in one auto-scroll tick, so handlers
 * can shift related content by the same amounts.
 */
using System;

namespace This.Controls
{
    public class  AutoScrollEventArgs : EventArgs
    {
        public double VerticalScrollAmount { get; private set; }
        public double HorizontalScrollAmount { get; private set; }

        public AutoScrollEventArgs(double horizontalAmount, double verticalAmount)
        {
            HorizontalScrollAmount = horizontalAmount;
            VerticalScrollAmount = verticalAmount;
        }
    }
}
