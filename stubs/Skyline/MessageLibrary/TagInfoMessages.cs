// Stand-in for the message library's tag service messages.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    /// <summary>Asks which of the paths are tags in the workspaces.</summary>
    public class TagInfoQueryTagsRequest : RequestMessage
    {
        /// <param name="paths">The tag paths, matched exactly.</param>
        /// <param name="keywords">Not used by the stand-in.</param>
        /// <param name="properties">Not used by the stand-in.</param>
        /// <param name="skip">Not used by the stand-in.</param>
        /// <param name="take">The most tags to return; 0 for all.</param>
        /// <param name="exactPaths">Not used by the stand-in.</param>
        /// <param name="workspaces">The workspaces to look in.</param>
        public TagInfoQueryTagsRequest(List<string> paths, List<string> keywords, Dictionary<string, string> properties,
            int skip, int take, bool exactPaths, List<string> workspaces)
        {
            Paths = paths;
            Take = take;
            Workspaces = workspaces;
        }

        public List<string> Paths { get; }
        public int Take { get; }
        public List<string> Workspaces { get; }
    }

    public class TagInfoQueryTagsResponse : ResponseMessage
    {
        public TagInfoQueryTagsResponse()
        {
        }

        public TagInfoQueryTagsResponse(IRoutingSource request, List<Tag> tags) : base(request)
        {
            Tags = tags;
        }

        public List<Tag> Tags { get; set; } = new List<Tag>();
    }

    public class TagInfoDeletedTagsBroadcast : BroadcastMessage
    {
        public List<string> Tags { get; set; } = new List<string>();
        public string Workspace { get; set; } = string.Empty;
    }

    /// <summary>A tag was created or its metadata changed.</summary>
    public class TagInfoTagMetadataUpdatedBroadcast : BroadcastMessage
    {
        public Tag UpdatedTag { get; set; } = new Tag();
    }

    public static class TagInfoMessageConversions
    {
        public static TagInfoQueryTagsRequest ToTagInfoQueryTagsRequest(this GenericMessage message) => message.To<TagInfoQueryTagsRequest>();
        public static TagInfoQueryTagsResponse ToTagInfoQueryTagsResponse(this GenericMessage message) => message.To<TagInfoQueryTagsResponse>();
        public static TagInfoDeletedTagsBroadcast ToTagInfoDeletedTagsBroadcast(this GenericMessage message) => message.To<TagInfoDeletedTagsBroadcast>();
        public static TagInfoTagMetadataUpdatedBroadcast ToTagInfoTagMetadataUpdatedBroadcast(this GenericMessage message) => message.To<TagInfoTagMetadataUpdatedBroadcast>();
    }
}
