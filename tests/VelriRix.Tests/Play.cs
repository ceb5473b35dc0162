// Test helper: loads the plug-in into the host on a fresh level and runs the host's commands.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace VelriRix.Tests
{
    internal static class Play
    {
        private static readonly StringWriter Log = new StringWriter();

        /// <summary>Offline, with an empty world, a new plug-in and config folder, on the host's level.</summary>
        internal static void Start()
        {
            Host.Quit();
            Console.SetOut(Log);
            Host.Load(typeof(Plugin).Assembly.Location, Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Host.Do("scene Level");
        }

        /// <summary>Runs the lines; answers the last run's text followed by the log they wrote.</summary>
        internal static string Run(params string[] lines)
        {
            Log.GetStringBuilder().Clear();
            string drawn = "";
            foreach (var line in lines) { string answer = Host.Do(line); if (line.StartsWith("run")) drawn = answer; }
            return drawn + "\n" + Log;
        }

        /// <summary>Holds the wheel key, points at the command (the centre for null) and lets go.</summary>
        internal static string Wheel(WheelCommand? command, int frames = 1)
        {
            float x = Screen.width / 2f, y = Screen.height / 2f;
            if (command != null)
            {
                int i = (int)command, ring = 0;
                while (i >= QuickWheel.Rings[ring]) i -= QuickWheel.Rings[ring++];
                double angle = (i + .5) * 2 * Math.PI / QuickWheel.Rings[ring]; float radius = QuickWheel.Center + QuickWheel.RingWidth * (ring + .5f);
                x += radius * (float)Math.Sin(angle); y += radius * (float)Math.Cos(angle);
            }
            return Run("press Mouse2", "run 1", FormattableString.Invariant($"mouse {x} {y}"), "run 1", "release Mouse2", "run " + frames);
        }

        internal static int Companions(string text) => Regex.Matches(text, "^companion ", RegexOptions.Multiline).Count;

        /// <summary>The position on the first report line that starts with the prefix.</summary>
        internal static Vector3 At(string text, string prefix)
        {
            var m = Regex.Match(text, "^" + prefix + @"[^(\n]*\(([-\d.]+), ([-\d.]+), ([-\d.]+)\)", RegexOptions.Multiline);
            Assert.True(m.Success, text);
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }

        internal static float Apart(Vector3 a, Vector3 b) => TaskNavigation.Flat(a - b).magnitude;

        /// <summary>A fresh level with one companion following.</summary>
        internal static string Summoned() { Start(); return Wheel(WheelCommand.SummonDismiss, 5); }
    }
}
