/*
 * Records a steer direction: the sign of sideways while steering with both sides active, otherwise
 * 0. A sideways value of 0 still gives +1.
 */
using UnityEngine;

namespace VehicleDynamics
{
    public class ExcavatorWheelsSteering : MonoBehaviour
    {
        public float SteerDirection { get; private set; }

        public void SelectSteerDirection(float sideways, bool isSteering, bool bothActive)
        {
            SteerDirection = isSteering && bothActive ? Mathf.Sign(sideways) : 0f;
        }
    }
}
