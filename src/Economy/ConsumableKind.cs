/*
 * Kinds of consumable item as ints, from Food at 0 to Coffee at 3.
 */
namespace WeedGame.Economy
{
    public enum ConsumableKind : int
    {
        Food = 0,
        Treat = 1,
        Drink = 2,
        Coffee = 3
    }
}
