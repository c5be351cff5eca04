using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Person : RoadUser
{
    /// <summary>
    /// If this person has been registered to a PersonManager.
    /// </summary>
    [NonSerialized]
    private bool registeredToManager;

    /// <summary>
    /// The destination where the person wants to go to. If it is null, the
    /// person wanders without a specific destination.
    /// </summary>
    [NonSerialized]
    private Vector3? destination;

    /// <summary>
    /// If the walking of the person is currently paused for some reason.
    /// </summary>
    [NonSerialized]
    private bool walkingPaused;

    /// <summary>
    /// The walking speed of the person.
    /// </summary>
    [NonSerialized]
    private float speed;

    const float DyingDuration = 3.5f;

    /// <summary>
    /// The minimal car velocity at which the pedestrian hit sound will play.
    /// </summary>
    const float MinCarCrashSpeedToPlaySound = 7f;

    // The volume of the person dying sound effect.
    const float DyingSoundVolume = 0.06f;

    #region Component caches
    [field: NonSerialized]
    private PersonsManager personsManager { get; set; }

    [field: NonSerialized]
    public bool IsDead { get; private set; }

    [field: NonSerialized]
    public bool OwnedByTaxiMission { get; internal set; } = false;

    [field: NonSerialized]
    private UnityEngine.AI.NavMeshAgent NavMeshAgent { get; set; }

    [field: NonSerialized]
    private BoxCollider BoxCollider { get; set; }

    [field: NonSerialized]
    public Rigidbody Rigidbody { get; private set; }

    [field: NonSerialized]
    private MeshRenderer MeshRenderer { get; set; }
    #endregion

    // Called when an instance of this component is enabled.
    private void OnEnable()
    {
        this.NavMeshAgent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        this.BoxCollider = GetComponent<BoxCollider>();
        this.Rigidbody = GetComponent<Rigidbody>();
        this.MeshRenderer = GetComponent<MeshRenderer>();
        RegisterToPersonsManager();
    }

    // Called frequently to update the component.
    private void Update()
    {
        // This check is here because Unity for some reason calls OnEnable in edit mode for prefabs
        // and then the agents have no chance to be initialized.
        if (this.NavMeshAgent == null || !this.NavMeshAgent.isOnNavMesh)
            return;
        
        // There is an inner paused field because we may receive another pause while
        // walking meanwhile.
        if (!this.walkingPaused && this.destination != null && !this.NavMeshAgent.pathPending
            && this.NavMeshAgent.remainingDistance <= this.NavMeshAgent.stoppingDistance)
        {
            // hasPath can be false after PauseWalking calls ResetPath, but walkingPaused already
            // excludes that case above, so reaching here with no path or zero velocity is taken as
            // arrival.
            if (!this.NavMeshAgent.hasPath || Mathf.Approximately(this.NavMeshAgent.velocity.sqrMagnitude, 0f))
            {
                // Because people are not immediately destroyed.
                this.destination = null;
                // Person has probably reached his destination.
                ScriptUtils.SmartDestroy(gameObject);
            }
        }
    }

    private void RegisterToPersonsManager()
    {
        if (this.personsManager == null)
        {
            // We can assume that the Person will surely be a child of PersonsManager.
            this.personsManager = transform.parent.GetComponent<PersonsManager>();
        }
        // OnEnable runs again each time the component is re-enabled, and this flag keeps the
        // person from being added to the manager's list twice.
        if (!this.registeredToManager)
        {
            this.personsManager.RegisterPerson(this);
            this.registeredToManager = true;
        }
    }
    
    /// <summary>
    /// Instantiates a new Person object.
    /// </summary>
    /// <param name="personsManager">The person manager to which to parent this Person to.</param>
    /// <param name="position">The initial position of the person.</param>
    public static Person CreateNew(PersonsManager personsManager, Vector3 position)
    {
        GameObject obj = new GameObject("Person")
        {
            transform =
            {
                parent = personsManager.transform
            }
        };
        MeshFilter meshFilter = obj.AddComponent<MeshFilter>();
        meshFilter.mesh = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
        obj.transform.localScale = new Vector3(0.3f, 0.9f, 0.3f);
        // Y is set to 0.5 so the 0.9-tall cylinder starts just above the ground; SpawnNewPerson
        // then keeps this height when it moves the person.
        obj.transform.position = position.WithY(0.5f);
        MeshRenderer meshRenderer = obj.AddComponent<MeshRenderer>();
        Material material = Resources.Load<Material>("Materials/person");
        meshRenderer.sharedMaterial = material;
        Rigidbody rigidbody = obj.AddComponent<Rigidbody>();
        // Gravity stays off while the NavMeshAgent moves the body; StartUsingPhysics turns it on
        // once the person is hit.
        rigidbody.useGravity = false;
        // The collider starts as a trigger so that cars fire OnTriggerEnter instead of bouncing
        // off.
        obj.AddComponent<BoxCollider>().isTrigger = true;
        UnityEngine.AI.NavMeshAgent navMeshAgent = obj.AddComponent<UnityEngine.AI.NavMeshAgent>();
        Person person = obj.AddComponent<Person>();

        SetupPerson(person, navMeshAgent);
        
        return person;
    }

    private static void SetupPerson(Person person, UnityEngine.AI.NavMeshAgent navMeshAgent)
    {
        // The speed is drawn from a normal distribution with mean 3 and deviation 1, then clamped
        // to the range 1.5 to 4.5; a draw of 5.2, for example, becomes 4.5.
        person.speed = Mathf.Clamp(MathUtils.NormalDistribution(3f, 1f), 1.5f, 4.5f);
        navMeshAgent.speed = person.speed;
        navMeshAgent.stoppingDistance = 0.5f;
    }

    /// <summary>
    /// Sets the destination of the person and starts walking to it.
    /// </summary>
    /// <param name="destination">The destination in the world space.</param>
    public void WalkTo(Vector3 destination)
    {
        this.destination = destination;
        ResumeWalking();
    }

    /// <summary>
    /// Pauses the walking of the person.
    /// </summary>
    public void PauseWalking()
    {
        this.walkingPaused = true;
        // ResetPath stops the agent but keeps destination, so ResumeWalking can send it back to
        // the same point later.
        this.NavMeshAgent.ResetPath();
    }

    /// <summary>
    /// Resumes the walking of the person to the current destination.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if the destination is not set.</exception>
    public void ResumeWalking()
    {
        // destination must be set before calling this; TryResumeWalking is the variant that
        // silently does nothing when it is null.
        if (this.destination == null)
        {
            throw new InvalidOperationException(
                    "Can't resume walking because no destination is set.");
        }
        this.NavMeshAgent.SetDestination(this.destination.Value);
        this.walkingPaused = false;
    }

    /// <summary>
    /// If the person can currently resume walking, it will happen. Otherwise
    /// nothing happens.
    /// </summary>
    public void TryResumeWalking()
    {
        if (this.destination != null)
        {
            ResumeWalking();
        }
    }
    
    /// <summary>
    /// GetAdjacentRoad already prepares OccupiedHosts, so the call here only matters for the
    /// empty-list case before the first update.
    /// </summary>
    public bool IsNextToRoad()
    {
        PrepareOccupiedStrips();
        return GetAdjacentRoad() != null;
    }

    public RoadHolder GetAdjacentRoad()
    {
        PrepareOccupiedStrips();
        foreach (IRoadUserHost host in this.OccupiedHosts)
        {
            if (host is IStripHolder stripHolder &&
                    stripHolder.PathHolder is OffsetPathHolder offsetPathHolder)
            {
                // Only strips built on an offset of a path count; the base path's holder decides
                // whether a road sits next to the person.
                PathHolder holder = (PathHolder) offsetPathHolder.Element.Path.Holder;
                if (holder.HasRoad())
                {
                    return holder.GetRoad();
                }
            }
        }

        return null;
    }

    protected override Bounds GetAABB()
    {
        return this.BoxCollider.bounds;
    }

    public void StartUsingPhysics()
    {
        // The agent is destroyed rather than just disabled, so this cannot be undone and every
        // later walking call on this person will fail.
        Destroy(this.NavMeshAgent);
        this.NavMeshAgent = null;
        this.BoxCollider.isTrigger = false;
        Rigidbody.useGravity = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        var car = other.gameObject.GetComponent<Car>();
        if (car != null)
        {
            HandleHitByCar(car);
        }
    }
    
    private void HandleHitByCar(Car car)
    {
        // Physics has to start before anything else: it destroys the NavMeshAgent and turns the
        // trigger into a solid collider, so Update stops steering the person and the car pushes
        // the body.
        StartUsingPhysics();
        
        // The sound plays only for a car moving at 7 or more units per second; slower touches
        // still kill the person, just silently.
        if (car.Rigidbody.velocity.magnitude >= MinCarCrashSpeedToPlaySound)
        {
            AudioManager audioManager = FindObjectOfType<AudioManager>();
            if (audioManager != null)
            {
                // A fresh AudioSource goes on the dying person, so the sound stays with the body
                // and is removed along with it once Die destroys the object.
                AudioSource source = gameObject.AddComponent<AudioSource>();
                audioManager.PlaySound("pedestrian-hit", source,
                        ClipSettings.Default().WithVolume(DyingSoundVolume));
            }
        }
        
        this.IsDead = true;
        car.HandleCrashedIntoPerson();
        StartCoroutine(Die());
    }

    private System.Collections.IEnumerator Die()
    {
        // IsDead is set again here because StartDying reaches this coroutine without passing
        // through HandleHitByCar, and GetPersistentData must skip persons that are already dying.
        this.IsDead = true;
        yield return new WaitForSeconds(DyingDuration);
        Destroy(this.gameObject);
    }

    public void StartDying()
    {
        // Dying can be triggered both by a hit and by StartDying; this guard keeps a second Die
        // coroutine from being started.
        if (IsDead)
            return;
        StartCoroutine(Die());
    } 
    
    public PersonData GetPersistentData()
    {
        return new PersonData(transform.position, transform.rotation,
                (SerializableNullable<Vector3>) this.destination, this.speed);
    }
    
    public void SetPersistentData(PersonData data)
    {
        transform.SetPositionAndRotation(data.Position, data.Rotation);
        this.speed = data.Speed;
        this.NavMeshAgent.speed = data.Speed;
        // The agent is given the destination directly instead of through ResumeWalking;
        // destination is only set on the line after, so ResumeWalking would throw here.
        if (data.Destination.HasValue)
        {
            this.NavMeshAgent.SetDestination(((Vector3?) data.Destination).Value);
            this.walkingPaused = false;
        }
        this.destination = (Vector3?) data.Destination;
    }
}


