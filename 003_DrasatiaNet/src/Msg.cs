namespace Drasatia.Net
{
    /// <summary>
    /// Nachrichten zwischen Client und Server.
    ///
    /// Richtung: 1..6 Client→Server, 20.. Server→Client.
    /// </summary>
    public enum Msg : byte
    {
        // --- Client → Server ---
        Join = 1,
        /// <summary>
        /// Each value fits in one byte; keep client-to-server values in 1..6 and server-to-client
        /// from 20 upward so the ranges stay disjoint.
        /// </summary>
        Move = 2,
        Skill = 3,
        PickUp = 4,
        Sheet = 5,
        Chat = 6,

        // --- Server → Client ---
        Welcome = 20,
        Reject = 21,
        Player = 22,
        PlayerGone = 23,
        Snapshot = 24,
        Events = 25,
        Drop = 26,
        Reward = 27,
        KillCredit = 28,
        SkillFailed = 29,
        ChatLine = 30,
        LootMode = 31,
    }
}
