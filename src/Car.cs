/*
 * Drives a wheeled Rigidbody from steering, throttle and brake inputs, issues fines and saves its
 * physics state. Callers set Steering, MotorThrottle, BrakingIntensity and DriveMode; FixedUpdate
 * shapes them through the serialized curves and maxima into angles and torques on the child
 * CarWheel colliders. Update fades the engine sound toward the throttle and passes the road check
 * to a nested calculator that rate-limits off-road fines, which are raised through OnFineReceived
 * like a crash into a person. Awake fills the component references before OnEnable counts wheels,
 * and Start plays sound through the AudioManager assigned from outside.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class Car : RoadUser, IPersistentDataContainer
{
    /// <summary>
    /// Raised with an off-road fine of 10 from Update and with a fine of 100 from
    /// HandleCrashedIntoPerson.
    /// </summary>
    public event Action<Fine> OnFineReceived;
    
    public readonly struct Fine
    {
        public readonly decimal Amount;
        public readonly FineType Type;

        public Fine(decimal amount, FineType type)
        {
            this.Amount = amount;
            this.Type = type;
        }
    }

    public enum FineType
    {
        DrivedIntoPerson,
        DrivedOutOfRoad
    }

    /// <summary>
    /// Every CarWheel found under this object in Awake; each wheel's steer, drive and brake flags
    /// decide which angle and torques it receives.
    /// </summary>
    private CarWheel[] wheels;

    private int numOfWheelsWithDrive;

    private int numOfWheelsWithBrake;
    
    /// <summary>
    /// Signed input: its sign picks the steering direction and its magnitude is shaped by
    /// SteeringSensitivityCurve.
    /// </summary>
    public float Steering { get; set; }
    
    [field: SerializeField]
    public float MaxSteerAngle { get; private set; }
    
    [field: SerializeField]
    private AnimationCurve SteeringSensitivityCurve { get; set; }

    /// <summary>
    /// Example: MaxSteerAngle 30, Steering -0.5 and a curve value of 0.25 at 0.5 give 30 * -1 *
    /// 0.25 = -7.5 degrees. Mathf.Sign returns 1 for zero, so a zero input uses the curve value at
    /// 0.
    /// </summary>
    public float SteerAngle => MaxSteerAngle * Mathf.Sign(this.Steering) * SteeringSensitivityCurve.Evaluate(Mathf.Abs(this.Steering));

    public float MotorThrottle { get; set; }
    
    [field: SerializeField]
    public float MaxMotorTorque { get; private set; }
    
    [field: SerializeField]
    public AnimationCurve TorqueCurve { get; private set; }

    /// <summary>
    /// Evaluated at MotorThrottle as given; the direction sign is applied later in HandleWheels
    /// from DriveMode.
    /// </summary>
    public float MotorTorque => MaxMotorTorque * TorqueCurve.Evaluate(MotorThrottle);

    public float BrakingIntensity { get; set; }
    
    [field: SerializeField]
    public float MaxBrakeTorque { get; private set; }

    /// <summary>
    /// Linear in BrakingIntensity: intensity 0.5 with MaxBrakeTorque 1000 gives 500, which is then
    /// split among the braking wheels.
    /// </summary>
    public float BrakeTorque => BrakingIntensity * MaxBrakeTorque;

    public CarDriveMode DriveMode { get; set; }

    /// <summary>
    /// Hidden serialized references, reassigned from this object and its children in Awake.
    /// </summary>
    [field: SerializeField, HideInInspector]
    public Rigidbody Rigidbody { get; private set; }

    [field: SerializeField, HideInInspector]
    private BoxCollider BoxCollider { get; set; }

    [field: SerializeField, HideInInspector]
    private AudioSource AudioSource { get; set; }

    /// <summary>
    /// Not saved; GameManager assigns it in its Awake, before Start here uses it to play the engine
    /// loop.
    /// </summary>
    [field: NonSerialized]
    public AudioManager AudioManager { get; internal set; }
    
    /// <summary>
    /// Keeps off-road state between frames; Update feeds it once per frame.
    /// </summary>
    private OffRoadFineCalculator offRoadFineCalculator = new OffRoadFineCalculator();


    /// <summary>
    /// Produces a fine when the car leaves the road, at most once per stay off the road and no
    /// sooner than 10 seconds after the previous fine.
    /// </summary>
    private class OffRoadFineCalculator
    {
        private const float minSecondsBetweenFines = 10;
        private bool wasOnRoad = true;
        /// <summary>
        /// Starts at the minimum, so the very first departure from the road is fined at once.
        /// </summary>
        private float secondsSinceLastFine = minSecondsBetweenFines;

        public Fine? Update(bool isNowOnRoad, float timeDelta)
        {
            if (isNowOnRoad)
            {
                this.wasOnRoad = true;
            }
            else if (this.wasOnRoad && this.secondsSinceLastFine >= minSecondsBetweenFines)
            {
                // Clearing wasOnRoad stops repeat fines until the car is seen on the road again.
                // Example: fined at 0 s, back on the road at 3 s, off again at 4 s: there is no
                // fine until the timer reaches 10 s while still off the road, and then one fine is
                // given.
                this.wasOnRoad = false;
                this.secondsSinceLastFine = 0;
                return new Fine(10, FineType.DrivedOutOfRoad);
            }

            // Runs on every frame without a fine, on or off the road, so the cooldown also elapses
            // while the car stays on the road.
            this.secondsSinceLastFine += timeDelta;
            return null;
        }
    }

    private void Awake()
    {
        this.Rigidbody = GetComponent<Rigidbody>();
        this.wheels = GetComponentsInChildren<CarWheel>();
        this.BoxCollider = GetComponentInChildren<BoxCollider>();
        this.AudioSource = GetComponent<AudioSource>();
        // Assigning centerOfMass replaces the value the physics engine derives from the colliders
        // and places it 0.1 below the local origin.
        this.Rigidbody.centerOfMass = new Vector3(0f, -0.1f, 0f);
    }

    /// <summary>
    /// The drive and brake counts are recomputed on each enable, and HandleWheels divides the
    /// torques by them.
    /// </summary>
    private void OnEnable()
    {
        this.numOfWheelsWithDrive = this.numOfWheelsWithBrake = 0;
        foreach (var wheel in this.wheels)
        {
            if (wheel.Drive) this.numOfWheelsWithDrive++;
            if (wheel.Brake) this.numOfWheelsWithBrake++;
        }
    }

    protected override void Start()
    {
        base.Start();
        // Starts the looping engine clip at volume 0; UpdateVolume then fades it toward the
        // throttle-based level each frame.
        this.AudioManager.PlaySound("engine", this.AudioSource, ClipSettings.Default().WithLoop(true).WithVolume(0));
    }

    public void Update()
    {
        UpdateVolume();
        // The car counts as on the road while either the RoadHolder or the JunctionHolder host
        // check succeeds.
        bool isNowOnRoad = HasHostOfType<RoadHolder>() || HasHostOfType<JunctionHolder>();
        var fine = offRoadFineCalculator.Update(isNowOnRoad, Time.deltaTime);
        if (fine.HasValue)
        {
            OnFineReceived.Invoke(fine.Value);
        }
    }

    private void FixedUpdate()
    {
        // Wheel inputs are written in the physics step, where WheelCollider torques take effect.
        HandleWheels();
    }
    
    private void UpdateVolume()
    {
        float currentVolume = this.AudioSource.volume;
        // Full throttle targets a volume of 0.02.
        float desiredVolume = this.MotorThrottle * 0.02f;
        
        // Volume moves by at most 0.01 per second, so going from silence to 0.02 at full throttle
        // takes 2 seconds.
        float newVolume = Mathf.MoveTowards(currentVolume, desiredVolume, 2f * 0.005f * Time.deltaTime);
        this.AudioSource.volume = newVolume;
    }

    private void HandleWheels()
    {
        // Any mode other than Drive reverses the motor torque; braking is unaffected.
        float driveMultiplier = this.DriveMode == CarDriveMode.Drive ? 1 : -1;
        foreach (var wheel in this.wheels)
        {
            if (wheel.Steerable)
            {
                // Every steerable wheel gets the same angle.
                wheel.WheelCollider.steerAngle = this.SteerAngle;
            }

            if (wheel.Drive)
            {
                // The total motor torque is shared equally among the driving wheels.
                wheel.WheelCollider.motorTorque = this.MotorTorque * driveMultiplier / this.numOfWheelsWithDrive;
            }

            if (wheel.Brake)
            {
                // Brake torque is split in the same way: 1000 over 2 braking wheels gives 500
                // each.
                wheel.WheelCollider.brakeTorque = this.BrakeTorque / this.numOfWheelsWithBrake;
            }
        }
    }

    /// <summary>
    /// World-space bounds of the child BoxCollider found in Awake.
    /// </summary>
    protected override Bounds GetAABB() => this.BoxCollider.bounds;

    /// <summary>
    /// Captures the pose and both velocities, so a restored car keeps moving as it was.
    /// </summary>
    IPersistentData IPersistentDataContainer.GetPersistentData() => new PersistentCarData(transform.position, transform.rotation, Rigidbody.velocity, Rigidbody.angularVelocity);
    
    void IPersistentDataContainer.SetPersistentData(IPersistentData loadedData)
    {
        // The cast relies on storage having deserialized into the type returned by GetDataType.
        PersistentCarData data = (PersistentCarData) loadedData;
        this.transform.SetPositionAndRotation(data.Position, data.Rotation);
        this.Rigidbody.velocity = data.Velocity;
        this.Rigidbody.angularVelocity = data.AngularVelocity;
    }

    Type IPersistentDataContainer.GetDataType() => typeof(PersistentCarData);

    /// <summary>
    /// Storage turns this name into the file name car.data.
    /// </summary>
    string IPersistentDataContainer.GetUniqueName() => "car";
    
    public void HandleCrashedIntoPerson() {
        // A crash costs 100, ten times the off-road fine.
        OnFineReceived.Invoke(new Fine(100, FineType.DrivedIntoPerson));
    }
}

[Serializable]
public class PersistentCarData : IPersistentData
{
    /// <summary>
    /// Public fields, so JsonUtility writes and reads them.
    /// </summary>
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
    public Vector3 AngularVelocity;

    public PersistentCarData(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
    {
        this.Position = position;
        this.Rotation = rotation;
        this.Velocity = velocity;
        this.AngularVelocity = angularVelocity;
    }
}
