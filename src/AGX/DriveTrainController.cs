/*
 * Base for a vehicle's AGX drive train as a script component. It holds the engine RPM range, the
 * top speed, and the power line and engine that subclasses create. It reports whether the engine
 * runs and how fast the vehicle goes relative to top speed. Each Unity Update calls
 * CalculateCustomRPM first and then OnUpdate, so a subclass's per-frame logic sees the RPM worked
 * out in that frame.
 */
using AGXUnity;
using agxDriveTrain;
using agxPowerLine;
using UnityEngine;
using VehicleDynamics.ComponentBasedModel;

namespace VehicleDynamics.AGX
{
    public abstract class DriveTrainController : ScriptComponent
    {
        [SerializeField]
        protected float _minRPM = 800;

        [SerializeField]
        protected float _maxRPM = 2000;

        // Segundos que tarda el RPM en acercarse al deseado
        [SerializeField]
        protected float rpmAnimModifier = 0.5f;

        // Velocidad máxima de traslación en km/h
        [SerializeField]
        protected float _maxSpeedKmh = 5.5f;

        protected CombustionEngineParameters _engineParameters = new CombustionEngineParameters();
        protected PowerLine _powerLine;
        protected CombustionEngine _combustionEngine;

        protected float desiredRPM;
        protected float customRPM;

        public float Mass { get; private set; }

        public virtual void InjectDependencies(IContainer container)
        {
        }

        public abstract void OnUpdate();

        public abstract void StartEngine(bool enable);

        public abstract void SetBrake(float value);

        public abstract float GetCurrentSpeed();

        protected abstract void CalculateCustomRPM();

        public bool IsEngineStarted()
        {
            // Returns false before a subclass has created the engine, so a null engine is never
            // dereferenced.
            return _combustionEngine != null && _combustionEngine.getEnable();
        }

        public bool IsWorking()
        {
            return _powerLine != null && IsEngineStarted();
        }

        public float GetNormalizedSpeed()
        {
            // For example, 2.75 km/h against 5.5 gives 0.5; a negative speed gives 0, and anything
            // above top speed gives 1.
            return Mathf.Clamp01(GetCurrentSpeed() / _maxSpeedKmh);
        }

        protected void CalculateMass()
        {
            // Reset first, so that repeated calls sum again instead of adding onto the last total.
            Mass = 0f;
            foreach (var body in GetComponents<AGXUnity.RigidBody>())
            {
                Mass += body.Mass;
            }
        }

        private void Update()
        {
            CalculateCustomRPM();
            OnUpdate();
        }
    }
}
