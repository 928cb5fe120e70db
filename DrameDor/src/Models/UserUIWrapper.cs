/*
 * Bindable view of a user record. Each editable text property writes straight to the wrapped
 * entity, raises change notification, and then starts a save through the content service without
 * awaiting it. The avatar setter only notifies and starts no save, and Email is read-only.
 */
using MainDBEntities.Models;
using System.ComponentModel;
using DrameDor.Services;
using DrameDor.Utils;

namespace DrameDor.Models
{
    /// <summary>
    /// Wrapper to expose User properties to UI. 
    /// </summary>
    public class UserUIWrapper
        : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// This service receives every save. The editable setters assign the entity before calling
        /// it, so a null service throws only after the value has changed.
        /// </summary>
        private readonly IContentService content;

        public User User { get; }

        public UserUIWrapper(User user, IContentService contentService)
        {
            User = user;
            this.content = contentService;
        }

        public string Name
        {
            get => User.UserName;
            set
            {
                User.UserName = value;
                this.RaisePropertyChanged();
                // The save task is not awaited, and the empty continuation discards its outcome,
                // so a failed save never reaches this setter and the edited value stays on the
                // entity.
                content.UpdateUser(this).ContinueWith(t => { });
            }
        }
        public string Description
        {
            get => User.DescriptionText;
            set
            {
                User.DescriptionText = value;
                this.RaisePropertyChanged();
                content.UpdateUser(this).ContinueWith(t => { });
            }
        }

        public string Email => User.Email;

        private System.Windows.Media.Imaging.BitmapImage avatar;
        public System.Windows.Media.Imaging.BitmapImage Avatar
        {
            get => avatar;
            set
            {
                avatar = value;
                RaisePropertyChanged();
            }
        }
        #region SocialLink
        /// <summary>
        /// The three link properties map in order onto the entity's numbered social account fields
        /// 1, 2 and 3.
        /// </summary>
        public string PatreonLink
        {
            get => User.SocialAccount1;
            set
            {
                User.SocialAccount1 = value;
                RaisePropertyChanged();
                content.UpdateUser(this).ContinueWith(t => { });
            }
        }
        public string TwitterLink
        {
            get => User.SocialAccount2;
            set
            {
                User.SocialAccount2 = value;
                RaisePropertyChanged();
                content.UpdateUser(this).ContinueWith(t => { });
            }
        }
        public string SubscribeLink
        {
            get => User.SocialAccount3;
            set
            {
                User.SocialAccount3 = value;
                RaisePropertyChanged();
                content.UpdateUser(this).ContinueWith(t => { });
            }
        }
        #endregion

        private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
