using System.Collections.Generic;
using UnityEngine;
using Xunit;
namespace WeedGame.Tests
{
    public class ZzWorldLScratch
    {
        [Fact]
        public void Logs()
        {
            var logs = new List<string>();
            Application.LogCallback cb = (c, s, t) => { if (t != LogType.Log) logs.Add(t + ": " + c + "\n" + s); };
            Application.logMessageReceived += cb;
            using (var run = GameRun.Start().Host())
            {
                run.Seconds(5);
                WeedGame.World.SleepClock.Instance.ServerSetTimeOfDay(0.75f);
                run.Seconds(3);
            }
            Application.logMessageReceived -= cb;
            System.IO.File.WriteAllLines("/tmp/worldL-logs.txt", logs);
        }
    }
}
