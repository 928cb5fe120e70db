/*
 * Header-plus-content control whose look comes from its own default style.
 */
using System.Windows;
using System.Windows.Controls;

namespace This.Controls
{
    public class Labeled : HeaderedContentControl
    {
        static Labeled()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Labeled), new FrameworkPropertyMetadata(typeof(Labeled)));
        }

    }
}
