// Stand-in for AGX Dynamics (agx, agxSDK, agxPowerLine, agxDriveTrain) and its AGXUnity plug-in,
// which can't be had here. No physics is solved: each object keeps what the code sets on it and
// power-line units keep their connections, so the drive train can be read back. Setters whose
// value nothing reads back keep nothing.
using System.Collections.Generic;

namespace agx
{
    public class Vec3
    {
        /// <summary>
        /// This Vec3 has no components; AGX's Z_AXIS is the unit vector (0, 0, 1).
        /// </summary>
        public static Vec3 Z_AXIS()
        {
            return new Vec3();
        }
    }

    public class Quat
    {
        /// <summary>
        /// Both vectors are ignored; AGX builds the rotation that turns from onto to.
        /// </summary>
        public Quat(Vec3 from, Vec3 to)
        {
        }
    }

    public class Frame
    {
        public void setLocalRotate(Quat rotation)
        {
        }
    }

    public class RigidBody
    {
    }

    public class RangeReal
    {
        private readonly double _lower;
        private readonly double _upper;

        public RangeReal(double lower, double upper)
        {
            _lower = lower;
            _upper = upper;
        }

        public double lower()
        {
            return _lower;
        }

        public double upper()
        {
            return _upper;
        }
    }

    public class Motor1D
    {
        private bool _enable;
        private RangeReal _forceRange;

        public void setEnable(bool enable)
        {
            _enable = enable;
        }

        public bool getEnable()
        {
            return _enable;
        }

        public void setSpeed(double speed)
        {
        }

        public void setForceRange(RangeReal forceRange)
        {
            _forceRange = forceRange;
        }

        /// <summary>
        /// Returns null until setForceRange is called, whereas AGX always returns a range.
        /// </summary>
        public RangeReal getForceRange()
        {
            return _forceRange;
        }
    }

    public class Constraint
    {
        public Hinge asHinge()
        {
            return this as Hinge;
        }
    }

    public class Hinge : Constraint
    {
        private readonly Motor1D _motor1D = new Motor1D();

        /// <summary>
        /// The body and frame are ignored, so the hinge joins nothing; in AGX they set what it
        /// joins and where.
        /// </summary>
        public Hinge(RigidBody rigidBody, Frame frame)
        {
        }

        public Motor1D getMotor1D()
        {
            return _motor1D;
        }
    }
}

namespace agxSDK
{
    public class Simulation
    {
        /// <summary>
        /// Keeps nothing, so nothing added here takes part in any step, unlike AGX, where add puts
        /// the object into the solved system.
        /// </summary>
        public void add(agxPowerLine.PowerLine powerLine)
        {
        }

        public void add(agx.Constraint constraint)
        {
        }
    }
}

namespace agxPowerLine
{
    public class Unit
    {
        private readonly List<Unit> _connections = new List<Unit>();

        public void connect(Unit other)
        {
            _connections.Add(other);
            other._connections.Add(this);
        }

        public void disconnect(Unit other)
        {
            _connections.Remove(other);
            other._connections.Remove(this);
        }

        public void disconnectAll()
        {
            foreach (var other in _connections)
            {
                other._connections.Remove(this);
            }
            _connections.Clear();
        }

        public IReadOnlyList<Unit> getConnections()
        {
            return _connections;
        }
    }

    public class PowerLine
    {
        private readonly List<Unit> _units = new List<Unit>();

        public void add(Unit unit)
        {
            _units.Add(unit);
        }

        public void remove(Unit unit)
        {
            _units.Remove(unit);
        }

        public bool contains(Unit unit)
        {
            return _units.Contains(unit);
        }
    }

    public class RotationalDimension
    {
        private agx.RigidBody _body;

        public agx.RigidBody getOrReserveBody()
        {
            return _body ??= new agx.RigidBody();
        }

        /// <summary>
        /// Always z, whatever the body's orientation; AGX derives this direction from the body.
        /// </summary>
        public agx.Vec3 getWorldDirection()
        {
            return agx.Vec3.Z_AXIS();
        }
    }

    public class Shaft : Unit
    {
        private readonly RotationalDimension _rotationalDimension = new RotationalDimension();

        public RotationalDimension getRotationalDimension()
        {
            return _rotationalDimension;
        }
    }

    public class RotationalActuator : Unit
    {
        public RotationalActuator(agx.Hinge hinge)
        {
        }
    }
}

namespace agxDriveTrain
{
    public class CombustionEngineParameters
    {
    }

    public class CombustionEngine : agxPowerLine.Unit
    {
        private bool _enable;
        private double _throttle;

        public CombustionEngine(CombustionEngineParameters parameters)
        {
        }

        public void setEnable(bool enable)
        {
            _enable = enable;
        }

        public bool getEnable()
        {
            return _enable;
        }

        public void setThrottle(double throttle)
        {
            _throttle = throttle;
        }

        public double getThrottle()
        {
            return _throttle;
        }
    }

    public class TorqueConverter : agxPowerLine.Unit
    {
    }

    public class Differential : agxPowerLine.Unit
    {
        public void setLock(bool locked)
        {
        }
    }

    public class Gear : agxPowerLine.Unit
    {
        private double _gearRatio;

        public void setGearRatio(double gearRatio)
        {
            _gearRatio = gearRatio;
        }

        public double getGearRatio()
        {
            return _gearRatio;
        }
    }

    public class DryClutch : agxPowerLine.Unit
    {
        private bool _engaged;

        public void setTorqueCapacity(double torqueCapacity)
        {
        }

        public void setTimeConstant(double timeConstant)
        {
        }

        public void setAutoLock(bool autoLock)
        {
        }

        public void setManualMode(bool manualMode)
        {
        }

        public void setLock(bool locked)
        {
        }

        public void setEngage(bool engage)
        {
            _engaged = engage;
        }

        public bool isEngaged()
        {
            return _engaged;
        }
    }
}

namespace AGXUnity
{
    public class ScriptComponent : UnityEngine.MonoBehaviour
    {
        private static readonly agxSDK.Simulation _simulation = new agxSDK.Simulation();

        private bool? _initialized;

        public T GetInitialized<T>() where T : ScriptComponent
        {
            if (_initialized == null)
            {
                _initialized = Initialize();
            }
            return _initialized.Value ? this as T : null;
        }

        protected virtual bool Initialize()
        {
            return true;
        }

        public agxSDK.Simulation GetSimulation()
        {
            return _simulation;
        }
    }

    public class Constraint : ScriptComponent
    {
        public agx.Constraint Native { get; private set; }

        protected override bool Initialize()
        {
            // Always a hinge on a new body and frame, whereas AGXUnity builds the native
            // constraint of the chosen type between the attached bodies.
            Native = new agx.Hinge(new agx.RigidBody(), new agx.Frame());
            return true;
        }
    }

    public class RigidBody : ScriptComponent
    {
        public UnityEngine.Vector3 LinearVelocity { get; set; }

        public UnityEngine.Vector3 AngularVelocity { get; set; }

        public float Mass { get; set; }
    }
}
