/*
 * Describes the job board: kinds of job, a four-level grade, a dev-only finish hook that takes a
 * float score, and a record for each job. That record holds its hours, base pay, the StatKey it
 * counts shifts in, and its parts.
 */
namespace WeedGame.Economy
{
    public enum JobKind : byte
    {
        Grill = 0,
        Dishes = 1,
        Garage = 2,
        Packing = 3,
        Construction = 4,
        YardWork = 5,
        Sanitation = 6
    }

    /// <summary>
    /// The grades rise with their byte value, from Sloppy at 0 to Perfect at 3.
    /// </summary>
    public enum JobGrade : byte
    {
        Sloppy = 0,
        Decent = 1,
        Great = 2,
        Perfect = 3
    }

    public interface IDevFinish
    {
        void DevFinish(float score01);
    }

    public struct JobInfo
    {
        public JobKind kind;
        public string title;
        public string place;
        public string blurb;
        /// <summary>
        /// The opening and closing hours are stored as plain ints.
        /// </summary>
        public int openHour, closeHour;
        public int basePay;
        public StatKey shifts;             // the stat it ticks
        public bool station;
        public float minSeconds, reach;
        public string[] parts;
        public string stonedNote;
    }
}
