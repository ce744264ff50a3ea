// Stand-in for the maker's dungeon reset module (DungeonResetBuild): the events it raises while it rebuilds a dungeon, and the key it marks backfilled objects with. Nothing resets dungeons here, so the events are raised by no one.
using System;

namespace CyriBex.Core
{
    public static class DungeonResetBuild
    {
        public const string BackfillSource = "cyribex.dungeonreset.backfill_source";
        public static event Action<DungeonGenerator, int> Building;
        public static event Action<DungeonGenerator> Staging;
    }
}
