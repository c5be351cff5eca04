/*
 * Builds meshes for road strips and for the junction pieces where strips meet, keeping them in
 * step with each other. UpdateMesh recomputes one strip's offset points and then handles every
 * junction on its path. Each junction is sorted into one of three cases: every attachment is an
 * end, exactly one path passes through, or neither, which gets only a warning. For a handled
 * junction, the neighbouring strips are oriented to start at the junction, sorted by angle and cut
 * back where their edges cross, and the junction polygon or polygons are built from those cuts.
 * Each strip's RenderingCache is the shared state: offset points are written by
 * PrepareOffsetPoints, slice counts are raised by the slicing methods, and both are read when
 * meshes are built, so offset points must be prepared and counts reset before slicing. Junction
 * holders are created lazily and kept in junctionObjects.
 */
using Log = UnityEngine.Debug;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Base class for strip groups for roads and highways
/// With code implementing appearance of strips
/// </summary>
/// <typeparam name="THolder">Type of holder</typeparam>
/// <typeparam name="TElement">Type of strip</typeparam>
/// <typeparam name="TGroup">Type of the group (curiously recurring template pattern)</typeparam>
[ExecuteAlways]
public abstract class RenderingStripGroup<THolder, TElement, TGroup> : GroupOfHolders<THolder>
    where THolder : StripHolder<THolder, TElement, TGroup>
    where TElement : Strip
    where TGroup : RenderingStripGroup<THolder, TElement, TGroup>
{
    /// <summary>
    /// Maps each junction to the object that renders its mesh. The field is not serialized, so
    /// Initialize rebuilds it empty, and entries are added the first time a junction is processed
    /// by either junction-update method.
    /// </summary>
    [NonSerialized]
    protected Dictionary<Junction, JunctionHolder> junctionObjects;

    /// <summary>
    /// Lower and upper lookback bounds passed to PolylineUtils.ApplyDecrossing. The lower one is
    /// also the default number of consecutive worsening steps after which the closest-point scans
    /// give up.
    /// </summary>
    private const int DecrossingMinLookback = 5;
    private const int DecrossingMaxLookback = 200;

    #region Holder-holder helpers
    /// <summary>
    /// After the base refresh, entries whose JunctionHolder is null are dropped, so a junction
    /// whose holder is gone gets a new one on its next update.
    /// </summary>
    protected override void PrepareMembers()
    {
        base.PrepareMembers();

        // ToList collects the matches first, because removing from a Dictionary while enumerating
        // it throws.
        foreach (var kv in junctionObjects.Where(kv => kv.Value == null).ToList())
        {
            junctionObjects.Remove(kv.Key);
        }
    }

    protected override void Initialize()
    {
        base.Initialize();

        junctionObjects = new Dictionary<Junction, JunctionHolder>();
    }

    /// <summary>
    /// Finds holder that corresponds to a specific strip
    /// </summary>
    /// <param name="strip">Strip to find holder for</param>
    /// <returns>THolder</returns>
    public THolder GetHolder(TElement strip)
    {
        PrepareMembers();

        // A linear search by reference equality on Element. It returns null when no holder wraps
        // this strip.
        return members.FirstOrDefault(holder => holder.Element == strip);
    }

    /// <summary>
    /// Finds holder that corresponds to a specific path
    /// </summary>
    /// <param name="path">Path to find holder for</param>
    /// <returns>THolder</returns>
    public THolder GetHolder(LinearNetworkElement path)
    {
        PrepareMembers();

        // When several holders share the same path, the first in members order wins. Every member
        // is expected to have a non-null Element.
        return members.FirstOrDefault(holder => holder.Element.Path == path);
    }

    /// <summary>
    /// Check whether there is a holder corresponding to a specific path
    /// </summary>
    /// <param name="path">Path to find holder for</param>
    /// <returns>bool</returns>
    public bool HasHolder(LinearNetworkElement path)
    {
        // Goes through GetHolder, so it also refreshes members as a side effect.
        return GetHolder(path) != null;
    }
    #endregion

    #region Create meshes for strips and junctions between them
    /// <summary>
    /// Entry point for one strip. Its offset points are always recomputed (override true), while
    /// neighbours touched by its junctions reuse cached points unless they have none.
    /// </summary>
    public void UpdateMesh(THolder stripHolder)
    {
        PrepareMembers();

        PrepareOffsetPoints(stripHolder, true);

        var strip = stripHolder.Element;
        // The anchor uid is not needed here. Every junction on the path is processed, so a strip
        // with junctions at both ends gets both ends sliced.
        foreach (var (anchorUid, junction) in strip.Path.Junctions)
        {
            UpdateJunctionAndSliceStrips(stripHolder, junction);
        }

        // The strip's own mesh is built last because the junction passes above can raise its slice
        // counts, which are stored in RenderingCache and read when the mesh is built.
        stripHolder.MeshFilter.mesh = CreateStripMeshFromOffsetPoints(strip);
    }

    private void UpdateJunctionAndSliceStrips(THolder stripHolder, Junction junction)
    {
        // End-only junctions and junctions with one passing-through path use different shape
        // builders. With two or more passing-through paths nothing is built and any existing
        // junction mesh is left as it was.
        if (IsEndsOnly(junction))
        {
            UpdateEndOnlyJunctionAndSliceStrips(stripHolder, junction);
        }
        else if (HasExactlyOneNonEnd(junction))
        {
            UpdateOneEndJunctionAndSliceStrips(stripHolder, junction);
        }
        else
        {
            Log.LogWarning("Not generating any junction.");
        }
    }

    /// <summary>
    /// -----------------
    /// J junction between ends of two or more strips
    /// E ends of two or more strips
    /// -----------------
    /// J
    /// J
    /// JJJ       E
    ///   JJJ    E
    ///      J  E
    /// JJJJJJJJJ
    /// </summary>
    private void UpdateEndOnlyJunctionAndSliceStrips(THolder stripHolder, Junction junction)
    {
        Network network = stripHolder.PathHolder.Network;

        // Keeps only linear elements whose spline has more than one point. A single-point spline
        // leaves its offset point lists empty, so it could not be cut or contribute vertices.
        var linearAttachments = junction.Attachments
            .Where(att => att.NetworkElement is LinearNetworkElement)
            .Select(att => (att, path: (LinearNetworkElement)att.NetworkElement))
            .Where(a => a.path.Spline.Size > 1)
            .Select(a => new LinearAttachment(a.path, a.att.AnchorUid))
            .ToList();

        // Fewer than two strips means there is nothing to join, and the method returns before any
        // junction holder is created.
        if (linearAttachments.Count < 2) return;

        // Neighbouring holders, excluding the strip being updated, whose points were already
        // prepared by UpdateMesh. GetHolder yields null for a path that has no holder in this
        // group.
        var strips = linearAttachments
            .Select(att => (att, holder: GetHolder(att.Path)))
            .Where(a => a.holder != stripHolder)
            .Select(a => a.holder)
            .ToList();

        // If any attached path has no holder, the whole junction is skipped, because slicing and
        // shape building look up holders for every strip.
        if (!strips.All(holder => holder != null)) return;

        foreach (THolder holder in strips)
        {
            // With override false, only neighbours that have never been prepared compute offset
            // points; the rest keep their cache.
            PrepareOffsetPoints(holder, false);
        }

        // The result is sorted by angle, so consecutive entries are neighbours around the
        // junction. SliceStrips relies on this order.
        var orientedStrips = GetSortedOrientedStrips(linearAttachments);

        // Slicing only ever raises counts through Mathf.Max. Without this reset, cuts from an
        // earlier layout would remain after the strips moved apart.
        ResetSlicedPointsCounts(orientedStrips);
        SliceStrips(orientedStrips);
        Polygon junctionShape = GetEndJunctionShape(orientedStrips);
        // A holder is created once per junction and reused on later updates through
        // junctionObjects.
        if (!junctionObjects.TryGetValue(junction, out var junctionHolder))
        {
            junctionHolder = JunctionHolder.CreateNew(junction, gameObject);
            junctionObjects[junction] = junctionHolder;
        }
        junctionHolder.UpdatePosition(network);
        // The junction surface takes the height of the first attached strip; the other strips'
        // heights are not consulted.
        float junctionHeight = GetHolder(linearAttachments[0].Path).Element.Height;
        junctionHolder.UpdateMesh(CreateJunctionMesh(junction, junctionShape, junctionHeight));

        // Neighbours are rebuilt because their slice counts at this junction may have changed. The
        // updated strip's own mesh is built by UpdateMesh.
        foreach (THolder holder in strips)
        {
            holder.MeshFilter.mesh = CreateStripMeshFromOffsetPoints(holder.Element);
        }
    }

    /// <summary>
    /// ------------------
    /// J junction between non-end and other strips
    /// E ends of (possibly zero) other strips
    /// N end of the new strip
    /// ------------------
    ///      N
    ///      N
    ///      N
    /// JJ   N
    ///   J  N
    /// EJJJJ N
    /// EEEEEEN
    /// EE   NNNN
    ///  EEE     N
    ///     N    N
    ///          N
    /// </summary>
    private void UpdateOneEndJunctionAndSliceStrips(THolder stripHolder, Junction junction)
    {
        Network network = stripHolder.PathHolder.Network;

        // Only strips that end at this junction are collected, again skipping splines with fewer
        // than two points.
        var endsOfStrips = junction.Attachments
            .Where(att => att.NetworkElement is LinearNetworkElement && IsEndAttachment(att))
            .Select(att => (att, path: (LinearNetworkElement)att.NetworkElement))
            .Where(a => a.path.Spline.Size > 1)
            .Select(a => new LinearAttachment(a.path, a.att.AnchorUid))
            .ToList();

        // If no strip ends here, there is nothing to cut against the passing-through path.
        if (endsOfStrips.Count == 0) return;

        // First cannot fail here. HasExactlyOneNonEnd guarantees one non-end attachment, and
        // IsEndAttachment reports every non-linear element as an end, so that attachment is
        // linear.
        var nonEndAttachment = junction.Attachments
            .Where(att => att.NetworkElement is LinearNetworkElement && !IsEndAttachment(att))
            .Select(att => new LinearAttachment((LinearNetworkElement)att.NetworkElement, att.AnchorUid))
            .First();

        // Unlike the end-only case, this list also includes the passing-through strip and does not
        // filter out single-point splines, so all of their offset points get prepared.
        var strips = junction.Attachments
            .Where(att => att.NetworkElement is LinearNetworkElement)
            .Select(att => (att, holder: GetHolder((LinearNetworkElement)att.NetworkElement)))
            .Where(a => a.holder != stripHolder)
            .Select(a => a.holder)
            .ToList();

        if (!strips.All(holder => holder != null)) return;

        foreach (THolder holder in strips)
        {
            PrepareOffsetPoints(holder, false);
        }

        // Only the ending strips are oriented and sorted. The passing-through strip is handled by
        // side in SliceStripsIncludingNonEnd.
        var orientedEndStrips = GetSortedOrientedStrips(endsOfStrips);

        ResetSlicedPointsCounts(orientedEndStrips);
        // Returns zero, one or two polygons: one for each side of the passing-through strip that
        // the ending strips reach.
        var junctionShapes = SliceStripsIncludingNonEnd(nonEndAttachment, orientedEndStrips);
        if (!junctionObjects.TryGetValue(junction, out var junctionHolder))
        {
            junctionHolder = JunctionHolder.CreateNew(junction, gameObject);
            junctionObjects[junction] = junctionHolder;
        }
        junctionHolder.UpdatePosition(network);
        // Here the height comes from the passing-through strip.
        float junctionHeight = GetHolder(nonEndAttachment.Path).Element.Height;
        junctionHolder.UpdateMesh(CreateJunctionMesh(junction, junctionShapes, junctionHeight));

        foreach (THolder holder in strips)
        {
            holder.MeshFilter.mesh = CreateStripMeshFromOffsetPoints(holder.Element);
        }
    }

    /// <summary>
    /// Resets only the counts at the junction end of each strip. SlicedPointsAtStart resolves to
    /// head or tail by orientation, so any cut at the strip's far end is kept.
    /// </summary>
    private void ResetSlicedPointsCounts(List<OrientedStrip<TElement>> strips)
    {
        foreach (var strip in strips)
        {
            strip.SlicedPointsAtStart.Get(Side.Left) = 0;
            strip.SlicedPointsAtStart.Get(Side.Right) = 0;
        }
    }

    /// <summary>
    /// -----------------------------------
    /// Two functions below work with this
    /// -----------------------------------
    ///      A       - non-end Attachment
    ///      N       - non-end strip
    ///      N     M - other element
    ///      N       - non-end strip
    ///      N       - non-end strip
    ///      N       - non-end strip
    ///      N       - non-end strip
    /// KKKKKKKKKJJJJ
    /// JJJJMMMMKOOOO
    /// OOOOOOOOLLLLL
    /// BBBBAAAAALL
    /// BBB     L
    ///     C   L
    /// </summary>
    private List<Polygon> SliceStripsIncludingNonEnd(LinearAttachment nonEndAttachment, List<OrientedStrip<TElement>> orientedEndStrips)
    {
        // Ending strips are first cut against each other in angular order, then against both sides
        // of the passing-through strip.
        THolder nonEndHolder = GetHolder(nonEndAttachment.Path);

        SliceStrips(orientedEndStrips);

        // Side A is the passing-through strip's left edge and side B its right edge. Both are
        // turned into global coordinates so they can be compared with points of strips that have
        // other transforms.
        var nonEndOffsetPointsA = nonEndHolder.Element.RenderingCache.CachedOffsetPoints.Get(Side.Left)
            .Select(p => VectorUtils.ToGlobal(p, nonEndHolder.transform)).ToList();
        var nonEndOffsetPointsB = nonEndHolder.Element.RenderingCache.CachedOffsetPoints.Get(Side.Right)
            .Select(p => VectorUtils.ToGlobal(p, nonEndHolder.transform)).ToList();
        Vector3 nonEndAnchor = VectorUtils.ToGlobal(nonEndAttachment.Path.GetAnchor(nonEndAttachment.AnchorUid), nonEndHolder.transform);

        // For each oriented strip we find a range of points that are close to nonEndHolder points on the same side
        var rangesA = new List<OrientedStrip<TElement>>();
        // rangesA and rangesB collect the ending strips that touch each side. The min and max
        // indices span the touched part of that side across all strips. minStrip is the strip with
        // the smallest A index, and maxStrip is the strip with the smallest B index.
        var rangesB = new List<OrientedStrip<TElement>>();
        int? minIdxA = null;
        int? maxIdxA = null;
        int? minIdxB = null;
        int? maxIdxB = null;
        OrientedStrip<TElement> minStrip = null;
        OrientedStrip<TElement> maxStrip = null;
        foreach (OrientedStrip<TElement> endStrip in orientedEndStrips)
        {
            SliceNonEnd(endStrip, nonEndHolder, nonEndAttachment.AnchorUid,
                nonEndOffsetPointsA, nonEndOffsetPointsB,
                out int? minNonEndIdxA, out int? maxNonEndIdxA,
                out int? minNonEndIdxB, out int? maxNonEndIdxB);

            // A strip whose contacts produce both an A range and a B range is counted only on side
            // A.
            if (minNonEndIdxA != null && maxNonEndIdxA != null)
            {
                rangesA.Add(endStrip);
                // Example: two strips touching A at indices 10..14 and 20..25 give minIdxA 10
                // (with minStrip the first strip) and maxIdxA 25.
                if (minIdxA == null || minNonEndIdxA < minIdxA)
                {
                    minIdxA = minNonEndIdxA;
                    minStrip = endStrip;
                }
                if (maxIdxA == null || maxNonEndIdxA > maxIdxA)
                {
                    maxIdxA = maxNonEndIdxA;
                }
            }
            else if (minNonEndIdxB != null && maxNonEndIdxB != null)
            {
                rangesB.Add(endStrip);
                if (minIdxB == null || minNonEndIdxB < minIdxB)
                {
                    minIdxB = minNonEndIdxB;
                    maxStrip = endStrip;
                }
                if (maxIdxB == null || maxNonEndIdxB > maxIdxB)
                {
                    maxIdxB = maxNonEndIdxB;
                }
            }

            // Not immediately clear how can't both NonEndIdxA and NonEndIdxB be defined
            // Because strip's width can't be larger than the approximate gap
            // Kinda assumption, I don't know how to prove/disprove it
        }

        var junctionShapes = new List<Polygon>();

        // Share parts that surround each endStrip with things
        if (minStrip != null)
        {
            // The list keeps its angular order but is rotated so vertex building starts from the
            // strip with the lowest touched index.
            CollectionUtils.RotateToStartWith(rangesA, minStrip);
            // The range is inclusive: indices 10..25 give a count of 25-10+1 = 16 points.
            // AddNonEndPartOfJunction shifts and may reverse this list in place.
            junctionShapes.Add(GetNonEndJunctionShape(
                new List<Vector3>(nonEndOffsetPointsA.GetRange(minIdxA.Value, maxIdxA.Value - minIdxA.Value + 1)),
                rangesA, nonEndAnchor, Side.Left));
        }

        if (maxStrip != null)
        {
            // Same as side A but for the right edge, with the rotation starting from maxStrip.
            CollectionUtils.RotateToStartWith(rangesB, maxStrip);
            junctionShapes.Add(GetNonEndJunctionShape(
                new List<Vector3>(nonEndOffsetPointsB.GetRange(minIdxB.Value, maxIdxB.Value - minIdxB.Value + 1)),
                rangesB, nonEndAnchor, Side.Right));
        }

        return junctionShapes;
    }

    /// <summary>
    /// Slice the start of an end strip where it comes close to the non-end strip
    /// and find ranges of non-end offset points lying close to it
    /// </summary>
    /// <param name="endStrip">End strip to slice</param>
    /// <param name="nonEndHolder">Holder of the non-end strip</param>
    private void SliceNonEnd(OrientedStrip<TElement> endStrip, THolder nonEndHolder, NetworkElement.AnchorID nonEndAnchorUid,
        List<Vector3> nonEndOffsetPointsA, List<Vector3> nonEndOffsetPointsB,
        out int? minNonEndIdxA, out int? maxNonEndIdxA, out int? minNonEndIdxB, out int? maxNonEndIdxB)
    {
        // Here the A and B names are local to the ending strip: startOffsetPointsA is its right
        // edge and startOffsetPointsB its left edge, both oriented to run away from the junction.
        THolder endHolder = GetHolder(endStrip.Strip);

        Vector3 startAnchorGlobal = VectorUtils.ToGlobal(endStrip.GetAnchor(BezierSpline.AnchorNumber.Head), endHolder.transform);
        List<Vector3> startOffsetPointsA = endStrip.RightOffsetPoints.Select(p => VectorUtils.ToGlobal(p, endHolder.transform)).ToList();
        List<Vector3> startOffsetPointsB = endStrip.LeftOffsetPoints.Select(p => VectorUtils.ToGlobal(p, endHolder.transform)).ToList();
        Vector3 endAnchorGlobal = VectorUtils.ToGlobal(nonEndHolder.Element.Path.GetAnchor(nonEndAnchorUid), nonEndHolder.transform);

        int sideMargin = 0;
        // When the ending strip lies on the same path as the passing-through strip, a margin is
        // excluded at both ends of the closest-point search. Example: width 4 and gap 1 give
        // (int)(4/1*1.5) = 6 points skipped at each end.
        if (endStrip.Strip.Path == nonEndHolder.Element.Path)
        {
            sideMargin = (int) ((endHolder.Element.Width / endHolder.ApproxGapBetweenOffsetPoints) * 1.5f);
        }

        // The closest left-edge point of the passing-through strip to its anchor becomes the index
        // where both contact scans start.
        int nonEndIdx = GetIdxOfClosest(nonEndOffsetPointsA, endAnchorGlobal, sideMargin);

        // Two points count as close when they are within the sum of both strips' gaps. Example:
        // gaps 0.5 and 1 give 1.5, which is compared as the squared distance 2.25.
        float proximityThreshold = endHolder.ApproxGapBetweenOffsetPoints + nonEndHolder.ApproxGapBetweenOffsetPoints;

        minNonEndIdxA = null;
        maxNonEndIdxA = null;
        minNonEndIdxB = null;
        maxNonEndIdxB = null;

        // The ending strip's left edge is searched for contact with the passing-through strip's
        // left (A) and right (B) edges.
        var (startIdxA, startNonEndIdxA) = GetSlicedPointsNonEnd(
            startOffsetPointsB, nonEndOffsetPointsA, nonEndIdx, proximityThreshold);
        var (startIdxB, startNonEndIdxB) = GetSlicedPointsNonEnd(
            startOffsetPointsB, nonEndOffsetPointsB, nonEndIdx, proximityThreshold);

        int? startIdx;
        // The side with the larger ending-strip index, meaning the deeper cut, wins. A null result
        // loses, and a tie goes to side B.
        if (startIdxB == null || (startIdxA != null && startIdxA.Value > startIdxB.Value))
        {
            startIdx = startIdxA;
            // The out values were just set to null, so these lines set both the min and the max to
            // the same contact index.
            if (minNonEndIdxA == null || startNonEndIdxA.Value < minNonEndIdxA.Value) minNonEndIdxA = startNonEndIdxA;
            if (maxNonEndIdxA == null || startNonEndIdxA.Value > maxNonEndIdxA.Value) maxNonEndIdxA = startNonEndIdxA;
        }
        else
        {
            startIdx = startIdxB;
            if (minNonEndIdxB == null || startNonEndIdxB.Value < minNonEndIdxB.Value) minNonEndIdxB = startNonEndIdxB;
            if (maxNonEndIdxB == null || startNonEndIdxB.Value > maxNonEndIdxB.Value) maxNonEndIdxB = startNonEndIdxB;
        }

        int? endIdx;
        // The ending strip's right edge is searched against both sides in the same way, and its
        // contact extends the range chosen for that side.
        var (endIdxA, endNonEndIdxA) = GetSlicedPointsNonEnd(
            startOffsetPointsA, nonEndOffsetPointsA, nonEndIdx, proximityThreshold);
        var (endIdxB, endNonEndIdxB) = GetSlicedPointsNonEnd(
            startOffsetPointsA, nonEndOffsetPointsB, nonEndIdx, proximityThreshold);

        if (endIdxB == null || (endIdxA != null && endIdxA.Value > endIdxB.Value))
        {
            endIdx = endIdxA;
            // The null checks keep an empty contact from overwriting a range recorded by the
            // left-edge contact.
            if (endNonEndIdxA != null && (minNonEndIdxA == null || endNonEndIdxA.Value < minNonEndIdxA.Value)) minNonEndIdxA = endNonEndIdxA;
            if (endNonEndIdxA != null && (maxNonEndIdxA == null || endNonEndIdxA.Value > maxNonEndIdxA.Value)) maxNonEndIdxA = endNonEndIdxA;
        }
        else
        {
            endIdx = endIdxB;
            if (endNonEndIdxB != null && (minNonEndIdxB == null || endNonEndIdxB.Value < minNonEndIdxB.Value)) minNonEndIdxB = endNonEndIdxB;
            if (endNonEndIdxB != null && (maxNonEndIdxB == null || endNonEndIdxB.Value > maxNonEndIdxB.Value)) maxNonEndIdxB = endNonEndIdxB;
        }

        // Counts are only raised, never lowered, and a null contact becomes 0, meaning no cut. The
        // left count comes from the left-edge contact and the right count from the right-edge
        // contact.
        endStrip.SlicedPointsAtStart.Get(Side.Left) = Mathf.Max(endStrip.SlicedPointsAtStart.Get(Side.Left), startIdx ?? 0);
        endStrip.SlicedPointsAtStart.Get(Side.Right) = Mathf.Max(endStrip.SlicedPointsAtStart.Get(Side.Right), endIdx ?? 0);
    }

    /// <summary>
    /// Check whether parts of both endOffsetPoints and nonEndOffsetPoints lie within proximityThreshold from each other,
    /// searching from startNonEndOffsetPoint in both directions
    /// </summary>
    /// <param name="endOffsetPoints">Offset points of a strip's end</param>
    /// <param name="nonEndOffsetPoints">Offset points of othe strip (len>=1)</param>
    /// <param name="startNonEndOffsetPoint">Index of start point among nonEndOffsetPoints</param>
    /// <param name="proximityThreshold">Max distance between two points for them to be considered close</param>
    /// <returns>
    /// Tuple of:
    /// - index of the close point among endOffsetPoints
    /// - index of the close point among nonEndOffsetPoints
    /// (null, null) if there's no such points
    /// </returns>
    private (int?, int?) GetSlicedPointsNonEnd(List<Vector3> endOffsetPoints, List<Vector3> nonEndOffsetPoints,
        int startNonEndOffsetPoint, float proximityThreshold)
    {
        // Scans from the start index both up (+1) and down (-1) the passing-through points. The
        // result with the larger ending-strip index wins, a null result loses, and a tie goes to
        // the downward (-1) scan.
        var (downEndIdx, downNonEndIdx) = GetSlicedPointsNonEnd(endOffsetPoints, nonEndOffsetPoints, startNonEndOffsetPoint, proximityThreshold, 1);
        var (upEndIdx, upNonEndIdx) = GetSlicedPointsNonEnd(endOffsetPoints, nonEndOffsetPoints, startNonEndOffsetPoint, proximityThreshold, -1);

        if (upEndIdx == null || (downEndIdx != null && downEndIdx.Value > upEndIdx.Value))
        {
            return (downEndIdx, downNonEndIdx);
        }
        else
        {
            return (upEndIdx, upNonEndIdx);
        }
    }

    /// <summary>
    /// Walks the passing-through points from the start index in one direction. For each point it
    /// finds the nearest ending-strip point and returns the first pair within the threshold. A step
    /// whose distance grows over the previous step counts as a failure, and any non-growing step
    /// resets the count. Example: with the default of 5, five steps in a row moving away end the
    /// scan with (null, null).
    /// </summary>
    private (int?, int?) GetSlicedPointsNonEnd(List<Vector3> endOffsetPoints, List<Vector3> nonEndOffsetPoints, int startNonEndOffsetPoint,
        float proximityThreshold, int direction, int stopAfterFailures = DecrossingMinLookback)
    {
        int failures = 0;
        float lastSqDistance = 0f;
        // The loop condition keeps i inside the list, so a start index outside the range returns
        // (null, null) at once.
        for (int i = startNonEndOffsetPoint; i >= 0 && i < nonEndOffsetPoints.Count; i += direction)
        {
            var nonEndPoint = nonEndOffsetPoints[i];
            int closestIdx = GetIdxOfCloseCountFailures(endOffsetPoints, nonEndPoint, stopAfterFailures);
            // endOffsetPoints must be non-empty, because index 0 is returned even when there are
            // no points.
            float distance = (nonEndPoint - endOffsetPoints[closestIdx]).sqrMagnitude;

            // Squared lengths are compared to avoid square roots, so the threshold is squared too.
            if (distance <= proximityThreshold * proximityThreshold)
            {
                return (closestIdx, i);
            }
            else if (i != startNonEndOffsetPoint && distance > lastSqDistance)
            {
                failures++;

                if (failures >= stopAfterFailures)
                {
                    break;
                }
            }
            else
            {
                failures = 0;
            }

            lastSqDistance = distance;
        }

        return (null, null);
    }

    /// <summary>
    /// Finds the nearest point while skipping sideMargins indices at each end of the list. If the
    /// margins would cover the whole list they are dropped. Example: with 10 points, a margin of 6
    /// gives 10-12 &lt;= 0, so nothing is skipped; a margin of 4 searches indices 4..5. An empty
    /// list yields 0.
    /// </summary>
    private int GetIdxOfClosest(List<Vector3> points, Vector3 point, int sideMargins = 0)
    {
        if (points.Count - 2 * sideMargins <= 0) sideMargins = 0;

        int closestIdx = 0;
        float closestDistance = 0f;
        for (int i = sideMargins; i < points.Count - sideMargins; i++)
        {
            float distance = (points[i] - point).sqrMagnitude;
            // The first scanned index always seeds the minimum, since closestDistance starts at 0.
            if (i == sideMargins || distance < closestDistance)
            {
                closestIdx = i;
                closestDistance = distance;
            }
        }

        return closestIdx;
    }

    /// <summary>
    /// Like GetIdxOfClosest but scanning from index 0. It stops after stopAfterFailures consecutive
    /// growing distances, so short bumps are passed over, and it returns the nearest point seen so
    /// far. An empty list yields 0.
    /// </summary>
    private int GetIdxOfCloseCountFailures(List<Vector3> points, Vector3 point, int stopAfterFailures = DecrossingMinLookback)
    {
        int failures = 0;

        int closestIdx = 0;
        float closestDistance = 0f;
        float lastDistance = 0f;

        for (int i = 0; i < points.Count; i++)
        {
            float distance = (points[i] - point).sqrMagnitude;

            if (i == 0 || distance < closestDistance)
            {
                closestIdx = i;
                closestDistance = distance;
            }

            if (i > 0)
            {
                if (distance > lastDistance)
                {
                    failures++;

                    if (failures >= stopAfterFailures)
                    {
                        break;
                    }
                }
                else
                {
                    failures = 0;
                }
            }

            lastDistance = distance;
        }

        return closestIdx;
    }

    /// <summary>
    /// Get shape of junction that only consists of slices of strips' heads
    /// </summary>
    private Polygon GetEndJunctionShape(List<OrientedStrip<TElement>> slicedStrips)
    {
        // Strips are visited in angular order. Each strip adds its cut edge: the left point at the
        // left count, then the point at the larger count on the side cut less (if the counts
        // differ), then the right point at the right count. Example: left 3, right 5 adds Left[3],
        // Left[5], Right[5]. Vertices are relative to each strip's own head anchor in global
        // space, and each count must be below its point count.
        var vertices = new List<Vector3>();
        foreach (var slicedStrip in slicedStrips)
        {
            Transform stripTransform = GetHolder(slicedStrip.Strip).transform;
            Vector3 anchorGlobal = VectorUtils.ToGlobal(slicedStrip.GetAnchor(BezierSpline.AnchorNumber.Head), stripTransform);
            Vector3 PointToVertex(Vector3 point) => VectorUtils.ToGlobal(point, stripTransform) - anchorGlobal;

            int numLeft = slicedStrip.SlicedPointsAtStart.Get(Side.Left);
            int numRight = slicedStrip.SlicedPointsAtStart.Get(Side.Right);
            int numCommon = Mathf.Max(numLeft, numRight);

            vertices.Add(PointToVertex(slicedStrip.LeftOffsetPoints[numLeft]));
            if (numLeft != numCommon)
            {
                vertices.Add(PointToVertex(slicedStrip.LeftOffsetPoints[numCommon]));
            }
            if (numRight != numCommon)
            {
                vertices.Add(PointToVertex(slicedStrip.RightOffsetPoints[numCommon]));
            }
            vertices.Add(PointToVertex(slicedStrip.RightOffsetPoints[numRight]));
        }

        return new Polygon(vertices);
    }

    /// <summary>
    /// Get shape of junction that consists of slices of strips' heads and nonEndPart, as well
    /// </summary>
    private Polygon GetNonEndJunctionShape(List<Vector3> nonEndPart, List<OrientedStrip<TElement>> slicedStrips, Vector3 nonEndAnchor, Side stripSide)
    {
        // Builds the same per-strip cut edges as GetEndJunctionShape, then splices in the touched
        // stretch of the passing-through strip's edge.
        var vertices = new List<Vector3>();
        for (int i = 0; i < slicedStrips.Count; i++)
        {
            OrientedStrip<TElement> strip = slicedStrips[i];
            Transform stripTransform = GetHolder(strip.Strip).transform;
            Vector3 anchorGlobal = VectorUtils.ToGlobal(strip.GetAnchor(BezierSpline.AnchorNumber.Head), stripTransform);
            Vector3 PointToVertex(Vector3 point) => VectorUtils.ToGlobal(point, stripTransform) - anchorGlobal;

            int numLeft = strip.SlicedPointsAtStart.Get(Side.Left);
            int numRight = strip.SlicedPointsAtStart.Get(Side.Right);
            int numCommon = Mathf.Max(numLeft, numRight);

            vertices.Add(PointToVertex(strip.LeftOffsetPoints[numLeft]));
            if (numLeft != numCommon)
            {
                vertices.Add(PointToVertex(strip.LeftOffsetPoints[numCommon]));
            }
            if (numRight != numCommon)
            {
                vertices.Add(PointToVertex(strip.RightOffsetPoints[numCommon]));
            }
            vertices.Add(PointToVertex(strip.RightOffsetPoints[numRight]));
        }

        AddNonEndPartOfJunction(nonEndPart, nonEndAnchor, stripSide, vertices);

        return new Polygon(vertices);
    }

    /// <summary>
    /// Adds vertices that belong to non-end strip inside a junction
    /// </summary>
    /// <param name="nonEndPart">Part of non-end strip that is close to the end one (in global coordinates)</param>
    /// <param name="nonEndAnchor">Anchor of the non-end strip (anchor of nonEndPart)</param>
    /// <param name="stripSide">Which side of non-end strip we should add</param>
    /// <param name="vertices">List of vertices</param>
    private void AddNonEndPartOfJunction(List<Vector3> nonEndPart, Vector3 nonEndAnchor, Side stripSide, List<Vector3> vertices)
    {
        // The endpoints are made relative to the passing-through anchor to match the
        // anchor-relative vertices.
        var nonEndStartPoint = nonEndPart.First() - nonEndAnchor;
        var nonEndEndPoint = nonEndPart.Last() - nonEndAnchor;

        int nonEndStartIdx = 0;
        int nonEndEndIdx = 0;

        // Finds the polygon vertices nearest to the first and the last point of the
        // passing-through stretch. Vertex 0 is the starting candidate for both.
        for (int i=1; i<vertices.Count; i++)
        {
            var vertex = vertices[i];
            if (Vector3.Distance(vertex, nonEndStartPoint) < Vector3.Distance(vertices[nonEndStartIdx], nonEndStartPoint))
            {
                nonEndStartIdx = i;
            }
            if (Vector3.Distance(vertex, nonEndEndPoint) < Vector3.Distance(vertices[nonEndEndIdx], nonEndEndPoint))
            {
                nonEndEndIdx = i;
            }
        }

        // The stretch is inserted only when the two nearest vertices are equal or neighbours
        // around the polygon, counting the wrap. Example with 8 vertices: indices 2 and 3 give 1,
        // which is accepted; 0 and 7 give min(7,1) = 1, which is accepted; 2 and 5 give min(3,5) =
        // 3, so the method warns and inserts nothing.
        var rangeSize = Mathf.Abs(nonEndStartIdx - nonEndEndIdx);
        var remainingRange = vertices.Count - rangeSize;
        if (Mathf.Min(rangeSize, remainingRange) > 1)
        {
            Debug.LogWarning($"Couldn't find where to insert non-end part of the junction (range was from {nonEndStartIdx} to {nonEndEndIdx} with {vertices.Count} vertices).");
            return;
        }

        // To make endStrip polygon line does not cross nonEndHolder polygon line,
        // shift the non-end offset points towards the other side
        ApproximatelyShiftPoints(nonEndPart, stripSide.OtherSide(), 0.8f);

        // Just in case
        if (nonEndStartIdx == (nonEndEndIdx + 1) % vertices.Count)
        {
            nonEndPart.Reverse();
            (nonEndStartIdx, nonEndEndIdx) = (nonEndEndIdx, nonEndStartIdx);
        }

        // Inserted after the start vertex, so the stretch lies between the two matched vertices.
        // Points are shifted in global space and only then made anchor-relative.
        vertices.InsertRange((nonEndStartIdx + 1) % vertices.Count, nonEndPart.Select(p => p - nonEndAnchor));
    }

    /// <summary>
    /// Moves each point sideways by amount, perpendicular to its local direction, which is
    /// estimated from the previous and next points. lastPoint holds the unshifted point, so earlier
    /// shifts do not bend later directions. Lists with fewer than two points have no direction and
    /// are left alone.
    /// </summary>
    private void ApproximatelyShiftPoints(List<Vector3> points, Side side, float amount)
    {
        if (points.Count <= 1) return;

        Vector3? lastPoint = null;
        for (int i = 0; i < points.Count; i++)
        {
            var currentPoint = points[i];
            var nextPoint = i < points.Count - 1 ? points[i + 1] : (Vector3?)null;
            var direction = VectorUtils.ForwardDirection(lastPoint, currentPoint, nextPoint);
            // The left direction is the negated right rotation.
            var shiftDirection = (side == Side.Right) ? VectorUtils.RotateRight2D(direction) : -VectorUtils.RotateRight2D(direction);

            points[i] = currentPoint + shiftDirection * amount;

            lastPoint = currentPoint;
        }
    }

    /// <summary>
    /// Crop each strip's sides so the don't cross each other
    /// </summary>
    private void SliceStrips(List<OrientedStrip<TElement>> orientedStrips)
    {
        // Cuts every pair of angular neighbours, including the last with the first. Example with 3
        // strips: (0,1), (1,2), (2,0). With 2 strips both (0,1) and (1,0) run, so both gaps
        // between them are cut.
        if (orientedStrips.Count <= 1) return;

        for (int i = 0; i < orientedStrips.Count; i++)
        {
            var j = (i + 1) % orientedStrips.Count;

            var leftStrip = orientedStrips[i];
            var rightStrip = orientedStrips[j];

            SliceStrips(leftStrip, rightStrip);
        }
    }

    /// <summary>
    /// Orients strips so that they start at the junction and sorts them by direction
    /// </summary>
    /// <param name="attachments">Attachments</param>
    /// <returns>Oriented strips sorted by angle</returns>
    private List<OrientedStrip<TElement>> GetSortedOrientedStrips(List<LinearAttachment> attachments)
    {
        // A strip attached by its tail is reversed, so in every entry the points and the tangent
        // run away from the junction. Every attachment must have a holder; the callers check this
        // before calling.
        var holders = attachments.Select(att => GetHolder(att.Path)).ToList();
        var orientedStrips = Enumerable.Range(0, attachments.Count).Select((attIdx) =>
        {
            var otherPath = attachments[attIdx].Path;
            var otherEnd = otherPath.GetEndType(attachments[attIdx].AnchorUid);
            return OrientedStrip<TElement>.StartingFrom(holders[attIdx].Element, otherEnd);
        }).ToList();

        CollectionUtils.SortBy(orientedStrips, strip =>
        {
            var stripTransform = GetHolder(strip.Strip).transform;
            // The tangent at t = 0 of the oriented strip is its direction leaving the junction.
            // The signed angle around up from forward, from -180 to 180 degrees, orders the strips
            // around the junction.
            var direction = VectorUtils.DirectionToGlobal(strip.Tangent(0), stripTransform);
            return Vector3.SignedAngle(Vector3.forward, direction, Vector3.up);
        });

        return orientedStrips;
    }

    /// <summary>
    /// Shorten left Strip and right Strip up to the point where they cross
    /// </summary>
    private void SliceStrips(OrientedStrip<TElement> leftStrip, OrientedStrip<TElement> rightStrip)
    {
        // Compares the left strip's right edge with the right strip's left edge, which are the two
        // edges facing each other across the gap. Points are taken relative to each strip's own
        // head anchor in global space.
        THolder leftHolder = GetHolder(leftStrip.Strip);
        THolder rightHolder = GetHolder(rightStrip.Strip);
        Transform leftTransform = leftHolder.transform;
        Transform rightTransform = rightHolder.transform;

        Vector3 leftAnchor = leftStrip.GetAnchor(BezierSpline.AnchorNumber.Head);
        Vector3 rightAnchor = rightStrip.GetAnchor(BezierSpline.AnchorNumber.Head);

        var leftRightPoints = leftStrip.RightOffsetPoints.Select(p => VectorUtils.ToGlobal(p, leftTransform) - VectorUtils.ToGlobal(leftAnchor, leftTransform)).ToList();
        var rightLeftPoints = rightStrip.LeftOffsetPoints.Select(p => VectorUtils.ToGlobal(p, rightTransform) - VectorUtils.ToGlobal(rightAnchor, rightTransform)).ToList();
        // The intersection tolerance is twice the smaller gap. Example: gaps 1 and 0.5 give 1.0.
        float maxDistance = 2 * Mathf.Min(leftHolder.ApproxGapBetweenOffsetPoints, rightHolder.ApproxGapBetweenOffsetPoints);

        // We use the fact that leftStrip.RightPathPoints and rightStrip.LeftPathPoints are made the way so
        // that if they don't interest, both leftStrip and rightStrip should be shortened (maybe partially)

        if (PolylineUtils.FindPolylinesIntersection(leftRightPoints, rightLeftPoints, maxDistance, out var leftSlicedPoints, out var rightSlicedPoints))
        {
            // Max keeps the deepest cut a strip receives from either of its two neighbours.
            leftStrip.SlicedPointsAtStart.Get(Side.Right) = Mathf.Max(leftStrip.SlicedPointsAtStart.Get(Side.Right), leftSlicedPoints);
            rightStrip.SlicedPointsAtStart.Get(Side.Left) = Mathf.Max(rightStrip.SlicedPointsAtStart.Get(Side.Left), rightSlicedPoints);
        }
    }
    #endregion

    #region Just plain logic
    /// <summary>
    /// A junction with no attachments also counts as ends-only. That case then returns early
    /// because fewer than two strips are found.
    /// </summary>
    private static bool IsEndsOnly(Junction junction)
    {
        foreach (var att in junction.Attachments)
        {
            if (!IsEndAttachment(att)) return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false both when there is no non-end attachment and when there are two or more.
    /// </summary>
    private static bool HasExactlyOneNonEnd(Junction junction)
    {
        bool nonEndAttachmentMet = false;

        foreach (var att in junction.Attachments)
        {
            if (!IsEndAttachment(att))
            {
                if (nonEndAttachmentMet) return false;
                nonEndAttachmentMet = true;
            }
        }

        return nonEndAttachmentMet;
    }

    /// <summary>
    /// An attachment is an end when its anchor is the spline's head or tail. Non-linear elements
    /// always count as ends, so they never stop a junction from being handled.
    /// </summary>
    private static bool IsEndAttachment(Junction.Attachment att)
    {
        if (att.NetworkElement is LinearNetworkElement path)
        {
            var anchor = path.GetAnchorNumber(att.AnchorUid);
            return anchor.IsHead(path.Spline) || anchor.IsTail(path.Spline);
        }

        return true;
    }
    #endregion

    /// <summary>
    /// Computes and caches offset points of both sides and of the center of a strip
    /// </summary>
    /// <param name="stripHolder">Holder of the strip</param>
    /// <param name="overrideIfCached">Recompute even if the points are already cached</param>
    private void PrepareOffsetPoints(THolder stripHolder, bool overrideIfCached)
    {
        Strip strip = stripHolder.Element;
        // Cached points are reused unless an override is requested. The other slicing and shape
        // methods require the cache to exist before they run.
        if (strip.RenderingCache != null && !overrideIfCached) return;

        var leftPoints = new List<Vector3>();
        var rightPoints = new List<Vector3>();
        var centerPoints = new List<Vector3>();
        BezierSpline spline = strip.Path.Spline;
        // A path with an offset shifts the whole strip sideways. Example: width 4 and offset 1 put
        // the right edge 3 to the right, the left edge 1 to the left, and the center 1 to the
        // right of the spline.
        float offset = strip.Path is OffsetPath offsetPath ? offsetPath.Offset : 0f;

        // A spline of one point leaves all three lists empty, and the empty lists are still
        // cached.
        if (spline.Points.Count > 1)
        {
            var sampledPoints = spline.SamplePoints(stripHolder.SampledOffsetPointsGranularity);
            float gap = stripHolder.ApproxGapBetweenOffsetPoints;
            // The spline is sampled at the holder's granularity, then resampled so consecutive
            // points are about one gap apart.
            var uniformPoints = new List<BezierSpline.SampledPoint>(spline.UniformalizePoints(sampledPoints, gap));
            for (int i = 0; i < uniformPoints.Count; i++)
            {
                Vector3 point = uniformPoints[i].Point;
                Vector3 direction = uniformPoints[i].Tangent().normalized;
                Vector3 rightDirection = VectorUtils.RotateRight2D(direction);
                Vector3 leftDirection = VectorUtils.RotateLeft2D(direction);
                Vector3 rightPoint = point + rightDirection * (strip.Width / 2 + offset);
                Vector3 leftPoint = point + leftDirection * (strip.Width / 2 - offset);
                Vector3 centerPoint = point + rightDirection * offset;
                centerPoints.Add(centerPoint);
                rightPoints.Add(rightPoint);
                leftPoints.Add(leftPoint);
            }

            // Each edge is passed separately to ApplyDecrossing with twice the gap and the
            // lookback bounds. The center points are not passed.
            PolylineUtils.ApplyDecrossing(leftPoints, gap * 2, DecrossingMinLookback, DecrossingMaxLookback);
            PolylineUtils.ApplyDecrossing(rightPoints, gap * 2, DecrossingMinLookback, DecrossingMaxLookback);
        }

        strip.RenderingCache = new Strip.OffsetPointsCache(leftPoints, rightPoints, centerPoints);
    }

    /// <summary>
    /// A junction attachment already known to be on a linear element, so the path needs no further
    /// casting.
    /// </summary>
    private readonly struct LinearAttachment
    {
        public readonly LinearNetworkElement Path;
        public readonly NetworkElement.AnchorID AnchorUid;

        public LinearAttachment(LinearNetworkElement path, NetworkElement.AnchorID anchorUid)
        {
            Path = path;
            AnchorUid = anchorUid;
        }
    }

    /// <summary>
    /// Views a strip from one of its ends. When it is reversed, left and right swap and the lists
    /// are read backwards, so index 0 and t = 0 are always at the junction end.
    /// </summary>
    private class OrientedStrip<TStrip> where TStrip: Strip
    {
        public readonly TStrip Strip;
        public readonly bool isReversed;

        public OrientedStrip(TStrip strip, bool isReversed)
        {
            Strip = strip;
            this.isReversed = isReversed;
        }

        public static OrientedStrip<TStrip> StartingFrom(TStrip strip, LinearNetworkElement.LinearEnd startingFrom)
        {
            var isReversed = startingFrom == LinearNetworkElement.LinearEnd.Tail;
            return new OrientedStrip<TStrip>(strip, isReversed);
        }

        /// <summary>
        /// Walking a strip from its tail swaps the sides, so the reversed left edge is the cached
        /// right edge read backwards.
        /// </summary>
        public ReversableListView<Vector3> LeftOffsetPoints
        {
            get
            {
                return isReversed ?
                    ReversableListView<Vector3>.CreateReversed(Strip.RenderingCache.CachedOffsetPoints.Get(Side.Right)) :
                    ReversableListView<Vector3>.CreateNonreversed(Strip.RenderingCache.CachedOffsetPoints.Get(Side.Left));
            }
        }
        public ReversableListView<Vector3> RightOffsetPoints
        {
            get
            {
                return isReversed ?
                    ReversableListView<Vector3>.CreateReversed(Strip.RenderingCache.CachedOffsetPoints.Get(Side.Left)) :
                    ReversableListView<Vector3>.CreateNonreversed(Strip.RenderingCache.CachedOffsetPoints.Get(Side.Right));
            }
        }

        /// <summary>
        /// Picks the tail's slice counts for a reversed strip and the head's otherwise, so start
        /// always means the junction end.
        /// </summary>
        public LeftAndRightData<int> SlicedPointsAtStart
        {
            get
            {
                return isReversed ?
                    Strip.RenderingCache.NumOfSlicedPoints.Get(LinearNetworkElement.LinearEnd.Tail) :
                    Strip.RenderingCache.NumOfSlicedPoints.Get(LinearNetworkElement.LinearEnd.Head);
            }
        }

        public Vector3 Tangent(float t)
        {
            BezierSpline spline = Strip.Path.Spline;
            // Example: t = 0 on a reversed strip gives the negated tangent at MaxT, which points
            // from the tail into the strip.
            return isReversed ? -spline.Tangent(spline.MaxT - t) : spline.Tangent(t);
        }

        public Vector3 GetAnchor(BezierSpline.AnchorNumber anchorNumber)
        {
            // Anchor numbers are mirrored to count - 1 - k. Example with 4 anchors: 0 maps to 3
            // and 1 maps to 2.
            return isReversed
                ? Strip.Path.GetAnchor((BezierSpline.AnchorNumber)(Strip.Path.Spline.NumberOfAnchors - (int)anchorNumber - 1))
                : Strip.Path.GetAnchor(anchorNumber);
        }
    }

    /// <summary>
    /// Create mesh for the shape of road junction
    /// </summary>
    /// <param name="junction">Junction to create mesh for</param>
    /// <param name="junctionShapes">Polygons where junction is located</param>
    /// <param name="junctionHeight">Height of the junction surface</param>
    /// <returns>Mesh of the junction shape</returns>
    public Mesh CreateJunctionMesh(Junction junction, List<Polygon> junctionShapes, float junctionHeight)
    {
        // No shapes give an empty mesh, and one shape is built directly. Several shapes are built
        // separately and merged with identity transforms, so their vertex positions stay as they
        // are.
        if (junctionShapes.Count == 0) return new Mesh();
        if (junctionShapes.Count == 1) return CreateJunctionMesh(junction, junctionShapes[0], junctionHeight);

        var parts = new CombineInstance[junctionShapes.Count];
        for (var i = 0; i < junctionShapes.Count; i++)
        {
            parts[i].mesh = CreateJunctionMesh(junction, junctionShapes[i], junctionHeight);
            parts[i].transform = Matrix4x4.identity;
        }
        var result = new Mesh();
        result.CombineMeshes(parts);
        // The per-shape meshes are copied into the result, so they are released here.
        foreach (var part in parts) DestroyImmediate(part.mesh);

        return result;
    }

    /// <summary>
    /// Mesh of a junction with the given shape
    /// </summary>
    /// <param name="junction">Junction in question</param>
    /// <param name="junctionShape">Polygon where junction is located</param>
    /// <param name="junctionHeight">Height of the junction surface</param>
    /// <returns>Mesh of the junction shape</returns>
    protected abstract Mesh CreateJunctionMesh(Junction junction, Polygon junctionShape, float junctionHeight);
    /// <summary>
    /// Subclasses build each strip's mesh from its cached offset points. It is called only after
    /// the junction passes have updated that strip's slice counts.
    /// </summary>
    protected abstract Mesh CreateStripMeshFromOffsetPoints(TElement strip);
}
