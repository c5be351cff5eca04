/*
 * Base for strips such as roads and sidewalks, which follow a path or offset path on the same
 * GameObject and draw a mesh built by their group. Initialize resolves and initializes the path
 * holder, creates or rebinds the strip element, and attaches it to the spline. It then registers
 * with the group, builds the mesh and subscribes to spline changes so later edits rebuild the
 * mesh. OnDisable undoes the attachment and the subscription.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshCollider))]
[ExecuteAlways]
public abstract class StripHolder<THolder, TElement, TGroup> :
        HolderInGroup<THolder, TElement, TGroup>,
        IStripHolder
        where THolder : StripHolder<THolder, TElement, TGroup>
        where TElement : Strip
        where TGroup : RenderingStripGroup<THolder, TElement, TGroup> {
    /// <summary>
    /// Serialized union wrapper, because the path holder can be either a PathHolder or an
    /// OffsetPathHolder.
    /// </summary>
    [SerializeField] SerializableLinearNetworkElementHolder pathHolderWrapper = new SerializableLinearNetworkElementHolder();
    [field: SerializeField, Range(0.1f, 3f)] public float SampledOffsetPointsGranularity { get; private set; } = 0.5f;
    [field: SerializeField, Range(0.1f, 3f)] public float ApproxGapBetweenOffsetPoints { get; private set; } = 0.4f;
    public ILinearNetworkElementHolder PathHolder => pathHolderWrapper.Value;

    Strip IStripHolder.Element => Element;
    public MeshFilter MeshFilter { get; private set; }
    public MeshRenderer MeshRenderer { get; private set; }
    public MeshCollider MeshCollider { get; private set; }
    /// <summary>
    /// Set by OnValidate after inspector edits and cleared by UpdateMesh.
    /// </summary>
    [field: System.NonSerialized]
    public bool ShouldUpdateMesh { get; private set; }

    /// <summary>
    /// Kept in a field so that OnDisable can unsubscribe the same delegate instance that was
    /// subscribed.
    /// </summary>
    [System.NonSerialized]
    private System.Action OnSplineChangedHandler;

    [field: System.NonSerialized]
    List<RoadUser> registeredRoadUsers { get; set; }

    public IReadOnlyList<RoadUser> RegisteredRoadUsers => registeredRoadUsers;

    public override void Initialize() {
        if (!Initialized) {
            if (PathHolder == null) {
                // Fills the wrapper from whichever of the two path holder types the lookups find
                // on this object.
                pathHolderWrapper.Assign(TryGetPathHolder, TryGetOffsetPathHolder);
            }

            MeshFilter = GetComponent<MeshFilter>();
            MeshRenderer = GetComponent<MeshRenderer>();
            MeshCollider = GetComponent<MeshCollider>();

            // The path holder must be initialized first, so that LinearElement exists for creating
            // or rebinding the element.
            PathHolder.Initialize();
            
            if (Element == null) {
                Element = CreateNewElement();
            } else {
                HandlePathReferenceMaybeChanged();
            }

            PathHolder.LinearElement.Spline.AttachedStrips.Add(Element);

            // base.Initialize registers the holder with the group, which UpdateMesh needs for the
            // rebuild.
            base.Initialize();

            UpdateMesh();

            OnSplineChangedHandler = () => {
                HandlePathReferenceMaybeChanged();
                UpdateMesh();
            };

            // Subscribing after the first build means later spline changes rebind and rebuild the
            // mesh; OnDisable removes this subscription.
            Element.Path.Spline.OnSplineChange += OnSplineChangedHandler;
        }
    }

    bool TryGetPathHolder(out PathHolder pathHolder) { return TryGetComponent(out pathHolder); }

    bool TryGetOffsetPathHolder(out OffsetPathHolder offsetPathHolder) { return TryGetComponent(out offsetPathHolder); }

    protected abstract TElement CreateNewElement();

    public abstract void HandlePathReferenceMaybeChanged();

    public void UpdateMesh() {
        // this == null is Unity's test for a destroyed component. MeshCollider stays null until
        // Initialize has run.
        if (this == null || MeshCollider == null) {
            return;
        }

        // The collider mesh is cleared, the group rebuilds the filter's mesh, and the mesh is then
        // reassigned so the collider takes the new geometry.
        MeshCollider.sharedMesh = null;
        Group.UpdateMesh((THolder) this);

        ShouldUpdateMesh = false;

        MeshCollider.sharedMesh = MeshFilter.sharedMesh;

        LoadTexturesIfNeeded();
        UpdateTexturesOnMesh(GetTextureLongitudinalScale());
    }

    float GetTextureLongitudinalScale() {
        var result = 1f;
        if (Element.RenderingCache != null) {
            var cache = Element.RenderingCache;

            if (cache.CachedOffsetPoints.Get(Side.Left).Count > 0 &&
                cache.CachedOffsetPoints.Get(Side.Right).Count > 0) {
                var headSlicedPoints = cache.NumOfSlicedPoints.Get(LinearNetworkElement.LinearEnd.Head);
                var tailSlicedPoints = cache.NumOfSlicedPoints.Get(LinearNetworkElement.LinearEnd.Tail);

                var leftSlicedPoints = Mathf.Max(headSlicedPoints.Get(Side.Left), tailSlicedPoints.Get(Side.Left));
                var rightSlicedPoints = Mathf.Max(headSlicedPoints.Get(Side.Right), tailSlicedPoints.Get(Side.Right));

                // Takes the fraction of offset points left after the larger end slice on each
                // side, then keeps the smaller of the two sides: left 4 of 20 and right 5 of 25
                // both give 0.8.
                result = Mathf.Min(1f - (float) leftSlicedPoints / cache.CachedOffsetPoints.Get(Side.Left).Count,
                                   1f - (float) rightSlicedPoints / cache.CachedOffsetPoints.Get(Side.Right).Count);
            }
        }

        // Multiplies by the spline length rounded to whole units, so a length of 49.6 gives 0.8 ×
        // 50 = 40. With no cache, or with an empty side, the factor stays 1.
        return result * (float) System.Math.Round(Element.Path.Spline.ApproxLength());
    }

    protected abstract void LoadTexturesIfNeeded();

    protected abstract void UpdateTexturesOnMesh(float longitudinalScale);

    private void OnValidate() { ShouldUpdateMesh = true; }

    public static THolder CreateNew(Vector3 position, GameObject parent, string name) {
        var gameObject = new GameObject(name) {
                                                      transform = {
                                                                          position = position,
                                                                          parent = parent.transform
                                                                      }
                                              };

        gameObject.AddComponent<MeshRenderer>();
        gameObject.AddComponent<MeshFilter>();
        gameObject.AddComponent<MeshCollider>();
        gameObject.AddComponent<SplineHolder>();
        gameObject.AddComponent<PathHolder>();
        // Added last so that its Initialize finds the PathHolder here; that PathHolder accepts the
        // new spline because it is still empty.
        var holder = gameObject.AddComponent<THolder>();

        // We need at least 2 points to trigger a spline update event.
        holder.Element.Path.Spline.AddPointIfEmpty();

        return holder;
    }

    public static THolder CreateNewWithOffset(GameObject parent, float offset, string name) {
        var gameObject = new GameObject(name) {
                                                      transform = {
                                                                          parent = parent.transform,
                                                                          localPosition = Vector3.zero
                                                                      }
                                              };

        gameObject.AddComponent<MeshRenderer>();
        gameObject.AddComponent<MeshFilter>();
        gameObject.AddComponent<MeshCollider>();
        var offsetPathHolder = gameObject.AddComponent<OffsetPathHolder>();
        var holder = gameObject.AddComponent<THolder>();

        // Places the strip's near edge at |offset| from the path: an offset of -3 with a width of
        // 2 gives -4. Mathf.Sign(0) is 1, so a zero offset moves half a width to the positive
        // side.
        offsetPathHolder.Element.Offset = Mathf.Sign(offset) * (Mathf.Abs(offset) + holder.Element.Width / 2f);

        return holder;
    }

    protected override void DestroyElement() {
        base.DestroyElement();

        Element = null;
    }

    protected override void OnDisable() {
        if (MeshFilter != null) MeshFilter.mesh = null;
        if (MeshCollider != null) MeshCollider.sharedMesh = null;
        
        // Element and the handler exist only after Initialize, so the spline is touched only then;
        // the meshes are cleared in either case.
        if (Initialized) {
            Element.Path.Spline.AttachedStrips.Remove(Element);
            Element.Path.Spline.OnSplineChange -= OnSplineChangedHandler;
        }
        

        base.OnDisable();
    }

    /// <summary>
    /// Created lazily, because the list is not serialized and is null after load.
    /// </summary>
    private void PrepareRegisteredRoadUsers() {
        if (registeredRoadUsers == null) {
            registeredRoadUsers = new List<RoadUser>();
        }
    }

    public void RegisterRoadUser(RoadUser roadUser) {
        PrepareRegisteredRoadUsers();

        // Add accepts duplicates and Remove drops only the first match, so each register call
        // should be paired with one unregister call.
        registeredRoadUsers.Add(roadUser);
    }

    public void UnRegisterRoadUser(RoadUser roadUser) {
        PrepareRegisteredRoadUsers();

        registeredRoadUsers.Remove(roadUser);
    }
}
