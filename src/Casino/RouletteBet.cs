/*
 * One roulette wager: the network id that placed it, a kind byte, a number byte and the stake.
 */
namespace WeedGame.Casino
{
    public struct RouletteBet
    {
        public uint netId;
        public byte kind;
        public byte number;
        public int amount;
    }
}
