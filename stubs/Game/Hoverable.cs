// Stand-in for the game's Hoverable interface (the host game is not here).
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
