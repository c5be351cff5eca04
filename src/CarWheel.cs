/*
 * Marks a wheel for steering, driving or braking by Car, and each frame moves a visual mesh to
 * follow its WheelCollider's pose.
 */
using UnityEngine;

[RequireComponent(typeof(WheelCollider))]
public class CarWheel : MonoBehaviour
{
    [field: SerializeField]
    public bool Steerable { get; private set; }
    
    [field: SerializeField]
    public bool Drive { get; private set; }
    
    [field: SerializeField]
    public bool Brake { get; private set; }

    [field: SerializeField]
    public Transform WheelMeshTransform { get; private set; }
    
    /// <summary>
    /// Filled in Awake; Car writes the steer angle and torques to it.
    /// </summary>
    [field: System.NonSerialized]
    public WheelCollider WheelCollider { get; private set; }
    
    [System.NonSerialized]
    private Quaternion initialRotation;

    private void Awake()
    {
        this.WheelCollider = GetComponent<WheelCollider>();
        // Captured once, before any sync moves the mesh, so it holds only the mesh's authored
        // local rotation.
        this.initialRotation = WheelMeshTransform.localRotation;
    }

    private void Update()
    {
        SyncMeshTransform();
    }

    private void SyncMeshTransform()
    {
        // The mesh takes the pose's position, and its rotation on top of the mesh's own initial one.
        this.WheelCollider.GetWorldPose(out var position, out var rotation);
        this.WheelMeshTransform.SetPositionAndRotation(position, rotation * this.initialRotation);
    }
}
