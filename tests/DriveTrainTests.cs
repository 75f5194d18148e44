using System.Linq;
using System.Reflection;
using agxDriveTrain;
using agxPowerLine;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.ComponentBasedModel;
using Xunit;

public class DriveTrainTests
{
    private static T Read<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
    }

    private static void Write(object target, string field, object value)
    {
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    private static AGXUnity.Constraint[] Wheels()
    {
        return Enumerable.Range(0, 9).Select(_ => new GameObject().AddComponent<AGXUnity.Constraint>()).ToArray();
    }

    [Fact]
    public void StartBuildsTheDriveTrain()
    {
        var excavator = new GameObject();
        var body = excavator.AddComponent<AGXUnity.RigidBody>();
        excavator.AddComponent<ExcavatorController>();
        excavator.AddComponent<ExcavatorGearBox>();
        var driveTrain = excavator.AddComponent<ExcavatorDriveTrainWheels>();
        Write(driveTrain, "_bodyRigidbody", body);
        Write(driveTrain, "leftWheels", Wheels());
        Write(driveTrain, "rightWheels", Wheels());
        excavator.AddComponent<VehicleContainer>();

        excavator.SendMessage("Start");

        var gears = Read<Gear[]>(driveTrain, "_leftGears").Concat(Read<Gear[]>(driveTrain, "_rightGears")).ToArray();
        var brakes = Read<agx.Hinge[]>(driveTrain, "_lefttBrakeHinges").Concat(Read<agx.Hinge[]>(driveTrain, "_rightBrakeHinges")).ToArray();
        Assert.Equal(18, gears.Distinct().Count(gear => gear != null));
        Assert.Equal(18, brakes.Distinct().Count(brake => brake != null));
        Assert.All(brakes, brake =>
        {
            Assert.True(brake.getMotor1D().getEnable());
            Assert.Equal(-1050000, brake.getMotor1D().getForceRange().lower());
            Assert.Equal(1050000, brake.getMotor1D().getForceRange().upper());
        });
        Assert.True(Read<PowerLine>(driveTrain, "_powerLine").contains(Read<CombustionEngine>(driveTrain, "_combustionEngine")));
    }
}
