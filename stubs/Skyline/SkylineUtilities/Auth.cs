// Stand-in for the utilities library's policy checks: a policy allows its actions on its resources
// in its workspaces, where "*" matches any.
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.SkylineUtilities.Auth
{
    public class Policy
    {
        public List<string> Actions { get; set; } = new List<string>();
        public List<string> Resources { get; set; } = new List<string>();
        public List<string> Workspaces { get; set; } = new List<string>();
    }

    /// <summary>A resource, by id, in its workspace.</summary>
    public class ResourceId
    {
        public ResourceId(string id, string workspace)
        {
            Id = id;
            Workspace = workspace;
        }

        public string Id { get; }
        public string Workspace { get; }
    }

    public static class PolicyEvaluator
    {
        public static bool IsAllowed(ResourceId resource, string action, IEnumerable<Policy>? policies)
        {
            return policies?.Any(p => Matches(p.Actions, action) && Matches(p.Resources, resource.Id) &&
                                      Matches(p.Workspaces, resource.Workspace)) == true;
        }

        private static bool Matches(List<string> patterns, string value) => patterns.Any(p => p == "*" || p == value);
    }

    /// <summary>Checks one action against many resources.</summary>
    public class ResourceChecker
    {
        private readonly string _action;
        private readonly IEnumerable<Policy>? _policies;

        public ResourceChecker(string action, IEnumerable<Policy>? policies)
        {
            _action = action;
            _policies = policies;
        }

        public bool IsAllowed(string id, string workspace) => PolicyEvaluator.IsAllowed(new ResourceId(id, workspace), _action, _policies);
    }
}
