// Stand-in for the game's LiquidType enum (the host game is not here).
public enum LiquidType { Water, Tar, All = 10 }
