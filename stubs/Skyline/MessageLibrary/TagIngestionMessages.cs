// Stand-in for the message library's ingestion messages.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    /// <summary>New values were written to tags, which exist from then on.</summary>
    public class TagNewTagsIngestedBroadcast : BroadcastMessage
    {
        public List<UpdateWithAggregatesAndMetadata> Updates { get; set; } = new List<UpdateWithAggregatesAndMetadata>();
    }

    public static class TagIngestionMessageConversions
    {
        public static TagNewTagsIngestedBroadcast ToTagNewTagsIngestedBroadcast(this GenericMessage message) => message.To<TagNewTagsIngestedBroadcast>();
    }
}
