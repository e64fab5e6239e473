namespace FulingHeckler
{
    /// <summary>
    /// Members number from 0 in this order; inserting one shifts the values after it.
    /// </summary>
    public enum DeathCategory { Environment, Falling, Trees, Creatures, FriendlyFire, Other }

    public enum DeliveryMode { SpecialOnly, Always, TextOnly }

    internal enum SceneKind { Heckle, Lurker, RedLight, Tombstone, Copycat, Campfire, CoinThief, Gifter }

    /// Where the mod puts its text on a player's screen.
    public enum TextPosition { Center, TopLeft, Chat, Off }

    public enum When { First, Repeat, Milestone, Any }
}
