/// <summary>
/// Byte-sized codes 0 to 3, in declaration order, one per leaderboard period.
/// </summary>
public enum LeaderboardType : byte
{
    Daily,
    Weakly,
    Seasonly,
    AllTime
}
