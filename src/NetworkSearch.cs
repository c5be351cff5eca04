/*
 * Runs a shortest-distance search over network elements and their anchors, then turns the result
 * into routes and route lengths. A caller passes a start Vertex and an ISearchStrategy. Search
 * keeps taking the closest pending FoundVertex and asks the strategy for the next candidates, each
 * carrying its accumulated distance and a link to its predecessor. ReconstructRoute walks those
 * links back to the start, and PointInNetwork adds partial spline segments before the first vertex
 * and after the last. Equality ignores distance and predecessor, so the search sets treat two
 * FoundVertex objects for the same anchor as one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Performs searches in a <see cref="RoadNetwork"/>.
/// </summary>
public class NetworkSearch
{
    public FoundVertex Search(Vertex startVertex, Vertex endVertex, ISearchStrategy strategy)
    {
        // Matches by element and anchor only, so an oriented end vertex is found whichever
        // direction the search reaches it in. Returns null if the search runs out of vertices
        // first.
        return Search(
            startVertex, foundVertex => endVertex.EqualsWithoutOrientation(foundVertex),
            strategy
        );
    }

    public FoundVertex Search(Vertex startVertex, Predicate<FoundVertex> isEnd, ISearchStrategy strategy)
    {
        // Captured by both lambdas: the discover callback sets it on the first match, and the stop
        // check then sees it as non-null and ends the search at once. It stays null if no
        // discovered vertex satisfies isEnd.
        FoundVertex result = null;
        Search(
            startVertex, foundVertex => { if (isEnd(foundVertex)) result = foundVertex; },
            () => result != null,
            strategy
        );
        return result;
    }

    public void Search(Vertex startVertex, Action<FoundVertex> onDiscover, Func<bool> shouldStop, ISearchStrategy strategy)
    {
        /*
         * This method provides an implementation of Dijkstra's algorithm.
         * A reference implementation can be found at e.g. https://en.wikipedia.org/wiki/Dijkstra's_algorithm
         * with the distance between vertices being the length of the connecting neighbor (see also the `strategy`).
         *
         *
         * It will stop, if `shouldStop` returns `true` after discovering a new node (via `onDiscover`).
         * This makes it possible to search for a specific node.
         */

        var discovered = new HashSet<FoundVertex>();
        // Every vertex ever discovered, kept so each one is added to discovered and reported to
        // onDiscover only once.
        var marked = new HashSet<FoundVertex>();
        // Vertices already taken as the minimum. Their distance is final, so candidates equal to
        // them are ignored.
        var finished = new HashSet<FoundVertex>();

        // Distance 0 and no predecessor; an OrientedVertex start yields a FoundOrientedVertex,
        // which lets SearchWithoutTurning apply its rules from the first step.
        var start = startVertex.CreateFoundVertex();

        discovered.Add(start);
        marked.Add(start);
        onDiscover?.Invoke(start);
        if (shouldStop()) //! This is not part of the standard algorithm, but used to allow stopping when a specific node has been found.
            return;

        var candidates = new List<FoundVertex>();
        while (discovered.Count > 0)
        {
            // Min scans the whole set and compares by Distance through FoundVertex's IComparable,
            // so each step is linear in the number of pending vertices.
            var vertex = discovered.Min();
            discovered.Remove(vertex);
            finished.Add(vertex);

            // The list is reused across iterations; strategies only append to it, so it must be
            // cleared first.
            candidates.Clear();
            strategy.GetCandidatesNonAlloc(vertex, candidates);
            foreach (var candidate in candidates)
            {
                // Membership is by vertex, not by distance (see FoundVertex.Equals), so a second
                // path to the same anchor lands in the branch below.
                if (!marked.Contains(candidate))
                {
                    marked.Add(candidate);
                    discovered.Add(candidate);
                    // onDiscover sees each vertex once, with the distance of its first discovery.
                    // A later, shorter distance replaces the entry in discovered but is not
                    // reported again.
                    onDiscover?.Invoke(candidate);
                }
                else if (!finished.Contains(candidate))
                {
                    // Marked but not finished means the vertex is still in discovered, so this
                    // fetches the stored instance for the same anchor. Example: stored at 12 and
                    // candidate at 9, so the candidate, with its shorter distance and its
                    // predecessor, takes its place.
                    discovered.TryGetValue(candidate, out var other);
                    if (candidate.Distance < other.Distance)
                    {
                        // Removing and re-adding is required: the set treats both objects as
                        // equal, so Add alone would keep the old instance.
                        discovered.Remove(other);
                        discovered.Add(candidate);
                    }
                }

                // Checked after every candidate, including ones that were skipped or relaxed, so
                // the search stops right after the discovery that satisfies the caller.
                if (shouldStop())
                    return;
            }
        }
    }

    /// <summary>
    /// Reconstructs the route that begins at `startVertex` and ends in `endPoint`, via `endVertex`, by following
    /// the predecessors of `endVertex`.
    /// </summary>
    public static Route ReconstructRoute(IVertex startVertex, FoundVertex endVertex,
                                         PointInNetwork? startPoint = null, PointInNetwork? endPoint = null)
    {
        // Requires startVertex to lie on endVertex's predecessor chain; the walk only ends when a
        // vertex equal to startVertex is reached.
        var path = new List<FoundVertex>();
        var visited = new HashSet<FoundVertex>();

        var v = endVertex;
        path.Add(v);
        visited.Add(v);
        // Equality goes through Vertex.Equals, so an oriented vertex matches only an oriented
        // start with the same direction.
        while (!v.Equals(startVertex))
        {
            // Distances along the chain must not decrease toward the end. A predecessor farther
            // away than its successor makes the chain unusable, and the method throws.
            if (v.Predecessor.Distance > v.Distance)
                throw new ArgumentException("Distance inversion detected.");
            v = v.Predecessor;
            visited.Add(v);
            path.Add(v);
        }
        // Collected from end to start, reversed so Vertices[0] is the start and the last item is
        // endVertex.
        path.Reverse();

        // The start segment runs from the point toward the first vertex (internal to external);
        // the end segment runs from the last vertex toward the point.
        var start = startPoint?.GetRouteSegment(path[0], fromExternalToInternal: false);
        var end = endPoint?.GetRouteSegment(path[^1], fromExternalToInternal: true);
        return new Route(path, start, end);
    }

    /// <summary>
    /// Sums the network distance of endVertex and the lengths of the two partial segments; each
    /// missing part counts as 0. Example: distance 40, start 3, end 7 gives 50.
    /// </summary>
    public static float GetRouteDistance(FoundVertex? endVertex, RouteSegment? start, RouteSegment? end)
    {
        var distance = endVertex?.Distance ?? 0; //! This is not exactly correct.
        distance += start?.GetDistance() ?? 0;
        distance += end?.GetDistance() ?? 0;
        return distance;
    }

    public static float GetRouteDistance(IVertex startVertex, FoundVertex endVertex,
                                         PointInNetwork? start, PointInNetwork? end)
    {
        var startSegment = start?.GetRouteSegment(startVertex, fromExternalToInternal: false);
        var endSegment = end?.GetRouteSegment(endVertex, fromExternalToInternal: true);

        return GetRouteDistance(endVertex, startSegment, endSegment);
    }

    /// <summary>
    /// Lets the search continue in either direction along an element and jump freely between all
    /// attachments at a junction.
    /// </summary>
    public class SearchWithFreeTurning : ISearchStrategy
    {
        public void GetCandidatesNonAlloc(FoundVertex v, List<FoundVertex> candidates)
        {
            var dist = v.Distance;
            foreach (var neighbor in v.Element.GetImmediateNeighbors(v.AnchorUid))
            {
                // Each neighbor along the same element costs its ApproxDistance on top of the
                // current distance.
                candidates.Add(new FoundVertex(v.Element, neighbor.Uid, dist + neighbor.ApproxDistance, v));
            }

            var junction = v.Element.GetJunction(v.AnchorUid);
            if (junction != null)
            {
                foreach (var candidate in junction.Attachments)
                {
                    // Moving to another attachment of the same junction adds no distance. The
                    // current anchor itself can appear here, but it is already finished, so Search
                    // ignores it.
                    candidates.Add(new FoundVertex(candidate.NetworkElement, candidate.AnchorUid, dist, v));
                }
            }
        }
    }

    /// <summary>
    /// A strategy that disallows 180-degree turns outside of intersections.
    /// Very basic approximation of how traffic works.
    /// </summary>
    public class SearchWithoutTurning : ISearchStrategy
    {
        /// <summary>
        /// Vertices that are not oriented, such as non-linear elements, are expanded with free
        /// turning. Its candidates are plain vertices, so the search stays without orientation from
        /// there on.
        /// </summary>
        private readonly SearchWithFreeTurning fallbackStrategy = new SearchWithFreeTurning();

        public void GetCandidatesNonAlloc(FoundVertex v, List<FoundVertex> candidates)
        {
            if (v is not FoundOrientedVertex u)
            {
                fallbackStrategy.GetCandidatesNonAlloc(v, candidates);
                return;
            }

            // Only one step is allowed in the current direction along the same path, which rules
            // out reversing in place.
            GetImmediateCandidate(u, u.Path, u.AnchorUid, u.Direction, u.Distance, candidates);

            var junction = u.Element.GetJunction(u.AnchorUid);
            if (junction != null)
            {
                foreach (var attachment in junction.Attachments)
                {
                    var element = attachment.NetworkElement;
                    var anchorUid = attachment.AnchorUid;
                    // The attachment the search arrived through is skipped, so a junction cannot
                    // turn back onto the same anchor.
                    if (element.Equals(u.Element) && anchorUid == u.AnchorUid)
                        continue;
                    GetImmediateCandidatesNoOrientation(u, element, anchorUid, candidates);
                }
            }
        }

        /// <summary>
        /// Adds at most one candidate: the neighbor of anchor in the given direction, if the path
        /// has one, keeping that direction.
        /// </summary>
        private void GetImmediateCandidate(
            FoundVertex predecessor,
            LinearNetworkElement path, NetworkElement.AnchorID anchor, LinearNetworkElement.LinearDirection direction,
            float distance,
            List<FoundVertex> candidates)
        {
            if (path.GetImmediateNeighbor(anchor, direction, out var neighbor))
            {
                candidates.Add(new FoundOrientedVertex(path, neighbor.Uid, direction,
                                                         distance + neighbor.ApproxDistance, predecessor));
            }
        }

        private void GetImmediateCandidatesNoOrientation(
            FoundOrientedVertex predecessor,
            NetworkElement element, NetworkElement.AnchorID anchor,
            List<FoundVertex> candidates)
        {
            // A linear element entered at a junction may be taken in either direction. Each
            // direction gets its own oriented vertex at the attachment, with no added distance and
            // u as its predecessor. That vertex is not a candidate itself; it is used as the
            // predecessor of the next step, so it still appears in reconstructed routes.
            if (element is LinearNetworkElement path)
            {
                GetImmediateCandidate(new FoundOrientedVertex(path, anchor, LinearNetworkElement.LinearDirection.Forward, predecessor.Distance, predecessor),
                                      path, anchor, LinearNetworkElement.LinearDirection.Forward, predecessor.Distance,
                                      candidates);
                GetImmediateCandidate(new FoundOrientedVertex(path, anchor, LinearNetworkElement.LinearDirection.Backward, predecessor.Distance, predecessor),
                                      path, anchor, LinearNetworkElement.LinearDirection.Backward, predecessor.Distance,
                                      candidates);
            }
            else
            {
                // A non-linear attachment is reached at no extra cost and is later expanded by the
                // fallback strategy.
                candidates.Add(new FoundVertex(element, anchor, predecessor.Distance, predecessor));
            }
        }
    }

    /// <summary>
    /// References an anchor of a specific <see cref="NetworkElement"/>.
    ///
    /// A <see cref="Vertex"/> can also be part of a <see cref="Route"/> to inform
    /// about its position in the search process.
    /// </summary>
    public class Vertex : IVertex
    {
        public NetworkElement Element { get; }
        public NetworkElement.AnchorID AnchorUid { get; }

        public Vertex(NetworkElement element, NetworkElement.AnchorID anchorUid)
        {
            Element = element;
            AnchorUid = anchorUid;
        }

        public override bool Equals(object obj)
        {
            // Check type
            if (obj is FoundVertex v) return Equals(v.Vertex);
            // Oriented and plain vertices are never equal, even at the same anchor. This matches
            // their hash codes, which differ through the direction.
            if (obj is OrientedVertex || obj is FoundOrientedVertex) return false;
            if (obj is not Vertex w) return false;

            // Compare elements
            return EqualsWithoutOrientation(w);
        }

        /// <summary>
        /// Compares only element and anchor, so it can match oriented and plain vertices with one
        /// another, as Search(start, end) needs.
        /// </summary>
        public bool EqualsWithoutOrientation(IVertex v)
        {
            return Element.Equals(v.Element) && AnchorUid == v.AnchorUid;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Element, AnchorUid);
        }

        public override string ToString()
        {
            return $"Vertex({AnchorUid} in {Element})";
        }

        public static bool operator ==(Vertex lhs, Vertex rhs)
        {
            // Both null counts as equal; otherwise it delegates to Equals, which also accepts a
            // FoundVertex on the right.
            return (lhs is null && rhs is null) || lhs?.Equals(rhs) == true;
        }
        public static bool operator !=(Vertex lhs, Vertex rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// Search calls this to make its start entry at distance 0; subclasses override it to keep
        /// their found type.
        /// </summary>
        public virtual FoundVertex CreateFoundVertex()
        {
            return new FoundVertex(this, 0, predecessor: null);
        }

        public virtual Vertex WithoutDirection()
        {
            return this;
        }

        public Vector3 GetPosition()
        {
            // The anchor is stored in the element's local space; the holder's Transform converts
            // it to a global position. The cast requires the holder to be an
            // INetworkElementHolder.
            return VectorUtils.ToGlobal(Element.GetAnchor(AnchorUid), ((INetworkElementHolder)Element.Holder).Transform);
        }
    }

    /// <summary>
    /// Represents a specific position on a LinearNetworkElement with an orientation.
    /// 
    /// !Use <see cref="FoundOrientedVertex"/> in combination with a search strategy to actually perform
    /// the search.</summary>
    public sealed class OrientedVertex : Vertex, IOrientedVertex
    {
        public LinearNetworkElement.LinearDirection Direction { get; }
        /// <summary>
        /// Always a cast that succeeds, because the only constructor takes a LinearNetworkElement.
        /// </summary>
        public LinearNetworkElement Path => (LinearNetworkElement)Element;

        public OrientedVertex(LinearNetworkElement element, NetworkElement.AnchorID anchorUid,
                              LinearNetworkElement.LinearDirection direction)
            : base(element, anchorUid)
        {
            Direction = direction;
        }

        public override bool Equals(object obj)
        {
            // Check type
            if (obj is FoundOrientedVertex v) return Equals(v.Vertex);
            if (obj is not OrientedVertex w) return false;

            // Direction is part of identity, so the forward and backward vertices at one anchor
            // are separate entries in the search.
            return Element.Equals(w.Element) && AnchorUid == w.AnchorUid && Direction == w.Direction;
        }

        public override int GetHashCode()
        {
            // Adds Direction to the base hash, consistent with the equality above.
            return HashCode.Combine(base.GetHashCode(), Direction);
        }

        public override string ToString()
        {
            return $"Vertex({AnchorUid} in {Element}, {Direction})";
        }

        public override FoundVertex CreateFoundVertex()
        {
            return new FoundOrientedVertex(this, 0, predecessor: null);
        }

        public override Vertex WithoutDirection()
        {
            // Drops the direction while keeping element and anchor.
            return new Vertex(Element, AnchorUid);
        }
    }

    /// <summary>
    /// References a <see cref="Vertex"/> that was found during a <see cref="NetworkSearch"/>.
    /// It contains additional information about the search such as the distance to the start
    /// of the search, properties, and the predecessor.
    /// </summary>
    public class FoundVertex : IVertex, IComparable<FoundVertex>
    {
        public Vertex Vertex { get; }
        /// <summary>
        /// Element and anchor are read through Vertex, so a FoundVertex is also usable anywhere an
        /// IVertex is expected.
        /// </summary>
        public NetworkElement Element => Vertex.Element;
        public NetworkElement.AnchorID AnchorUid => Vertex.AnchorUid;
        public float Distance { get; }
        /// <summary>
        /// Null only for a search start; ReconstructRoute follows this link back to the start.
        /// </summary>
        public FoundVertex Predecessor { get; }

        public FoundVertex(Vertex vertex, float distance, FoundVertex predecessor)
        {
            Vertex = vertex;
            Distance = distance;
            Predecessor = predecessor;
        }

        public FoundVertex(NetworkElement element, NetworkElement.AnchorID anchorUid,
                           float distance, FoundVertex predecessor)
            : this(new Vertex(element, anchorUid), distance, predecessor)
        {
        }

        public override bool Equals(object obj)
        {
            // Distance and predecessor are ignored; a FoundVertex equals another FoundVertex, or a
            // bare Vertex, for the same vertex.
            return Vertex.Equals(obj);
        }

        //! No overrides are needed, as Vertex.GetHashCode handles all cases.
        public override int GetHashCode()
        {
            return Vertex.GetHashCode();
        }

        public override string ToString()
        {
            return $"Vertex({AnchorUid} in {Element})";
        }

        int IComparable<FoundVertex>.CompareTo(FoundVertex other)
        {
            // Orders by accumulated distance only; this is what discovered.Min() uses to pick the
            // next vertex.
            return Distance.CompareTo(other.Distance);
        }

        public static bool operator ==(FoundVertex lhs, FoundVertex rhs)
        {
            return (lhs is null && rhs is null) || lhs?.Equals(rhs) == true;
        }
        public static bool operator !=(FoundVertex lhs, FoundVertex rhs)
        {
            return !(lhs == rhs);
        }
    }

    /// <summary>
    /// Similar to <see cref="OrientedVertex"/> but stores some information about the search.
    /// </summary>
    public sealed class FoundOrientedVertex : FoundVertex, IOrientedVertex
    {
        /// <summary>
        /// Succeeds because both constructors pass an OrientedVertex to the base.
        /// </summary>
        public OrientedVertex OrientedVertex => (OrientedVertex)Vertex;
        public LinearNetworkElement.LinearDirection Direction => OrientedVertex.Direction;
        public LinearNetworkElement Path => OrientedVertex.Path;

        public FoundOrientedVertex(OrientedVertex orientedVertex, float distance, FoundVertex predecessor)
            : base(orientedVertex, distance, predecessor)
        {
        }

        public FoundOrientedVertex(LinearNetworkElement path, NetworkElement.AnchorID anchorUid,
                                   LinearNetworkElement.LinearDirection direction,
                                   float distance, FoundVertex predecessor)
            : this(new OrientedVertex(path, anchorUid, direction), distance, predecessor)
        {
        }

        public override string ToString()
        {
            return $"Vertex({AnchorUid} in {Element}, {Direction})";
        }
    }

    public interface IVertex
    {
        NetworkElement Element { get; }
        NetworkElement.AnchorID AnchorUid { get; }
    }

    //! Note: All indicies take into account whether the path is reversed.
    public readonly struct PointInNetwork
    {
        public readonly LinearNetworkElement Path;
        public readonly SplineSegmentView SplineSegment;
        public readonly float LocalT;

        public PointInNetwork(LinearNetworkElement path, SplineSegmentView splineSegment, float localT)
        {
            Path = path;
            SplineSegment = splineSegment;
            LocalT = localT;
        }

        public RouteSegment GetRouteSegment(IVertex otherSegmentBorder, bool fromExternalToInternal)
        {
            // The anchor number of the neighbouring vertex on this path marks the external end of
            // the segment; the other end of the spline segment is taken as internal.
            var externalAnchor = Path.GetAnchorNumber(otherSegmentBorder.AnchorUid);
            var internalAnchor =
                externalAnchor == SplineSegment.StartAnchorNumber ? SplineSegment.EndAnchorNumber : SplineSegment.StartAnchorNumber;
            // The end type of the external anchor decides later, in RouteSegment.GetDistance,
            // which share of the segment length counts.
            return new RouteSegment(
                this,
                SplineSegment.GetEndType(externalAnchor),
                fromExternalToInternal
                    ? LinearNetworkElement.GetDirection(externalAnchor, internalAnchor)
                    : LinearNetworkElement.GetDirection(internalAnchor, externalAnchor)
            );
        }
    }

    public readonly struct RouteSegment
    {
        public readonly PointInNetwork InnerBorder;
        public readonly LinearNetworkElement.LinearEnd ExternalBorder;

        public readonly LinearNetworkElement.LinearDirection Direction;
        public SplineSegmentView SplineSegment => InnerBorder.SplineSegment;

        public RouteSegment(PointInNetwork innerBorder, LinearNetworkElement.LinearEnd externalBorder,
                            LinearNetworkElement.LinearDirection direction)
        {
            InnerBorder = innerBorder;
            ExternalBorder = externalBorder;
            Direction = direction;
        }

        public float GetDistance()
        {
            // LocalT splits the segment; Head counts the part before t and Tail the part after it.
            // Example: length 10 and t 0.3 give 3 for Head and 7 for Tail.
            var len = SplineSegment.ApproxLength();
            var t = InnerBorder.LocalT;
            return ExternalBorder switch
            {
                LinearNetworkElement.LinearEnd.Head => t * len,
                LinearNetworkElement.LinearEnd.Tail => (1 - t) * len,
                _ => throw new InvalidOperationException("Impossible exception.")
            };
        }
    }

    public class Route
    {
        public IReadOnlyList<FoundVertex> Vertices { get; }
        public RouteSegment? Start { get; }
        public RouteSegment? End { get; }

        public Route(IReadOnlyList<FoundVertex> vertices, RouteSegment? start, RouteSegment? end)
        {
            Vertices = vertices;
            Start = start;
            End = end;
        }

        public float GetDistance()
        {
            // An empty route has no end vertex and counts only its partial segments.
            return GetRouteDistance(Vertices.Count == 0 ? null : Vertices[^1], Start, End);
        }
    }

    public interface IOrientedVertex : IVertex
    {
        LinearNetworkElement.LinearDirection Direction { get; }
    }

    public interface ISearchStrategy
    {
        /// <summary>
        /// Implementations append candidates to result without clearing it; each candidate must
        /// carry its accumulated distance and currentVertex, or a vertex linked to it, as
        /// predecessor.
        /// </summary>
        void GetCandidatesNonAlloc(FoundVertex currentVertex, List<FoundVertex> result);
    }
}
