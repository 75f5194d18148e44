/*
 * Drives a tracked excavator in an AGX Dynamics simulation by turning two track stick values into
 * per-side gear ratios, clutch states, wheel brake force and engine throttle, and keeps the track
 * animations in step with them. Initialize builds a power line from engine through torque
 * converter, gearbox gear and a locked central differential, then one clutch per side, into locked
 * side differentials that each feed nine wheel gears with their own brake hinges. Each input step
 * runs SetTracksDirectionAndClutch, then UpdateDirection to pick a driving case and ratios, then
 * ApplyTracks and SetGearDirectionTracks, which apply brakes, ratios, clutches, throttle and
 * animation in that order. CalculateCustomRPM supplies the smoothed engine speed that
 * SetTracksThrottle turns into throttle. StartEngine tears down and rebuilds the shafts between
 * engine and side differentials.
 */
using UnityEngine;
using AGXUnity;
using agx;
using agxDriveTrain;
using agxPowerLine;
using VehicleDynamics;
using VehicleDynamics.AGX;
using VehicleDynamics.ComponentBasedModel;
using Rewired;
using System;

/// <summary>
/// Engine, power line, RPM fields and lifecycle hooks come from DriveTrainController; Initialize
/// must complete before any brake, gear or clutch call, because those methods use objects it
/// creates.
/// </summary>
public class ExcavatorDriveTrainWheels : DriveTrainController, ITracksAGX
{
    
    [SerializeField]
    private float gearRatioValue = 100;

    /// <summary>
    /// Taken from the same GameObject in Initialize; its AGXgear sits between torque converter and
    /// central differential, and its turtle-mode flag and gearWheelValue choose the RPM band and
    /// the throttle ceiling.
    /// </summary>
    private VehicleDynamics.ExcavatorGearBox excavatorGearBox;

    private agx.Hinge _leftHinge;
    private agx.Hinge _rightHinge;

    [SerializeField] 
    private AGXUnity.Constraint _leftSprocket;

    [SerializeField] 
    private AGXUnity.Constraint _rightSprocket;


    /// <summary>
    /// Joins the engine shaft to the gearbox shaft; created once in Initialize, then rejoined by
    /// ConnectShafts each time the engine is started again.
    /// </summary>
    private TorqueConverter _torqueConverter;
    /// <summary>
    /// Each clutch sits between the central differential and one side differential, so disengaging
    /// it cuts drive to all nine wheels of that side at once.
    /// </summary>
    private DryClutch _rightClutch;
    private Gear _rightGear;

    private DryClutch _leftClutch;
    private Gear _leftGear;
    /// <summary>
    /// Locked, so its two outputs toward the left and right clutches are held to the same speed.
    /// </summary>
    private Differential _differential;

    [SerializeField] 
    private bool _enableEngine = false;

    private agx.Hinge _leftBrakeHinge;
    private agx.Hinge _rightBrakeHinge;

    [SerializeField] 
    private bool brake;

    /// <summary>
    /// Last value given to the one-argument SetBrake, 0 for released and 1 for full holding force;
    /// the two-argument overload leaves it unchanged.
    /// </summary>
    [Range(0f, 1f)]
    [SerializeField] 
    private float brakeValue;

    [SerializeField] 
    private bool _rightClutchBool;
    [SerializeField] 
    private bool _leftClutchBool;

    /// <summary>
    /// Last ratio written to the right wheel gears, which SetGearDirectionTracks compares against
    /// to skip unchanged ratios; values beyond the slider range, such as -3 in a single-track turn,
    /// are stored too.
    /// </summary>
    [Range(-1f, 1f)]
    [SerializeField]
    private float _rightGearRange;
    [Range(-1f, 1f)]
    [SerializeField]
    private float _leftGearRange;

    [SerializeField] 
    private AGXUnity.RigidBody _bodyRigidbody;

    /// <summary>
    /// Overwritten in Initialize with the midpoint of _minRPM and _maxRPM, e.g. 800 and 2000 give
    /// 1400, which is the border between the turtle and rabbit bands.
    /// </summary>
    [SerializeField] 
    private float _middleRpms;

    /// <summary>
    /// Set on every CalculateCustomRPM call and read again by SetTracksThrottle to place customRPM
    /// inside the current band.
    /// </summary>
    private float _currentMinRpms;
    private float _currentMaxRpms;

    /// <summary>
    /// Throttle used at the bottom of the RPM band whenever a track is driven; the mode-specific
    /// maxima apply only when customRPM sits at the top of the band.
    /// </summary>
    [Range(0f, 1f)] 
    public float minThrottle;

    [Range(0f, 1f)] 
    public float maxTurtleThrottle;

    [Range(0f, 1f)] 
    public float maxRabbitThrottle;

    /// <summary>
    /// Must hold at least nine hinge constraints; Initialize reads indexes 0 to 8 and stores each
    /// wheel's gear and brake in the same slot of _leftGears and _leftBrakeHinges.
    /// </summary>
    [SerializeField]
    private AGXUnity.Constraint[] leftWheels;
    [SerializeField]
    private AGXUnity.Constraint[] rightWheels;

    /// <summary>
    /// Sized to nine in InitArray and filled in Initialize; both SetBrake overloads and
    /// SetGearValueLeft/Right loop over these arrays.
    /// </summary>
    private Gear[] _leftGears;
    private Gear[] _rightGears;
    private agx.Hinge[] _leftBrakeHinges;
    private agx.Hinge[] _rightBrakeHinges;

