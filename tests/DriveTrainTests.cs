using System.Linq;
using agxDriveTrain;
using agxPowerLine;
using Xunit;
using static ExcavatorScene;

public class DriveTrainTests
{
    [Fact]
    public void StartBuildsTheDriveTrain()
    {
        var excavator = Build();

        excavator.SendMessage("Start");

        var driveTrain = excavator.GetComponent<ExcavatorDriveTrainWheels>();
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

    [Fact]
    public void SetGearDirectionSetsEveryWheelGear()
    {
        var excavator = Build();
        excavator.SendMessage("Start");
        var driveTrain = excavator.GetComponent<ExcavatorDriveTrainWheels>();

        driveTrain.SetGearDirection(0.7f);

        var gears = Read<Gear[]>(driveTrain, "_leftGears").Concat(Read<Gear[]>(driveTrain, "_rightGears"));
        Assert.All(gears, gear => Assert.Equal(0.7f, gear.getGearRatio()));
    }
}
