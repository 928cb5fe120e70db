using System.Windows;
using System.Windows.Controls;

namespace DrameDor.Controls;

/// 
/// Represents a custom control that can be used as a tooltip with directional pointing support.
/// 
/// 
/// The ToolTipBasic control offers a visually appealing directional tooltip
/// that is placed above, below, left, or right of its target. The specific pointing direction can be
/// controlled through the  property.
/// 

public class ToolTipBasic : ContentControl
{
    /// 
    /// Identifies the  dependency property.
    /// This property sets the direction in which the tooltip's pointer will point relative to its target.
    /// 
    /// 
    /// You can bind this property to a view model to dynamically change the tooltip's direction.
    /// 
    public static readonly DependencyProperty DirectionProperty =
        DependencyProperty.Register("Direction",
                                    typeof(ToolTipDirection),
                                    typeof(ToolTipBasic),
                                    new PropertyMetadata(ToolTipDirection.Up));

    /// 
    /// Identifies the  dependency property.
    /// This property holds the text content of the tooltip.
    /// 
    public static readonly DependencyProperty ToolTipTextProperty =
        DependencyProperty.Register("ToolTipText",
                                    typeof(string),
                                    typeof(ToolTipBasic),
                                    new PropertyMetadata(string.Empty));

    ///
    /// Static constructor for ToolTipBasic.
    /// 
    /// Ensures the custom control uses the expected style.
    static ToolTipBasic() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ToolTipBasic), new FrameworkPropertyMetadata(typeof(ToolTipBasic)));

    /// 
    /// Gets or sets the pointing direction of the tooltip.
    /// Used to indicate where the tooltip's pointer should be pointing.
    /// 
    /// The tooltip direction. Default value is Up.
    public ToolTipDirection Direction
    {
        get { return (ToolTipDirection)GetValue(DirectionProperty); }
        set { SetValue(DirectionProperty, value); }
    }

    /// 
    /// Gets or sets the text content of the tooltip.
    /// 
    /// The content of the tooltip.
    public string ToolTipText
    {
        get { return (string)GetValue(ToolTipTextProperty); }
        set { SetValue(ToolTipTextProperty, value); }
    }

    public ToolTipBasic()
    {
    }
}
