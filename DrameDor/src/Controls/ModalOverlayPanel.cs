using System;
using System.Windows;
using System.Windows.Input;

namespace DrameDor.Controls
{
    ///
    /// Overlay Modal dialog content control, that centers its content and darkens outer content.
    /// 
    public class ModalOverlayPanel : System.Windows.Controls.ContentControl
    {
        /// <summary>
        /// Held so the ActualWidth change handler added on Loaded stays tied to this
        /// instance; the handler is removed on Unloaded.
        /// </summary>
        private readonly System.ComponentModel.DependencyPropertyDescriptor actualWidthPropertyDescriptor;

        /// <summary>
        /// Same as the width descriptor, but for ActualHeight; both route to OuterSizeChanged.
        /// </summary>
        private readonly System.ComponentModel.DependencyPropertyDescriptor actualheightPropertyDescriptor;

        ///
        /// Gets or sets the title.
        /// 
        /// The title.
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        ///
        /// Identifies the  dependency property that shows dialog's title.
        /// 
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(ModalOverlayPanel), new PropertyMetadata(""));

        ///
        /// Shows, if the dialog can be Closed.
        /// 
        public bool CanClose { get => (bool)GetValue(CanCloseProperty); set => SetValue(CanCloseProperty, value); }

        ///
        /// Identifies the  dependency property that shows, if the dialog can be Closed.
        /// 
        public static readonly DependencyProperty CanCloseProperty =
            DependencyProperty.Register("CanClose", typeof(bool), typeof(ModalOverlayPanel), new PropertyMetadata(true));

        ///
        /// Gets or sets the dialog width percent.
        /// 
        /// The  dialog width percent.
        public double? WidthPercent
        {
            get { return (double?)GetValue(WidthPercentProperty); }
            set { SetValue(WidthPercentProperty, value); }
        }

        ///
        /// Identifies the  dependency property that shows width percentage of the dialog.
        /// 
        public static readonly DependencyProperty WidthPercentProperty =
            DependencyProperty.Register("WidthPercent", typeof(double?), typeof(ModalOverlayPanel), new PropertyMetadata(null));

        ///
        /// Gets or sets the dialog height percent.
        /// 
        /// The dialog height percent.
        public double? HeightPercent
        {
            get { return (double?)GetValue(HeightPercentProperty); }
            set { SetValue(HeightPercentProperty, value); }
        }

        ///
        /// Identifies the  dependency property that shows height percentage dialog.
        /// 
        public static readonly DependencyProperty HeightPercentProperty =
            DependencyProperty.Register("HeightPercent", typeof(double?), typeof(ModalOverlayPanel), new PropertyMetadata(null));


        ///
        /// Gets or sets the close command.
        /// 
        /// The close command.
        public ICommand CloseCommand
        {
            get => (ICommand)GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }

