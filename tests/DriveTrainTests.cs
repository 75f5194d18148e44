/*
 * Checks the excavator drive train end to end on the stubbed engine. Each test starts from a
 * freshly built excavator that has been sent Start and has its engine key turned. Frame sets both
 * travel levers and sends one Update. Results are read back from the drive train's private fields
 * by name, so renaming a field breaks these tests at run time, not at compile time. Expected
 * values of later frames depend on the frames before them.
 */
using System.Linq;
using agxDriveTrain;
using agxPowerLine;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.AGX;
using Xunit;
using static ExcavatorScene;

public class DriveTrainTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own excavator and no state
    /// carries over between tests.
    /// </summary>
    private readonly GameObject _excavator = Build();
    private readonly ExcavatorDriveTrainWheels _driveTrain;
    private readonly ITracksAGX _tracks;

    public DriveTrainTests()
    {
        _excavator.SendMessage("Start");
        _driveTrain = _excavator.GetComponent<ExcavatorDriveTrainWheels>();
        _tracks = _excavator.GetComponent<ITracksAGX>();
        _driveTrain.StartEngine(true);
    }

    /// <summary>
    /// One simulated frame: the levers are set first, then Update runs, which in
    /// DriveTrainController calls CalculateCustomRPM before OnUpdate.
    /// </summary>
    private void Frame(float left, float right)
    {
        _tracks.SetTracksDirectionAndClutch(left, right);
        _excavator.SendMessage("Update");
    }

    private Gear[] Gears()
    {
        return Read<Gear[]>(_driveTrain, "_leftGears").Concat(Read<Gear[]>(_driveTrain, "_rightGears")).ToArray();
    }

    // The one ratio every wheel gear of a side ("_leftGears" or "_rightGears") is at
    private double Ratio(string gears)
    {
        // Single throws if the side's gears differ or the side has none, so every call also checks
        // that the whole side moved together.
        return Read<Gear[]>(_driveTrain, gears).Select(gear => gear.getGearRatio()).Distinct().Single();
    }

    private bool Engaged(string clutch)
    {
        return Read<DryClutch>(_driveTrain, clutch).isEngaged();
    }

    private agx.Motor1D[] Brakes(string hinges)
    {
        return Read<agx.Hinge[]>(_driveTrain, hinges).Select(hinge => hinge.getMotor1D()).ToArray();
    }

    private double Throttle()
    {
        return Read<CombustionEngine>(_driveTrain, "_combustionEngine").getThrottle();
    }

    private static void AssertBrakes(agx.Motor1D[] brakes, bool enabled, double force)
    {
        Assert.All(brakes, brake =>
        {
            Assert.Equal(enabled, brake.getEnable());
            Assert.Equal(-force, brake.getForceRange().lower());
            Assert.Equal(force, brake.getForceRange().upper());
        });
    }

    /// <summary>
    /// Neutral means every wheel gear at ratio 0, both clutches out, every brake on at the full
    /// 1050000 force, and throttle 0.
    /// </summary>
    private void AssertNeutral()
    {
        Assert.All(Gears(), gear => Assert.Equal(0, gear.getGearRatio()));
        Assert.False(Engaged("_leftClutch") || Engaged("_rightClutch"));
        AssertBrakes(Brakes("_leftBrakeHinges").Concat(Brakes("_rightBrakeHinges")).ToArray(), true, 1050000);
        Assert.Equal(0, Throttle());
    }

    [Fact]
    public void StartBuildsTheDriveTrain()
    {
        var brakes = Brakes("_leftBrakeHinges").Concat(Brakes("_rightBrakeHinges")).ToArray();
        // Nine wheel constraints per side give 18; Distinct and the null filter make this fail if
        // any gear is shared or missing.
        Assert.Equal(18, Gears().Distinct().Count(gear => gear != null));
        Assert.Equal(18, brakes.Distinct().Count());
        AssertBrakes(brakes, true, 1050000);
        Assert.True(Read<PowerLine>(_driveTrain, "_powerLine").contains(Read<CombustionEngine>(_driveTrain, "_combustionEngine")));
    }

    [Fact]
    public void SetGearDirectionSetsEveryWheelGear()
    {
        _driveTrain.SetGearDirection(0.7f);

        Assert.All(Gears(), gear => Assert.Equal(0.7f, gear.getGearRatio()));
    }

    [Fact]
    public void BothLeversTheSameWayTravelStraight()
    {
        // With 0.5 on both levers, each side's gears take 0.5, both clutches engage, the left
        // brakes release and the throttle stays within the turtle band.
        Frame(0.5f, 0.5f);
        Assert.Equal(0.5, Ratio("_leftGears"));
        Assert.Equal(0.5, Ratio("_rightGears"));
        Assert.True(Engaged("_leftClutch") && Engaged("_rightClutch"));
        AssertBrakes(Brakes("_leftBrakeHinges"), false, 0);
        Assert.InRange(Throttle(), _driveTrain.minThrottle, _driveTrain.maxTurtleThrottle);

        // A lever at -0.9 is expected back as -1 and one at ±0.005 as 0, so lever values are
        // snapped before use.
        Frame(-0.9f, -0.9f);
        Assert.Equal(-1, _tracks.LeftTrackInput);
        Assert.Equal(-1, Ratio("_rightGears"));

        Frame(0.005f, -0.005f);
        Assert.Equal(0, _tracks.LeftTrackInput);
        Assert.Equal(0, _tracks.RightTrackInput);
        Assert.Equal(0, Ratio("_leftGears"));
    }

    [Fact]
    public void LeversApartSteerTheSides()
    {
        var steering = _excavator.GetComponent<ExcavatorWheelsSteering>();

        Frame(1f, 0.2f);
        Assert.Equal(0.84, Ratio("_leftGears"), 5);
        Assert.Equal(2.2, Ratio("_rightGears"), 5);
        Assert.Equal(1, steering.SteerDirection);

        // The mirrored levers (-1, -0.2) expect exactly the negated ratios and steer direction.
        Frame(-1f, -0.2f);
        Assert.Equal(-0.84, Ratio("_leftGears"), 5);
        Assert.Equal(-2.2, Ratio("_rightGears"), 5);
        Assert.Equal(-1, steering.SteerDirection);
    }

    [Fact]
    public void OppositeLeversCounterRotateTowardTheirGear()
    {
        // The same opposite input gives 0.39 and then 0.741, so the ratios build up over frames
        // instead of jumping to the lever values. Swapping the levers then brings them down to
        // 0.2769 rather than flipping their sign at once.
        Frame(1f, -1f);
        Assert.Equal(0.39, Ratio("_leftGears"), 5);
        Assert.Equal(-0.39, Ratio("_rightGears"), 5);

        Frame(1f, -1f);
        Assert.Equal(0.741, Ratio("_leftGears"), 5);
        Assert.Equal(-0.741, Ratio("_rightGears"), 5);

        Frame(-1f, 1f);
        Assert.Equal(0.2769, Ratio("_leftGears"), 5);
        Assert.Equal(-0.2769, Ratio("_rightGears"), 5);
    }

    [Fact]
    public void OneLeverPivotsOnItsTrack()
    {
        // With the left lever at 1 and the right at 0, the left ratio grows from 0.09 to 0.171
        // while the released right side runs backwards, from -0.3 to -0.57.
        Frame(1f, 0f);
        Assert.Equal(0.09, Ratio("_leftGears"), 5);
        Assert.Equal(-0.3, Ratio("_rightGears"), 5);

        Frame(1f, 0f);
        Assert.Equal(0.171, Ratio("_leftGears"), 5);
        Assert.Equal(-0.57, Ratio("_rightGears"), 5);

        Frame(0f, -1f);
        Assert.Equal(0.4539, Ratio("_leftGears"), 5);
        Assert.Equal(-0.603, Ratio("_rightGears"), 5);
    }

    [Fact]
    public void ReleasedLeversStoppedEngineOrHydraulicLockHoldTheExcavator()
    {
        // Three ways to reach neutral, each from full travel: releasing both levers, stopping the
        // engine, and setting the hydraulic lock with the engine running again.
        Frame(1f, 1f);
        Frame(0f, 0f);
        AssertNeutral();

        Frame(1f, 1f);
        _driveTrain.StartEngine(false);
        Frame(1f, 1f);
        AssertNeutral();

        _driveTrain.StartEngine(true);
        _excavator.GetComponent<ExcavatorController>().hydraulicLock = true;
        Frame(1f, 1f);
        AssertNeutral();
    }

    [Fact]
    public void EngineKeyTakesTheEngineOffThePowerLineAndBack()
    {
        var powerLine = Read<PowerLine>(_driveTrain, "_powerLine");
        var engine = Read<CombustionEngine>(_driveTrain, "_combustionEngine");
        var shaft = Read<Shaft>(_driveTrain, "engineTorqueConverterShaft");

        _driveTrain.StartEngine(false);
        Assert.False(powerLine.contains(engine));
        Assert.False(engine.getEnable());
        Assert.Empty(engine.getConnections());
        Assert.Empty(shaft.getConnections());

        _driveTrain.StartEngine(true);
        // The shaft field is read again because restarting puts a new shaft there; the old shaft
        // keeps no connections.
        var newShaft = Read<Shaft>(_driveTrain, "engineTorqueConverterShaft");
        Assert.True(powerLine.contains(engine));
        Assert.True(engine.getEnable());
        Assert.Equal(new Unit[] { newShaft }, engine.getConnections());
        Assert.Contains(Read<TorqueConverter>(_driveTrain, "_torqueConverter"), newShaft.getConnections());
        foreach (var unit in new Unit[] { _excavator.GetComponent<ExcavatorGearBox>().AGXgear, Read<DryClutch>(_driveTrain, "_leftClutch"), Read<DryClutch>(_driveTrain, "_rightClutch") })
        {
            // Exactly two connections each means restarting added no duplicate links to the gear
            // box gear or either clutch.
            Assert.Equal(2, unit.getConnections().Count);
        }
    }

    [Fact]
    public void SetBrakeSetsEachSidesBrakes()
    {
        // A brake value of 0.5 scales the full 1050000 force to 525000 on every brake; SetBrake(0,
        // 1) then sets the sides apart, left released and right at full force.
        _driveTrain.SetBrake(0.5f);
        AssertBrakes(Brakes("_leftBrakeHinges").Concat(Brakes("_rightBrakeHinges")).ToArray(), true, 525000);

        _driveTrain.SetBrake(0f, 1f);
        AssertBrakes(Brakes("_leftBrakeHinges"), false, 0);
        AssertBrakes(Brakes("_rightBrakeHinges"), true, 1050000);
    }

    [Fact]
    public void TravelModeLimitsTheThrottleAtFullDial()
    {
        // 300 frames of 0.02 s, 6 s of stub time, let customRPM settle; precision 0 compares the
        // values rounded to whole RPM.
        for (int i = 0; i < 300; i++) Frame(1f, 1f);
        Assert.Equal(Read<float>(_driveTrain, "_middleRpms"), Read<float>(_driveTrain, "customRPM"), 0);
        Assert.Equal(_driveTrain.maxTurtleThrottle, Throttle(), 3);

        // Rabbit mode, with the dial still at full, is expected to raise the RPM to _maxRPM and
        // the throttle to maxRabbitThrottle.
        _excavator.GetComponent<ExcavatorGearBox>().turtleMode = false;
        for (int i = 0; i < 300; i++) Frame(1f, 1f);
        Assert.Equal(Read<float>(_driveTrain, "_maxRPM"), Read<float>(_driveTrain, "customRPM"), 0);
        Assert.Equal(_driveTrain.maxRabbitThrottle, Throttle(), 3);
    }

    [Fact]
    public void CurrentSpeedIsTheBodySpeedInKmhToOneDecimal()
    {
        // Worked case: the length of (1.2, 0.5, 0) is 1.3 m/s, times 3.6 gives 4.68 km/h, which
        // rounds to 4.7.
        _excavator.GetComponent<AGXUnity.RigidBody>().LinearVelocity = new Vector3(1.2f, 0.5f, 0f);

        Assert.Equal(4.7f, _driveTrain.GetCurrentSpeed());
    }

    [Fact]
    public void TrackAnimationsFollowTheLevers()
    {
        var body = _excavator.GetComponent<AGXUnity.RigidBody>();
        var leftAnim = _driveTrain.leftTrackAnim;
        var rightAnim = _driveTrain.rightTrackAnim;
        body.LinearVelocity = new Vector3(1f, 0f, 0f);
        body.AngularVelocity = new Vector3(0f, 0.3f, 0f);
        _excavator.SendMessage("Update");

        Frame(1f, 1f);
        float speed = 3.6f / 5.5f * 1.5f; // 3.6 km/h of the 5.5 km/h top speed, times animationMod
        Assert.Equal(speed, leftAnim.GetFloat("Speed"), 5);
        Assert.Equal(speed, rightAnim.GetFloat("Speed"), 5);
        // Each frame the back chain wheel turns speed × 50 × Time.deltaTime about x, with
        // deltaTime 0.02 in the stub, so about 0.982 here.
        Assert.Equal(speed * 50 * 0.02f, Read<Transform>(_driveTrain, "_rightVisualChainBackWheel").eulerAngles.x, 5);

        Frame(1f, -1f);
        Assert.True(leftAnim.GetFloat("Speed") > 0f);
        Assert.Equal(-leftAnim.GetFloat("Speed"), rightAnim.GetFloat("Speed"));
    }
}