[Serializable]
public class PersonData : IPersistentData
{
    public Vector3 Position;
    public Quaternion Rotation;
    /// <summary>
    /// The destination of the person. Null if there is no destination.
    /// </summary>
    public SerializableNullable<Vector3> Destination;
    public float Speed;
    
    public PersonData(Vector3 position, Quaternion rotation,
            SerializableNullable<Vector3> destination, float speed) {
        this.Position = position;
        this.Rotation = rotation;
        this.Destination = destination;
        this.Speed = speed;
    }
}


/// <summary>
/// <para>
/// A main point where people of a team spawn and their destinations. A single
/// PersonHub controls spawning of people at a specific spawning point (a point
/// from which people can move, e.g. a roadside or a parking lot).
/// </para>
/// </summary>
[Serializable]
public class PersonHub: IHolderObserver
{
    private const int MaxDestinationsDiscovered = 200;

    /// <summary>
    /// Mean no. seconds between two spawns of people from this spawn. It must
    /// be nonnegative number.
    /// </summary>
    [field: SerializeField]
    private float MeanSecondsBetweenSpawns { get; set; } = 30;

    /// <summary>
    /// Minimum no. seconds between two spawns of people from this spawn. It
    /// must be nonnegative number.
    /// </summary>
    [field: SerializeField]
    private float MinSecondsBetweenSpawns { get; set; } = 3;

