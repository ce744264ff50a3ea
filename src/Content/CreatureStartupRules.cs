/*
 * Turns a refusal flag into a startup outcome: proceed when not refused, otherwise quit if
 * dedicated or return to the menu.
 */
namespace CyriBex.Creatures.Content
{
    public static class CreatureStartupRules
    {
        public static bool MaySaveOrCreate(bool refused) { return !refused; }
        public static bool QuitDedicated(bool refused, bool dedicated) { return refused && dedicated; }
        public static bool ReturnToMenu(bool refused, bool dedicated) { return refused && !dedicated; }
    }
}
