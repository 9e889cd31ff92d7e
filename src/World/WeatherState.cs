namespace WeedGame.World
{
    /// <summary>
    /// Shared weather levels kept in static fields, so every reader sees the same values without an
    /// instance.
    /// </summary>
    public static class WeatherState
    {
        public static float Overcast;
        public static float Rain;
        public static float Flash;
    }
}
