/*
 * Reads one typed command line at a time and drives the running engine from it. Execute splits the
 * line into words, parses every word after the first as an invariant-culture float, and dispatches
 * on the first word. The input commands advance EngineLoop time after acting: wait and key by
 * seconds, click and drag by fixed steps, so their effects run before the next line. Find resolves
 * scene paths for click and drag, while PlaceCar and Show reach the scene's Car and other
 * components directly. Show is the only part that writes to the TextWriter given at construction.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The host's typed commands: frames, keys, clicks, drags, placing the car, pausing and showing the
/// screen's texts.
/// </summary>
public sealed class HostCommands
{
    /// <summary>
    /// Destination of Show's report, and the only state this class keeps.
    /// </summary>
    private readonly TextWriter output;

    public HostCommands(TextWriter output)
    {
        this.output = output;
    }

    public void Execute(string line)
    {
        // Runs of spaces collapse, so a blank or all-space line gives no words and is ignored.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // numbers is aligned with words shifted by one: for "key W 0.5" it is [NaN, 0.5], so the
        // duration is numbers[1]. A word that is not a number, such as a key or object name,
        // becomes NaN rather than failing here.
        var numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : float.NaN).ToArray();
        switch (words[0])
        {
            case "wait":
                // A missing argument indexes past numbers and throws IndexOutOfRangeException,
                // which Main reports before reading the next line.
                EngineLoop.RunSeconds(numbers[0]);
                break;
            case "key":
                // Enum.Parse takes the KeyCode name as typed, case-sensitive, and throws
                // ArgumentException for an unknown one, before any key is pressed.
                var key = Enum.Parse<KeyCode>(words[1]);
                EngineLoop.SetKey(key, true);
                // The key stays held through every frame of this run and is released after, so
                // "key W 2" holds W for two seconds of game time.
                EngineLoop.RunSeconds(numbers[1]);
                EngineLoop.SetKey(key, false);
                break;
            case "click":
                Click(Find(words[1]));
                break;
            case "drag":
                // The first number is the NaN from the object path, so it is skipped and the rest
                // are read as x y pairs.
                Drag(Find(words[1]), numbers.Skip(1).ToArray());
                break;
            case "car":
                // Speed is optional: "car 10 -3 90" places a standing car.
                PlaceCar(numbers[0], numbers[1], numbers[2], numbers.Length > 3 ? numbers[3] : 0f);
                break;
            case "pause":
            case "resume":
                // Both words send the same message, with true for pause and false for resume.
                EngineLoop.Broadcast("OnApplicationPause", words[0] == "pause");
                break;
            case "show":
                Show();
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                // Thrown as ArgumentException so Main reports it and reads on.
                throw new ArgumentException("Unknown command.");
        }
    }

    /// <summary>A game object by its path from its scene root, such as "Canvas/Play"; inactive ones too.</summary>
    public static GameObject Find(string path)
    {
        // Splits at the first slash only: "Canvas/Score/Money" gives the root name "Canvas" and
        // the child path "Score/Money", which Transform.Find walks level by level.
        var parts = path.Split('/', 2);
        // When root names repeat, the first match wins.
        var root = EngineLoop.RootObjects.FirstOrDefault(o => o.name == parts[0])?.transform
            ?? throw new ArgumentException($"No object \"{parts[0]}\" at the scene root.");
        var found = parts.Length == 1 ? root : root.Find(parts[1]);
        return found != null ? found.gameObject : throw new ArgumentException($"No object \"{path}\".");
    }

    private static void Click(GameObject target)
    {
        // A Button gets its onClick invoked directly, with no pointer events. Any other object
        // gets a pointer down, then a pointer up, at its own position, sent to each handler
        // component in turn.
        var button = target.GetComponent<Button>();
        if (button != null)
        {
            button.onClick.Invoke();
        }
        else
        {
            var eventData = new PointerEventData { position = target.transform.position };
            foreach (var handler in target.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(eventData);
            foreach (var handler in target.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(eventData);
        }
        // One fixed step lets the listeners' effects run before the next command.
        EngineLoop.Step(EngineLoop.FixedStep);
    }

    private static void Drag(GameObject target, float[] coordinates)
    {
        // Numbers pair up in order, so "1 2 3 4" gives points (1,2) and (3,4), and an odd last
        // number is dropped. The first point is where the press starts and the last is where it
        // ends.
        var points = Enumerable.Range(0, coordinates.Length / 2).Select(i => new Vector2(coordinates[2 * i], coordinates[2 * i + 1])).ToList();
        foreach (var handler in target.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(new PointerEventData { position = points[0] });
        EngineLoop.Step(EngineLoop.FixedStep);
        // Each later point is one drag event followed by one fixed step, so n points take n+1
        // steps in all.
        foreach (var point in points.Skip(1))
        {
            foreach (var handler in target.GetComponents<IDragHandler>()) handler.OnDrag(new PointerEventData { position = point, dragging = true });
            EngineLoop.Step(EngineLoop.FixedStep);
        }
        // ^1 is the last point, which is the same as points[0] for a single-point drag.
        foreach (var handler in target.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(new PointerEventData { position = points[^1] });
        EngineLoop.Step(EngineLoop.FixedStep);
    }

    /// <summary>The host's stand-in for the physics that moves the car: its pose and its velocity.</summary>
    private static void PlaceCar(float x, float z, float heading, float speed)
    {
        // Only the first Car found is moved.
        var car = UnityEngine.Object.FindObjectOfType<Car>() ?? throw new ArgumentException("No car in this scene.");
        // Height is kept and only the heading is set, as a turn about Y in degrees; heading 90
        // faces the car along +X.
        car.transform.SetPositionAndRotation(new Vector3(x, car.transform.position.y, z), Quaternion.Euler(0, heading, 0));
        // Forward is read after the rotation is set, so at heading 90 a speed of 10 gives velocity
        // (10, 0, 0).
        car.Rigidbody.velocity = car.transform.forward * speed;
    }

    private void Show()
    {
        // Each Graphic is checked against both text kinds; one that is neither prints nothing.
        foreach (var text in UnityEngine.Object.FindObjectsOfType<Graphic>())
        {
            if (text is Text t) output.WriteLine($"{PathOf(t.transform)}: {t.text}");
            if (text is TMP_Text tmp) output.WriteLine($"{PathOf(tmp.transform)}: {tmp.text}");
        }
        var car = UnityEngine.Object.FindObjectOfType<Car>();
        if (car != null)
        {
            output.WriteLine($"car at {car.transform.position}, throttle {car.MotorThrottle:0.##}, brake {car.BrakingIntensity:0.##}, " +
                             $"steering {car.Steering:0.##}, mode {car.DriveMode}");
            foreach (var wheel in car.GetComponentsInChildren<CarWheel>())
                output.WriteLine($"  wheel {wheel.name}: motor {wheel.WheelCollider.motorTorque:0.#}, brake {wheel.WheelCollider.brakeTorque:0.#}, " +
                                 $"steer {wheel.WheelCollider.steerAngle:0.#}, mesh at {wheel.WheelMeshTransform.position}");
        }
        foreach (var camera in UnityEngine.Object.FindObjectsOfType<Camera>())
            output.WriteLine($"camera at {camera.transform.position}, looking {camera.transform.forward}");
        foreach (var person in UnityEngine.Object.FindObjectsOfType<Person>())
            output.WriteLine($"pedestrian at {person.transform.position}{(person.IsDead ? ", dead" : "")}");
        foreach (var line in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
            output.WriteLine(line.positionCount == 0 ? "navigation line empty"
                : $"navigation line of {line.positionCount} points from {line.GetPosition(0)} to {line.GetPosition(line.positionCount - 1)}");
    }

    /// <summary>
    /// Builds the path from the scene root down, such as "Canvas/Score/Money/MoneyAmount", the same
    /// form Find takes.
    /// </summary>
    private static string PathOf(Transform transform) =>
        transform.parent == null ? transform.gameObject.name : PathOf(transform.parent) + "/" + transform.gameObject.name;
}
