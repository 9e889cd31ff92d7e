/*
 * Holds the static job data and the math built on it: the rank ladder, grade thresholds and pay
 * multipliers, and the job openings. Helpers turn the day-night cycle position into an hour of the
 * day and test it against each job's opening window. Get looks a job up by its JobKind. RankFor
 * and GradeFor map shift counts and 0-1 scores onto ladder positions. Pay splits a finished
 * shift's earnings into base, grade, tip and night parts, and PayTotal sums those parts.
 */
using UnityEngine;
using WeedGame.World;

namespace WeedGame.Economy
{
    /// <summary>Rank ladder, pay math (base x grade x rank + night bonus), open hours and the job openings'
    /// data.</summary>
    public static class JobCatalog
    {
        /// <summary>
        /// RankNames, RankAt and RankPay are parallel arrays indexed by rank, and RankAt holds the
        /// shift count at which each rank starts.
        /// </summary>
        public static readonly string[] RankNames = { "Trainee", "Regular", "Pro" };
        public static readonly int[] RankAt = { 0, 5, 15 };
        /// <summary>
        /// GradeNames and GradePay are indexed by the JobGrade value; a multiplier below 1 makes
        /// the grade part of pay negative.
        /// </summary>
        public static readonly string[] GradeNames = { "Sloppy", "Decent", "Great", "Perfect" };
        public static readonly float[] GradePay = { 0.6f, 1f, 1.3f, 1.6f };
        public static readonly float[] RankPay = { 1f, 1.3f, 1.6f };

        /// <summary>
        /// Get indexes this array by the JobKind value, so the entries must stay in the enum's
        /// order. Equal open and close hours mean open around the clock, and a close hour below the
        /// open hour means the window runs past midnight.
        /// </summary>
        public static readonly JobInfo[] All =
        {
            new JobInfo { kind = JobKind.Grill, title = "Burger Barn Grill", place = "Burger Barn",
                openHour = 11, closeHour = 2, basePay = 55, shifts = StatKey.ShiftsGrill, station = true,
                minSeconds = 25f, reach = 8f,
                blurb = "Work the tickets: patties on, flip them at the right doneness, build each burger in the ticket's order and ring it up.",
                parts = new[] { "Doneness", "Orders", "Speed" }, stonedNote = "Munchies: bigger tips - but the patties cook faster than you'd think." },
            new JobInfo { kind = JobKind.Dishes, title = "Diner Dish Duty", place = "Sunrise Diner",
                openHour = 6, closeHour = 15, basePay = 50, shifts = StatKey.ShiftsDishes, station = true,
                minSeconds = 25f, reach = 8f,
                blurb = "Scrub every plate clean, rinse it under the tap and rack it - before the dirty tub overflows. Don't bang them down.",
                parts = new[] { "Speed", "Care", "Tub" }, stonedNote = "Your hands drift a little." },
            new JobInfo { kind = JobKind.Garage, title = "Dave's Auto Help", place = "Dave's Garage",
                openHour = 8, closeHour = 18, basePay = 60, shifts = StatKey.ShiftsGarage, station = true,
                minSeconds = 25f, reach = 8f,
                blurb = "Tyre change on all four wheels: lug nuts off, swap the wheel, then torque the nuts back in a star pattern. Pros do an oil change too.",
                parts = new[] { "Torque", "Pattern", "Speed" }, stonedNote = "The socket keeps sliding off the nut." },
            new JobInfo { kind = JobKind.Packing, title = "Warehouse Packing", place = "Coastal Freight",
                openHour = 0, closeHour = 0, basePay = 55, shifts = StatKey.ShiftsPacking, station = true,
                minSeconds = 25f, reach = 8f,
                blurb = "Pack the order into the box (right click or [R] turns an item), keep fragile things off the walls, then tape and label it. Night shifts pay +20%.",
                parts = new[] { "Packing", "Tape", "Label", "Speed" }, stonedNote = "Your hands drift a little." },
            new JobInfo { kind = JobKind.Construction, title = "Construction Labor", place = "Construction Site",
                openHour = 7, closeHour = 17, basePay = 60, shifts = StatKey.ShiftsConstruction, station = true,
                minSeconds = 25f, reach = 8f,
                blurb = "Lay a brick course: butter the mortar, set each brick in its slot and tap it level with the spirit level.",
                parts = new[] { "Mortar", "Placing", "Level", "Speed" }, stonedNote = "The spirit level's bubble won't sit still." },
            new JobInfo { kind = JobKind.YardWork, title = "Yard Work", place = "Sunset Lane",
                openHour = 8, closeHour = 19, basePay = 55, shifts = StatKey.ShiftsYard, station = false,
                minSeconds = 35f, reach = 40f,
                blurb = "Mow the lawn in clean stripes without flattening the flower beds, then trim the hedge to the shape on the card.",
                parts = new[] { "Lawn", "Stripes", "Flowers", "Hedge" }, stonedNote = "Zen mowing: wavy stripes, but the owner loves the vibe (small tip)." },
            new JobInfo { kind = JobKind.Sanitation, title = "Sanitation Route", place = "Sanitation Depot",
                openHour = 4, closeHour = 11, basePay = 65, shifts = StatKey.ShiftsSanitation, station = false,
                minSeconds = 35f, reach = 220f,
                blurb = "Follow the truck: grab each marked bin at its stop and tip it into the back before the truck moves on. Then sort the recycling.",
                parts = new[] { "Bins", "Pace", "Sorting" }, stonedNote = "Your hands drift a little." },
        };

