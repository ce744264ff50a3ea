// Stand-in for the game's IDestructible interface (the host game is not here).
public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}
