/*
 * Holds the fixed catalogue of trophies and the display text for each tracked stat. Each entry
 * ties one StatKey to a goal and a money reward. After that stat rises,
 * PlayerStats.CheckAchievements walks All in array order and unlocks every entry whose stat
 * matches, whose goal the new value has reached and whose id is not yet in the player's unlocked
 * list. The id string is what the unlocked list and the save file hold. Renaming an id therefore
 * strands the old string in existing saves and lets the trophy unlock and pay its reward a second
 * time.
 */
namespace WeedGame.Economy
{
    /// <summary>
    /// Every trophy, in one place. The server re-checks these lists whenever a stat ticks up.
    ///
    /// StatKey order is fixed -- PlayerStats.counts is indexed by it, and the save file
    /// stores counts positionally. Keep new entries at the END.
    /// </summary>
    public static class AchievementDatabase
    {
        /// <summary>
        /// Builds one entry by setting its public fields. The goal is tested as reached once the
        /// stat is equal to or above it, so Puffs landing exactly on 10 unlocks puff10. A reward
        /// above zero is paid through PlayerEconomy.ServerAddMoney and shown in the unlock banner.
        /// </summary>
        static Achievement A(string id, string name, string desc, StatKey stat, int goal, int reward)
            => new Achievement { id = id, name = name, description = desc, stat = stat, goal = goal, reward = reward };

        /// <summary>Human label for a stat.</summary>
        public static string StatLabel(StatKey key)
        {
            // Maps a stat to the text shown to players. Only keys with their own case get their
            // own text; every other value, StatKey.MoneyEarned included, falls through to the
            // default.
            switch (key)
            {
                // Read by roll1, roll25 and roll100. If one ServerSet call jumped this from 0 to
                // 100, all three would unlock in that single pass, in the order they sit in All,
                // each paying its own reward.
                case StatKey.JointsRolled: return "Joints rolled";
                // Drives three tiers, at 10, 100 and 500 puffs.
                case StatKey.Puffs: return "Puffs taken";
                case StatKey.BongHits: return "Bong hits";
                case StatKey.Harvests: return "Plants harvested";
                case StatKey.JobsDone: return "Jobs finished";
                case StatKey.ItemsBought: return "Things bought";
                // Stored as whole metres. PlayerStats accumulates a float and pushes its floor
                // here every five seconds, so walk1k unlocks at 1000, one kilometre, and walk10k
                // at 10000.
                case StatKey.MetersWalked: return "Metres walked";
                case StatKey.FishCaught: return "Fish caught";
                case StatKey.GiftsGiven: return "Joints shared";
                // Has a single tier, emote20.
                case StatKey.Emotes: return "Emotes used";
                // Credited by PlayerStats.CmdPhoto at most once per 12 seconds, so photo5 through
                // that path needs at least 48 seconds, with credits at 0, 12, 24, 36 and 48.
                case StatKey.PhotosTaken: return "Photos taken";
                case StatKey.NightsSlept: return "Nights slept";
                // Holds the number of distinct known strains, not a running tally, because
                // PlayerStats sets it from the size of its strain set. strain6 needs six of them.
                case StatKey.StrainsTried: return "Strains tried";
                case StatKey.TimesBaked: return "Times baked";
                // green1 unlocks on the first green-out.
                case StatKey.GreenedOut: return "Green-outs";
                case StatKey.PerfectRolls: return "Perfect rolls";
                // Depends on ServerSet's rule that a value not above the stored one is ignored.
                // Set with single roll scores, it keeps the highest, so an 80 after a 90 leaves
                // 90, and best95 unlocks once one roll reaches 95.
                case StatKey.BestRoll: return "Best roll score";
                case StatKey.PartyCones: return "Party cones rolled";
                case StatKey.TightPinners: return "Tight pinners";
                case StatKey.CanoesSmoked: return "Canoes smoked";
                case StatKey.ShiftsGrill: return "Grill shifts";
                case StatKey.ShiftsDishes: return "Dish shifts";
                case StatKey.ShiftsGarage: return "Garage shifts";
                case StatKey.ShiftsPacking: return "Packing shifts";
                case StatKey.ShiftsConstruction: return "Construction shifts";
                case StatKey.ShiftsYard: return "Yard work shifts";
                case StatKey.ShiftsSanitation: return "Bin routes";
                // Feeds shiftperfect1 at 1 and shiftperfect25 at 25.
                case StatKey.PerfectShifts: return "Perfect shifts";
                case StatKey.JobsTried: return "Jobs tried";
                case StatKey.NeighbourGigs: return "Neighbours helped";
                // A dollar total. casino1 unlocks once the total reaches $1, and casino10k once it
                // reaches 10,000.
                case StatKey.CasinoWagered: return "Casino: total wagered ($)";
                // Set with single wins, this is a high-water mark under the same ServerSet rule.
                // bigwin500 needs one win of $500 or more.
                case StatKey.CasinoBiggestWin: return "Casino: biggest win ($)";
                case StatKey.Jackpots: return "Slot jackpots";
                case StatKey.BlackjackNaturals: return "Blackjacks dealt";
                case StatKey.RouletteStraightWins: return "Roulette straight-up wins";
                case StatKey.PokerPotsWon: return "Poker pots won";
                case StatKey.VipBets: return "VIP lounge bets";
                // Reached by MoneyEarned and by any key without a case above, including
                // StatKey.Count. A key added to StatKey without its own case here therefore shows
                // as Money earned.
                default: return "Money earned";
            }
        }