    /// <summary>
    /// Maximum no. seconds between two spawns of people from this spawn. It
    /// must be nonnegative number.
    /// </summary>
    [field: SerializeField]
    private float MaxSecondsBetweenSpawns { get; set; } = 100;
    
    [field: NonSerialized]
    public GeneralAnchorHolder AnchorHolder { get; set; }

    [field: NonSerialized]
    public SidewalkGroup SidewalkGroup { get; set; }

    [field: NonSerialized]
    public PersonsManager PersonsManager { get; set; }

    [field: SerializeField]
    public bool SpawnPersons { get; private set; } = true;

    [field: NonSerialized]
    public Vector3 Position { get; set; }

    [field: NonSerialized]
    public NetworkSearch.FoundVertex NearestRoadAccess { get; private set; }

    [field: NonSerialized]
    public bool SearchedNearestRoadAccess { get; private set; } = false;

    public object Holder { get; set; }

    private PersonHub(bool unusedFlag)
    {
    }

    public static PersonHub NewInstance()
    {
        return new PersonHub(false);
    }
    
    // Infinitely generates new people.
    public System.Collections.IEnumerator StartSpawning()
    {
        while (true)
        {
            // The wait is an exponential draw with rate 1/Mean, kept between Min and Max; with the
            // defaults the mean is 30 seconds, bounded between 3 and 100, so
            // MeanSecondsBetweenSpawns must not be zero.
            float seconds = MathUtils.ExponentialDistribution(
                1 / MeanSecondsBetweenSpawns, MinSecondsBetweenSpawns, MaxSecondsBetweenSpawns);
            yield return new WaitForSeconds(seconds);

            if (AnchorHolder.IsInJunction())
            {
                // Only attachments whose element belongs to this hub's sidewalk group are
                // considered when picking a random starting sidewalk.
                Junction.Attachment attachment = AnchorHolder.GetJunction().Attachments
                        .Where((att) => att.NetworkElement is LinearNetworkElement p &&
                                this.SidewalkGroup.HasHolder(p))
                        .ToList()
                        .RandomItem();
                var startElement = (LinearNetworkElement) attachment.NetworkElement;
                PersonHub destinationPersonHub = FindDestination(startElement,
                        attachment.AnchorUid);

                // No person is spawned when the search finds no other hub, so an isolated hub
                // never produces pedestrians.
                if (destinationPersonHub != null)
                {
                    SidewalkHolder startHolder = SidewalkGroup.GetHolder(startElement);
                    Vector3 spawnDestination = GetSpawnDestination(
                            startElement, attachment.AnchorUid, startHolder);
                    Person person = SpawnNewPerson(spawnDestination);
                    person.WalkTo(destinationPersonHub.Position);
                }
            }
        }
    }

