/*
 * The plug-in's small enums and the one rule that gates wheel commands while cargo is held.
 * CompanionKind follows CompanionCatalog.Names, and WheelCommand follows the wheel's label array
 * in Plugin.OnGUI, so an index from either casts straight to the enum.
 */
namespace VelriRix
{
    internal enum CompanionKind { MiniSemibot, PrivelixBot, GuardianDrone, RoboticPet, GhostCompanion, SpiderBot }

    internal enum Ability { None, Attack, Defend, AutoLoot, Collect, Deliver, Heal, Patrol, Hide, Ride, Dance, Chomp }

    internal enum CargoPhase { Idle, Lift, PullElevated, AlignElevated, Carry, ClearDrop, Lower }

    internal enum WheelCommand
    {
        Follow, Stay, Recall, SummonDismiss, Cape, Scout, Flashlight, AutoRecall, SelectAll, NextModel, PreviousModel,
        AttackPlayers, PreviousProfile, Glow, Antenna, Hud, Faster, Slower, Closer, Farther, Bigger, Smaller, Formation,
        ResetMovement, SelectMini, SelectPrivelix, SelectGuardian, SelectPet, SelectGhost, SelectSpider, SummonAll,
        DismissAll, Attack, Defend, Collect, Deliver, Heal, Patrol, Hide, Ride, Dance, Chomp, Jump, AutoLoot
    }

    internal static class CargoCommandRules
    {
        /// <summary>
        /// With no cargo held every command runs. While cargo is held, looks, movement settings
        /// and the HUD may still change, Jump runs to report its own refusal, and Auto Loot runs
        /// only while it is active, since then it stops the party; anything that would change the
        /// bodies or their orders is refused so the load is set down first.
        /// </summary>
        internal static bool MayRun(WheelCommand command, bool anyCargo, bool autoActive)
        {
            if (!anyCargo) return true;
            switch (command)
            {
                case WheelCommand.Cape: case WheelCommand.Scout: case WheelCommand.Flashlight: case WheelCommand.AutoRecall:
                case WheelCommand.Glow: case WheelCommand.Antenna: case WheelCommand.Hud: case WheelCommand.Faster:
                case WheelCommand.Slower: case WheelCommand.Closer: case WheelCommand.Farther: case WheelCommand.Bigger:
                case WheelCommand.Smaller: case WheelCommand.Formation: case WheelCommand.ResetMovement: case WheelCommand.Jump:
                    return true;
                case WheelCommand.AutoLoot: return autoActive;
                default: return false;
            }
        }
    }
}
