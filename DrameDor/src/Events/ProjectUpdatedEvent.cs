/*
 * Publish/subscribe event whose payload describes a project update: the sender, the update type,
 * the new project and, optionally, the previous one.
 */
using MainDBEntities.Models;
using System;
using This.Events;

namespace DrameDor.Events
{
    public class ProjectUpdatedEvent : PubSubEvent<ProjectUpdatedEventArgs>
    {
    }

    public class ProjectUpdatedEventArgs : EventArgs
    {
        public object Sender { get; set; }
        public Project OldValue { get; set; }
        public Project NewValue { get; set; }
        public UpdateType UpdateType { get; set; }
        /// <summary>
        /// OldValue defaults to null, so subscribers must allow for updates published without a
        /// prior project.
        /// </summary>
        public ProjectUpdatedEventArgs(object sender, UpdateType updateType, Project newValue, Project oldValue = null)
        {
            UpdateType = updateType;
            NewValue = newValue;
            OldValue = oldValue;
            Sender = sender;
        }
    }
}
