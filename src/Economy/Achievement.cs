/*
 * Describes an achievement tied to one tracked StatKey, with a goal count and a reward amount.
 */
namespace WeedGame.Economy
{
    public struct Achievement
    {
        public string id;
        public string name;
        public string description;
        public StatKey stat;
        public int goal;
        public int reward;
    }
}
