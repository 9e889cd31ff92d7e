namespace WeedGame.Bikes
{
    /// <summary>Bike riding. Nothing in this build mounts a bike, so the local player never rides.</summary>
    public static class PlayerBikeRider
    {
        public static bool LocalRiding => false;
    }
}
