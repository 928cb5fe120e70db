using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrameDor.Converters;

namespace DrameDor.Controls;

/// 
/// Represents a button control with enhanced functionality for handling state transitions.
/// 
/// 
/// This button listens to specific property change events on its data context and automatically updates
/// its visibility based on a provided transition state. This makes it useful for scenarios where a button
/// should appear only during a specific state transition.
/// 
/// Usage:
/// 
///  - Set the  property to define the state transition this button should represent.
///  - Optionally, adjust bindings using the  method.
/// 
/// 
/// 
///     <StateTransitionButton StateTransition="@yourStateTransition">
///         Click me!
///     <StateTransitionButton>
/// 
/// 
/// Example of a view model property expected by this button:
/// 
/// 
///     public string YourStateTransition
///     {
///         get;
///         set;
///     }
/// 
/// 
public class StateTransitionButton : Button
{
    /// 
    /// Identifies the  dependency property.
    /// Represents the state transition that this button is associated with.
    /// 

    public static readonly DependencyProperty StateTransitionProperty =
        DependencyProperty.Register("StateTransition", typeof(string), typeof(StateTransitionButton), new PropertyMetadata(null, OnTransitionChanged));

    ///
    /// Gets or sets the state transition for this button.
    /// 
    public string StateTransition
    {
        get { return (string)GetValue(StateTransitionProperty); }
        set { SetValue(StateTransitionProperty, value); }
    }

    ///
    /// Event handler for the  dependency property changed event.
    /// Sets the button's bindings when the transition value changes.
    /// 
    private static void OnTransitionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is StateTransitionButton s && e.NewValue is string t)
        {
            s.SetBindings(t);
        }
    }

    ///
    /// Sets up bindings based on the specified transition key.
    /// 
    /// The key representing the state transition.
    public void SetBindings(string key)
    {
        // CommandParameter is set both before and after the Command binding, so the key holds
        // whatever value the binding leaves.
        CommandParameter = key;
        // Bindings use the current DataContext as an explicit Source, so they must be rebuilt when
        // the DataContext changes, as the constructor arranges.
        Binding bindCommand = new("ButtonClicked") { Source = DataContext };
        SetBinding(CommandProperty, bindCommand);
        CommandParameter = key;

        // Visibility, tooltip and enabled state all come from CurrentState, each converted with
        // this button's key.
        Binding bindVisibility = new("CurrentState")
        {
            Source = DataContext,
            Converter = new UIStateToVisibilityConverter(),
            ConverterParameter = key,
        };
        SetBinding(VisibilityProperty, bindVisibility);

        Binding bindTooltip = new("CurrentState")
        {
            Source = DataContext,
            Converter = new UIStateToTooltipConverter(),
            ConverterParameter = key,
        };
        SetBinding(ToolTipProperty, bindTooltip);

        Binding bindIsEnabled = new("CurrentState")
        {
            Source = DataContext,
            Converter = new UIStateEnabledConverter(),
            ConverterParameter = key,
        };
        SetBinding(IsEnabledProperty, bindIsEnabled);
    }

    /// <summary>
    /// Each DataContext change rebuilds every binding, even when StateTransition is still null.
    /// </summary>
    public StateTransitionButton() => DataContextChanged += OnDataContextChanged;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => SetBindings(StateTransition);

}
