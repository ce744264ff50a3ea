// Stand-in for the game's GUIFramework namespace: BossAspects.SpawnAndStarPatches.cs names it but calls nothing in it, so only the namespace is declared here.
namespace GUIFramework
{
    internal static class Namespace { }
}