    /// <summary>
    /// <para>
    /// Returns the position to which a new spawned person will walk to.
    /// </para>
    /// <para>
    /// It gets the an endpoint on the sidewalk holders of the anchor and offsets
    /// it a little so he doesn't spawn directly in the middle of a junction. The
    /// sidewalk is an offset of the road and has the same orientation so it's
    /// clear where to go.
    /// </para>
    /// </summary>
    /// <param name="underlyingPath">The underlying path of the sidewalk of this
    /// PersonHub on which the attachment is.</param>
    /// <param name="attachmentAnchorUid">The anchor Uid of the attachment.</param>
    /// <param name="sidewalkHolder">The SidewalkHolder on which this PersonHub
    /// is.</param>
    private Vector3 GetSpawnDestination(
            LinearNetworkElement underlyingPath,
            NetworkElement.AnchorID attachmentAnchorUid,
            SidewalkHolder sidewalkHolder)
    {
        // Moving 0.01 of the way along from the attachment's end keeps the walk target just off
        // the junction centre, heading into the sidewalk.
        Vector3 point = underlyingPath.Interpolate(
            underlyingPath.GetEndType(attachmentAnchorUid),
            0.01f
        );
        return sidewalkHolder.PathHolder.PathToWorldCoordinates(point);
    }
    
    public Person SpawnNewPerson(Vector3 position)
    {
        // Person.CreateNew uses the hub position only so that it sets a Y; the XZ values are then
        // replaced by the spawn point.
        Person person = Person.CreateNew(this.PersonsManager, Position);
        person.transform.position = position.WithY(person.transform.position.y);
        return person;
    }

