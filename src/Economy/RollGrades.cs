/*
 * Gives the grades a rolled joint can earn, rising from Sloppy at 0 to Perfect at 3, and the three
 * roll styles.
 */
namespace WeedGame.Economy
{
    public enum RollGrade : int
    {
        Sloppy = 0,
        Decent = 1,
        Tight = 2,
        Perfect = 3
    }

    public enum RollStyle : int
    {
        Classic = 0,
        Pinner = 1,
        Party = 2
    }
}
