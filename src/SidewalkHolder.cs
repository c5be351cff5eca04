/*
 * Sidewalk strip that supplies the sidewalk element and material and tiles the texture along its
 * length. Every sidewalk it creates goes on the Walkable layer, the same layer JunctionHolder
 * gives to junctions with only sidewalks attached.
 */
using UnityEngine;

public class SidewalkHolder : StripHolder<SidewalkHolder, Sidewalk, SidewalkGroup> {
    Material sidewalkMaterial;
    Texture2D sidewalkTexture;
    [SerializeField] float sidewalkTextureStretch = 2f;

    protected override void LoadTexturesIfNeeded() {
        if (sidewalkMaterial == null || sidewalkTexture == null) {
            LoadTextures();
        }
    }

    private void LoadTextures() {
        sidewalkMaterial = new Material(Resources.Load<Material>("Materials/sidewalk"));
        sidewalkTexture = Resources.Load<Texture2D>("Textures/sidewalk");
    }

    protected override Sidewalk CreateNewElement() { return new Sidewalk(PathHolder.LinearElement, 2f, 0.05f); }

    public override void HandlePathReferenceMaybeChanged() { Element.Path = PathHolder.LinearElement; }

    protected override void UpdateTexturesOnMesh(float longitudinalScale) {
        MeshRenderer.sharedMaterial = sidewalkMaterial;
        MeshRenderer.sharedMaterial.mainTexture = sidewalkTexture;
        // With a stretch of 2, a longitudinal scale of 30 repeats the texture 15 times along the
        // sidewalk.
        MeshRenderer.sharedMaterial.mainTextureScale = new Vector2(1f, longitudinalScale / sidewalkTextureStretch);
    }

    public static SidewalkHolder NewSidewalk(Vector3 position, SidewalkGroup group) {
        var holder = StripHolder<SidewalkHolder, Sidewalk, SidewalkGroup>.CreateNew(position, group.gameObject, "Sidewalk");

        holder.gameObject.layer = LayerMask.NameToLayer("Walkable");

        return holder;
    }

    public static SidewalkHolder NewSidewalkWithOffset(GameObject parent, float offset, string name) {
        // The offset runs from the path to the sidewalk's near edge, because CreateNewWithOffset
        // adds half the width. The parent or an ancestor needs a PathHolder for the offset path to
        // attach to.
        var holder = StripHolder<SidewalkHolder, Sidewalk, SidewalkGroup>.CreateNewWithOffset(parent, offset, name);

        holder.gameObject.layer = LayerMask.NameToLayer("Walkable");
        
        return holder;
    }
}