    private PersonHub FindDestination(LinearNetworkElement startElement,
            NetworkElement.AnchorID startAnchorUid) {
        var queue = new Queue<LinearNetworkElement>();
        var observedElements = new HashSet<LinearNetworkElement>();
        var result = new List<PersonHub>();
        queue.Enqueue(startElement);
        observedElements.Add(startElement);
        
        while (queue.Count > 0)
        {
            // This is a breadth-first walk limited to elements in this sidewalk group; a hub found
            // at a junction of the starting anchor is skipped so a person never picks the hub it
            // left from.
            foreach ((NetworkElement.AnchorID anchorUid, Junction junction) in queue.Dequeue().Junctions)
            {
                foreach (Junction.Attachment attachment in junction.Attachments)
                {
                    if (observedElements.Contains<NetworkElement>(attachment.NetworkElement))
                        continue;

                    if (anchorUid != startAnchorUid)
                    {
                        // The first anchor is the start one so it is not needed
                        // to search there.
                        if (attachment.NetworkElement is GeneralNetworkElement generalElement)
                        {
                            // Other elements are found on this element.
                            PersonHub personHub = ((GeneralNetworkElementHolder) generalElement.Holder).GetPersonHub(
                                attachment.AnchorUid);
                            if (personHub != null)
                            {
                                result.Add(personHub);
                            }
                        }
                    }
    
                    if (attachment.NetworkElement is LinearNetworkElement linearElement
                            && this.SidewalkGroup.HasHolder(linearElement))
                    {
                        // A new linear element we haven't observed on this
                        // sidewalk.
                        observedElements.Add(linearElement);
                        queue.Enqueue(linearElement);
                    }
                }
            }
            
            // The check runs only after a whole element has been handled, so the observed set can
            // go a little over 200 before the search stops.
            if (observedElements.Count > MaxDestinationsDiscovered)
                break;
        }

        // Every hub found so far is equally likely to be picked, whatever its distance from the
        // start.
        return result.Count > 0 ? result.RandomItem() : null;
    }

    /// <summary>
    /// <para>
    /// Caches the nearest road access accessible from this person hub. It is
    /// used for bus stop discovery. Usually this method is called just once
    /// when the PersonHub hosting part is opened.
    /// </para>
    /// </summary>
    public void CacheNearestRoadAccess()
    {
        GeneralNetworkElement element = AnchorHolder.NetworkElementHolder.Element;
        NetworkElement.AnchorID anchorUid = AnchorHolder.GetAnchorUid();
        var vertex = new NetworkSearch.Vertex(element, anchorUid);
        var networkSearch = new NetworkSearch();
        this.NearestRoadAccess = networkSearch.Search(vertex, (NetworkSearch.FoundVertex foundVertex) =>
            {
                // The search stops at the first sidewalk vertex whose base path carries a road.
                if (foundVertex.Element is OffsetPath offsetPath &&
                        ((PathHolder) offsetPath.Path.Holder).HasRoad())
                {
                    return true;
                }
                return false;
            },
            new NetworkSearch.SearchWithFreeTurning());
        this.SearchedNearestRoadAccess = true;
    }

    /// <summary>
    /// <para>
    /// Gets a vertex through which one can collect a person to the road from
    /// NearestRoadAccess if it has been cached. Otherwise it throws
    /// InvalidOperationException.
    /// </para>
    /// </summary>
    /// <returns>The vertex which had been cached.</returns>
    /// <exception cref="InvalidOperationException">Thrown if no road access had
    /// been cached.</exception>
    public NetworkSearch.Vertex RoadVertexNextToRoadAccess()
    {
        // NearestRoadAccess stays null both when CacheNearestRoadAccess was never called and when
        // its search found nothing; SearchedNearestRoadAccess tells these two cases apart.
        if (this.NearestRoadAccess == null)
        {
            throw new InvalidOperationException(
                    "No road access was found or it was not searched for.");
        }
        var offsetPath = (OffsetPath) this.NearestRoadAccess.Element;
        Path path = offsetPath.Path;
        // The vertex is moved from the sidewalk offset onto the matching anchor of the road path
        // itself.
        NetworkElement.AnchorID anchorUid = offsetPath.CorrespondingBaseAnchor(this.NearestRoadAccess.AnchorUid);
        return new (path, anchorUid);
    }

