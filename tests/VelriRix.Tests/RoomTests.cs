using System.IO;
using Xunit;

namespace VelriRix.Tests
{
    /// <summary>Jobs that need a room: the host's room is a folder holding each player's properties.</summary>
    public class RoomTests
    {
        private static string Hosted()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Play.Summoned(); Play.Run("room host " + folder, "run 5");
            return folder;
        }

        /// <summary>Writes actor 2's properties as a modded peer would publish them and runs a little.</summary>
        private static string Peer(string folder, string state, string cape = "off", string squad = "off")
        {
            File.WriteAllText(Path.Combine(folder, "2.txt"), "privelix.companions.v1\t" + state + "\nprivelix.companions.cape.v1\t" + cape + "\nprivelix.companions.squad.v1\t" + squad + "\n");
            return Play.Run("run 30");
        }

        [Fact]
        public void AttackPlayersHurtsAnotherPlayerOnlyWhenHosting()
        {
            Play.Summoned();
            Assert.Contains("Attack Players: HOST ONLY", Play.Wheel(WheelCommand.AttackPlayers, 300) + Play.Wheel(null));
            Assert.Contains("player Player 2 (3.00, 0.00, 1.00) health 100/100", Play.Run("click X", "run 2"));
            Hosted();
            Assert.Contains("player Player 2 (3.00, 0.00, 1.00) health 75/100", Play.Wheel(WheelCommand.AttackPlayers, 300));
        }

        [Fact]
        public void FeatherDronePairsWithTheCompanionAndFollowsItWhenHosting()
        {
            Hosted();
            Play.Wheel(null);
            Play.Run("click Enable stock drone stand-ins (host only)", "run 2");
            string text = Play.Run("click Pair nearest idle Feather Drone (2.5 m)", "run 2");
            Assert.Contains("Paired MiniSemibot to native Feather Drone", text);
            // The owner walks off; the companion follows and tows the drone along beside it.
            text = Play.Run("click X", "run 2", "move -4 0 0", "run 200");
            Assert.True(Play.Apart(Play.At(text, "drone"), Play.At(text, "companion")) < 2f, text);
        }

        [Fact]
        public void PeersSeeEachOthersCompanionOnlyWhenItsStateIsWholeCurrentAndInTheSameScene()
        {
            string folder = Hosted();
            Assert.Equal(1, Play.Companions(Peer(folder, "peer|1|Menu|3|0.08|4|0|0.1|0.9|0.2|1|0|1|0|Pal|0")));
            Assert.Equal(1, Play.Companions(Peer(folder, "peer|1|Level|3|0.08|4|0|0.1|0.9|0.2|1|0|1|0|Pal")));
            Assert.Equal(1, Play.Companions(Peer(folder, "peer|1|Level|3|0.08|4|0|0.1|0.9|0.2|1|0|1|0|Pal|0|6")));
            // Meanwhile the plug-in has published its own state for the peer to read.
            Assert.StartsWith("privelix.companions.v1\t", File.ReadAllText(Path.Combine(folder, "1.txt")));
            // Colour and size are clamped; a matching cape shows and a squad adds five bodies.
            string squad = "peer|2|1,3,0,5,0,1,0,0|2,4,0,5,0,1,0,0|3,5,0,5,0,1,0,0|4,6,0,5,0,1,0,0|5,7,0,5,0,1,0,0";
            string text = Peer(folder, "peer|2|Level|3|0.08|4|0|1.5|0.9|0.2|2|0|1|0|Pal|0", "peer|2|0|0|1", squad);
            Assert.Contains("Room sync • 1 peers", text);
            Assert.Contains("companion VelriRix_MiniSemibot (3.00, 0.08, 4.00) size 1.40 companion cape paint 1.00/0.90/0.20", text);
            Assert.Equal(7, Play.Companions(text));
            // A cape or squad from another publish, or a squad naming one kind twice, shows nothing extra.
            text = Peer(folder, "peer|3|Level|3|0.08|4|0|1|0.9|0.2|1|0|1|0|Pal|0", "peer|2|0|0|1", squad.Replace("peer|2|", "peer|3|").Replace("2,4", "1,4"));
            Assert.DoesNotContain("companion cape", text);
            Assert.Equal(2, Play.Companions(text));
            Assert.Contains("companion VelriRix_SpiderBot (3.00, 0.08, 4.00)", Peer(folder, "peer|4|Level|3|0.08|4|0|1|0.9|0.2|1|0|1|0|Pal|0|5"));
            // A state that stops changing for five seconds is hidden until it changes.
            Assert.Equal(1, Play.Companions(Play.Run("run 300")));
            Assert.Equal(2, Play.Companions(Peer(folder, "peer|5|Level|3|0.08|4|0|1|0.9|0.2|1|0|1|0|Pal|0")));
            Assert.Equal(1, Play.Companions(Peer(folder, "off")));
        }
    }
}