        /// <summary>
        /// Scanned in full on every stat rise, so its length sets the cost of each accepted
        /// ServerSet. Entries sharing a stat sit together in ascending goal order, which is also
        /// the order their banners appear when one update crosses several goals.
        /// </summary>
        public static readonly Achievement[] All =
        {
            A("roll1",    "First Roll",         "Roll your first joint.",            StatKey.JointsRolled,  1,           10),
            A("roll25",   "Roll Model",         "Roll 25 joints.",                   StatKey.JointsRolled,  25,          60),
            A("roll100",  "Master Roller",      "Roll 100 joints.",                  StatKey.JointsRolled,  100,         200),
            A("puff10",   "Getting Started",    "Take 10 puffs.",                    StatKey.Puffs,         10,          20),
            A("puff100",  "Chill Regular",      "Take 100 puffs.",                   StatKey.Puffs,         100,         100),
            A("puff500",  "Professional Relaxer","Take 500 puffs.",                  StatKey.Puffs,         500,         300),
            A("bong5",    "Bubbles",            "Rip the bong 5 times.",             StatKey.BongHits,      5,           40),
            A("bong50",   "Big Rips",           "Rip the bong 50 times.",            StatKey.BongHits,      50,          200),
            A("grow1",    "Green Thumb",        "Harvest your first plant.",         StatKey.Harvests,      1,           30),
            A("grow10",   "Backyard Farmer",    "Harvest 10 plants.",                StatKey.Harvests,      10,          150),
            A("job10",    "Honest Work",        "Finish 10 jobs or shifts.",         StatKey.JobsDone,      10,          40),
            A("job50",    "Hard Worker",        "Finish 50 jobs or shifts.",         StatKey.JobsDone,      50,          150),
            A("job200",   "Island Legend",      "Finish 200 jobs or shifts.",        StatKey.JobsDone,      200,         400),
            A("buy5",     "Window Shopper",     "Buy 5 things from the shops.",      StatKey.ItemsBought,   5,           25),
            A("buy25",    "Big Spender",        "Buy 25 things from the shops.",     StatKey.ItemsBought,   25,          120),
            A("walk1k",   "Stroller",           "Walk 1 km around the island.",      StatKey.MetersWalked,  1000,        30),
            A("walk10k",  "Explorer",           "Walk 10 km.",                       StatKey.MetersWalked,  10000,       150),
            A("fish1",    "First Catch",        "Catch a fish.",                     StatKey.FishCaught,    1,           20),
            A("fish15",   "Angler",             "Catch 15 fish.",                    StatKey.FishCaught,    15,          100),
            A("fish60",   "Fishing Legend",     "Catch 60 fish.",                    StatKey.FishCaught,    60,          300),
            A("gift1",    "Sharing Is Caring",  "Pass a joint to another player.",   StatKey.GiftsGiven,    1,           20),
            A("gift10",   "Life Of The Party",  "Pass 10 joints around.",            StatKey.GiftsGiven,    10,          120),
            A("emote20",  "Show Off",           "Use 20 emotes.",                    StatKey.Emotes,        20,          40),
            A("photo5",   "Shutterbug",         "Take 5 photos.",                    StatKey.PhotosTaken,   5,           30),
            A("sleep3",   "Well Rested",        "Sleep through 3 nights.",           StatKey.NightsSlept,   3,           40),
            A("strain3",  "Taste Tester",       "Try 3 different strains.",          StatKey.StrainsTried,  3,           40),
            A("strain6",  "Connoisseur",        "Try all 6 strains.",                StatKey.StrainsTried,  6,           200),
            A("earn1k",   "Pocket Money",       "Earn $1,000 in total.",             StatKey.MoneyEarned,   1000,        60),
            A("earn5k",   "Island Tycoon",      "Earn $5,000 in total.",             StatKey.MoneyEarned,   5000,        300),
            A("baked5",   "Properly Baked",     "Get baked 5 times.",                StatKey.TimesBaked,    5,           60),
            A("baked25",  "Professional Couch Surfer","Get baked 25 times.",         StatKey.TimesBaked,    25,          250),
            A("green1",   "Whoa, Too Much",     "Green out once. It happens.",       StatKey.GreenedOut,    1,           20),
            A("perfect1", "Perfect Cone",       "Roll a Perfect joint.",             StatKey.PerfectRolls,  1,           40),
            A("perfect10","Rolling Artist",     "Roll 10 Perfect joints.",           StatKey.PerfectRolls,  10,          200),
            A("best95",   "Flawless",           "Score 95 or more on a single roll.",StatKey.BestRoll,      95,          120),
            A("party1",   "Party Starter",      "Roll a party cone.",                StatKey.PartyCones,    1,           30),
            A("pinner1",  "Pinner Pro",         "Roll a Tight (or better) pinner.",  StatKey.TightPinners,  1,           50),
            A("canoe1",   "Canoe Captain",      "Smoke a joint that canoed. Paddle on.", StatKey.CanoesSmoked, 1,        15),
            A("grill10",  "Grill Master",       "Work 10 shifts on the Burger Barn grill.", StatKey.ShiftsGrill, 10,    80),
            A("dish10",   "Squeaky Clean",      "Work 10 dish shifts at the Sunrise Diner.", StatKey.ShiftsDishes, 10,  80),
            A("garage10", "Grease Monkey",      "Work 10 shifts at Dave's Garage.",  StatKey.ShiftsGarage,  10,          80),
            A("pack10",   "Tetris Brain",       "Pack 10 shifts at Coastal Freight.",StatKey.ShiftsPacking, 10,          80),
            A("brick10",  "Brick By Brick",     "Work 10 construction shifts.",      StatKey.ShiftsConstruction, 10,      80),
            A("yard10",   "Lawn Artist",        "Do 10 yard work shifts.",           StatKey.ShiftsYard,    10,          80),
            A("bins10",   "Bin Day Hero",       "Run the sanitation route 10 times.",StatKey.ShiftsSanitation, 10,   80),
            A("shiftperfect1","Employee Of The Month","Finish a shift with a Perfect grade.", StatKey.PerfectShifts, 1, 30),
            A("shiftperfect25","Island Professional","Finish 25 Perfect shifts.",      StatKey.PerfectShifts, 25,          250),
            A("jobsall",  "Jack Of All Trades", "Work at least one shift at every job.", StatKey.JobsTried,  7,           150),
            A("gig1",     "Good Neighbour",     "Help out a neighbour.",             StatKey.NeighbourGigs, 1,           25),
            A("gig10",    "Friendly Face",      "Help the neighbours 10 times.",     StatKey.NeighbourGigs, 10,          150),
            A("casino1",  "Sea Legs",           "Place your first bet aboard The Lucky Tide.", StatKey.CasinoWagered, 1, 10),
            A("casino10k","High Roller",        "Wager $10,000 in total at the casino.", StatKey.CasinoWagered, 10000,  250),
            A("bigwin500","Big Win",            "Win $500 or more in one go at the casino.", StatKey.CasinoBiggestWin, 500, 50),
            A("jackpot1", "JACKPOT!",           "Hit a slot machine jackpot.",       StatKey.Jackpots,      1,           100),
            A("natural1", "Natural",            "Get dealt a blackjack.",            StatKey.BlackjackNaturals, 1,       20),
            A("straightup1","Lucky Number",     "Win a straight-up bet on roulette.",StatKey.RouletteStraightWins, 1,   40),
            A("poker10",  "Card Shark",         "Win 10 pots at the poker table.",   StatKey.PokerPotsWon,  10,          120),
            A("vip1",     "Velvet Rope",        "Place a bet in the VIP lounge.",    StatKey.VipBets,       1,           50),
        };
    }
}
