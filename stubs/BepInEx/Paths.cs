// Stand-in for BepInEx's Paths: the config folder, under the working directory here.
namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
