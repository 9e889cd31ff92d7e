namespace WeedGame.Casino
{
    /// <summary>
    /// One chair at the poker table; used is false for an open chair, and bot seats fill gaps.
    /// </summary>
    public struct PokerSeat
    {
        public bool used;
        public bool bot;       // somebody filling a gap, not a real player

        public uint netId;
        public string name;
        public int look;

        public int stack;
        public int bet;        // in this betting round
        public int total;      // in this hand altogether
        public bool inHand;
        public bool folded;
        public bool allIn;
        public bool leaving;

        public string action;
        public byte[] shown;
    }
}