    /// <summary>
    /// Locked like the central differential, so all wheel gears on one side share the same input
    /// speed.
    /// </summary>
    private Differential _leftDifferential;
    private Differential _rightDifferential;

    public Animator leftTrackAnim;
    public Animator rightTrackAnim;

    /// <summary>
    /// Optional; ApplyTracks forwards steering data only when this component was found on the same
    /// GameObject.
    /// </summary>
    private ExcavatorWheelsSteering steeringComponent;

    /// <summary>
    /// Resolved in InjectDependencies; its hydraulic lock blocks all track drive in
    /// SetTracksDirectionAndClutch.
    /// </summary>
    private ExcavatorController _excavatorController;

    private bool initialized;

    /// <summary>
    /// Created by ConnectShafts and set to null by DisconnectShafts, so these exist only while the
    /// engine is connected to the power line.
    /// </summary>
    private Shaft engineTorqueConverterShaft;
    private Shaft torqueConverterGearShaft;
    private Shaft centralGearDifferentialShaft;
    private Shaft differentialRightClutch;
    private Shaft differentialLeftClutch;
    private Shaft leftClutchLeftDifferential;
    private Shaft rightClutchRightDifferential;


    [SerializeField]
    private Transform _leftVisualChainFrontWheel;

    [SerializeField]
    private Transform _leftVisualChainBackWheel;

    [SerializeField]
    private Transform _rightVisualChainFrontWheel;

    [SerializeField]
    private Transform _rightVisualChainBackWheel;

    [SerializeField] 
    private float animationMod = 1.5f;

    [SerializeField] 
    private float animationSteeringMod = 1.0f;

    // Modificadores de valores de animación
    [SerializeField] 
    private float animationTurningModLow = 0.05f;
    /// <summary>
    /// Turning animations blend from the Low to this Max value by the current throttle, e.g.
    /// throttle 0.5 gives 0.125.
    /// </summary>
    [SerializeField] 
    private float animationTurningModMax = 0.2f;
    [SerializeField] 
    private float rotationMultiplier = 50;

    // Umbrales de detección de giros
    [SerializeField] 
    private float maxTurnThreshold = 0.5f;

    // Marchas para giros normales (diferencial de tracción)
    [SerializeField] 
    private float steeringStrongGearRange = 0.8f;
    /// <summary>
    /// Steering ratios reached at full steering: one side moves from ratio 1 toward the strong
    /// value and the other toward the weak value.
    /// </summary>
    [SerializeField] 
    private float steeringWeakGearRange = 2.5f;

    // Marchas para giros en contrarotación (ambos tracks en direcciones opuestas)
    [SerializeField] 
    private float counterRotationTurnGearRangeMax = 3.9f;
    /// <summary>
    /// Lerped from Min toward Max by the halved input difference, so full opposite inputs
    /// (difference 1) give 3.9 and a difference of 0.65 gives about 4.64.
    /// </summary>
    [SerializeField] 
    private float counterRotationTurnGearRangeMin = 6f; // Mostré como ejemplo el mínimo, es el más propenso a necesitar cambio de valores dependiendo de las pruebas en campo.

    // Marchas para giro de un solo track (girar sobre un track solo)
    [SerializeField] 
    private float strongSingleTrackGearRangeMax = 0.9f;
    /// <summary>
    /// Single-track ratios: the Min values apply to a barely pressed stick and the Max values to a
    /// full stick, strong for the pressed side and weak for the side driven backwards.
    /// </summary>
    [SerializeField] 
    private float strongSingleTrackGearRangeMin = 1.2f;
    [SerializeField] 
    private float weakSingleTrackGearRangeMax = 3f;
    [SerializeField] 
    private float weakSingleTrackGearRangeMin = 5f;

    // Parámetros de suavizado
    [SerializeField] 
    private float counterRotationLerpSpeed = 5.0f;
    [SerializeField] 
    private float trackResponseSpeed = 6.0f;

    // Umbral cercano al máximo input del hardware
    [SerializeField] 
    private float hardwareFullThreshold = 0.8f;

    /// <summary>
    /// Expose inputs after deadzone and snapping in UpdateDirection, not the raw stick values.
    /// </summary>
    public float LeftTrackInput => leftInput;
    public float RightTrackInput => rightInput;
    public float NormalizedForwardsInput { get; set; }
    /// <summary>
    /// Written by UpdateDirection as half of left minus right, so it stays in -1..1 while both
    /// inputs do.
    /// </summary>
    public float NormalizedSidewaysInput {  get; set; }

    /// <summary>
    /// Refreshed in OnUpdate only while IsWorking is true and otherwise keeps its last value;
    /// scales the track animation speed.
    /// </summary>
    private float _normalizedSpeed;
    private bool _engineConnected;
    private bool isSteering = false;
    private bool bothActive = false;
    /// <summary>
    /// Set on every UpdateDirection call: true in the steering, counter-rotation and single-track
    /// cases, false for straight travel.
    /// </summary>
    public bool isTurning = false;
    private bool isCounterRotating = false;

    // Variables para procesamiento de input (artificiales)
    private float leftInput;
    private float rightInput;

    /// <summary>
    /// Last smoothed ratios from the counter-rotation and single-track cases only; the other cases
    /// leave them as they were, so the next smoothed turn starts from the last turn output.
    /// </summary>
    private float previousLeftTrack;
    private float previousRightTrack;

