/*
 * Maps a value linearly between two ranges without clamping; Scale(5, 0, 10, 0, 100) gives 50.
 */
namespace VehicleDynamics
{
    public static class MathUtils
    {
        public static float Scale(float value, float inMin, float inMax, float outMin, float outMax)
        {
            return outMin + (value - inMin) * (outMax - outMin) / (inMax - inMin);
        }
    }
}
