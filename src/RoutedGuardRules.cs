/*
 * Lists the routed methods RoutedGuard checks, and tells whether a package still holds a full
 * routed header.
 */
namespace CyriBex.Creatures
{
    // Routed methods whose sender is checked against the connection it arrived on.
    public static class RoutedGuardRules
    {
        /// <summary>
        /// RoutedGuard.Init hashes these names once; a name added here is guarded from then on.
        /// RPC_SpawnBoss is included, and RoutedGuard still lets it through while the session is
        /// not allowed.
        /// </summary>
        public static readonly string[] Methods=
        {
            "MW_CreaturesAltarStarted","MW_CreaturesAltarPress","MW_CreaturesBossEcho","MW_CreaturesBossGravity","MW_CreaturesBossSpawn",
            "MW_CreaturesBossSpawnStamp","MW_CreaturesBossStorm","MW_CreaturesBossAspectsV2","MW_CreaturesBossTetherAdmit","MW_CreaturesBossTetherTick","MW_CreaturesCompendiumDeath",
            "MW_CreaturesCompendiumAward","MW_CreaturesBossBoardHit","MW_CreaturesBossBoardDeath","MW_CreaturesBossBoard","MW_CreaturesBossDeath",
            "MW_CreaturesFrost","MW_CreaturesSlow","MW_CreaturesDeathRattle","MW_CreaturesDeathRattleRequest","MW_CreaturesStrikeCount","MW_CreaturesStrikeCountRequest","MW_CreaturesSlowRequest","MW_CreaturesFrostRequest",
            "MW_CreaturesEliteRoll","MW_CreaturesGift","MW_CreaturesGiftRequest","MW_CreaturesGiftReady","MW_CreaturesSunder","MW_CreaturesSunderRequest","MW_CreaturesHarvestRequest","MW_CreaturesMudRequest",
            "MW_CreaturesMudRequestV2","MW_CreaturesMudSnapshot","RPC_SpawnBoss"
        };

        // Bytes of a routed packet up to and including its method hash.
        public const int HeaderSize=40;
        /// <summary>
        /// The 40 bytes are four longs (32), a uint (4) and an int (4). With size 100 and pos 70
        /// only 30 bytes remain, so the package is not peekable; a negative pos is refused.
        /// </summary>
        public static bool Peekable(int size,int pos){return pos>=0 && size-pos>=HeaderSize;}
    }
}
