/*
 * Gives the four int-backed stages of the boat: Away 0, Arriving 1, Docked 2 and Departing 3.
 */
namespace WeedGame.Casino
{
    public enum BoatState : int
    {
        Away = 0,
        Arriving = 1,
        Docked = 2,
        Departing = 3
    }
}
