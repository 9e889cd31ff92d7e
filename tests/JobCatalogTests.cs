/*
 * Pins JobCatalog's static arithmetic with no scene: rank steps by shift count, score-to-grade
 * cut-offs, pay split into base, grade, tips and night parts, and the clock maths for open hours
 * and day fractions.
 */
using WeedGame.Economy;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>Job ranks, grades, pay and open hours (Economy/JobCatalog.cs).</summary>
    public class JobCatalogTests
    {
        [Fact]
        public void Rank_rises_at_5_and_15_shifts()
        {
            // Negative shift counts still give rank 0; the steps sit at 5 and 15, and no rank
            // comes above 2.
            Assert.Equal(0, JobCatalog.RankFor(-3));
            Assert.Equal(0, JobCatalog.RankFor(4));
            Assert.Equal(1, JobCatalog.RankFor(5));
            Assert.Equal(1, JobCatalog.RankFor(14));
            Assert.Equal(2, JobCatalog.RankFor(15));
            Assert.Equal(2, JobCatalog.RankFor(99));
            // Seven shifts are 8 short of the rank-2 step at 15; at 20 there is no next rank, so
            // the count is 0.
            Assert.Equal(8, JobCatalog.ShiftsToNext(7));
            Assert.Equal(0, JobCatalog.ShiftsToNext(20));
        }

        [Fact]
        public void Grade_follows_the_score_thresholds()
        {
            // 0.86 is the lowest Perfect score and 0.859 already falls to Great.
            Assert.Equal(JobGrade.Perfect, JobCatalog.GradeFor(0.86f));
            Assert.Equal(JobGrade.Great, JobCatalog.GradeFor(0.859f));
            Assert.Equal(JobGrade.Great, JobCatalog.GradeFor(0.68f));
            Assert.Equal(JobGrade.Decent, JobCatalog.GradeFor(0.45f));
            Assert.Equal(JobGrade.Sloppy, JobCatalog.GradeFor(0.44f));
        }

        [Fact]
        public void Pay_is_base_times_rank_plus_grade_capped_tips_and_packing_night_bonus()
        {
            JobCatalog.Pay(JobKind.Garage, 1, JobGrade.Great, 50, false, out int b, out int g, out int t, out int n);
            Assert.Equal((78, 23, 24, 0), (b, g, t, n));   // 60 x 1.3; +30%; tips capped at 40% of 60
            // The parts above add up: 78 + 23 + 24 + 0 = 125.
            Assert.Equal(125, JobCatalog.PayTotal(JobKind.Garage, 1, JobGrade.Great, 50, false));
            // Negative tips add nothing: the total is the rank-0 base 55 less 22, which is 40% of
            // 55.
            Assert.Equal(55 - 22, JobCatalog.PayTotal(JobKind.Grill, 0, JobGrade.Sloppy, -5, true));   // sloppy docks 40%, no night bonus
            // At night Packing adds a third part, 28, on top of its rank-2 base 88 and Perfect
            // bonus 53; the next line drops it by day.
            Assert.Equal(88 + 53 + 28, JobCatalog.PayTotal(JobKind.Packing, 2, JobGrade.Perfect, 0, true));
            Assert.Equal(88 + 53, JobCatalog.PayTotal(JobKind.Packing, 2, JobGrade.Perfect, 0, false));
        }

        [Fact]
        public void Open_hours_wrap_past_midnight()
        {
            var grill = JobCatalog.Get(JobKind.Grill);   // 11 AM - 2 AM
            Assert.True(JobCatalog.IsOpenAt(grill, 23f));
            Assert.True(JobCatalog.IsOpenAt(grill, 1f));
            Assert.False(JobCatalog.IsOpenAt(grill, 2f));
            Assert.False(JobCatalog.IsOpenAt(grill, 10f));
            Assert.False(JobCatalog.IsOpenAt(JobCatalog.Get(JobKind.Dishes), 15f));
            Assert.True(JobCatalog.IsOpenAt(JobCatalog.Get(JobKind.Packing), 3f));
            // Day fraction 0 is 6 AM; 0.75 of a day is 18 hours past 6, which wraps from 24 to 0.
            Assert.Equal(6f, JobCatalog.Hour(0f));
            Assert.Equal(0f, JobCatalog.Hour(0.75f));
            Assert.True(JobCatalog.IsNight(23f) && JobCatalog.IsNight(5f) && !JobCatalog.IsNight(6f));
            Assert.Equal("11 AM - 2 AM", JobCatalog.HoursText(grill));
        }
    }
}
