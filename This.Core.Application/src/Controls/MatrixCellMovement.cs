using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace This.Controls
{
    /// <summary>
    ///     Holds movements specifications of a 'MatrixCell'.
    /// </summary>
    internal class MatrixCellMovement
    {
        /// <summary>
        /// Animates one cell toward an offset and then commits its grid position. The full move
        /// takes 250 ms; a preview goes 10% of the way in 125 ms. All use a quadratic ease-out.
        /// </summary>
        private readonly TimeSpan duration;
        private readonly TimeSpan previewDuration;
        private readonly double previewFactor;
        private readonly IEasingFunction easingFunction;

        /// <summary>
        ///     The cell to be moved.
        /// </summary>
        private readonly MatrixCell cell;

        /// <summary>
        ///     Final movement resulting in 'TargetLocation'.
        /// </summary>
        private readonly MatrixCellLocation targetLocation;

        /// <summary>
        ///     Final movement as point to use it in translation animation.
        /// </summary>
        private readonly Point targetPoint;

        /// <summary>
        ///     Callback executed when movement finished completely.
        /// </summary>
        private readonly Action<MatrixCell> completedCallback;

        /// <summary>
        ///     DI.
        /// </summary>
        /// <param name="cell">Cell to be moved.</param>
        /// <param name="targetLocation">Target location of cell after movement.</param>
        /// <param name="targetPoint">Target location as point to be inserted into translation animation.</param>
        /// <param name="completedCallback">Callback executed when movement finished completely.</param>
        public MatrixCellMovement(MatrixCell cell, MatrixCellLocation targetLocation, Point targetPoint, Action<MatrixCell> completedCallback = null)
        {
            duration = TimeSpan.FromMilliseconds(250.0);
            previewDuration = TimeSpan.FromMilliseconds(125.0);
            previewFactor = 0.1;
            var easing = new QuadraticEase();
            easing.EasingMode = EasingMode.EaseOut;
            easingFunction = easing;

            this.cell = cell;
            this.targetLocation = targetLocation;
            this.targetPoint = targetPoint;
            this.completedCallback = completedCallback;
        }

        /// <summary>
        ///     The cell to be moved.
        /// </summary>
        public MatrixCell Cell
        {
            get { return cell; }
        }

        /// <summary>
        ///     Final movement resulting in 'TargetLocation'.
        /// </summary>
        public MatrixCellLocation TargetLocation
        {
            get { return targetLocation; }
        }

        /// <summary>
        ///     Executes translation animation.
        /// </summary>
        public void Execute()
        {
            // FillBehavior.Stop removes the animated value when it ends, so the completion
            // handlers set the local values to hold the final position.
            var xAnimation = new DoubleAnimation(targetPoint.X, duration, FillBehavior.Stop);
            xAnimation.EasingFunction = easingFunction;
            var yAnimation = new DoubleAnimation(targetPoint.Y, duration, FillBehavior.Stop);
            // Only the Y animation reports completion. It has the same duration as X, so both are
            // done by then.
            yAnimation.Completed += OnAnimationCompleted;
            yAnimation.EasingFunction = easingFunction;
            cell.Translation.BeginAnimation(TranslateTransform.XProperty, xAnimation);
            cell.Translation.BeginAnimation(TranslateTransform.YProperty, yAnimation);
        }

        /// <summary>
        ///     Executes translation preview animation.
        /// </summary>
        public void StartPreview()
        {
            // A preview moves to one tenth of the target, so a target of (120, 0) gives (12, 0).
            var xAnimation = new DoubleAnimation(targetPoint.X * previewFactor, previewDuration, FillBehavior.Stop);
            xAnimation.EasingFunction = easingFunction;
            var yAnimation = new DoubleAnimation(targetPoint.Y * previewFactor, previewDuration, FillBehavior.Stop);
            yAnimation.Completed += OnStartPreviewCompleted;
            yAnimation.EasingFunction = easingFunction;
            cell.Translation.BeginAnimation(TranslateTransform.XProperty, xAnimation);
            cell.Translation.BeginAnimation(TranslateTransform.YProperty, yAnimation);
        }

        public void StopPreview()
        {
            var xAnimation = new DoubleAnimation(0.0, previewDuration, FillBehavior.Stop);
            xAnimation.EasingFunction = easingFunction;
            var yAnimation = new DoubleAnimation(0.0, previewDuration, FillBehavior.Stop);
            yAnimation.Completed += OnStopPreviewCompleted;
            yAnimation.EasingFunction = easingFunction;
            cell.Translation.BeginAnimation(TranslateTransform.XProperty, xAnimation);
            cell.Translation.BeginAnimation(TranslateTransform.YProperty, yAnimation);
        }

        private void OnStopPreviewCompleted(object sender, EventArgs e)
        {
            cell.Translation.X = 0.0;
            cell.Translation.Y = 0.0;
        }

        private void OnStartPreviewCompleted(object sender, EventArgs e)
        {
            cell.Translation.X = targetPoint.X * previewFactor;
            cell.Translation.Y = targetPoint.Y * previewFactor;
        }

        /// <summary>
        ///     Updates the cell's grid position and resets the cell to its default position.
        ///     By executing the callback the changed state of e. g. the cell's grid position is advertised.
        /// </summary>
        /// <param name="sender">Parameter is not used.</param>
        /// <param name="e">Parameter is not used.</param>
        private void OnAnimationCompleted(object sender, EventArgs e)
        {
            // The grid cell is moved first and the offset cleared next, so the cell looks still
            // once layout runs. The callback comes last, when the new state is in place.
            cell.Column = targetLocation.Column;
            cell.Row = targetLocation.Row;
            cell.Translation.X = 0.0;
            cell.Translation.Y = 0.0;
            completedCallback?.Invoke(cell);
        }

    }
}
