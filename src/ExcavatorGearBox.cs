/*
 * Holds the throttle wheel (0 to 1) and the travel mode, turtle by default and rabbit when off.
 * Initialize creates the AGX gear at the serialized ratio, 100 unless changed. AGXgear stays null
 * until Initialize runs, and each call replaces it with a new, unconnected gear.
 */
using agxDriveTrain;
using UnityEngine;

namespace VehicleDynamics
{
    public class ExcavatorGearBox : MonoBehaviour
    {
        // Rueda del acelerador
        [Range(0f, 1f)]
        public float gearWheelValue;

        // Modo tortuga (traslación lenta); apagado es el modo conejo
        public bool turtleMode = true;

        [SerializeField]
        private float gearRatio = 100;

        public Gear AGXgear { get; private set; }

        public bool IsTurtleModeActive()
        {
            return turtleMode;
        }

        public void Initialize()
        {
            AGXgear = new Gear();
            AGXgear.setGearRatio(gearRatio);
        }
    }
}
