// Stand-in for the tag service and the current-value service: it keeps a table of tags, per
// workspace, with their latest value and aggregates, from the broadcasts it hears, and answers
// TagInfoQueryTagsRequest and TagCvQueryCurrentValuesByPathRequest from it. The host starts it
// with -tags. All its messages come through one subscriber, one at a time, so the table needs no lock.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace TagServices
{
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-tags")]
    public class TagServicesStandIn : ManagedServiceBase
    {
        private const string Name = "TagServices";
        private readonly Dictionary<(string Workspace, string Path), CurrentValues> _values = new Dictionary<(string, string), CurrentValues>();
        private readonly Dictionary<(string Workspace, string Path), Tag> _tags = new Dictionary<(string, string), Tag>();

        [ImportingConstructor]
        public TagServicesStandIn([Import] ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder(Name) { NoConfigurationRequest = true, WorkSubscriberBuilder = new MessageSubscriberBuilder(Name) }, shutdownEvent)
        {
            RegisterWorkSubscriberCallback(typeof(TagNewTagsIngestedBroadcast), message =>
            {
                foreach (var update in message.ToTagNewTagsIngestedBroadcast().Updates)
                {
                    _tags[(update.Tag.Workspace, update.Tag.Path)] = update.Tag;
                    StoreLatest(update.Tag.Workspace, update.Tag.Path, update.Updates);
                }
            });
            RegisterWorkSubscriberCallback(typeof(TagInfoTagMetadataUpdatedBroadcast), message =>
            {
                var tag = message.ToTagInfoTagMetadataUpdatedBroadcast().UpdatedTag;
                _tags[(tag.Workspace, tag.Path)] = tag;
            });
            RegisterWorkSubscriberCallback(typeof(TagInfoDeletedTagsBroadcast), message =>
            {
                var broadcast = message.ToTagInfoDeletedTagsBroadcast();
                foreach (var path in broadcast.Tags)
                {
                    _tags.Remove((broadcast.Workspace, path));
                    _values.Remove((broadcast.Workspace, path));
                }
            });
            RegisterWorkSubscriberCallback(typeof(TagCvAggregatesResetBroadcast), message =>
            {
                foreach (var update in message.ToTagCvAggregatesResetBroadcast().Updates.Where(u => _tags.ContainsKey((u.Workspace, u.Path))))
                {
                    StoreLatest(update.Workspace, update.Path, update.Updates);
                }
            });

            WorkSubscriber.RegisterBinding("TagInfo", "#");
            WorkSubscriber.RegisterCallback(typeof(TagInfoQueryTagsRequest), message =>
            {
                var request = message.ToTagInfoQueryTagsRequest();
                var tags = _tags.Values.Where(t => request.Workspaces.Contains(t.Workspace) && request.Paths.Contains(t.Path));
                MessageService.PublishResponse(new TagInfoQueryTagsResponse(request, (request.Take > 0 ? tags.Take(request.Take) : tags).ToList()));
            });
            WorkSubscriber.RegisterBinding("TagCurrentValue", "#");
            WorkSubscriber.RegisterCallback(typeof(TagCvQueryCurrentValuesByPathRequest), message =>
            {
                var request = message.ToTagCvQueryCurrentValuesByPathRequest();
                var values = request.Paths.Where(p => _values.ContainsKey((request.Workspace, p))).Select(p => _values[(request.Workspace, p)]);
                MessageService.PublishResponse(new TagCvQueryCurrentValuesByPathResponse(request, values.ToList()));
            });
            Initialize();
        }

        /// <summary>Keeps the latest of the updates unless the stored value is newer.</summary>
        private void StoreLatest(string workspace, string path, List<TimestampedValueWithAggregate> updates)
        {
            var latest = updates.OrderBy(u => u.Timestamp).LastOrDefault();
            if (latest != null && (!_values.TryGetValue((workspace, path), out var stored) || stored.Current.Timestamp <= latest.Timestamp))
            {
                _values[(workspace, path)] = new CurrentValues { Path = path, Current = latest, Aggregates = latest.Aggregates };
            }
        }
    }
}
