/*
 * Holds a PersonHub on a GameObject that carries a GeneralAnchorHolder. It wires the hub to the
 * anchor, the parent SidewalkGroup and the PersonsManager, and starts the spawning coroutine in
 * Start when the hub asks for it. The static helpers build a textured cube house with a
 * GeneralNetworkElementHolder and add a door child that carries the hub.
 */
using UnityEngine;

[RequireComponent(typeof(GeneralAnchorHolder))]
public class PersonHubHolder : HolderInGroup<PersonHubHolder, PersonHub, PersonHubGroup> {
    [field: SerializeField]
    public GeneralAnchorHolder AnchorHolder { get; private set; }

    [System.NonSerialized]
    private Coroutine spawningCoroutine;

    public override void Initialize() {
        if (!Initialized) {
            AnchorHolder = GetComponent<GeneralAnchorHolder>();
            var sidewalks = GetComponentInParent<SidewalkGroup>();
            // Either lookup gives null when no ancestor has that component, and the null is stored
            // on the hub unchanged.
            var personManager = GetComponentInParent<PersonsManager>();
            
            if (Element == null) {
                Element = PersonHub.NewInstance();
            }

            Element.AnchorHolder = AnchorHolder;
            Element.SidewalkGroup = sidewalks;
            Element.PersonsManager = personManager;

            // This updates the world coordinate position at element spawning
            Element.Position = transform.position;

            base.Initialize();
        }
    }

    void Start() {
        // Start runs after OnEnable has called Initialize, so Element is set here. Spawning is
        // decided only once, at this point.
        if (Element.SpawnPersons) {
            spawningCoroutine = StartCoroutine(Element.StartSpawning());
        }
    }
    
    public static GeneralNetworkElementHolder CreateNewHouse(Vector3 position, GameObject parent, string name = "House") {
        // The built-in cube is one unit tall, so a height scale of 8 with its centre at y 4 puts
        // its base at y 0 and its top at y 8.
        var gameObject = new GameObject(name) {
                                                      transform = {
                                                                          position = VectorUtils.WithY(position, 4f),
                                                                          parent = parent.transform,
                                                                          localScale = new Vector3(10f, 8f, 10f)
                                                                  }
                                              };
        var renderer = gameObject.AddComponent<MeshRenderer>();
        var material = Resources.Load<Material>("Materials/building");
        var texture = Resources.Load<Texture>("Textures/building");

        renderer.sharedMaterial = material;
        // The texture is set on the loaded material itself, not on a copy.
        renderer.sharedMaterial.mainTexture = texture;
        gameObject.AddComponent<MeshFilter>().mesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
        gameObject.AddComponent<MeshCollider>();
        
        // Added last, while the house has no door children, so its anchor list starts empty.
        var holder = gameObject.AddComponent<GeneralNetworkElementHolder>();
        return holder;
    }

    public static PersonHubHolder AddSpawningDoor(GeneralNetworkElementHolder house, string name = "Door") {
        var gameObject = new GameObject(name) {
                                                      transform = {
                                                                          parent = house.transform,
                                                                          localPosition = Vector3.zero
                                                                      }
                                              };
        gameObject.AddComponent<GeneralAnchorHolder>();
        var holder = gameObject.AddComponent<PersonHubHolder>();

        // Initialize is guarded by Initialized, so this call adds nothing if enabling the
        // component already ran it. The house gains the door as an anchor only when its
        // UpdateAnchors runs again.
        holder.Initialize();

        return holder;
    }
}
