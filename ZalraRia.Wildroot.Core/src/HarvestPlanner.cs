/*
 * Chooses which harvestable objects one harvest action takes, nearest first. Callers capture each
 * object as a HarvestableSnapshot and the action as a HarvestRequest. Plan drops objects that are
 * not ready, not allowed, excluded beehives, or of the wrong resource when only the same resource
 * is wanted. It also drops objects outside a sphere of Radius around the origin and any repeated
 * id. The Point3 constructors put X and Z on the plane and Y into Height. ReplantContext and
 * ReplantDecision only carry the inputs and the result of a replant choice. ActorInReach is a
 * separate distance check with a fixed 5-unit limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildroot
{
    /// <summary>Immutable bounds/resources already captured by the native shell together.</summary>
    public sealed class HarvestableSnapshot
    {
        public string Id { get; }

        public string Resource { get; }

        public Point2 Position { get; }

        public bool Ready { get; }

        public bool Allowed { get; }

        public bool Beehive { get; }

        public HarvestableSnapshot(
            string id, string resource, Point2 position, bool ready, bool allowed, bool beehive = false)
        {
            Id = id;
            Resource = resource;
            Position = position;
            Ready = ready;
            Allowed = allowed;
            Beehive = beehive;
        }

        /// <summary>
        /// Only the Point3 constructor sets this. An object built from a Point2 keeps height 0, and
        /// distance measures it at that height.
        /// </summary>
        public double Height { get; }

        public HarvestableSnapshot(
            string id, string resource, Point3 position, bool ready, bool allowed, bool beehive = false)
            : this(id, resource, new Point2(position.X, position.Z), ready, allowed, beehive)
        {
            Height = position.Y;
        }
    }

    public sealed class HarvestRequest
    {
        public Point2 Origin { get; }

        /// <summary>
        /// Left at 0 by the Point2 constructor, so such a request measures from height 0.
        /// </summary>
        public double Height { get; }

        public double Radius { get; }

        public string Resource { get; }

        public HarvestSelection Selection { get; }

        public bool IncludeBeehives { get; }

        public HarvestRequest(
            Point2 origin, double radius, string resource, HarvestSelection selection, bool includeBeehives = true)
        {
            Origin = origin;
            Radius = radius;
            Resource = resource;
            Selection = selection;
            IncludeBeehives = includeBeehives;
        }

        public HarvestRequest(
            Point3 origin, double radius, string resource, HarvestSelection selection, bool includeBeehives = true)
            : this(new Point2(origin.X, origin.Z), radius, resource, selection, includeBeehives)
        {
            Height = origin.Y;
        }
    }

    public sealed class HarvestPlan
    {
        /// <summary>Nearest first, with a deterministic identifier tie-break.</summary>
        public IReadOnlyList<string> ObjectIds { get; }

        public HarvestPlan(IReadOnlyList<string> ids)
        {
            // The plan copies the ids, so later changes to the caller's list leave it unchanged.
            ObjectIds = new List<string>(ids).AsReadOnly();
        }
    }

    /// <summary>Replaces the native fresh-or-return consumer decision with preference-first use.</summary>
    public sealed class ReplantContext
    {
        public string OriginalDefinition { get; }

        /// <remarks>Null when no seed was selected.</remarks>
        public string SelectedDefinition { get; }

        public bool PreferSelected { get; }

        /// <remarks>
        /// Current living trees already count: vanilla deliberately counts saplings and trees in
        /// <c>HaveEnoughForPlacement</c>. Returns must be non-negative.
        /// </remarks>
        public Func<string, int> Available { get; }

        public ReplantContext(
            string originalDefinition,
            string selectedDefinition,
            bool preferSelected,
            Func<string, int> available)
        {
            OriginalDefinition = originalDefinition;
            SelectedDefinition = selectedDefinition;
            PreferSelected = preferSelected;
            Available = available;
        }
    }

    public sealed class ReplantDecision
    {
        /// <remarks>Null selects Wildroot's accepted Skip outcome: it never returns a different plant.</remarks>
        public PlantDefinition Plant { get; }

        public ReplantDecision(PlantDefinition plant)
        {
            Plant = plant;
        }
    }

    public static class HarvestPlanner
    {
        public const float MaxActorReach = 5f;

        /// <summary>The actor is in reach when either its feet or its eye is close enough to the origin.</summary>
        public static bool ActorInReach(float feetToOrigin, float eyeToOrigin)
        {
            // The limit is inclusive. Example: feet 6 and eye 4.5 give min 4.5 ≤ 5, so the actor
            // is in reach.
            return Math.Min(feetToOrigin, eyeToOrigin) <= MaxActorReach;
        }

        private static bool Finite(double value)
        {
            return double.IsNaN(value) == false && double.IsInfinity(value) == false;
        }

        public static HarvestPlan Plan(HarvestRequest request, IReadOnlyList<HarvestableSnapshot> objects)
        {
            if (request == null || objects == null)
                throw new ArgumentNullException(nameof(request));
            // Radius must be finite and not negative, and a zero radius keeps only objects exactly
            // at the origin. Selection must be a defined enum value, so a cast integer outside it
            // fails here.
            if (Finite(request.Radius) == false || request.Radius < 0 || Finite(request.Origin.X) == false
                || Finite(request.Origin.Z) == false || Finite(request.Height) == false
                || Enum.IsDefined(typeof(HarvestSelection), request.Selection) == false)
            {
                throw new ArgumentException("Invalid harvest request");
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var selected = new List<(string Id, double Distance)>();
            foreach (HarvestableSnapshot item in objects)
            {
                // The resource comparison is ordinal and applies only to SameResource. Every other
                // selection ignores the resource name, but an empty resource is still skipped.
                if (item == null || item.Ready == false || item.Allowed == false
                    || item.Beehive && request.IncludeBeehives == false
                    || string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrEmpty(item.Resource)
                    || Finite(item.Position.X) == false || Finite(item.Position.Z) == false
                    || Finite(item.Height) == false
                    || request.Selection == HarvestSelection.SameResource && item.Resource != request.Resource)
                {
                    continue;
                }
                double dx = item.Position.X - request.Origin.X;
                double dy = item.Height - request.Height;
                double dz = item.Position.Z - request.Origin.Z;
                // Squared distance is compared with squared radius, which avoids a square root and
                // sorts in the same order. Example: dx 3, dy 0, dz 4 gives 25, and radius 5 gives
                // limit 25, so the object is kept.
                double distance = dx * dx + dy * dy + dz * dz;
                double limit = request.Radius * request.Radius;
                // seen.Add runs only for objects in range. A repeated id that is out of range
                // therefore does not block a later in-range copy, and the first in-range copy
                // wins.
                if (distance > limit || seen.Add(item.Id) == false)
                    continue;
                selected.Add((item.Id, distance));
            }
            // Objects at equal distance are ordered by ordinal id, so the result does not depend
            // on input order.
            return new HarvestPlan(selected.OrderBy(c => c.Distance).ThenBy(c => c.Id, StringComparer.Ordinal)
                .Select(c => c.Id).ToArray());
        }
    }
}
