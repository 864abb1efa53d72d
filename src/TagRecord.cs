using System;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.TagSubscription
{
    /// <summary>
    /// Used to track current value and history of a tag
    /// </summary>
    internal class TagRecord
    {
        /// <summary>
        /// The tag path and workspace for the tag
        /// </summary>
        public TagInWorkspace TagName { get; set; }
        /// <summary>
        /// Most Recent Updated date of the tag
        /// </summary>
        public DateTime? MostRecentlyUpdatedAt { get; set; }
        /// <summary>
        /// Current Value of the tag
        /// </summary>
        public string MostRecentValue { get; set; }
        /// <summary>
        /// Data type of the most recent value, in case we don't want to updated with this value
        /// </summary>
        public DataType MostRecentValueDataType { get; set; }
        /// <summary>
        /// Most recent aggregate value of the tag
        /// </summary>
        public AggregateValue MostRecentAggregateValue { get; set; }
        /// <summary>
        /// Whether or not the tag is valid
        /// </summary>
        public bool Active { get; set; } 
    }
}
