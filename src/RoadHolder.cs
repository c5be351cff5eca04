/*
 * Road strip that supplies the road element, a per-holder copy of the road material and the dashed
 * texture, and tiles that texture along the road's length.
 */
using UnityEngine;

public class RoadHolder : StripHolder<RoadHolder, Road, RoadGroup> {
    Material roadMaterial;
    Texture2D dashedRoadTexture;
    [SerializeField] float roadTextureStretch = 6f;

    protected override void LoadTexturesIfNeeded() {
        if (roadMaterial == null || dashedRoadTexture == null) {
            LoadTextures();
        }
    }

    private void LoadTextures() {
        roadMaterial = new Material(Resources.Load<Material>("Materials/road"));
        dashedRoadTexture = Resources.Load<Texture2D>("Textures/road-dashed");
    }

    protected override Road CreateNewElement() { return new Road(PathHolder.LinearElement, 12f, 0.1f); }

    /// <summary>
    /// Points the road back at the current path after deserialization or after a spline change.
    /// </summary>
    public override void HandlePathReferenceMaybeChanged() { Element.Path = PathHolder.LinearElement; }

    protected override void UpdateTexturesOnMesh(float longitudinalScale) {
        MeshRenderer.sharedMaterial = roadMaterial;
        // It's a bit hacky, but it works nicly
        dashedRoadTexture.mipMapBias = -0.5f;
        MeshRenderer.sharedMaterial.mainTexture = dashedRoadTexture;
        // Gives one texture repeat per roadTextureStretch units: a longitudinal scale of 30 with a
        // stretch of 6 repeats the dashes 5 times.
        MeshRenderer.sharedMaterial.mainTextureScale = new Vector2(1f, longitudinalScale / roadTextureStretch);
    }

    public static RoadHolder CreateNew(Vector3 position, RoadGroup group) {
        return StripHolder<RoadHolder, Road, RoadGroup>.CreateNew(position, group.gameObject, "Road");
    }
}
