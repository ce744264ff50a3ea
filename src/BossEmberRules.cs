/*
 * Controls short-lived elemental hazards placed while moving. The element comes from the biome,
 * and the hazards cycle through 8 ring slots.
 */
namespace CyriBex.Creatures
{
    public static class BossEmberRules
    {
        public enum Element { Fire, Frost, Poison }
        public const int HazardLimit = 8;
        public const double Interval = 1;
        public const double Duration = 4;
        public const float MinimumMovement = .5f;
        public const float Radius = 2;
        public const float Height = 1.5f;
        public const float Damage = 10;

        /// <summary>
        /// Mountain or deep north takes precedence over swamp.
        /// </summary>
        public static Element Biome(bool mountain, bool deepNorth, bool swamp) =>
            mountain || deepNorth ? Element.Frost : swamp ? Element.Poison : Element.Fire;
        public static bool Moving(float distanceSquared) => distanceSquared >= MinimumMovement * MinimumMovement;
        /// <summary>
        /// An until more than 4 seconds ahead also counts as inactive.
        /// </summary>
        public static bool Active(double now, double until) => now < until && until <= now + Duration;
        public static bool Hit(float horizontalSquared, float height) =>
            horizontalSquared >= 0 && horizontalSquared <= Radius * Radius && height >= 0 && height <= Height;
        public static int Slot(int value) => value < 0 || value >= HazardLimit ? 0 : value;
        /// <summary>
        /// Out-of-range values map to slot 0 before wrapping, so 7 gives 0 and -3 gives 1.
        /// </summary>
        public static int NextSlot(int value) => (Slot(value) + 1) % HazardLimit;
    }
}
