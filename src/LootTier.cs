namespace FulingHeckler
{
    /// How rare a thing he gives is.
    public enum LootTier { Junk, Meh, Nice, Treasure }
}
