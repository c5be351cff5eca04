// Stand-in for the Unity engine (not Unity): meshes, materials, renderers, the camera and canvas,
// audio (a printed line for the speaker), colliders and physics queries (no forces are simulated),
// and the navigation agent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();

        public Vector3[] vertices
        {
            get => points;
            set
            {
                points = value;
                bounds = Bounds.FromPoints(value);
            }
        }

        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public int[] triangles { get; set; } = Array.Empty<int>();

        public Bounds bounds { get; private set; }

        public void CombineMeshes(CombineInstance[] combine)
        {
            var newVertices = new List<Vector3>();
            var newUv = new List<Vector2>();
            var newTriangles = new List<int>();
            foreach (var part in combine)
            {
                int offset = newVertices.Count;
                newVertices.AddRange(part.mesh.vertices.Select(v => part.transform.MultiplyPoint(v)));
                newUv.AddRange(part.mesh.uv);
                newTriangles.AddRange(part.mesh.triangles.Select(i => i + offset));
            }
            vertices = newVertices.ToArray();
            uv = newUv.ToArray();
            triangles = newTriangles.ToArray();
        }

        /// <summary>A closed prism around the Y axis, for the built-in cube and cylinder.</summary>
        internal static Mesh Prism(int sides, float radius, float halfHeight, float angleOffset)
        {
            var points = new List<Vector3>();
            var triangleList = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                double angle = angleOffset + 2 * Math.PI * i / sides;
                float x = (float)(Math.Cos(angle) * radius), z = (float)(Math.Sin(angle) * radius);
                points.Add(new Vector3(x, -halfHeight, z));
                points.Add(new Vector3(x, halfHeight, z));
            }
            for (int i = 0; i < sides; i++)
            {
                int a = 2 * i, b = 2 * ((i + 1) % sides);
                triangleList.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b });
                if (i >= 2) triangleList.AddRange(new[] { 0, 2 * i, 2 * (i - 1), 1, 2 * (i - 1) + 1, 2 * i + 1 });
            }
            return new Mesh { vertices = points.ToArray(), uv = new Vector2[points.Count], triangles = triangleList.ToArray() };
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class Texture : Object
    {
        public float mipMapBias { get; set; }
    }

    public class Texture2D : Texture { }

    public class Material : Object
    {
        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
        }

        private Material() { mainTextureScale = new Vector2(1, 1); }

        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; }
    }

    public class Renderer : Component
    {
        private Material instance;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (instance == null)
                {
                    instance = sharedMaterial != null ? new Material(sharedMaterial) : (Material)Activator.CreateInstance(typeof(Material), true);
                    sharedMaterial = instance;
                }
                return instance;
            }
            set => sharedMaterial = instance = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum LineAlignment
    {
        View,
        TransformZ,
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = Array.Empty<Vector3>();

        public LineAlignment alignment { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPositions(Vector3[] newPositions) => Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length));

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }

    public class AudioClip : Object { }

    /// <summary>Play prints a line naming the clip, the object, the volume and the loop flag.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            Console.WriteLine($"[audio] playing \"{clip?.name}\" on {gameObject.name}, volume {volume:0.###}, loop {loop}");
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal virtual bool HasShape => true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => new Bounds(center, size).Transformed(transform.localToWorldMatrix);
    }

    public class MeshCollider : Collider
    {
        private Mesh mesh;
        private bool assigned;

        /// <summary>Until it is given one, the collider takes the mesh of its object's MeshFilter.</summary>
        public Mesh sharedMesh
        {
            get => assigned ? mesh : GetComponent<MeshFilter>()?.sharedMesh;
            set
            {
                mesh = value;
                assigned = true;
            }
        }

        public override Bounds bounds => sharedMesh != null ? sharedMesh.bounds.Transformed(transform.localToWorldMatrix) : base.bounds;

        internal override bool HasShape => sharedMesh != null && sharedMesh.vertices.Length > 0;
    }

    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float motorTorque { get; set; }
        public float brakeTorque { get; set; }
        public float steerAngle { get; set; }

        public override Bounds bounds => new Bounds(transform.position, Vector3.one * 2 * radius);

        /// <summary>The wheel's world position, and its rotation turned by steerAngle about the car's up axis.</summary>
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            // Unity's GetWorldPose also moves the wheel along its suspension and adds its rolling
            // spin; this stub returns the transform's own position and only the steering turn.
            pos = transform.position;
            var car = attachedRigidbody != null ? attachedRigidbody.transform : transform;
            quat = car.rotation * Quaternion.Euler(0, steerAngle, 0) * Quaternion.Inverse(car.rotation) * transform.rotation;
        }
    }

    /// <summary>Holds the body's state; no forces are simulated.</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 centerOfMass { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
    }

    public static class Physics
    {
        /// <summary>Enabled colliders of active objects whose world boxes overlap the box; at most results.Length.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results)
        {
            var box = new Bounds(center, halfExtents * 2);
            int count = 0;
            foreach (var o in EngineLoop.SceneObjects.Where(o => o.activeInHierarchy))
            {
                foreach (var collider in o.components.OfType<Collider>())
                {
                    if (count == results.Length) return count;
                    // Unity tests each collider's real shape against the box; this stub compares
                    // axis-aligned world bounds, so a turned or round collider can count where
                    // Unity would not. The box here also takes no rotation and no layer mask.
                    if (collider.enabled && !collider.destroyed && collider.HasShape && collider.bounds.Intersects(box))
                        results[count++] = collider;
                }
            }
            return count;
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>Walks straight toward its destination on the ground plane at its speed, every frame.</summary>
    public class NavMeshAgent : Behaviour
    {
        private Vector3? destination;

        public float speed { get; set; } = 3.5f;
        public float stoppingDistance { get; set; }
        public Vector3 velocity { get; private set; }
        public bool hasPath => destination.HasValue;
        /// <summary>
        /// Unity plans paths in the background, so pathPending can be true after SetDestination;
        /// here it is always false.
        /// </summary>
        public bool pathPending => false;
        public bool isOnNavMesh => enabled;

        public float remainingDistance => destination.HasValue ? Flat(destination.Value - transform.position).magnitude : 0f;

        public bool SetDestination(Vector3 target)
        {
            // This stub accepts any target and returns true, while Unity returns false when the
            // agent cannot plan a path, such as when it is off the navmesh.
            destination = target;
            return true;
        }

        public void ResetPath()
        {
            destination = null;
            velocity = Vector3.zero;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        /// <summary>
        /// Unlike Unity's agent, this one moves at full speed at once, with no acceleration,
        /// turning or avoidance.
        /// </summary>
        private void Update()
        {
            if (!destination.HasValue || remainingDistance <= stoppingDistance)
            {
                velocity = Vector3.zero;
                return;
            }
            var toTarget = Flat(destination.Value - transform.position);
            float step = Math.Min(speed * Time.deltaTime, toTarget.magnitude);
            velocity = toTarget.normalized * speed;
            transform.position += toTarget.normalized * step;
        }
    }
}
