/*
 * Lists six companion types by index with display names and colours, and maps numeric ids to
 * CompanionKind, falling back to MiniSemibot.
 */
using UnityEngine;

namespace VelriRix
{
  internal static class CompanionCatalog
  {
    internal static readonly string[] Names = {
      "Mini Semibot", "PrivelixBot", "Guardian Drone", "Robotic Pet",
      "Ghost Companion", "Spider Bot",
    };

    internal static readonly Color[] Colors = {
      new Color(0.95f, 0.18f, 0.95f), new Color(1.00f, 0.79f, 0.05f),
      new Color(0.14f, 0.72f, 1.00f), new Color(0.17f, 0.92f, 0.57f),
      new Color(0.73f, 0.67f, 1.00f), new Color(0.87f, 0.18f, 0.29f),
    };

    internal static CompanionKind Kind(int id)
    {
      // Any id outside the Names range, negative or too large, becomes MiniSemibot.
      return id < 0 || id >= Names.Length ? CompanionKind.MiniSemibot : (CompanionKind)id;
    }

    internal static bool TryWireKind(string id, out CompanionKind kind)
    {
      kind = CompanionKind.MiniSemibot;
      // Accepts only 1 up to Names.Length - 1, so "0" and "6" return false while "3" gives kind 3.
      if (!int.TryParse(id, out int value) || value < 1 || value >= Names.Length)
        return false;
      kind = (CompanionKind)value;
      return true;
    }
  }
}
