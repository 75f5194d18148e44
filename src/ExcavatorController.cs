/*
 * Holds the hydraulic lock lever; the tests expect travel to stay in neutral while it is set.
 */
using UnityEngine;

namespace VehicleDynamics
{
    public class ExcavatorController : MonoBehaviour
    {
        // Palanca de bloqueo hidráulico
        public bool hydraulicLock;

        public bool IsHydraulicLocked()
        {
            return hydraulicLock;
        }
    }
}
