// Stand-in for the message library's current-value service messages.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages
{
    /// <summary>Asks for the current values of tags in one workspace.</summary>
    public class TagCvQueryCurrentValuesByPathRequest : RequestMessage
    {
        /// <param name="includeAggregates">Not used by the stand-in, which always includes them.</param>
        public TagCvQueryCurrentValuesByPathRequest(List<string> paths, bool includeAggregates, string workspace)
        {
            Paths = paths;
            Workspace = workspace;
        }

        public List<string> Paths { get; }
        public string Workspace { get; }
    }

    public class TagCvQueryCurrentValuesByPathResponse : ResponseMessage
    {
        public TagCvQueryCurrentValuesByPathResponse()
        {
        }

        public TagCvQueryCurrentValuesByPathResponse(IRoutingSource request, List<CurrentValues> values) : base(request)
        {
            Values = values;
        }

        public List<CurrentValues> Values { get; set; } = new List<CurrentValues>();
    }

    /// <summary>Tags' values and aggregates after their aggregates were reset.</summary>
    public class TagCvAggregatesResetBroadcast : BroadcastMessage
    {
        public List<UpdateWithAggregates> Updates { get; set; } = new List<UpdateWithAggregates>();
    }

    public static class TagCurrentValueMessageConversions
    {
        public static TagCvQueryCurrentValuesByPathRequest ToTagCvQueryCurrentValuesByPathRequest(this GenericMessage message) => message.To<TagCvQueryCurrentValuesByPathRequest>();
        public static TagCvQueryCurrentValuesByPathResponse ToTagCvQueryCurrentValuesByPathResponse(this GenericMessage message) => message.To<TagCvQueryCurrentValuesByPathResponse>();
        public static TagCvAggregatesResetBroadcast ToTagCvAggregatesResetBroadcast(this GenericMessage message) => message.To<TagCvAggregatesResetBroadcast>();
    }
}