        ///
        /// Identifies the  dependency property that shows close command.
        /// 
        public static readonly DependencyProperty CloseCommandProperty =
            DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(ModalOverlayPanel), new PropertyMetadata(null, OnCloseCommandChanged));

        /// <summary>
        /// Moves the CanExecuteChanged subscription from the old command to the new one, so a
        /// replaced command no longer drives CloseButtonVisibility.
        /// </summary>
        private static void OnCloseCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ModalOverlayPanel o)
            {
                // Detaching first keeps a discarded command from toggling the close button of this
                // panel.
                if (e.OldValue is ICommand oc) oc.CanExecuteChanged -= o.CanCloseChanged;
                if (e.NewValue is ICommand nc) nc.CanExecuteChanged += o.CanCloseChanged;
            }
        }

        ///
        /// Gets or sets the close command parameter.
        /// 
        /// The close command parameter.
        public object CloseCommandParameter
        {
            get => GetValue(CloseCommandParameterProperty);
            set => SetValue(CloseCommandParameterProperty, value);
        }

        ///
        /// Identifies the  dependency property that shows parameter to be forwarded to close command.
        /// 
        public static readonly DependencyProperty CloseCommandParameterProperty =
            DependencyProperty.Register("CloseCommandParameter", typeof(object), typeof(ModalOverlayPanel), new PropertyMetadata(null));

        ///
        /// Gets or sets the width of the content.
        /// 
        /// The width of the content.
        public double InnerWidth
        {
            get { return (double)GetValue(InnerWidthProperty); }
            // Protected setter: callers outside the class and its subclasses cannot set InnerWidth
            // directly; it is derived from WidthPercent.
            protected set { SetValue(InnerWidthProperty, value); }
        }

        ///
        /// Identifies the  dependency property that shows actual width of the content.
        /// 
        public static readonly DependencyProperty InnerWidthProperty =
            DependencyProperty.Register("InnerWidth", typeof(double), typeof(ModalOverlayPanel), new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.None));

        ///
        /// Gets or sets the height of the content.
        /// 
        /// The height of the content.
        public double InnerHeight
        {
            get { return (double)GetValue(InnerHeightProperty); }
            // Unlike InnerWidth this setter is public, so an outside value holds only until the
            // next ActualHeight or ActualWidth change recomputes it.
            set { SetValue(InnerHeightProperty, value); }
        }

        ///
        /// Identifies the  dependency property that shows the actual height of the content.
        /// 
        public static readonly DependencyProperty InnerHeightProperty =
            DependencyProperty.Register("InnerHeight", typeof(double), typeof(ModalOverlayPanel), new FrameworkPropertyMetadata((double)0, FrameworkPropertyMetadataOptions.None));

        static ModalOverlayPanel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ModalOverlayPanel), new FrameworkPropertyMetadata(typeof(ModalOverlayPanel)));
        }

        ///
        /// Initializes a new instance of the  class.
        /// 
        public ModalOverlayPanel()
        {
            // Descriptors are used instead of SizeChanged so the inner size follows every
            // ActualWidth or ActualHeight change while loaded; it is also recomputed on Loaded.
            actualWidthPropertyDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ActualWidthProperty, typeof(ModalOverlayPanel));
            actualheightPropertyDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ActualHeightProperty, typeof(ModalOverlayPanel));
            Loaded += (s, e) =>
            {
                actualWidthPropertyDescriptor.RemoveValueChanged(this, OuterSizeChanged);
                actualheightPropertyDescriptor.RemoveValueChanged(this, OuterSizeChanged);
                actualWidthPropertyDescriptor.AddValueChanged(this, OuterSizeChanged);
                actualheightPropertyDescriptor.AddValueChanged(this, OuterSizeChanged);
                UpdateInnerSize();
            };
            Unloaded += (s, e) =>
            {
                actualWidthPropertyDescriptor.RemoveValueChanged(this, OuterSizeChanged);
                actualheightPropertyDescriptor.RemoveValueChanged(this, OuterSizeChanged);
            };
        }

        ///
        /// Gets the close button visibility.
        /// 
        /// The close button visibility.
        public Visibility CloseButtonVisibility
        {
            get { return (Visibility)GetValue(CloseButtonVisibilityProperty); }
            protected set { SetValue(closeButtonVisibilityPropPropertyKey, value); }
        }

        private static readonly DependencyPropertyKey closeButtonVisibilityPropPropertyKey =
            DependencyProperty.RegisterReadOnly("CloseButtonVisibility", typeof(Visibility), typeof(ModalOverlayPanel),
            new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.None)
        );

        ///
        /// Identifies the  dependency property that shows close button visibility.
        /// 
        public static readonly DependencyProperty CloseButtonVisibilityProperty =
            closeButtonVisibilityPropPropertyKey.DependencyProperty;

        /// <summary>
        /// Runs the command only when CanExecute allows it; with a null CloseCommand nothing
        /// happens.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            if (sender is ModalOverlayPanel o)
            {
                if (o.CloseCommand != null && o.CloseCommand.CanExecute(o.CloseCommandParameter)) o.CloseCommand.Execute(o.CloseCommandParameter);
            }
        }

        private void OuterSizeChanged(object sender, EventArgs e)
        {
            if (sender is ModalOverlayPanel o)
            {
                o.UpdateInnerSize();
            }
        }

        /// <summary>
        /// Example: ActualWidth 1200 with WidthPercent 50 gives InnerWidth 600. A null percent
        /// leaves the last computed value in place, and a change to the percent alone takes effect
        /// only on the next size change.
        /// </summary>
        private void UpdateInnerSize()
        {
            if (WidthPercent.HasValue)
            {
                InnerWidth = this.ActualWidth * (WidthPercent.Value / 100.0);
            }
            if (HeightPercent.HasValue)
            {
                InnerHeight = this.ActualHeight * (HeightPercent.Value / 100.0);
            }
        }

        /// <summary>
        /// Recomputes only when the command raises CanExecuteChanged, so CloseButtonVisibility
        /// keeps its default Visible until then.
        /// </summary>
        private void CanCloseChanged(object sender, EventArgs e)
        {
            // Uses the current CloseCommandParameter, so the result can differ from what was used
            // when the event was raised.
            CloseButtonVisibility = CloseCommand.CanExecute(CloseCommandParameter) ? Visibility.Visible : Visibility.Collapsed;
        }

    }
}
