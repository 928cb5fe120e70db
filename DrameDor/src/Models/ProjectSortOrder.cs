using System;
using System.ComponentModel;

namespace DrameDor.Models
{
    [Description("Project sorting")]
    public enum ProjectSortOrder
    {
        /// <summary>
        /// Values are fixed numbers because they may be stored or bound; keep them stable.
        /// </summary>
        [Description("Modified")]
        Modified = 0,   // Newest sessions first, sort by DateTime(newest)->DateTime(oldest)
        [Description("Title")]
        Title = 1,      // First-Listed, sort by A->Z
        [Description("Sessions")]
        Sessions = 2,   // Default Sort, first session submitted, sort by DateTime(oldest)->DateTime(newest)
        /// <summary>
        /// The member name is misspelled but is part of the enum, so renaming it would break
        /// references and any stored names.
        /// </summary>
        [Description("Research time")]
        ResearachDuration = 3,  // Most Longest recording, Slowest to least
        [Description("Highlights")]
        Highlights = 4, // Most amount of highlights,
        /// <summary>
        /// Description text is what the sort menu shows for each value.
        /// </summary>
        [Description("Published")]
        Published = 5
    }
}
