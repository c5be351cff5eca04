/*
 * Maps each scene name to a builder that EngineLoop runs on load, and the builders assemble every
 * object in code. UiObject, Inactive and Child make the objects, Set writes serialized fields by
 * reflection, and each object is switched on only once its fields and children are in place. The
 * level builder lays out the road network first, then the car, camera, navigation line,
 * persistence, UI and finally GameManager, which receives references to the pieces built before
 * it. After the network's editing calls, LoadSaved switches the network off and on so its holders
 * come up as they would from a loaded scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the scenes "EntryMenu" and "DefaultLevel" as the editor would have saved them: each object
/// is inactive while its serialized fields are set, then activated, so Awake and OnEnable see them
/// set. The road network is laid out through the game's own editing calls, with the fixed element
/// IDs that a saved scene holds.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Length of each road along X; with two roads end to end, the network spans x from 0 to 200.
    /// </summary>
    public const float RoadLength = 100f;
    /// <summary>
    /// Distance of the houses from the road's center line on Z: right-side houses sit at z -7 and
    /// left-side ones at z 7.
    /// </summary>
    public const float SidewalkZ = 7f;

    public static void Register()
    {
        // Registering stores builders only; nothing is built until a scene is loaded.
        EngineLoop.RegisterScene("EntryMenu", BuildEntryMenu);
        EngineLoop.RegisterScene("DefaultLevel", BuildDefaultLevel);
    }

    private static void BuildEntryMenu()
    {
        // A root UI object starts inactive, so every component added below waits for the
        // activation at the end.
        var canvas = UiObject("Canvas", null, new Vector2(960, 540), new Vector2(1920, 1080));
        canvas.AddComponent<Canvas>();
        var controls = canvas.AddComponent<EntryMenuControls>();
        Set(controls, "levelScene", "DefaultLevel");
        ScoreObject(canvas, "Score", new Vector2(960, 800)).AddComponent<Score>();
        // Listeners are added in code rather than as serialized calls; Play and Quit both go to
        // the same EntryMenuControls.
        Button(canvas, "Play", new Vector2(960, 500)).onClick.AddListener(controls.HandlePlay);
        Button(canvas, "Quit", new Vector2(960, 400)).onClick.AddListener(controls.HandleQuit);
        var reset = Button(canvas, "ResetScore", new Vector2(960, 300));
        // The reset handler lives on its own button object, unlike Play and Quit.
        reset.onClick.AddListener(reset.gameObject.AddComponent<ResetMenuControls>().HandleResetScore);
        canvas.SetActive(true);
    }

    private static void BuildDefaultLevel()
    {
        // groups is the network's own object, which also carries the PersonsManager and
        // PersonHubGroup handed to GameManager below.
        var network = BuildNetwork(out var groups);

        // The car is built before the camera, whose target field must point at it.
        var car = BuildCar();
        var cameraObject = Inactive("Main Camera");
        var camera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioSource>();
        var follow = cameraObject.AddComponent<CameraFollow>();
        Set(follow, "target", car.transform);
        Set(follow, "tailOffset", 10f);
        Set(follow, "heightOffset", 5f);
        cameraObject.SetActive(true);

        var navigationObject = Inactive("HorizontalNavigation");
        navigationObject.AddComponent<LineRenderer>();
        var navigation = navigationObject.AddComponent<HorizontalNavigation>();
        navigationObject.SetActive(true);

        Inactive("PersistenceManager").AddComponent<PersistenceManager>().gameObject.SetActive(true);

        var canvas = UiObject("Canvas", null, new Vector2(960, 540), new Vector2(1920, 1080));
        canvas.AddComponent<Canvas>();
        // The mission controls are built under the still-inactive canvas and returned for
        // GameManager.
        var missionControls = BuildMissionControls(canvas);
        BuildDrivingControls(canvas, car);
        UiObject("ExitButton", canvas, new Vector2(1850, 1030), new Vector2(80, 80)).AddComponent<ExitButton>();
        canvas.SetActive(true);

        // GameManager is built and activated last, so every reference set into it points at an
        // object that is already active.
        var managerObject = Inactive("GameManager");
        var manager = managerObject.AddComponent<GameManager>();
        Set(manager, "network", network);
        Set(manager, "userCar", car);
        Set(manager, "personsManager", groups.GetComponent<PersonsManager>());
        Set(manager, "taxiMissionControls", missionControls);
        Set(manager, "horizontalNavigation", navigation);
        Set(manager, "personHubGroup", groups.GetComponent<PersonHubGroup>());
        Set(manager, "gameCamera", camera);
        managerObject.SetActive(true);
    }

    /// <summary>
    /// Two straight roads end to end along X, joined at a junction, each with a sidewalk on both
    /// sides joined to the next one, and a house with a door at each far end of every sidewalk.
    /// </summary>
    private static Network BuildNetwork(out GameObject networkObject)
    {
        // One object carries the whole network: the element networks, the road and sidewalk
        // groups, the hub group and the persons manager.
        networkObject = Inactive("Network");
        var network = networkObject.AddComponent<Network>();
        networkObject.AddComponent<PathNetwork>();
        networkObject.AddComponent<OffsetPathNetwork>();
        networkObject.AddComponent<GeneralNetworkElementNetwork>();
        var roadGroup = networkObject.AddComponent<RoadGroup>();
        networkObject.AddComponent<SidewalkGroup>();
        networkObject.AddComponent<PersonHubGroup>();
        networkObject.AddComponent<PersonsManager>();
        // The network is active while the roads are created and joined; LoadSaved switches it off
        // and on again at the end.
        networkObject.SetActive(true);

        var roads = new List<RoadHolder>();
        var sidewalks = new List<SidewalkHolder[]>();
        for (int i = 0; i < 2; i++)
        {
            // Road i starts at x = i * 100, so the second road begins where the first ends.
            var road = RoadHolder.CreateNew(new Vector3(i * RoadLength, 0, 0), roadGroup);
            road.name = "Road" + (i + 1);
            // Sidewalks are offset by half the road width, positive for the right one and negative
            // for the left.
            var right = SidewalkHolder.NewSidewalkWithOffset(road.gameObject, road.Element.Width / 2, "SidewalkRight");
            var left = SidewalkHolder.NewSidewalkWithOffset(road.gameObject, -road.Element.Width / 2, "SidewalkLeft");
            var spline = road.PathHolder.LinearElement.Spline;
            spline.AppendSegment(new Vector3(RoadLength, 0, 0), new Vector3(RoadLength / 3, 0, 0), new Vector3(2 * RoadLength / 3, 0, 0));
            // IDs are assigned after the segment is appended, because Identify gives one anchor ID
            // per spline anchor, and the spline now has its end anchor too.
            Identify(road.PathHolder.LinearElement, road.name);
            Identify(right.PathHolder.LinearElement, road.name + "/SidewalkRight");
            Identify(left.PathHolder.LinearElement, road.name + "/SidewalkLeft");
            roads.Add(road);
            sidewalks.Add(new[] { right, left });
        }

        // The end anchor of the first road is joined to the start anchor of the second, after both
        // have their fixed anchor IDs.
        Attach(roads[0], 1, roads[1], 0);
        for (int side = 0; side < 2; side++)
        {
            // Side 0 is the right sidewalk: its houses are House1 at x -6, before the first road's
            // start, and House2 at x 206, past the second road's end, both at z -7. Side 1 gives
            // House3 and House4 at z 7.
            Attach(sidewalks[0][side], 1, sidewalks[1][side], 0);
            AddHouse(networkObject, sidewalks[0][side], 0, new Vector3(-6, 0, (side == 0 ? -1 : 1) * SidewalkZ), "House" + (2 * side + 1));
            AddHouse(networkObject, sidewalks[1][side], 1, new Vector3(2 * RoadLength + 6, 0, (side == 0 ? -1 : 1) * SidewalkZ), "House" + (2 * side + 2));
        }

        LoadSaved(networkObject);
        return network;
    }

    /// <summary>
    /// The editor saves the scene and play mode loads it: every holder is enabled again with its
    /// saved element, whose unsaved junctions start empty, and the strips rebuild their meshes and
    /// junction objects.
    /// </summary>
    private static void LoadSaved(GameObject networkObject)
    {
        // Elements and junction objects are gathered while the network is still active, before it
        // is switched off.
        var elements = networkObject.transform.GetComponentsInChildren<INetworkElementHolder>().Select(h => h.NetworkElement).ToList();
        var junctionObjects = networkObject.transform.GetComponentsInChildren<JunctionHolder>();
        // Switching off first lets every holder go through its disable step before its element's
        // junctions are emptied.
        networkObject.SetActive(false);
        foreach (var element in elements) element.Junctions.Clear();
        // DestroyImmediate removes the junction objects before reactivation; a deferred Destroy
        // would leave them in place when the holders are enabled again.
        foreach (var junction in junctionObjects) UnityEngine.Object.DestroyImmediate(junction.gameObject);
        networkObject.SetActive(true);
    }

    /// <summary>
    /// Anchors are given by index, 0 for a spline's start and 1 for its end here, and are turned
    /// into anchor IDs before the paths are joined.
    /// </summary>
    private static void Attach(IStripHolder from, int fromAnchor, IStripHolder to, int toAnchor)
    {
        var fromPath = from.PathHolder.LinearElement;
        var toPath = to.PathHolder.LinearElement;
        fromPath.Attach(fromPath.GetAnchorUid(new BezierSpline.AnchorNumber(fromAnchor)), toPath,
                        toPath.GetAnchorUid(new BezierSpline.AnchorNumber(toAnchor)));
    }

    /// <summary>
    /// Builds a house with one spawning door and joins the door to one end of a sidewalk.
    /// </summary>
    private static void AddHouse(GameObject parent, SidewalkHolder sidewalk, int sidewalkAnchor, Vector3 position, string name)
    {
        var house = PersonHubHolder.CreateNewHouse(position, parent, name);
        var door = PersonHubHolder.AddSpawningDoor(house);
        Identify(house.Element, name);
        // The door's anchor ID is fixed before house.UpdateAnchors runs, so that call sees it.
        Set(door.AnchorHolder.Element, "LocalAnchorID", new NetworkElement.AnchorID(Id(name + "/Door")));
        house.UpdateAnchors();
        // Spawn timing in seconds: a mean of 12 between spawns, with 2 and 30 set as the minimum
        // and maximum.
        Set(door.Element, "MeanSecondsBetweenSpawns", 12f);
        Set(door.Element, "MinSecondsBetweenSpawns", 2f);
        Set(door.Element, "MaxSecondsBetweenSpawns", 30f);
        var path = sidewalk.PathHolder.LinearElement;
        // sidewalkAnchor picks the sidewalk end the house stands at: 0 for the first road's start,
        // 1 for the second road's end.
        house.Element.Attach(door.AnchorHolder.GetAnchorUid(), path, path.GetAnchorUid(new BezierSpline.AnchorNumber(sidewalkAnchor)));
    }

    /// <summary>Gives an element the fixed IDs that the saved scene holds for it.</summary>
    private static void Identify(NetworkElement element, string key)
    {
        // Keys are paths such as "Road1/SidewalkRight", so each element gets an ID that is the
        // same on every run.
        Set(element, "ElementUid", new NetworkElement.ElementID(Id(key)));
        if (element is Path path)
            Set(path, "anchorUids", Enumerable.Range(0, path.Spline.NumberOfAnchors)
                .Select(i => new NetworkElement.AnchorID(Id(key + "#" + i))).ToList());
    }

    /// <summary>
    /// An MD5 hash is 16 bytes, the length the Guid constructor needs, and equal keys always give
    /// equal IDs.
    /// </summary>
    private static Guid Id(string key) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key)));

    private static Car BuildCar()
    {
        var carObject = Inactive("Car");
        // The car starts 20 along the first road at z -3, turned 90 degrees so that it faces +X,
        // along the road.
        carObject.transform.SetPositionAndRotation(new Vector3(20, 0, -3), Quaternion.Euler(0, 90, 0));
        // A box 2 wide, 1.5 high and 4.5 long, raised by half its height so that it sits on the
        // ground.
        var body = carObject.AddComponent<BoxCollider>();
        body.center = new Vector3(0, 0.75f, 0);
        body.size = new Vector3(2, 1.5f, 4.5f);
        carObject.AddComponent<AudioSource>();
        var car = carObject.AddComponent<Car>();
        Set(car, "MaxSteerAngle", 30f);
        Set(car, "SteeringSensitivityCurve", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)));
        Set(car, "MaxMotorTorque", 400f);
        Set(car, "TorqueCurve", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)));
        Set(car, "MaxBrakeTorque", 2000f);
        // No Rigidbody is added here, so this is the one present once Car is added. mass goes
        // through Set, which finds the backing field when no field of that name exists.
        Set(car.GetComponent<Rigidbody>(), "mass", 1200f);
        // Wheels sit 0.9 to each side and 1.4 ahead of or behind the center; the front pair
        // steers, the rear pair drives and all four brake.
        foreach (var (name, x, z, front) in new[] { ("WheelFL", -0.9f, 1.4f, true), ("WheelFR", 0.9f, 1.4f, true),
                                                    ("WheelRL", -0.9f, -1.4f, false), ("WheelRR", 0.9f, -1.4f, false) })
        {
            // Each wheel's center is 0.4 above the car's base, equal to the 0.4 radius, so the
            // wheel bottoms meet the ground plane.
            var wheelObject = Child(name, carObject, new Vector3(x, 0.4f, z));
            wheelObject.AddComponent<WheelCollider>().radius = 0.4f;
            var mesh = Child("Mesh", wheelObject, Vector3.zero);
            // Turning the mesh 90 degrees about Z lays the cylinder's Y axis along X, the axle.
            mesh.transform.localRotation = Quaternion.Euler(0, 0, 90);
            mesh.AddComponent<MeshFilter>().mesh = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
            mesh.AddComponent<MeshRenderer>();
            var wheel = wheelObject.AddComponent<CarWheel>();
            Set(wheel, "Steerable", front);
            Set(wheel, "Drive", !front);
            Set(wheel, "Brake", true);
            Set(wheel, "WheelMeshTransform", mesh.transform);
        }
        var keyboard = carObject.AddComponent<KeyboardCarControl>();
        Set(keyboard, "controlledCar", car);
        Set(keyboard, "turningSpeed", 3f);
        carObject.SetActive(true);
        return car;
    }

    /// <summary>
    /// Each dialog is built with its labels and buttons and then switched off; TaxiMissionControls
    /// is added last, to the parent that holds them all.
    /// </summary>
    private static TaxiMissionControls BuildMissionControls(GameObject canvas)
    {
        var controlsObject = UiObject("TaxiMissionControls", canvas, new Vector2(960, 540), new Vector2(1920, 1080));
        ScoreObject(controlsObject, "Score", new Vector2(960, 1000)).AddComponent<Score>();

        var offer = UiObject("NewCustomerOffer", controlsObject, new Vector2(960, 700), new Vector2(600, 300));
        offer.AddComponent<AudioSource>();
        offer.AddComponent<NewCustomerOfferDialog>();
        Label(offer, "CredentialsText", new Vector2(960, 800));
        Label(offer, "DistanceText", new Vector2(960, 740));
        var bar = UiObject("CountdownBar", offer, new Vector2(960, 680), new Vector2(500, 20));
        UiObject("CountdownBarFill", bar, new Vector2(960, 680), new Vector2(500, 20));
        Button(offer, "RejectButton", new Vector2(800, 600));
        Button(offer, "AcceptButton", new Vector2(1120, 600));
        offer.SetActive(false);

        var customer = UiObject("ActiveCustomerInfo", controlsObject, new Vector2(960, 900), new Vector2(600, 150));
        customer.AddComponent<ActiveCustomerDialog>();
        Label(customer, "NameText", new Vector2(960, 940));
        Label(customer, "DistanceText", new Vector2(960, 900));
        Button(customer, "CancelButton", new Vector2(960, 850));
        customer.SetActive(false);

        var destination = UiObject("ActiveDestinationInfo", controlsObject, new Vector2(960, 900), new Vector2(600, 150));
        destination.AddComponent<ActiveDestinationDialog>();
        Label(destination, "DistanceText", new Vector2(960, 920));
        Button(destination, "KickButton", new Vector2(960, 860));
        destination.SetActive(false);

        // The review reuses the score layout, so it holds its own Money and Rating labels beside
        // CommentText.
        var review = ScoreObject(controlsObject, "CustomerReview", new Vector2(960, 600));
        review.AddComponent<AudioSource>();
        review.AddComponent<CustomerReviewDialog>();
        Label(review, "CommentText", new Vector2(960, 700));
        review.SetActive(false);

        var fine = UiObject("FineInfo", controlsObject, new Vector2(960, 200), new Vector2(800, 80));
        fine.AddComponent<FineInfoDialog>();
        Label(fine, "MessageText", new Vector2(960, 200));
        fine.SetActive(false);

        // The canvas is still inactive here, so this component waits for the canvas's activation
        // like the rest.
        return controlsObject.AddComponent<TaxiMissionControls>();
    }

    private static void BuildDrivingControls(GameObject canvas, Car car)
    {
        // Each driving control is a UI child of the canvas; those that act on the car get a direct
        // reference to it before the canvas is switched on.
        var steering = UiObject("SteeringControlSection", canvas, new Vector2(250, 250), new Vector2(400, 400));
        Set(steering.AddComponent<SteeringControlSection>(), "ignoredZoneRadius", 20f);
        var wheel = UiObject("SteeringWheel", steering, new Vector2(250, 250), new Vector2(300, 300)).AddComponent<SteeringWheel>();
        Set(wheel, "ControlledCar", car);
        Set(wheel, "SteeringRatio", 15f);
        Set(wheel, "WheelReturnSpeed", 1.5f);

        var thrust = UiObject("ThrustBrakeSection", canvas, new Vector2(1750, 300), new Vector2(200, 450));
        thrust.AddComponent<ThrustBrakeSection>();
        var barObject = UiObject("ThrustBrakeBar", thrust, new Vector2(1750, 300), new Vector2(100, 400));
        var bar = barObject.AddComponent<ThrustBrakeBar>();
        Set(bar, "controlledCar", car);
        Set(bar, "amountUsedForBrake", 0.3f);
        // The bar fields take RectTransforms; the runtime type fits because UiObject gives every
        // object a RectTransform.
        Set(bar, "requestedBarRectTransform", UiObject("RequestedBar", barObject, new Vector2(1750, 300), new Vector2(100, 400)).transform);
        Set(bar, "actualBarRectTransform", UiObject("ActualBar", barObject, new Vector2(1750, 300), new Vector2(100, 400)).transform);

        var driveMode = UiObject("DriveModeSection", canvas, new Vector2(1550, 150), new Vector2(160, 60));
        driveMode.AddComponent<Text>();
        Set(driveMode.AddComponent<DriveModeSection>(), "controlledCar", car);
    }

    /// <summary>An object holding "Money/MoneyAmount" and "Rating/StarsAmount", as Score and the review read them.</summary>
    private static GameObject ScoreObject(GameObject parent, string name, Vector2 position)
    {
        // Money sits 100 left of the given position and Rating 100 right of it, each holding its
        // label.
        var score = UiObject(name, parent, position, new Vector2(400, 100));
        Label(UiObject("Money", score, position + new Vector2(-100, 0), new Vector2(200, 50)), "MoneyAmount", position + new Vector2(-100, 0));
        Label(UiObject("Rating", score, position + new Vector2(100, 0), new Vector2(200, 50)), "StarsAmount", position + new Vector2(100, 0));
        return score;
    }

    /// <summary>
    /// Labels are TextMeshPro texts, 300 by 40.
    /// </summary>
    private static void Label(GameObject parent, string name, Vector2 position) =>
        UiObject(name, parent, position, new Vector2(300, 40)).AddComponent<TextMeshProUGUI>();

    private static Button Button(GameObject parent, string name, Vector2 position) =>
        UiObject(name, parent, position, new Vector2(160, 60)).AddComponent<Button>();

    /// <summary>A UI object at a screen position; a root one starts inactive.</summary>
    private static GameObject UiObject(string name, GameObject parent, Vector2 position, Vector2 size)
    {
        // Every UI object has a RectTransform from the start, so the cast below holds.
        var gameObject = new GameObject(name, typeof(RectTransform));
        // Only a root starts inactive; a child stays active itself but is inactive in the
        // hierarchy until its root is switched on.
        if (parent == null) gameObject.SetActive(false);
        else gameObject.transform.parent = parent.transform;
        // position is a world position, so the given screen coordinates are used as they stand,
        // whatever the parent.
        gameObject.transform.position = position;
        ((RectTransform)gameObject.transform).sizeDelta = size;
        return gameObject;
    }

    /// <summary>
    /// For objects whose fields must be set before Awake; the caller activates them.
    /// </summary>
    private static GameObject Inactive(string name)
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        return gameObject;
    }

    private static GameObject Child(string name, GameObject parent, Vector3 localPosition)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.parent = parent.transform;
        gameObject.transform.localPosition = localPosition;
        // Parenting keeps the world pose, so under the car, which is turned 90 degrees, a child's
        // local rotation would otherwise be -90; resetting it aligns the child with its parent.
        gameObject.transform.localRotation = Quaternion.identity;
        return gameObject;
    }

    /// <summary>Sets a serialized field, or the backing field of a serialized property, as the deserializer does.</summary>
    private static void Set(object target, string name, object value)
    {
        // Each type is searched on its own with DeclaredOnly, walking up the base types, because
        // private fields of a base class do not show through a subtype.
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        ?? type.GetField($"<{name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (field != null)
            {
                field.SetValue(target, value);
                return;
            }
        }
        // Reached only when no type in the chain has either field, so a misspelled name fails
        // loudly instead of leaving the field unset.
        throw new ArgumentException($"{target.GetType().Name} has no field {name}.");
    }
}