        public static Color GradeColor(JobGrade g) => JointCraft.GradeColors[Mathf.Clamp((int)g, 0, JointCraft.GradeColors.Length - 1)];

        /// <summary>
        /// An out-of-range kind is clamped to the first or last entry instead of throwing.
        /// </summary>
        public static JobInfo Get(JobKind kind) => All[Mathf.Clamp((int)kind, 0, All.Length - 1)];

        public static int RankFor(int shifts)
        {
            int r = 0;
            // Keeps the highest rank whose threshold is reached; for example, 7 shifts passes 0
            // and 5 but not 15, giving rank 1.
            for (int i = 0; i < RankAt.Length; i++) if (shifts >= RankAt[i]) r = i;
            return r;
        }

        public static int ShiftsToNext(int shifts)
        {
            int r = RankFor(shifts);
            // At 7 shifts this returns 15 - 7 = 8, and at the top rank there is no next threshold,
            // so it returns 0.
            return r + 1 < RankAt.Length ? RankAt[r + 1] - shifts : 0;
        }

        public static JobGrade GradeFor(float score01)
        {
            if (score01 >= 0.86f) return JobGrade.Perfect;
            if (score01 >= 0.68f) return JobGrade.Great;
            if (score01 >= 0.45f) return JobGrade.Decent;
            return JobGrade.Sloppy;
        }

        /// <summary>
        /// t is the cycle position from 0 to 1, with 0 at 6 AM; for example, t = 0.75 gives (18 +
        /// 6) % 24 = 0, midnight.
        /// </summary>
        public static float Hour(float t) => (t * 24f + 6f) % 24f;

        public static bool IsOpenAt(JobInfo info, float hour)
        {
            if (info.openHour == info.closeHour) return true;
            if (info.openHour < info.closeHour) return hour >= info.openHour && hour < info.closeHour;
            // Overnight window: the grill runs 11 to 2, so hours 23 and 1 are open while hour 3 is
            // closed.
            return hour >= info.openHour || hour < info.closeHour;
        }

        public static bool IsOpenNow(JobKind kind) => IsOpenAt(Get(kind), Hour(DayNightCycle.CurrentT));

        /// <summary>
        /// Night runs from 22:00 until 6:00, wrapping past midnight.
        /// </summary>
        public static bool IsNight(float hour) => hour >= 22f || hour < 6f;

        public static string HourText(int h)
        {
            // Negative and large hours are first brought into 0-23, so -1 becomes 23 and prints 11
            // PM, 0 prints 12 AM and 12 prints 12 PM.
            h = ((h % 24) + 24) % 24;
            int h12 = h % 12 == 0 ? 12 : h % 12;
            return $"{h12} {(h < 12 ? "AM" : "PM")}";
        }

        public static string HoursText(JobInfo info) => info.openHour == info.closeHour ? "open 24h" : $"{HourText(info.openHour)} - {HourText(info.closeHour)}";

        /// <summary>Pay parts for a finished shift: base x rank multiplier; grade bonus (base x (mult-1)); shift
        /// tip already rounded; packing night bonus on base+grade.</summary>
        public static void Pay(JobKind kind, int rank, JobGrade grade, int tips, bool night,
            out int basePart, out int gradePart, out int tipPart, out int nightPart)
        {
            var info = Get(kind);
            // Rank is clamped to the three RankPay entries, while grade indexes GradePay directly.
            // For example, the garage at rank 1 gives b = 60 x 1.3 = 78; a Great grade adds
            // round(78 x 0.3) = 23, and a Sloppy grade subtracts round(78 x 0.4) = 31.
            float b = info.basePay * RankPay[Mathf.Clamp(rank, 0, 2)];
            basePart = Mathf.RoundToInt(b);
            gradePart = Mathf.RoundToInt(b * (GradePay[(int)grade] - 1f));
            // For the garage the ceiling is round(60 x 0.4) = 24, and negative tips become 0.
            tipPart = Mathf.Clamp(tips, 0, Mathf.RoundToInt(info.basePay * 0.4f)); // tip ceiling - no money printing
            // Only packing earns the night bonus; for example, Perfect packing at rank 0 gives 55
            // + 33 = 88, so the bonus is round(17.6) = 18.
            nightPart = night && kind == JobKind.Packing ? Mathf.RoundToInt((basePart + gradePart) * 0.2f) : 0;
        }

        public static int PayTotal(JobKind kind, int rank, JobGrade grade, int tips, bool night)
        {
            Pay(kind, rank, grade, tips, night, out int b, out int g, out int t, out int n);
            // The grade part can be negative, and this floor guarantees a total of at least 1.
            return Mathf.Max(1, b + g + t + n);
        }
    }
}
