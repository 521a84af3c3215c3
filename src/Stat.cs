/// <summary>
/// The stats that a Stats asset can hold.
/// </summary>
public enum Stat
{
    Health,
    MoveSpeed
}