    /// <summary>
    /// Throttle last sent to the engine by SetTracksThrottle; the turning animation also blends by
    /// it.
    /// </summary>
    private float throttleValue;

    /// <summary>
    /// Base injection runs first; the controller lookup has to succeed before
    /// SetTracksDirectionAndClutch is called.
    /// </summary>
    public override void InjectDependencies(IContainer container)
    {
        base.InjectDependencies(container);

        _excavatorController = container.GetVehicleComponent<ExcavatorController>();
    }

    protected override bool Initialize()
    {
        base.Initialize();

        // The arrays must exist before the CreateWheelDriveTrain results are stored into them and
        // before SetBrake loops over them.
        InitArray();

        _middleRpms = _minRPM + (_maxRPM - _minRPM) * 0.5f;

        excavatorGearBox = GetComponent<ExcavatorGearBox>();
        steeringComponent = GetComponent<ExcavatorWheelsSteering>();

        // A missing gearbox is only logged, yet ConnectShafts below reads
        // excavatorGearBox.AGXgear, so the component has to be present for setup to finish.
        if (excavatorGearBox)
        {
            excavatorGearBox.Initialize();
        }
        else
        {
            print("ExcavatorDriveTrain: Gearbox not found.");
        }

        // The power line is added to the simulation first and the engine is then added to the
        // power line.
        _powerLine = new PowerLine();
        GetSimulation().add(_powerLine);

        _combustionEngine = new CombustionEngine(_engineParameters);
        // Starts at zero; SetTracksThrottle raises it only while at least one track ratio is
        // nonzero.
        _combustionEngine.setThrottle(0f);
        _powerLine.add(_combustionEngine);

        _torqueConverter = new TorqueConverter();

        _differential = new Differential();
        _differential.setLock(true);

        _leftDifferential = new Differential();
        _leftDifferential.setLock(true);

        _rightDifferential = new Differential();
        _rightDifferential.setLock(true);

        // Both side clutches start locked with a large torque capacity; later engagement comes
        // only from SetClutch, SetLeftClutch and SetRightClutch.
        _leftClutch = new DryClutch();

        _leftClutch.setTorqueCapacity(1e6);
        _leftClutch.setTimeConstant(2);
        _leftClutch.setAutoLock(true);
        _leftClutch.setManualMode(true);
        _leftClutch.setLock(true);

        _rightClutch = new DryClutch();

        _rightClutch.setTorqueCapacity(1e6);
        _rightClutch.setTimeConstant(2);
        _rightClutch.setAutoLock(true);
        _rightClutch.setManualMode(true);
        _rightClutch.setLock(true);

        // Each wheel constraint is initialized and its native hinge wrapped as a rotational
        // actuator, the point where power-line torque enters the wheel.
        RotationalActuator leftOuterHinge = new RotationalActuator(leftWheels[0].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftOuterMidHinge = new RotationalActuator(leftWheels[1].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftInnerMidHinge = new RotationalActuator(leftWheels[2].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftInnerHinge = new RotationalActuator(leftWheels[3].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftInnerMidHinge2 = new RotationalActuator(leftWheels[4].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftInnerMidHinge3 = new RotationalActuator(leftWheels[5].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftInnerMidHinge4 = new RotationalActuator(leftWheels[6].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftOuterMidHinge2 = new RotationalActuator(leftWheels[7].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator leftOuterHinge2 = new RotationalActuator(leftWheels[8].GetInitialized<AGXUnity.Constraint>().Native.asHinge());

        RotationalActuator rightOuterHinge = new RotationalActuator(rightWheels[0].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightOuterMidHinge = new RotationalActuator(rightWheels[1].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightInnerMidHinge = new RotationalActuator(rightWheels[2].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightInnerHinge = new RotationalActuator(rightWheels[3].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightInnerMidHinge2 = new RotationalActuator(rightWheels[4].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightInnerMidHinge3 = new RotationalActuator(rightWheels[5].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightInnerMidHinge4 = new RotationalActuator(rightWheels[6].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightOuterMidHinge2 = new RotationalActuator(rightWheels[7].GetInitialized<AGXUnity.Constraint>().Native.asHinge());
        RotationalActuator rightOuterHinge2 = new RotationalActuator(rightWheels[8].GetInitialized<AGXUnity.Constraint>().Native.asHinge());

        // The main chain down to the side differentials must exist before the wheel chains that
        // hang off them.
        ConnectShafts();

        (_leftGears[0], _leftBrakeHinges[0]) = CreateWheelDriveTrain(_leftDifferential, leftOuterHinge);
        (_leftGears[1], _leftBrakeHinges[1]) = CreateWheelDriveTrain(_leftDifferential, leftOuterMidHinge);
        (_leftGears[2], _leftBrakeHinges[2]) = CreateWheelDriveTrain(_leftDifferential, leftInnerMidHinge);
        (_leftGears[3], _leftBrakeHinges[3]) = CreateWheelDriveTrain(_leftDifferential, leftInnerHinge);
        (_leftGears[4], _leftBrakeHinges[4]) = CreateWheelDriveTrain(_leftDifferential, leftInnerMidHinge2);
        (_leftGears[5], _leftBrakeHinges[5]) = CreateWheelDriveTrain(_leftDifferential, leftInnerMidHinge3);
        (_leftGears[6], _leftBrakeHinges[6]) = CreateWheelDriveTrain(_leftDifferential, leftInnerMidHinge4);
        (_leftGears[7], _leftBrakeHinges[7]) = CreateWheelDriveTrain(_leftDifferential, leftOuterMidHinge2);
        (_leftGears[8], _leftBrakeHinges[8]) = CreateWheelDriveTrain(_leftDifferential, leftOuterHinge2);

        (_rightGears[0], _rightBrakeHinges[0]) = CreateWheelDriveTrain(_rightDifferential, rightOuterHinge);
        (_rightGears[1], _rightBrakeHinges[1]) = CreateWheelDriveTrain(_rightDifferential, rightOuterMidHinge);
        (_rightGears[2], _rightBrakeHinges[2]) = CreateWheelDriveTrain(_rightDifferential, rightInnerMidHinge);
        (_rightGears[3], _rightBrakeHinges[3]) = CreateWheelDriveTrain(_rightDifferential, rightInnerHinge);
        (_rightGears[4], _rightBrakeHinges[4]) = CreateWheelDriveTrain(_rightDifferential, rightInnerMidHinge2);
        (_rightGears[5], _rightBrakeHinges[5]) = CreateWheelDriveTrain(_rightDifferential, rightInnerMidHinge3);
        (_rightGears[6], _rightBrakeHinges[6]) = CreateWheelDriveTrain(_rightDifferential, rightInnerMidHinge4);
        (_rightGears[7], _rightBrakeHinges[7]) = CreateWheelDriveTrain(_rightDifferential, rightOuterMidHinge2);
        (_rightGears[8], _rightBrakeHinges[8]) = CreateWheelDriveTrain(_rightDifferential, rightOuterHinge2);

        CalculateMass();

        // Holds the vehicle at start with full force on all eighteen wheel brakes until some track
        // ratio becomes nonzero.
        SetBrake(1f);

        // Records the engine as already in the power line, so the first StartEngine(true) does not
        // add it a second time.
        _engineConnected = true;
        initialized = true;

        return true;
    }

    /// <summary>
    /// Detaches the engine, unlinks each main-chain shaft from its neighbours and drops the
    /// references; ConnectShafts later makes new shafts instead of reusing these. Torque converter,
    /// gearbox gear, clutches, differentials and the wheel chains built in Initialize are kept.
    /// </summary>
    private void DisconnectShafts()
    {
        _combustionEngine.disconnect(engineTorqueConverterShaft);

        engineTorqueConverterShaft.disconnectAll();
        torqueConverterGearShaft.disconnectAll();
        centralGearDifferentialShaft.disconnectAll();
        differentialRightClutch.disconnectAll();
        differentialLeftClutch.disconnectAll();
        leftClutchLeftDifferential.disconnectAll();
        rightClutchRightDifferential.disconnectAll();

        engineTorqueConverterShaft = null;
        torqueConverterGearShaft = null;
        centralGearDifferentialShaft = null;
        differentialRightClutch = null;
        differentialLeftClutch = null;
        leftClutchLeftDifferential = null;
        rightClutchRightDifferential = null;
    }

    /// <summary>
    /// Each Shaft links two units, so the calls alternate unit, shaft, unit; the central
    /// differential gets two output shafts, one toward each side clutch.
    /// </summary>
    private void ConnectShafts()
    {
        engineTorqueConverterShaft = new Shaft();
        torqueConverterGearShaft = new Shaft();
        centralGearDifferentialShaft = new Shaft();
        differentialRightClutch = new Shaft();
        differentialLeftClutch = new Shaft();
        leftClutchLeftDifferential = new Shaft();
        rightClutchRightDifferential = new Shaft();

        _combustionEngine.connect(engineTorqueConverterShaft);
        engineTorqueConverterShaft.connect(_torqueConverter);

        _torqueConverter.connect(torqueConverterGearShaft);
        torqueConverterGearShaft.connect(excavatorGearBox.AGXgear);

        excavatorGearBox.AGXgear.connect(centralGearDifferentialShaft);
        centralGearDifferentialShaft.connect(_differential);

        _differential.connect(differentialRightClutch);
        _differential.connect(differentialLeftClutch);

        differentialLeftClutch.connect(_leftClutch);
        _leftClutch.connect(leftClutchLeftDifferential);
        leftClutchLeftDifferential.connect(_leftDifferential);

        differentialRightClutch.connect(_rightClutch);
        _rightClutch.connect(rightClutchRightDifferential);
        rightClutchRightDifferential.connect(_rightDifferential);
    }

    public override void OnUpdate()
    {
        // Speed used by the animations is sampled only while the base class reports the vehicle
        // working.
        if (IsWorking())
        {
            _normalizedSpeed = GetNormalizedSpeed();
        }
    }

    /// <summary>
    /// Returns at once before Initialize has created engine and power line. Enabling re-adds the
    /// engine and rebuilds the shafts only after a disable removed them, and always resets throttle
    /// to zero; disabling removes the engine, then tears the shafts down. Exceptions from the AGX
    /// calls are caught and logged rather than passed on.
    /// </summary>
    public override void StartEngine(bool enable)
    {
        if (_combustionEngine == null || _powerLine == null) return;

        if (enable)
        {
            try
            {
                if (!_engineConnected)
                {
                    _powerLine.add(_combustionEngine);
                    ConnectShafts();
                    _engineConnected = true;
                }

                _combustionEngine.setEnable(true);
                _combustionEngine.setThrottle(0);
            }
            catch (System.Exception ex)
            {
                Debug.LogError("Error al encender el motor: " + ex.Message);
            }
        }
        else if (!enable)
        {
            try
            {
                if (_engineConnected)
                {
                    _powerLine.remove(_combustionEngine);
                    _engineConnected = false;
                }

                _combustionEngine.setEnable(false);
                DisconnectShafts();
            }
            catch (System.Exception ex)
            {
                Debug.LogError("Error al apagar el motor: " + ex.Message);
            }
        }
    }


    /// <summary>
    /// Nine slots per side, matching the nine wheel constraints read in Initialize.
    /// </summary>
    private void InitArray()
    {
        _leftGears = new Gear[9];
        _rightGears = new Gear[9];

        _leftBrakeHinges = new agx.Hinge[9];
        _rightBrakeHinges = new agx.Hinge[9];
    }

    /// <summary>
    /// Sets the animator's Speed parameter and spins both visual wheels with gearRange times mod;
    /// callers pass processed stick input here, not the applied gear ratio.
    /// </summary>
    private void SetLeftTrackAnimValue(float gearRange, float mod)
    {
        float speed = gearRange * mod;
        leftTrackAnim.SetFloat("Speed", speed);
        RotateVisualWheel(_leftVisualChainFrontWheel, speed);
        RotateVisualWheel(_leftVisualChainBackWheel, speed);
    }

    private void SetRightTrackAnimValue(float gearRange, float mod)
    {
        float speed = gearRange * mod;
        rightTrackAnim.SetFloat("Speed", speed);
        RotateVisualWheel(_rightVisualChainFrontWheel, speed);
        RotateVisualWheel(_rightVisualChainBackWheel, speed);
    }

    private void RotateVisualWheel(Transform wheel, float speed)
    {
        // Transform.Rotate works in local space by default, so the wheel turns about its own X
        // axis at speed × rotationMultiplier degrees per second, e.g. 0.5 × 50 = 25.
        wheel.Rotate(Vector3.right * speed * rotationMultiplier * Time.deltaTime);
    }

    /// <summary>
    /// Drives each wheel brake hinge's 1D motor at zero speed, so it resists rotation with at most
    /// ±value × 1,050,000; value 0 disables the motors and 0.5 allows 525,000.
    /// SetGearDirectionTracks calls this every step with 0 or 1.
    /// </summary>
    public override void SetBrake(float value)
    {
        brakeValue = value;

        float mod = value * 1050000;

        for (int i = 0; i < _leftBrakeHinges.Length; i++)
        {
            _leftBrakeHinges[i].getMotor1D().setEnable(value > 0f);
            _leftBrakeHinges[i].getMotor1D().setSpeed(0);
            _leftBrakeHinges[i].getMotor1D().setForceRange(new agx.RangeReal(-mod, mod));
        }

        for (int i = 0; i < _rightBrakeHinges.Length; i++)
        {
            _rightBrakeHinges[i].getMotor1D().setEnable(value > 0f);
            _rightBrakeHinges[i].getMotor1D().setSpeed(0);
            _rightBrakeHinges[i].getMotor1D().setForceRange(new agx.RangeReal(-mod, mod));
        }
    }


    /// <summary>
    /// Same holding scheme with independent strengths per side, e.g. (1, 0) holds only the left
    /// wheels.
    /// </summary>
    public void SetBrake(float left, float right)
    {
        float mod = left * 1050000;
        float mod2 = right * 1050000;
        for (int i = 0; i < _leftBrakeHinges.Length; i++)
        {
            _leftBrakeHinges[i].getMotor1D().setEnable(left > 0f);
            _leftBrakeHinges[i].getMotor1D().setSpeed(0);
            _leftBrakeHinges[i].getMotor1D().setForceRange(new agx.RangeReal(-mod, mod));
        }

        for (int i = 0; i < _rightBrakeHinges.Length; i++)
        {
            _rightBrakeHinges[i].getMotor1D().setEnable(right > 0f);
            _rightBrakeHinges[i].getMotor1D().setSpeed(0);
            _rightBrakeHinges[i].getMotor1D().setForceRange(new agx.RangeReal(-mod2, mod2));
        }
    }

    /// <summary>
    /// Turtle mode uses the lower half of the RPM range and rabbit mode the upper half, e.g.
    /// 800..1400 and 1400..2000 for a range of 800..2000.
    /// </summary>
    protected override void CalculateCustomRPM()
    {
        if (excavatorGearBox.IsTurtleModeActive())
        {
            _currentMinRpms = _minRPM;
            _currentMaxRpms = _middleRpms;
        }
        else
        {
            _currentMinRpms = _middleRpms;
            _currentMaxRpms = _maxRPM;
        }

        if (IsEngineStarted())
        {
            // gearWheelValue goes in with 0..1 as source range and the current band as target
            // range.
            desiredRPM = MathUtils.Scale(excavatorGearBox.gearWheelValue, 0f, 1f, _currentMinRpms, _currentMaxRpms);
        }
        else 
        {
            desiredRPM = 0;
        }

        // Each frame closes the fraction deltaTime / rpmAnimModifier of the gap, so customRPM
        // approaches desiredRPM gradually and decays toward 0 once the engine stops.
        customRPM = Mathf.Lerp(customRPM, desiredRPM, Time.deltaTime / rpmAnimModifier);
    }

    public override float GetCurrentSpeed()
    {
        // Converts m/s to km/h and keeps one decimal: 2.345 m/s gives 8.442, then 84.42, rounded
        // to 84, so 8.4.
        return Mathf.Round(GetSpeedMeterPerSecond() * 3.6f * 10f) / 10f;
    }

    public float GetSpeedMeterPerSecond()
    {
        // Magnitude of the full velocity vector, so vertical and sideways motion count and the
        // result is never negative.
        return _bodyRigidbody.LinearVelocity.magnitude;
    }

    /// <summary>
    /// When the engine is off or hydraulics are locked, zero ratios are applied, which brakes every
    /// wheel, opens both clutches and sets throttle to zero.
    /// </summary>
    public void SetTracksDirectionAndClutch(float leftValue, float rightValue)
    {
        if (IsEngineStarted() && !_excavatorController.IsHydraulicLocked())
        {
            UpdateDirection(leftValue, rightValue);
            // Runs after UpdateDirection, so the final clutch state comes from the raw inputs:
            // with right at 1 and left at 0, the left side gets a ratio near -3, yet its clutch is
            // opened here.
            SetClutch(leftValue, rightValue);
        } 
        else
        {
            SetGearDirectionTracks(0, 0);
            SetClutch(0, 0);
        }
    }

    private void SetClutch(float leftValue, float rightValue)
    {
        // A raw value counts as driving only outside the ±0.01 band.
        _leftClutchBool = leftValue > 0.01f || leftValue < -0.01f;
        _rightClutchBool = rightValue > 0.01f || rightValue < -0.01f;
        _leftClutch.setEngage(_leftClutchBool);
        _rightClutch.setEngage(_rightClutchBool);
    }

    /// <summary>
    /// Builds a chain from a differential through its own clutch and a gear to one actuator, plus a
    /// brake hinge on the output shaft, and returns all three; the clutch starts locked like the
    /// side clutches.
    /// </summary>
    private (Gear, DryClutch, agx.Hinge) CreateSideDriveTrain(Differential differential, RotationalActuator actuator)
    {
        // Creamos los shafts
        var differentialShaft = new Shaft();
        var clutchShaft = new Shaft();
        var gearShaft = new Shaft();

        // Creamos gear y clutch
        var gear = new Gear();
        gear.setGearRatio(1);

        var clutch = new DryClutch();
        clutch.setTorqueCapacity(1e6);
        clutch.setTimeConstant(2);
        clutch.setAutoLock(true);
        clutch.setManualMode(true);
        clutch.setLock(true);

        // Conectamos: differential_shaft → clutch → shaft → gear → shaft2 → actuator
        differential.connect(differentialShaft);
        differentialShaft.connect(clutch);
        clutch.connect(gearShaft);
        gearShaft.connect(gear);
        gear.connect(clutchShaft);
        clutchShaft.connect(actuator);

        // Freno
        var brakeFrame = new agx.Frame();
        // getOrReserveBody yields the rigid body that stands for the shaft's rotation, which the
        // brake hinge is attached to.
        var rigidBody = clutchShaft.getRotationalDimension().getOrReserveBody();

        // Turns the frame's Z axis onto the shaft's world direction; the hinge rotates about that
        // axis, so its motor acts on the shaft's spin.
        brakeFrame.setLocalRotate(new Quat(Vec3.Z_AXIS(), clutchShaft.getRotationalDimension().getWorldDirection()));
        var brake = new agx.Hinge(rigidBody, brakeFrame);
        GetSimulation().add(brake);

        return (gear, clutch, brake);
    }

    /// <summary>
    /// The gear ratio starts at 1 and is later rewritten per side by SetGearValueLeft/Right; the
    /// brake hinge is added to the simulation here, while its motor settings come from SetBrake.
    /// </summary>
    private (Gear, agx.Hinge) CreateWheelDriveTrain(Differential differential, RotationalActuator actuator)
    {
        // Creamos los shafts
        var differentialShaft = new Shaft();
        var gearShaft = new Shaft();

        // Creamos gear
        var gear = new Gear();
        gear.setGearRatio(1);

        // Conectamos: differential_shaft → gear → shaft → actuator
        differential.connect(differentialShaft);
        differentialShaft.connect(gear);
        gear.connect(gearShaft);
        gearShaft.connect(actuator);

        // Freno
        var brakeFrame = new agx.Frame();
        var rigidBody = gearShaft.getRotationalDimension().getOrReserveBody();

        // Same alignment as in CreateSideDriveTrain: the hinge axis matches the wheel shaft, so
        // SetBrake's zero-speed motor opposes wheel rotation.
        brakeFrame.setLocalRotate(new Quat(Vec3.Z_AXIS(), gearShaft.getRotationalDimension().getWorldDirection()));
        var brake = new agx.Hinge(rigidBody, brakeFrame);
        GetSimulation().add(brake);

        return (gear, brake);
    }

    /// <summary>
    /// Updates the inspector flag and the clutch together so the two never disagree.
    /// </summary>
    public void SetLeftClutch(bool enabler)
    {
        _leftClutchBool = enabler;
        _leftClutch.setEngage(enabler);
    }

    public void SetRightClutch(bool enabler)
    {
        _rightClutchBool = enabler;
        _rightClutch.setEngage(enabler);
    }

    /// <summary>
    /// Writes one ratio to both sides directly, without the brake, clutch cycling, throttle or
    /// animation steps of SetGearDirectionTracks.
    /// </summary>
    public void SetGearDirection(float gearRange)
    {
        _rightGearRange = gearRange;
        _leftGearRange = gearRange;

        SetGearValueLeft(gearRange);
        SetGearValueRight(gearRange);
    }

    /// <summary>
    /// Cleans the inputs, picks one of four cases in a fixed priority (steering, counter-rotation,
    /// single track, straight), computes a ratio per side and passes them on through ApplyTracks.
    /// </summary>
    private void UpdateDirection(float leftTrackInput, float rightTrackInput)
    {
        leftInput = leftTrackInput;
        rightInput = rightTrackInput;

        float threshold = 0.01f;
        // Deadzone: values closer to zero than 0.01 count as no input.
        if (Mathf.Abs(leftInput) < threshold) leftInput = 0f;
        if (Mathf.Abs(rightInput) < threshold) rightInput = 0f;

        // Inputs beyond ±hardwareFullThreshold (0.8) snap to ±1, so a stick just short of its end
        // stop still reads as full.
        if (leftInput > hardwareFullThreshold)
            leftInput = 1f;
        else if (leftInput < -hardwareFullThreshold)
            leftInput = -1f;

        if (rightInput > hardwareFullThreshold)
            rightInput = 1f;
        else if (rightInput < -hardwareFullThreshold)
            rightInput = -1f;

        // Average and halved difference, e.g. left 1 and right 0.4 give forward 0.7 and sideways
        // 0.3.
        float forward = (leftInput + rightInput) * 0.5f;
        NormalizedSidewaysInput = (leftInput - rightInput) * 0.5f;

        float steeringMag = Mathf.Abs(NormalizedSidewaysInput);
        bool steeringIsRight = Mathf.Sign(NormalizedSidewaysInput) > 0;
        // Unity's Mathf.Sign returns 1 for zero, so zero forward input is treated as forward.
        float throttleDirection = Mathf.Sign(forward);
        if (Mathf.Approximately(throttleDirection, 0f)) throttleDirection = 1f;

        bool leftActive = leftInput != 0f;
        bool rightActive = rightInput != 0f;
        bothActive = leftActive && rightActive;

        float finalLeft = 0f;
        float finalRight = 0f;

        // Opposite signs mean the tracks are asked to turn against each other; these flags decide
        // the counter-rotation case.
        bool rightTurn = leftInput > 0f && rightInput < 0f;
        bool leftTurn = leftInput < 0f && rightInput > 0f;

        isTurning = false;
        isCounterRotating = rightTurn || leftTurn;

        // Tested first, so small opposite inputs such as 0.3 and -0.3 (magnitude 0.3 ≤ 0.5) use
        // this steering case; counter-rotation is reached only above maxTurnThreshold, e.g. 0.8
        // and -0.5 give 0.65.
        isSteering = bothActive && !isTurning && steeringMag > 0.01f && steeringMag <= maxTurnThreshold;

        // --- Lógica de procesamiento según el caso ---
        // CASO 1: Si ambos sticks están activos y la magnitud de NormalizedSidewaysInput está dentro del threshold,
        // se mantienen las marchas normales (dirección normal).
        if (isSteering) // Sería el caso normal
        {
            isTurning = true;

            // Decides which side gets the strong ratio; reversing swaps the sides. Trace: left 1,
            // right 0.4 gives normalized 0.6, strong 0.88, weak 1.9, so left 0.88 and right 1.9.
            bool same = throttleDirection >= 0 ? steeringIsRight : !steeringIsRight;

            float normalized = Mathf.Clamp01(steeringMag / maxTurnThreshold);
            float strong = Mathf.Lerp(1f, steeringStrongGearRange, normalized);
            float weak = Mathf.Lerp(1f, steeringWeakGearRange, normalized);

            finalLeft = (same ? strong : weak) * throttleDirection;
            finalRight = (same ? weak : strong) * throttleDirection;
        }
        // CASO 2: Giro en contrarotación
        // Un track en forward y el otro track en backwards, para poder hacer el giro sin termianr sobre un
        // solo track y perderlo, caso para movimientos bruscos.
        else if (isCounterRotating)
        {
            isTurning = true;

            // Full opposite inputs 1 and -1 give difference 1 and ratio 3.9, so a right turn asks
            // for left +3.9 and right -3.9 before smoothing.
            float difference = Mathf.Abs(leftInput - rightInput) * 0.5f;
            float gear = Mathf.Lerp(counterRotationTurnGearRangeMin, counterRotationTurnGearRangeMax, difference);
            float forw = gear;
            float backw = -gear;

            if (rightTurn)
            {
                finalLeft = forw;
                finalRight = backw;
            }
            else if (leftTurn)
            {
                finalLeft = backw;
                finalRight = forw;
            }
            // Smoothed toward the target by Time.deltaTime × counterRotationLerpSpeed, about 0.083
            // per frame at 60 frames per second with speed 5.
            finalLeft = Mathf.Lerp(previousLeftTrack, finalLeft, Time.deltaTime * counterRotationLerpSpeed);
            finalRight = Mathf.Lerp(previousRightTrack, finalRight, Time.deltaTime * counterRotationLerpSpeed);

            previousLeftTrack = finalLeft;
            previousRightTrack = finalRight;
        }
        // CASO 3: Giro con un solo track (singleTrack) via inputs artificial (solo un stick activo)
        // Si solo se presiona un input de un track permite girar en el eje de la cadena sin mover la demás, caso para mayor control.
        else if ((leftActive && !rightActive) || (!leftActive && rightActive))
        {
            isTurning = true;

            // Left alone at 1 gives strong 0.9 and weak 3, so left 0.9 and right -3 before
            // smoothing; at 0.5 these are 1.05 and -4.
            float activeVal = leftActive ? leftInput : rightInput;
            float dir = Mathf.Sign(activeVal);
            float mag = Mathf.Abs(activeVal);

            float gearStrong = Mathf.Lerp(strongSingleTrackGearRangeMin, strongSingleTrackGearRangeMax, mag);
            float gearWeak = Mathf.Lerp(weakSingleTrackGearRangeMin, weakSingleTrackGearRangeMax, mag);

            float forW = gearStrong * dir;
            float backW = -gearWeak * dir;

            if (leftActive)
            {
                finalLeft = forW;
                finalRight = backW;
            }
            else
            {
                finalLeft = backW;
                finalRight = forW;
            }
            finalLeft = Mathf.Lerp(previousLeftTrack, finalLeft, Time.deltaTime * counterRotationLerpSpeed);
            finalRight = Mathf.Lerp(previousRightTrack, finalRight, Time.deltaTime * counterRotationLerpSpeed);

            previousLeftTrack = finalLeft;
            previousRightTrack = finalRight;
        }
        // CASO 4: Avance/retroceso parejo
        else
        {
            // Covers no input at all, or both sticks active with the same sign and a halved
            // difference of at most 0.01; the average is used directly as both ratios, e.g. 1 and
            // 1 give ratio 1, and 0 and 0 lead to full brake.
            isTurning = false;
            finalLeft = forward;
            finalRight = forward;
        }

        // Aplicar los valores
        ApplyTracks(finalLeft, finalRight);
    }

    private void ApplyTracks(float left, float right)
    {
        SetGearDirectionTracks(left, right);

        // Steering data is passed on after the ratios are applied, using the flags just computed
        // in UpdateDirection.
        if (steeringComponent != null)
            steeringComponent.SelectSteerDirection(NormalizedSidewaysInput, isSteering, bothActive);
    }


    private void UpdateTrackAnimations()
    {
        // In the steering case the animation follows vehicle speed; other turns use a normalized
        // angular velocity, which is 1 while the body rotates and zero when its rotation is near
        // zero, times the throttle-blended turning modifier; straight travel uses normalized speed
        // × animationMod.
        if (isTurning && isSteering)
        {
            SetLeftTrackAnimValue(leftInput, _normalizedSpeed * animationSteeringMod);
            SetRightTrackAnimValue(rightInput, _normalizedSpeed * animationSteeringMod);
        }
        else
        {
            float mod;
            if (isTurning)
            {
                Vector3 angularVelocity = _bodyRigidbody.AngularVelocity;
                angularVelocity.Normalize();

                mod = angularVelocity.magnitude * Mathf.Lerp(animationTurningModLow, animationTurningModMax, throttleValue);
            }
            else
            {
                mod = _normalizedSpeed * animationMod;
            }

            SetLeftTrackAnimValue(leftInput, mod);
            SetRightTrackAnimValue(rightInput, mod);
        }
    }


    /// <summary>
    /// Brakes fully only when both ratios are zero. A side whose ratio changed has its clutch
    /// opened before its gears are rewritten; each clutch is then engaged exactly when its ratio is
    /// nonzero, throttle is set, and the animations run last so they read the fresh throttleValue.
    /// </summary>
    public void SetGearDirectionTracks(float leftGearRange, float rightGearRange)
    {
        SetBrake(leftGearRange == 0f && rightGearRange == 0f ? 1 : 0);

        if (_leftGearRange != leftGearRange)
        {
            SetLeftClutch(false);
            _leftGearRange = leftGearRange;
            SetGearValueLeft(_leftGearRange);
        }

        if (_rightGearRange != rightGearRange)
        {
            SetRightClutch(false);
            _rightGearRange = rightGearRange;
            SetGearValueRight(_rightGearRange);
        }

        SetLeftClutch(leftGearRange != 0f);
        SetRightClutch(rightGearRange != 0f);

        SetTracksThrottle(leftGearRange != 0f || rightGearRange != 0f);

        UpdateTrackAnimations();
    }

    private void SetTracksThrottle(bool trackInput)
    {
        throttleValue = 0;
        if (trackInput)
        {
            // InverseLerp clamps to 0..1, e.g. rabbit band 1400..2000 with customRPM 1700 gives
            // 0.5, and with minThrottle 0.2 and maxRabbitThrottle 0.8 the throttle is 0.5.
            float normalizedTurboMode = Mathf.InverseLerp(_currentMinRpms, _currentMaxRpms, customRPM);
            float modeDependentThrottle = excavatorGearBox.IsTurtleModeActive() ? maxTurtleThrottle : maxRabbitThrottle;
            throttleValue = Mathf.Lerp(minThrottle, modeDependentThrottle, normalizedTurboMode);
        }

        _combustionEngine.setThrottle(throttleValue);
    }

    /// <summary>
    /// Writes one ratio to all nine gears of the left side, so every left wheel turns at the same
    /// ratio to the left differential.
    /// </summary>
    private void SetGearValueLeft(float value)
    {
        for(int i = 0; i < _leftGears.Length; i++)
        {
            _leftGears[i].setGearRatio(value);
        }
    }

    private void SetGearValueRight(float value)
    {
        for (int i = 0; i < _rightGears.Length; i++)
        {
            _rightGears[i].setGearRatio(value);
        }
    }
}
