/*
 * A marker loaded from a prefab that floats Height units above a point or an object. Follow
 * parents it to an object so it moves with that object. SetPosition detaches it at a fixed point.
 * CreateNew spawns one attached to a parent and hidden.
 */
using UnityEngine;

public class VisualMark : MonoBehaviour 
{
    [field: SerializeField]
    public float Height { get; private set; } = 8;

    public void Follow(Transform parent)
    {
        transform.parent = parent;
        // Position is set in world space after parenting, so the mark starts offset by Height from
        // the parent's position regardless of the parent's rotation.
        transform.position = VectorUtils.AddY(parent.position, Height);
    }

    public void SetPosition(Vector3 position)
    {
        // It is detached first so the fixed position is not carried along by a previous parent.
        transform.parent = null;
        transform.position = VectorUtils.AddY(position, Height);
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void ResetParent()
    {
        transform.parent = null;
    }

    public static VisualMark CreateNew(Transform parent)
    {
        var prefab = Resources.Load<VisualMark>("Prefabs/ArrowMark");
        var instance = Instantiate(prefab).GetComponent<VisualMark>();
        instance.Follow(parent);
        // New marks start hidden until Show is called.
        instance.Hide();
        return instance;
    }
}
