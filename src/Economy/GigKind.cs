/*
 * Neighbour gig kinds stored as a byte: Groceries 0, Cat 1, Fence 2.
 */
namespace WeedGame.Economy
{
    public enum GigKind : byte
    {
        Groceries = 0,
        Cat = 1,
        Fence = 2
    }
}
