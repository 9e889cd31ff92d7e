namespace WeedGame.Interaction
{
    public struct FishSpecies
    {
        public string name;
        public int price;
        /// <summary>
        /// Relative: weights 3 and 1 make the first come up three times as often.
        /// </summary>
        public float weight;    // how often it comes up
        public float minKg, maxKg;
        public bool junk;       // a tyre, a boot
    }
}
