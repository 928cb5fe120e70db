/*
 * Declares the contract for a view that accepts dropped files: the files arrive together as one
 * string array in a single call.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Media.Animation;
using This.Events;
using Point = System.Windows.Point;
using System.Collections.Concurrent;
using DrameDor.Controls.Behaviours;
using System.Runtime.CompilerServices;

namespace DrameDor.Controls.Behaviours
{
    public interface IFileDropTarget
    {
        /// <summary>
        /// Gets every dropped file in one call, not one call per file.
        /// </summary>
        void OnFilesDropped(string[] files);
    }
}
