/*
 * Displays one video section in a list and forwards user actions to commands bound by the parent.
 * The delete, select and play handlers each execute their command with this item's VideoSection as
 * the parameter, and do nothing when that command is unbound. When the bound
 * CurrentlyPlayingSection changes, the item compares it with its own VideoSection and shows or
 * hides a border on ItemBG. Editing the title hides the select button while the title box has
 * focus and restores it when editing ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrameDor.Models;

namespace DrameDor.Controls
{
    /// <summary>
    /// Interaction logic for VideoSectionListItem.xaml
    /// </summary>
    public partial class VideoSectionListItem : UserControl
    {
        /// <summary>
        /// Backing field for IsCurrentlyPlaying; it changes only through that property's setter, so
        /// the border update stays in step with it.
        /// </summary>
        private bool isCurrentlyPlaying;

        #region Dependency Properties

        public static readonly DependencyProperty VideoSectionProperty =
            DependencyProperty.Register("VideoSection", typeof(VideoSectionUIModel), typeof(VideoSectionListItem), new PropertyMetadata(null, OnVideoSectionChanged));

        public static readonly DependencyProperty CurrentlyPlayingSectionProperty =
           DependencyProperty.Register("CurrentlyPlayingSection", typeof(VideoSectionUIModel), typeof(VideoSectionListItem), new PropertyMetadata(null, CurrentlyPlayingSectionChanged));

        /// <summary>
        /// Defaults to Playback when nothing is bound.
        /// </summary>
        public static readonly DependencyProperty CurrentModeProperty =
            DependencyProperty.Register("CurrentMode", typeof(VideoSectionListMode), typeof(VideoSectionListItem), new PropertyMetadata(VideoSectionListMode.Playback));

        /// <summary>
        /// The command properties have no default value, so they stay null until bound; the
        /// handlers below guard against this with ?.
        /// </summary>
        public static readonly DependencyProperty DeleteCommandProperty =
            DependencyProperty.Register("DeleteCommand", typeof(ICommand), typeof(VideoSectionListItem));

        public static readonly DependencyProperty SelectSectionCommandProperty =
            DependencyProperty.Register("SelectSectionCommand", typeof(ICommand), typeof(VideoSectionListItem));

        public static readonly DependencyProperty PlaySectionCommandProperty =
            DependencyProperty.Register("PlaySectionCommand", typeof(ICommand), typeof(VideoSectionListItem));

        public static readonly DependencyProperty PlayCommandProperty =
            DependencyProperty.Register("PlayCommand", typeof(ICommand), typeof(VideoSectionListItem));
        #endregion

        /// <summary>
        /// Instance of a video section viewed in a list
        /// </summary>
        public VideoSectionListItem()
        {
            this.InitializeComponent();
        }

        // Video section being displayed
        public VideoSectionUIModel VideoSection
        {
            get => (VideoSectionUIModel)GetValue(VideoSectionProperty);
            set => SetValue(VideoSectionProperty, value);
        }

        private static void OnVideoSectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is VideoSectionListItem videoSectionPanel && e.NewValue is VideoSectionUIModel)
            {
                
            }
        }

        public VideoSectionUIModel CurrentlyPlayingSection
        {
            get => (VideoSectionUIModel)GetValue(CurrentlyPlayingSectionProperty);
            set => SetValue(CurrentlyPlayingSectionProperty, value);
        }

        private static void CurrentlyPlayingSectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is VideoSectionListItem listItem)
            {
                // Equals dispatches on the new value's runtime type, so the match depends on how
                // VideoSectionUIModel defines equality. A null new value gives false and clears
                // the highlight. Example: an item showing section A gains its border when A starts
                // playing and loses it when playback switches to B.
                listItem.IsCurrentlyPlaying = e.NewValue?.Equals(listItem.VideoSection) ?? false;
            }
        }

        public VideoSectionListMode CurrentMode
        {
            get => (VideoSectionListMode)GetValue(CurrentModeProperty);
            set => SetValue(CurrentModeProperty, value);
        }

        public ICommand DeleteCommand
        {
            get => (ICommand)GetValue(DeleteCommandProperty);
            set => SetValue(DeleteCommandProperty, value);
        }

        public ICommand SelectSectionCommand
        {
            get => (ICommand)GetValue(SelectSectionCommandProperty);
            set => SetValue(SelectSectionCommandProperty, value);
        }

        public ICommand PlaySectionCommand
        {
            get => (ICommand)GetValue(PlaySectionCommandProperty);
            set => SetValue(PlaySectionCommandProperty, value);
        }

        /// <summary>
        /// If the highlight section is currently playing in the player
        /// </summary>
        public bool IsCurrentlyPlaying 
        {
            get => isCurrentlyPlaying;
            set
            {
                // Only a real change touches ItemBG, so repeated notifications of the same state
                // cause no visual update.
                if (value != isCurrentlyPlaying)
                {
                    isCurrentlyPlaying = value;
                    // The playing border has no right edge: half a unit on the left, top and
                    // bottom, and zero on the right.
                    ItemBG.BorderThickness = value ? new Thickness(.5, .5, 0, .5) : new Thickness(0);
                }
            }
        }

        /// <summary>
        /// Section in the current video should be deleted.
        /// </summary>
        private void DeleteSection(object sender, RoutedEventArgs e)
        {
            // The section itself is passed as the command parameter, so the receiver knows which
            // list entry was acted on.
            DeleteCommand?.Execute(VideoSection);
        }

        /// <summary>
        /// Section in the current video has been selected.
        /// </summary>
        private void SectionSelected(object sender, RoutedEventArgs e)
        {
            SelectSectionCommand?.Execute(VideoSection);
        }

        /// <summary>
        /// Section in the current video should be played.
        /// </summary>
        private void PlaySection(object sender, RoutedEventArgs e)
        {
            PlaySectionCommand?.Execute(VideoSection);
        }

        /// <summary>
        /// Button clicked to edit the title of a section.
        /// </summary>
        private void EditSectionTitle(object sender, RoutedEventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the button's layout space, so the row does not shift
            // during editing; moving focus to the title box starts the edit.
            SelectButton.Visibility = Visibility.Hidden;
            HighlightTitle.Focus();
        }

        /// <summary>
        /// Called when leaving a title being edited.
        /// </summary>
        private void EndEditTitle(object sender, RoutedEventArgs e)
        {
            // Undoes the hiding done in EditSectionTitle so the select button can be clicked
            // again.
            SelectButton.Visibility = Visibility.Visible;
        }
    }
}
