/*
 * Holds the blackjack seat and result codes as byte constants, and a seat record for one player's
 * bet, cards, state, result and payout.
 */
namespace WeedGame.Casino
{
    public static class BjState
    {
        /// <summary>
        /// This is 0, so a default BjSeat's state reads as Empty.
        /// </summary>
        public const byte Empty = 0;   // nobody in the chair
        public const byte Seated = 1;
        public const byte Betting = 2;
        public const byte Playing = 3;
        public const byte Stood = 4;
        public const byte Bust = 5;    // over 21
        public const byte Natural = 6; // dealt 21 to start
    }

    public static class BjResult
    {
        public const byte None = 0;
        public const byte Win = 1;
        public const byte Lose = 2;
        public const byte Push = 3;
        public const byte Blackjack = 4;
    }

    public struct BjSeat
    {
        /// <summary>
        /// These are seat-level aliases, and the names are offset from BjState. Betting equals
        /// Seated (1), Bet equals BjState.Betting (2), and Standing equals Stood (4).
        /// </summary>
        public const byte Empty = BjState.Empty, Betting = BjState.Seated, Bet = BjState.Betting, Playing = BjState.Playing, Standing = BjState.Stood, Bust = BjState.Bust, Natural = BjState.Natural;
        /// <summary>
        /// There is no alias for None, so a result of 0 reads as BjResult.None.
        /// </summary>
        public const byte Win = BjResult.Win, Lose = BjResult.Lose, Push = BjResult.Push, Blackjack = BjResult.Blackjack;
        public uint netId;
        public string name;
        public int bet;
        public byte[] cards;
        /// <summary>
        /// Holds one of the BjState or BjSeat byte codes above.
        /// </summary>
        public byte state;
        /// <summary>
        /// Holds a BjResult code, and the default of 0 is None.
        /// </summary>
        public byte result;
        public int payout;
    }
}
