/*
 * Each frame, after other objects have moved, it places the camera tailOffset behind and
 * heightOffset above the target and aims it at the target.
 */
using UnityEngine;

public class CameraFollow : MonoBehaviour
{
    [SerializeField]
    private Transform target;
    [SerializeField]
    private float tailOffset;
    [SerializeField]
    private float heightOffset;

    private void LateUpdate()
    {
        var position = target.position - target.forward * tailOffset + Vector3.up * heightOffset;
        var toTargetDirection = target.position - position;

        // The double cross product equals world up minus its part along the view direction, so
        // LookRotation gets an up vector at right angles to forward and the camera does not roll.
        var upVectorProjected = Vector3.Cross(Vector3.Cross(toTargetDirection, Vector3.up), toTargetDirection);

        var rotation = Quaternion.LookRotation(toTargetDirection, upVectorProjected);
        transform.SetPositionAndRotation(position, rotation);
    }
}
