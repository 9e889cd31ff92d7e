/*
 * Checks the casino boat's two-day cycle by shifting the sleep clock's offset so the day count
 * lands on chosen values, then reading the schedule's state, phase progress, open flag and
 * countdowns. Dispose puts the offset back to 0 so later tests see an unshifted clock.
 */
using System;
using Mirror;
using UnityEngine;
using WeedGame.Casino;
using WeedGame.World;
using Xunit;

namespace WeedGame.Tests
{
    /// <summary>The casino boat's schedule over the days (Casino/CasinoSchedule.cs), with no director and the default 840 s day.</summary>
    public class CasinoScheduleTests : IDisposable
    {
        public CasinoScheduleTests() => EngineHost.Boot(typeof(Cards).Assembly, () => { });
        public void Dispose() => SleepClock.Offset = 0;

        // Moves the clock so DayNightCycle.TotalDays reads `days`.
        static void At(double days) => SleepClock.Offset = (days - 0.1) * 840.0 - NetworkTime.time;

        static BoatState State(double days, out float progress) { At(days); return CasinoSchedule.Evaluate(out progress); }

        [Fact]
        public void Boat_arrives_docks_departs_and_stays_away_a_day()
        {
            // Arriving spans the first 50 s of a visit day: at 0.02 day, 16.8 s in, progress is
            // 16.8 / 50 ≈ 0.34.
            Assert.Equal(BoatState.Arriving, State(0.02, out float p)); Assert.InRange(p, 0.3f, 0.37f);
            Assert.Equal(BoatState.Docked, State(0.5, out _)); Assert.True(CasinoSchedule.IsOpen);
            // Departing fills the last 50 s, from 1 − 50/840 ≈ 0.9405 day: at 0.97 day it is 24.8
            // s in, so progress is about 0.5, and the tables are already shut.
            Assert.Equal(BoatState.Departing, State(0.97, out p)); Assert.InRange(p, 0.45f, 0.55f);
            Assert.False(CasinoSchedule.IsOpen);
            // The cycle spans two days, so day 1.5 is Away and day 2.02 is Arriving again.
            Assert.Equal(BoatState.Away, State(1.5, out _));
            Assert.Equal(BoatState.Arriving, State(2.02, out _));
            Assert.Equal(BoatState.Away, State(-0.5, out _));      // negative days wrap into the cycle
            Assert.Equal(BoatState.Arriving, State(-1.98, out _));
        }

        [Fact]
        public void Countdowns_run_to_departure_and_next_arrival()
        {
            At(0.5);
            Assert.InRange(CasinoSchedule.SecondsUntilDeparture(), 369.5f, 370.5f);   // (1 - 50/840 - 0.5) x 840
            Assert.Equal(0f, CasinoSchedule.SecondsUntilArrival());
            // The countdown is about 370 s, which reads 6 min 10 s, and the ±0.5 s slack can make
            // it 11, so only the prefix is compared.
            Assert.StartsWith("Docked at the harbour pier - leaves in 6 min 1", CasinoSchedule.StatusLine());
            At(1.5);
            // At 1.5 days the next arrival is the start of day 2: 0.5 × 840 = 420 s.
            Assert.InRange(CasinoSchedule.SecondsUntilArrival(), 419.5f, 420.5f);
            Assert.Equal(0f, CasinoSchedule.SecondsUntilDeparture());
            // Seconds are padded to two digits, and a fraction under one second still shows as 1
            // s.
            Assert.Equal("2 min 05 s", CasinoSchedule.Countdown(125f));
            Assert.Equal("1 s", CasinoSchedule.Countdown(0.2f));
        }
    }
}
