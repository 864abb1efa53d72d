// Stand-in for the message library's tag objects. Their values pass through the bus unchanged;
// they read and write camelCase JSON wherever they are serialized.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    public enum DataType
    {
        Unknown,
        Double,
        Int,
        UInt64,
        String,
        Boolean,
        DateTime,
    }

    /// <summary>Poll subscriptions are only read with GetUpdates; the others are also pushed.</summary>
    public enum UpdateMode
    {
        Poll,
        Auto,
        BatchInterval,
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Tag
    {
        public string Path { get; set; } = string.Empty;
        public string Workspace { get; set; } = string.Empty;
        public DataType Type { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AggregateValue
    {
        public long Count { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Avg { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TypedValue
    {
        public DataType Type { get; set; }
        public string? Value { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TimestampedValueWithAggregate
    {
        public DateTime Timestamp { get; set; }
        public TypedValue Value { get; set; } = new TypedValue();
        public AggregateValue? Aggregates { get; set; }
    }

    /// <summary>New values of one tag.</summary>
    public class UpdateWithAggregates
    {
        public string Path { get; set; } = string.Empty;
        public string Workspace { get; set; } = string.Empty;
        public List<TimestampedValueWithAggregate> Updates { get; set; } = new List<TimestampedValueWithAggregate>();
    }

    /// <summary>New values of one tag, with the tag.</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpdateWithAggregatesAndMetadata
    {
        public Tag Tag { get; set; } = new Tag();
        public List<TimestampedValueWithAggregate> Updates { get; set; } = new List<TimestampedValueWithAggregate>();
    }

    /// <summary>The current value and aggregates of one tag.</summary>
    public class CurrentValues
    {
        public string Path { get; set; } = string.Empty;
        public TimestampedValueWithAggregate Current { get; set; } = new TimestampedValueWithAggregate();
        public AggregateValue? Aggregates { get; set; }
    }

    /// <summary>What changed in one subscription.</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SubscriptionUpdate
    {
        public string SubscriptionId { get; set; } = string.Empty;
        public string? Alias { get; set; }
        public string Workspace { get; set; } = string.Empty;
        public List<UpdateWithAggregatesAndMetadata> Updates { get; set; } = new List<UpdateWithAggregatesAndMetadata>();
        public List<string> CreatedTags { get; set; } = new List<string>();
        public List<string> DeletedTags { get; set; } = new List<string>();
        public List<string> NonexistentTags { get; set; } = new List<string>();
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SubscriptionOptions
    {
        public UpdateMode UpdateMode { get; set; }
        public int BatchIntervalSeconds { get; set; }
        /// <summary>Leave out the tags that have no new value.</summary>
        public bool UpdatesOnly { get; set; }
    }
}
