/*
 * A static lookup table maps each PublishStatusEnum value to a user-facing description and to
 * whether publishing and unpublishing are allowed. The static constructor fills it before the
 * three accessors read from it.
 */
using SharedFunctions;
using System.Collections.Generic;

namespace DrameDor.Models
{
	public static class PublishStatus
	{
		public static bool CanPublish(PublishStatusEnum s)
		{
			// A status missing from the table throws KeyNotFoundException.
			return details[s].canPublish;
		}
		public static bool CanUnPublish(PublishStatusEnum s)
		{
			return details[s].canUnpublish;
		}
		public static string Description(PublishStatusEnum s)
		{
			return details[s].description;
		}

		static Dictionary<PublishStatusEnum, (string description, bool canPublish, bool canUnpublish)> details;

		static PublishStatus()
		{
			// Publishing is allowed only for Unpublished and PublishedChanged, and unpublishing
			// only for PublishedUnchanged and PublishedChanged. Empty and None share one
			// description.
			details = new Dictionary<PublishStatusEnum, (string description, bool canPublish, bool canUnpublish)>
			{
				{
					PublishStatusEnum.Unpublished,
					("Project is not published", true, false)
				},
				{
					PublishStatusEnum.Empty,
					("Project has no content", false, false)
				},
				{
					PublishStatusEnum.PublishedUnchanged,
					("Project has already been published", false, true)
				},
				{
					PublishStatusEnum.PublishedChanged,
					("Changes not published", true, true)
				},
				{
					PublishStatusEnum.Publishing,
					("Project is currently being published", false, false)
				},
				{
					PublishStatusEnum.Updating,
					("Project is currently being updated", false, false)
				},
				{
					PublishStatusEnum.None,
					("Project has no content", false, false)
				},
			};
		}
	}
}
