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
        public void PeersSeeEachOthersCompanion()
        {
            string folder = Hosted();
            Play.Run("run 100");
            Assert.StartsWith("privelix.companions.v1\t", File.ReadAllText(Path.Combine(folder, "1.txt")));
            File.WriteAllText(Path.Combine(folder, "2.txt"), "privelix.companions.v1\tpeer|1|Level|3|0.08|4|0|0.1|0.9|0.2|1|0|1|0|Pal|0\n");
            string text = Play.Run("run 30");
            Assert.Contains("Room sync • 1 peers", text);
            Assert.Contains("companion VelriRix_MiniSemibot (3.00, 0.08, 4.00) size 1.00 paint 0.10/0.90/0.20", text);
        }

        [Fact]
        public void FeatherDronePairsWithTheCompanionWhenHosting()
        {
            Hosted();
            Play.Wheel(null);
            Play.Run("click Enable stock drone stand-ins (host only)", "run 2");
            string text = Play.Run("click Pair nearest idle Feather Drone (2.5 m)", "run 2");
            Assert.Contains("Paired MiniSemibot to native Feather Drone", text);
        }
    }
}
