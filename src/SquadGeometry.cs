/*
 * Rows of three: slot 4 gets sideways 0 and back distance plus one spacing.
 */
namespace VelriRix {
internal static class SquadGeometry { internal static void Offset(int slot,float spacing,float distance,out float sideways,out float back){sideways=(slot%3-1)*spacing;back=distance+(slot/3)*spacing;} }
}
