// Stand-in for the game's DestructibleType enum (the host game is not here).
[System.Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7
}
