using System;
using System.Globalization;
using agxDriveTrain;
using UnityEngine;
using VehicleDynamics.AGX;
using static ExcavatorScene;

// Plays Unity's part: builds the excavator, sends Start, turns the key, then runs one frame for each
// argument LEFT,RIGHT (the two travel levers, -1 to 1) and prints what the drive train set.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

var excavator = Build();
// Start lets VehicleContainer inject and initialize the drive train before the key is turned.
excavator.SendMessage("Start");
var driveTrain = excavator.GetComponent<ExcavatorDriveTrainWheels>();
var tracks = excavator.GetComponent<ITracksAGX>();
driveTrain.StartEngine(true);

foreach (var arg in args)
{
    // Each argument needs a comma, or levers[1] throws; with the invariant culture, decimals take
    // a dot.
    var levers = arg.Split(',');
    tracks.SetTracksDirectionAndClutch(float.Parse(levers[0]), float.Parse(levers[1]));
    // Levers are set first so this frame's Update reads them.
    excavator.SendMessage("Update");

    Console.WriteLine(
        $"levers {tracks.LeftTrackInput:F2} {tracks.RightTrackInput:F2}" +
        $" | gear {Read<Gear[]>(driveTrain, "_leftGears")[0].getGearRatio():F2} {Read<Gear[]>(driveTrain, "_rightGears")[0].getGearRatio():F2}" +
        $" | clutch {Read<DryClutch>(driveTrain, "_leftClutch").isEngaged()} {Read<DryClutch>(driveTrain, "_rightClutch").isEngaged()}" +
        $" | brakes {Read<agx.Hinge[]>(driveTrain, "_leftBrakeHinges")[0].getMotor1D().getEnable()}" +
        $" | throttle {Read<CombustionEngine>(driveTrain, "_combustionEngine").getThrottle():F2}");
}
