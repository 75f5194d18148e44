namespace VehicleDynamics.AGX
{
    // Las dos palancas de traslación del operador
    public interface ITracksAGX
    {
        float LeftTrackInput { get; }
        float RightTrackInput { get; }

        /// <summary>
        /// Each value is a lever position from -1 to 1, left lever first.
        /// </summary>
        void SetTracksDirectionAndClutch(float leftValue, float rightValue);
    }
}
