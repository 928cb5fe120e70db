/*
 * Extension helpers: an ordered insert into a list, list changes run through a dispatcher wrapper,
 * the symmetric difference of two lists, short TimeSpan text, and Major.Minor.Build.Revision text
 * for a PackageVersion. The frame variant adds a frame count to ToShortString's output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.ApplicationModel;
using WS = DrameDor.Services;

namespace DrameDor.Utils
{
    public static class Extensions
    {
        public static void InsertSort<T>(this IList<T> collection, T item, Func<T, T, bool> sortFunc)
        {
            // The index counts leading elements for which sortFunc(item, element) is false. With
            // [1, 3, 5], item 4 and (a, b) => a < b, the tests give false, false, true, so 4 goes
            // in at index 2.
            var index = collection.TakeWhile(i => !sortFunc.Invoke(item, i)).Count();
            // No matching element leaves the index at the end, so the item is appended.
            collection.Insert(index, item);
        }

        public static void DispatcherAdd<T>(this IList<T> collection, T item, WS.DispatcherInterface.IDispatcherWrapper dispatcher)
        {
            // The add runs inside the callback given to the wrapper's Invoke, so it happens
            // wherever that wrapper runs its callbacks.
            dispatcher.Invoke(() => collection.Add(item));
        }

        public static void DispatcherRemove<T>(this IList<T> collection, T item, WS.DispatcherInterface.IDispatcherWrapper dispatcher)
        {
            dispatcher.Invoke(() => collection.Remove(item));
        }

        public static void DispatcherAddRange<T>(this IList<T> collection, IList<T> items, WS.DispatcherInterface.IDispatcherWrapper dispatcher)
        {
            // The whole range is added inside one Invoke callback, not one call per item.
            dispatcher.Invoke(() =>
            {
                foreach (var item in items)
                {
                    collection.Add(item);
                }
            });
        }

        public static IEnumerable<T> SymmetricDifference<T>(this IList<T> collection, IList<T> other)
        {
            // Except drops duplicates, so [1, 2, 2, 3] against [2, 4] gives 1, 3, 4, with items
            // found only in the first list coming first.
            return collection.Except(other).Concat(other.Except(collection));
        }

        public static string ToShortString(this TimeSpan t)
        {
            // The largest non-zero part picks the format, and Hours runs 0 to 23, so days are not
            // shown. 65 s gives "1:05", 5 s gives "5s", and anything under a second gives "0".
            if (t.Hours > 0)
            {
                return t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture);
            }
            else if (t.Minutes > 0)
            {
                return t.ToString(@"m\:ss", CultureInfo.InvariantCulture);
            }
            else if (t.Seconds > 0)
            {
                return t.ToString(@"%s", CultureInfo.InvariantCulture) + "s";
            }
            else
            {
                return "0";
            }
        }

        /// <summary>
        /// Minutes are always shown, so 5 s gives "0:05".
        /// </summary>
        public static string ToShortStringWithMinutes(this TimeSpan t) =>
            t.Hours > 0 ?
                t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) :
                t.ToString(@"m\:ss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Display a TimeSpan with ms precision converted to Frames, which it truncates to sec:frame:ms or m:ss:frame.
        /// </summary>
        /// <returns>
        /// A string in one of these formats:
        /// <list type="bullet">
        /// <item><description>h:mm:ss:ff</description></item>
        /// <item><description>m:ss:ff</description></item>
        /// <item><description>s:ff</description></item>
        /// </list>
        /// </returns>
        public static string ToShortStringWithFrames(this TimeSpan t, double framerate = App.PlaybackFramesPerSecond)
        {
            // Frames count from 1. For example, 500 ms at 30 fps gives (int)(0.5 * 30) + 1 = 16,
            // so 1.5 s prints "1s:16".
            return $"{ToShortString(t)}:{(int)(t.Milliseconds / 1000d * framerate) + 1:d2}";
        }

        /// <summary>
        /// Formats a PackageVersion as Major.Minor.Build.Revision.
        /// </summary>
        /// <param name="packageVersion"></param>
        public static string ToUsefulString(this PackageVersion packageVersion) =>
            $"{packageVersion.Major}.{packageVersion.Minor}.{packageVersion.Build}.{packageVersion.Revision}";
    }
}
