/*
 * Renders one junction as a mesh with a collider, choosing a sidewalk or road texture from what is
 * attached, and places it on an attached anchor. CreateNew builds the GameObject and assigns the
 * junction. Adding the component runs Initialize, which caches the mesh components and the parent
 * SidewalkGroup that the sidewalk check uses. The GameObject is destroyed on the first Update
 * where the junction is missing or marked destroyed.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshCollider))]
[ExecuteAlways]
public class JunctionHolder : Holder<Junction>, IRoadUserHost {
    SidewalkGroup SidewalkGroup;
    MeshFilter meshFilter { get; set; }
    MeshRenderer meshRenderer { get; set; }
    MeshCollider meshCollider { get; set; }
    Texture defaultJunctionTexture { get; set; }

    Texture sidewalkJunctionTexture { get; set; }
    Material junctionMaterial { get; set; }

    public System.Collections.Generic.IReadOnlyList<RoadUser> RegisteredRoadUsers => System.Array.Empty<RoadUser>();

    public override void Initialize() {
        if (!Initialized) {
            meshFilter = GetComponent<MeshFilter>();
            meshRenderer = GetComponent<MeshRenderer>();
            meshCollider = GetComponent<MeshCollider>();

            SidewalkGroup = GetComponentInParent<SidewalkGroup>();

            base.Initialize();
        }
    }

    bool HasOnlySidewalks() {
        // True only when each attachment is a linear element that the parent SidewalkGroup holds.
        // List.TrueForAll returns true for an empty list, so a junction with no attachments counts
        // as sidewalks only.
        return Element.Attachments.TrueForAll(att => att.NetworkElement is LinearNetworkElement le && SidewalkGroup.HasHolder(le));
    }

    void AdjustLayer() {
        if (HasOnlySidewalks()) {
            gameObject.layer = LayerMask.NameToLayer("Walkable");
        }
    }

    void LoadTextures() {
        // Copies the material so that setting its texture in UpdateMesh changes this junction
        // only, not the shared asset.
        junctionMaterial = new Material(Resources.Load<Material>("Materials/junction"));
        defaultJunctionTexture = Resources.Load<Texture2D>("Textures/junction");
        sidewalkJunctionTexture = Resources.Load<Texture2D>("Textures/sidewalk");
    }

    void LoadTexturesIfNeeded() {
        // Only the default texture is checked, because all three are loaded together.
        if (defaultJunctionTexture == null) {
            LoadTextures();
        }
    }

    void Update() {
        if (Element == null || Element.Destroyed) {
            ScriptUtils.SmartDestroy(gameObject);
        }
    }

    public void UpdateMesh(Mesh mesh) {
        LoadTexturesIfNeeded();

        meshFilter.mesh = mesh;

        meshRenderer.sharedMaterial = junctionMaterial;
        if (HasOnlySidewalks()) {
            meshRenderer.sharedMaterial.mainTexture = sidewalkJunctionTexture;
        } else {
            meshRenderer.sharedMaterial.mainTexture = defaultJunctionTexture;
        }

        
        // The collider gets the same mesh, so hits match what is drawn.
        meshCollider.sharedMesh = mesh;
    }

    public void UpdatePosition(Network network) {
        transform.position = VectorUtils.WithY(GetJunctionPosition(this, network),
                                               transform.position.y); // Don't change Y coordinate
    }

    public static JunctionHolder CreateNew(Junction element, GameObject parent) {
        var gameObject = new GameObject("Junction");
        gameObject.transform.parent = parent.transform;
        gameObject.transform.position = VectorUtils.WithY(gameObject.transform.position, 0.001f);

        gameObject.AddComponent<MeshRenderer>();
        gameObject.AddComponent<MeshFilter>();
        gameObject.AddComponent<MeshCollider>();
        
        var holder = gameObject.AddComponent<JunctionHolder>();
        holder.Element = element;
        // Runs after Element is set, because the sidewalk check reads its attachments.
        // SidewalkGroup was already set when AddComponent enabled the holder.
        holder.AdjustLayer();

        return holder;
    }

    // network cannot be null.
    private static Vector3 GetJunctionPosition(JunctionHolder holder, Network network) {
        var junction = holder.Element;
        Vector3? result = null;
        // Returns the world anchor position of the first attachment, because the second pass finds
        // result set and stops. With no attachments the exception is thrown.
        foreach (var att in junction.Attachments) {
            var position = network.GetElementHolder(att.NetworkElement).GetWorldAnchorPosition(att.AnchorUid);

            if (result != null) {
                break;
            }

            result = position;
        }

        return result ?? throw new System.Exception("Impossible exception.");
    }

    protected override void DestroyElement() { Element = null; }

    public void RegisterRoadUser(RoadUser roadUser)
    {

    }

    public void UnRegisterRoadUser(RoadUser roadUser)
    {

    }
}
