/*
 * Builds the excavator object that the example and the tests drive. It has an AGXUnity body, the
 * controller, a gear box with the throttle wheel at full, steering, and the drive train with
 * throttle limits and track animators. Write fills the drive train's private fields by reflection:
 * the body, nine wheel constraints per side and four chain-wheel transforms. VehicleContainer is
 * added last.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using VehicleDynamics;
using VehicleDynamics.ComponentBasedModel;

// Builds the excavator GameObject as its scene would, and fills the drive train's serialized fields
// as Unity's serializer would. The example and the tests share it.
public static class ExcavatorScene
{
    /// <summary>
    /// These flags reach instance fields of either visibility, including protected ones inherited
    /// from DriveTrainController, but not private fields declared on a base class.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static GameObject Build()
    {
        var excavator = new GameObject();
        var body = excavator.AddComponent<AGXUnity.RigidBody>();
        body.Mass = 22000f;
        excavator.AddComponent<ExcavatorController>();
        excavator.AddComponent<ExcavatorGearBox>().gearWheelValue = 1f;
        excavator.AddComponent<ExcavatorWheelsSteering>();

        var driveTrain = excavator.AddComponent<ExcavatorDriveTrainWheels>();
        driveTrain.minThrottle = 0.2f;
        driveTrain.maxTurtleThrottle = 0.6f;
        driveTrain.maxRabbitThrottle = 1f;
        driveTrain.leftTrackAnim = new GameObject().AddComponent<Animator>();
        driveTrain.rightTrackAnim = new GameObject().AddComponent<Animator>();
        // A misspelt field name makes GetField return null, and SetValue then throws
        // NullReferenceException.
        Write(driveTrain, "_bodyRigidbody", body);
        // Wheels is called once per side, so each side owns its own nine constraints, and the
        // tests count 18 distinct gears and brakes.
        Write(driveTrain, "leftWheels", Wheels());
        Write(driveTrain, "rightWheels", Wheels());
        foreach (var wheel in new[] { "_leftVisualChainFrontWheel", "_leftVisualChainBackWheel", "_rightVisualChainFrontWheel", "_rightVisualChainBackWheel" })
        {
            Write(driveTrain, wheel, new GameObject().transform);
        }

        // Added last, so the stub's SendMessage reaches its Start after every other component's
        // Start.
        excavator.AddComponent<VehicleContainer>();
        return excavator;
    }

    public static T Read<T>(object target, string field)
    {
        return (T)target.GetType().GetField(field, Fields).GetValue(target);
    }

    private static void Write(object target, string field, object value)
    {
        target.GetType().GetField(field, Fields).SetValue(target, value);
    }

    private static AGXUnity.Constraint[] Wheels()
    {
        return Enumerable.Range(0, 9).Select(_ => new GameObject().AddComponent<AGXUnity.Constraint>()).ToArray();
    }
}
