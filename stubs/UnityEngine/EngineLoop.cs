// Stand-in for the Unity engine (not Unity): the small loop that the host and the tests drive. It runs
// frames (Start, fixed steps with triggers, Update, coroutines, LateUpdate, deferred destroys, scene
// loads), sends the MonoBehaviour messages and holds the keys that are down.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FixedStep = 0.02f;

        private static readonly List<GameObject> objects = new();
        private static readonly List<Behaviour> behaviours = new();
        private static readonly List<Coroutine> coroutines = new();
        private static readonly List<Object> pendingDestroys = new();
        private static readonly Dictionary<string, Action> sceneBuilders = new();
        private static readonly HashSet<(Collider, Collider)> touchingPairs = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static readonly HashSet<KeyCode> keysDown = new();
        internal static readonly HashSet<KeyCode> keysDownLastFrame = new();
        private static string pendingScene;
        private static double fixedTimeBehind;

        internal static double time;
        internal static int frame;

        public static string SceneName { get; private set; }

        /// <summary>Set by Application.Quit; the host stops running frames.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>The objects at the root of the loaded scene, inactive ones too.</summary>
        public static IEnumerable<GameObject> RootObjects => SceneObjects.Where(o => o.transform.parent == null);

        internal static IEnumerable<GameObject> SceneObjects => objects.Where(o => !o.destroyed && !o.isAsset).ToList();

        public static void RegisterScene(string name, Action builder) => sceneBuilders[name] = builder;

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) keysDown.Add(key);
            else keysDown.Remove(key);
        }

        /// <summary>Destroys every object of the current scene and builds the named one at once.</summary>
        public static void LoadScene(string name)
        {
            if (!sceneBuilders.TryGetValue(name, out var builder))
                throw new ArgumentException($"No scene named \"{name}\" is registered.");
            foreach (var root in SceneObjects.Where(o => o.transform.parent == null))
                DestroyNow(root);
            touchingPairs.Clear();
            SceneName = name;
            builder();
        }

        internal static void RequestScene(string name) => pendingScene = name;

        /// <summary>Runs frames of one fixed step each for the given game time.</summary>
        public static void RunSeconds(float seconds)
        {
            int frames = (int)Math.Round(seconds / FixedStep);
            for (int i = 0; i < frames && !QuitRequested; i++) Step(FixedStep);
        }

        public static void Step(float deltaTime)
        {
            frame++;
            time += deltaTime;
            Time.deltaTime = deltaTime;

            foreach (var b in Live().Where(b => b.awoken && !b.started && b.enabled && b.gameObject.activeInHierarchy))
            {
                b.started = true;
                Send(b, "Start");
            }

            for (fixedTimeBehind += deltaTime; fixedTimeBehind >= FixedStep - 1e-6; fixedTimeBehind -= FixedStep)
            {
                Time.deltaTime = FixedStep;
                SendToRunning("FixedUpdate");
                DetectTriggers();
                Time.deltaTime = deltaTime;
            }

            SendToRunning("Update");
            ResumeCoroutines();
            SendToRunning("LateUpdate");

            keysDownLastFrame.Clear();
            keysDownLastFrame.UnionWith(keysDown);

            foreach (var obj in pendingDestroys.ToList()) DestroyNow(obj);
            pendingDestroys.Clear();

            if (pendingScene != null)
            {
                var name = pendingScene;
                pendingScene = null;
                LoadScene(name);
            }
        }

        /// <summary>Forgets every object, coroutine, key and scene, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (var o in objects.Where(o => !o.isAsset).ToList()) MarkDestroyed(o);
            behaviours.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            touchingPairs.Clear();
            keysDown.Clear();
            keysDownLastFrame.Clear();
            pendingScene = null;
            SceneName = null;
            QuitRequested = false;
            time = 0;
            frame = 0;
            fixedTimeBehind = 0;
        }

        /// <summary>Sends a message with arguments to every live behaviour of active objects.</summary>
        public static void Broadcast(string message, params object[] args)
        {
            foreach (var b in Live().Where(b => b.awoken && b.gameObject.activeInHierarchy)) Send(b, message, args);
        }

        private static List<Behaviour> Live() => behaviours.Where(b => !b.destroyed).ToList();

        private static void SendToRunning(string message)
        {
            foreach (var b in Live())
            {
                if (b.started && b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Send(b, message);
            }
        }

        internal static void Register(GameObject gameObject) => objects.Add(gameObject);

        internal static void Added(Behaviour behaviour)
        {
            behaviours.Add(behaviour);
            if (behaviour.gameObject.activeInHierarchy) Wake(behaviour);
        }

        private static void Wake(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
                if (b.enabled && !b.destroyed) Send(b, "OnEnable");
                if (!b.destroyed) Send(b, "OnApplicationPause", false);
            }
            else if (b.enabled)
            {
                Send(b, "OnEnable");
            }
        }

        /// <summary>Awake and OnEnable, or OnDisable, through the hierarchy whose activity changed, children first.</summary>
        internal static void ActivationChanged(GameObject root, bool nowActive)
        {
            var affected = root.transform.DescendantsThenSelf().Select(t => t.gameObject)
                .Where(o => o == root || o.activeSelf).SelectMany(o => o.components.OfType<Behaviour>()).ToList();
            foreach (var b in affected)
            {
                if (b.destroyed || b.gameObject.activeInHierarchy != nowActive) continue;
                if (nowActive)
                {
                    Wake(b);
                }
                else
                {
                    Disable(b);
                }
            }
        }

        /// <summary>Stops the behaviour's coroutines and sends OnDisable if it was enabled.</summary>
        private static void Disable(Behaviour b)
        {
            coroutines.RemoveAll(c => c.owner == b);
            if (b.awoken && b.enabled && !b.destroyed) Send(b, "OnDisable");
        }

        /// <summary>Calls the named method of the behaviour's class or its bases, public or not.</summary>
        internal static void Send(Behaviour target, string message, params object[] args)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); type != null && method == null; type = type.BaseType)
                {
                    method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                }
                messages[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            Advance(coroutine);
            if (!coroutine.done) coroutines.Add(coroutine);
            return coroutine;
        }

        private static void Advance(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                {
                    coroutine.done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                coroutine.done = true;
                Debug.LogException(e);
                return;
            }
            coroutine.waitFor = coroutine.routine.Current;
            if (coroutine.waitFor is WaitForSeconds wait) coroutine.resumeAt = time + wait.seconds;
            coroutine.resumeFrame = frame + 1;
        }

        private static void ResumeCoroutines()
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done) continue;
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    continue;
                }
                bool ready = c.waitFor switch
                {
                    WaitForSeconds _ => time + 1e-6 >= c.resumeAt,
                    Coroutine inner => inner.done,
                    _ => frame >= c.resumeFrame,
                };
                if (ready) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>
        /// Only OnTriggerEnter is sent here, judged by overlap of axis-aligned world bounds; Unity
        /// also sends OnTriggerStay and OnTriggerExit and tests the colliders' real shapes, so
        /// rotated or round colliders can report contact here that Unity would not.
        /// </summary>
        private static void DetectTriggers()
        {
            var colliders = SceneObjects.Where(o => o.activeInHierarchy).SelectMany(o => o.components)
                .OfType<Collider>().Where(c => c.enabled && !c.destroyed && c.HasShape)
                .Select(c => (collider: c, bounds: c.bounds, body: c.attachedRigidbody)).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    var (a, boundsA, bodyA) = colliders[i];
                    var (b, boundsB, bodyB) = colliders[j];
                    if (!(a.isTrigger || b.isTrigger) || (bodyA is null && bodyB is null) || ReferenceEquals(bodyA, bodyB)) continue;
                    if (!boundsA.Intersects(boundsB)) continue;
                    now.Add((a, b));
                    if (touchingPairs.Contains((a, b))) continue;
                    SendTrigger(a.gameObject, b);
                    SendTrigger(b.gameObject, a);
                }
            }
            touchingPairs.Clear();
            touchingPairs.UnionWith(now);
        }

        private static void SendTrigger(GameObject target, Collider other)
        {
            foreach (var b in target.components.OfType<MonoBehaviour>().ToList())
            {
                // Disabled behaviours are skipped here, whereas Unity sends trigger messages to
                // disabled MonoBehaviours as well.
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnTriggerEnter", other);
            }
        }

        internal static void DestroyLater(Object obj)
        {
            if (obj != null && !pendingDestroys.Contains(obj)) pendingDestroys.Add(obj);
        }

        /// <summary>OnDisable, then OnDestroy; a game object takes its children and components with it.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject gameObject)
            {
                var tree = gameObject.transform.SelfAndDescendants().Select(t => t.gameObject).ToList();
                foreach (var b in tree.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<Behaviour>().ToList())
                    Disable(b);
                foreach (var b in tree.SelectMany(o => o.components).OfType<Behaviour>().Where(b => b.awoken).ToList())
                    Send(b, "OnDestroy");
                gameObject.transform.parentTransform?.children.Remove(gameObject.transform);
                gameObject.transform.parentTransform = null;
                foreach (var o in tree) MarkDestroyed(o);
            }
            else if (obj is Component component && !(component is Transform))
            {
                if (component is Behaviour b && b.awoken)
                {
                    if (b.gameObject.activeInHierarchy) Disable(b);
                    Send(b, "OnDestroy");
                }
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void MarkDestroyed(GameObject o)
        {
            o.destroyed = true;
            foreach (var c in o.components) c.destroyed = true;
            coroutines.RemoveAll(c => c.owner?.gameObject == o);
            objects.Remove(o);
            behaviours.RemoveAll(b => b.gameObject == o);
        }
    }
}
