/*
 * Checks the rolling minigame's scoring by driving a RollSession directly, with no scene. Steps
 * are finished either through DevCompleteStep at a fixed quality or, for the grind, by feeding
 * Tick a simulated circular stir round the grinder. The tests then read Score, GrindScore and
 * Grade. Every session is built with the same constructor arguments, so only the input differs.
 * The last test pins the score-to-grade cut points on JointCraft.GradeFor.
 */
using UnityEngine;
using WeedGame.Economy;
using WeedGame.Interaction.Tray;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>The rolling minigame's score and grade (Interaction/Tray/RollSession.cs).</summary>
    public class RollSessionTests
    {
        /// <summary>
        /// One tick is 0.02 s, so 50 ticks make a simulated second. Grind uses it both to advance
        /// the stirring angle and as Tick's delta, so the turns per second hold in simulated time.
        /// </summary>
        const float Dt = 0.02f;

        /// <summary>
        /// Completes every remaining step at the same quality, from wherever the session stands,
        /// including just after Grind.
        /// </summary>
        static void FinishRest(RollSession s, float quality)
        {
            while (s.Step != RollStep.Done) s.DevCompleteStep(quality);
        }

        // Stirs the grinder lid round at the given radius and turns per second until the grind step ends.
        static void Grind(RollSession s, float radius, float turnsPerSecond)
        {
            Vector2 c = s.layout.grinder;
            // At 1 turn a second the angle grows by 2π·0.02 ≈ 0.126 rad a tick, so one circle
            // takes 50 ticks.
            float a = 0f;
            // Capped at 2000 ticks, which is 40 simulated seconds; the assert below then reports a
            // grind that did not end.
            for (int i = 0; i < 2000 && s.Step == RollStep.Grind; i++)
            {
                a += turnsPerSecond * 2f * Mathf.PI * Dt;
                s.Tick(Dt, true, c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, true, i == 0, false);
            }
            // The grind must have handed over to Crutch before GrindScore is read.
            Assert.Equal(RollStep.Crutch, s.Step);
        }

        [Fact]
        public void Best_and_worst_play_grade_perfect_and_sloppy()
        {
            var good = new RollSession(RollStyle.Classic, 0.25f, 1f);
            FinishRest(good, 1f);
            Assert.Equal(RollGrade.Perfect, good.Grade);
            Assert.Equal(1f, good.Score, 3);

            var bad = new RollSession(RollStyle.Classic, 0.25f, 1f);
            FinishRest(bad, 0f);
            Assert.Equal(RollGrade.Sloppy, bad.Grade);
        }

        [Fact]
        public void Round_slow_grinding_beats_wide_circles_and_lifts_the_grade()
        {
            var neat = new RollSession(RollStyle.Classic, 0.25f, 1f);
            Grind(neat, RollLayout.GrindRing, 1f);
            var wide = new RollSession(RollStyle.Classic, 0.25f, 1f);
            Grind(wide, 0.065f, 1f);
            var fast = new RollSession(RollStyle.Classic, 0.25f, 1f);
            // At 6 turns a second each tick adds about 0.75 rad, so a circle takes only about 8
            // ticks.
            Grind(fast, RollLayout.GrindRing, 6f);

            Assert.True(neat.GrindScore > 0.95f, "neat " + neat.GrindScore);
            Assert.True(wide.GrindScore < 0.4f, "wide " + wide.GrindScore);
            Assert.True(fast.GrindScore < 0.6f, "fast " + fast.GrindScore);

            // Same play after the grind: only the grind tells the two grades apart.
            FinishRest(neat, 0.8f);
            // Both sessions finish the later steps at 0.8, so the Perfect versus Tight gap below
            // comes from GrindScore alone.
            FinishRest(wide, 0.8f);
            Assert.Equal(RollGrade.Perfect, neat.Grade);
            Assert.Equal(RollGrade.Tight, wide.Grade);
        }

        [Fact]
        public void Grade_follows_the_score_thresholds()
        {
            // 0.86 is the lowest Perfect score and 0.859 falls to Tight. 0.68 is still Tight, 0.45
            // is Decent and 0.449 is Sloppy.
            Assert.Equal(RollGrade.Perfect, JointCraft.GradeFor(0.86f));
            Assert.Equal(RollGrade.Tight, JointCraft.GradeFor(0.859f));
            Assert.Equal(RollGrade.Tight, JointCraft.GradeFor(0.68f));
            Assert.Equal(RollGrade.Decent, JointCraft.GradeFor(0.45f));
            Assert.Equal(RollGrade.Sloppy, JointCraft.GradeFor(0.449f));
        }
    }
}