    /// <summary>
    /// <para>
    /// Gets the position to which a person should move from a PersonHub in
    /// order to get to the road from NearestRoadAccess if it has been cached.
    /// Otherwise it throws InvalidOperationException.
    /// </para>
    /// </summary>
    /// <returns>The position in the world space of the person hub.</returns>
    /// <exception cref="InvalidOperationException">Thrown if no road access had
    /// been cached.</exception>
    public Vector3 RoadAccessPosition()
    {
        if (this.NearestRoadAccess == null)
        {
            throw new InvalidOperationException(
                    "No road access was found or it was not searched for.");
        }
        NetworkElement element = this.NearestRoadAccess.Element;
        var holder = (INetworkElementHolder)element.Holder;
        return element.GetAnchor(this.NearestRoadAccess.AnchorUid).ToGlobal(holder.Transform);
    }
}

/// <summary>
/// Manages PersonHubs in the scene.
/// </summary>
public class PersonHubGroup : GroupOfHolders<PersonHubHolder> {}

/// <summary>
/// Manages persons in the scene.
/// </summary>
public class PersonsManager : MonoBehaviour, IPersistentDataContainer
{
    [field: NonSerialized]
    private List<Person> persons { get; set; }

    public IReadOnlyList<Person> Persons => this.persons;

    private void OnEnable()
    {
        PreparePersons();
    }

    /// <summary>
    /// Initializes the data structures of the persons manager if they are
    /// not yet initialized.
    /// </summary>
    private void PreparePersons()
    {
        if (this.persons == null)
        {
            this.persons = new List<Person>();
        }
        else
        {
            // References to persons destroyed while the manager was disabled turn into Unity null
            // objects and are removed here.
            this.persons.RemoveAll(p => p == null);
        }
    }
    
    /// <summary>
    /// <para>
    /// Registers a person to the manager. This is important for example for
    /// destroying the person when it's no longer needed or for serialization so
    /// the person can be restored after deserialization of the scene.
    /// </para>
    /// <para>
    /// This method is called always when a person is created.
    /// </para>
    /// </summary>
    /// <param name="person">The person to be registered.</param>
    public void RegisterPerson(Person person)
    {
        PreparePersons();
        this.persons.Add(person);
    }

    IPersistentData IPersistentDataContainer.GetPersistentData()
    {
        // Persons held by a taxi mission or already dying are left out of the save, so loading
        // never brings them back.
        return new PersonsManagerData(this.Persons
                .Where(p => p != null && !p.OwnedByTaxiMission && !p.IsDead)
                .Select(p => p.GetPersistentData())
                .ToList());
    }

    void IPersistentDataContainer.SetPersistentData(IPersistentData loadedData)
    {
        var data = (PersonsManagerData) loadedData;
        foreach (PersonData personData in data.Persons)
        {
            // Each person is created under this manager, which registers it through OnEnable,
            // before its saved state is applied.
            Person person = Person.CreateNew(this, personData.Position);
            person.SetPersistentData(personData);
        }
    }

    System.Type IPersistentDataContainer.GetDataType()
    {
        return typeof(PersonsManagerData);
    }

    string IPersistentDataContainer.GetUniqueName()
    {
        return "persons_manager";
    }
}

[Serializable]
public class PersonsManagerData : IPersistentData
{
    public List<PersonData> Persons;

    public PersonsManagerData(List<PersonData> persons)
    {
        Persons = persons;
    }
}

/// <summary>
/// A road user is any moving agent on the road like a car or a person. All
/// road users can be registered to the strips which they are occupying. This
/// is important so the strips do not occupied and free at the same time.
/// </summary>
public abstract class RoadUser : MonoBehaviour
{
    protected abstract Bounds GetAABB();
    
