// Stand-in for the maker's CyriBex.Shared module: BossAspects.AspectPatches.cs names the namespace but calls nothing in it, so only the namespace is declared here.
namespace CyriBex.Shared
{
    internal static class Namespace { }
}
