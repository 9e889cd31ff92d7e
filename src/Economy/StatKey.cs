/*
 * Keys for tracked player stats, numbered from 0 upward without gaps. Blank lines only group
 * related stats and do not affect the numbering.
 */
namespace WeedGame.Economy
{
    public enum StatKey : int
    {
        JointsRolled = 0,
        Puffs,
        BongHits,
        Harvests,
        JobsDone,
        ItemsBought,
        MetersWalked,
        FishCaught,
        GiftsGiven,
        Emotes,
        PhotosTaken,
        NightsSlept,
        StrainsTried,
        MoneyEarned,
        TimesBaked,
        GreenedOut,

        /// <summary>
        /// With no values set, numbering carries on past GreenedOut (15), so PerfectRolls is 16.
        /// </summary>
        PerfectRolls,
        BestRoll,
        PartyCones,
        TightPinners,
        CanoesSmoked,

        ShiftsGrill,
        ShiftsDishes,
        ShiftsGarage,
        ShiftsPacking,
        ShiftsConstruction,
        ShiftsYard,
        ShiftsSanitation,
        PerfectShifts,
        JobsTried,
        NeighbourGigs,

        CasinoWagered,
        CasinoBiggestWin,
        Jackpots,
        BlackjackNaturals,
        RouletteStraightWins,
        PokerPotsWon,

        VipBets,

        /// <summary>
        /// This is not a stat. Being last, its value is 38, the number of stats above it, so it can
        /// size an array indexed by StatKey. New stats must go above it.
        /// </summary>
        Count
    }
}