    /// <summary>
    /// The list of strips (specifically by their StripHolders) on which this
    /// road user is.
    /// </summary>
    [field: NonSerialized]
    public List<IRoadUserHost> OccupiedHosts { get; private set; }
    
    [NonSerialized]
    private Coroutine OccupiedHostsUpdater = null;
    const float SecondsBetweenOccupiedHostsUpdate = 0.2f;
    const float OccupiedHostsDetectionDistance = 0.5f;

    /// <summary>
    /// The cache of colliders detected near the road user used for
    /// OccupiedHosts detection.
    /// </summary>
    private Collider[] overlapBoxResults;

    /// <summary>
    /// Initializes OccupiedHosts if it isn't yet initialized.
    /// </summary>
    protected void PrepareOccupiedStrips()
    {
        if (OccupiedHosts == null)
        {
            OccupiedHosts = new List<IRoadUserHost>();
        }
    }

    protected virtual void Start()
    {
        this.OccupiedHostsUpdater = StartCoroutine(UpdateOccupiedStrips());
    }

    /// <summary>
    /// <para>
    /// Regularly checks if any StripHolders are underneath this road user a
    /// by that updates OccupiedHosts so that road user can register itself to
    /// the StripHolders it is occupying and to state which it no longer is
    /// occupying.
    /// </para>
    /// </summary>
    /// <returns>An instance of a coroutine function which never returns.</returns>
    private System.Collections.IEnumerator UpdateOccupiedStrips()
    {
        while (true)
        {
            PrepareOccupiedStrips();
            Bounds aabb = GetAABB();
            if (this.overlapBoxResults == null)
            {
                // The buffer holds 10 results, so any overlaps beyond the first ten are dropped
                // silently without error.
                this.overlapBoxResults = new Collider[10];
            }
            // The box is moved down by 0.5 and made 0.5 taller in total, so it reaches the strip
            // colliders lying beneath the road user's own bounds.
            int numHits = Physics.OverlapBoxNonAlloc(
                    center: aabb.center.AddY(-OccupiedHostsDetectionDistance),
                    halfExtents: aabb.extents.AddY(OccupiedHostsDetectionDistance / 2),
                    results: this.overlapBoxResults);
            var currentHosts = new List<IRoadUserHost>();
            for (int i = 0; i < numHits; i++)
            {
                IRoadUserHost host = this.overlapBoxResults[i].GetComponent<IRoadUserHost>();
                if (host != null)
                {
                    currentHosts.Add(host);
                }
            }
            UpdateOccupiedHosts(currentHosts);
            yield return new WaitForSeconds(SecondsBetweenOccupiedHostsUpdate);
        }
    }

    private void UpdateOccupiedHosts(List<IRoadUserHost> currentHosts)
    {
        // Hosts are unregistered first and the new ones registered after, which keeps a strip from
        // ever counting this user twice.
        this.OccupiedHosts.RemoveAll((host) =>
            {
                if (currentHosts.Contains(host))
                {
                    return false;
                }
                host.UnRegisterRoadUser(this);
                return true;
            }
        );
        foreach (IRoadUserHost host in currentHosts)
        {
            if (!this.OccupiedHosts.Contains(host))
            {
                // New hosts are appended to the end, so the front of the list holds the hosts
                // occupied longest; OldestHostOfType relies on this order.
                this.OccupiedHosts.Add(host);
                host.RegisterRoadUser(this);
            }
        }
    }

    public THost OldestHostOfType<THost>() where THost: IRoadUserHost
    {
        PrepareOccupiedStrips();
        return (THost) this.OccupiedHosts.FirstOrDefault((host) => host is THost);
    }

    public bool HasHostOfType<THost>() where THost: IRoadUserHost
    {
        return this.OldestHostOfType<THost>() != null;
    }

    private void OnDrawGizmos()
    {
        if (Application.isPlaying)
        {
            Bounds aabb = GetAABB();
            // This draws the same shifted box as the overlap query; size grows by the full 0.5
            // because the query used half-extents.
            Gizmos.DrawWireCube(aabb.center.AddY(-OccupiedHostsDetectionDistance),
                    aabb.size.AddY(OccupiedHostsDetectionDistance));
        }
    }
}
