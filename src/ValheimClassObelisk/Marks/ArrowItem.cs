namespace ValheimClassObelisk.Marks
{
    // The ZDO key that marks a world item as a fired arrow that stands or bounced.
    internal static class ArrowItem
    {
        /// <summary>
        /// A stable hash, so the same key is used on every machine.
        /// </summary>
        public static readonly int Key = "vwc_arrow".GetStableHashCode();
    }
}
