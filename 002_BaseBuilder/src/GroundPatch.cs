namespace BaseBuilder
{
    /// A piece of ground a player has changed.
    public sealed class GroundPatch
    {
        public string Id { get; set; } = "";
        public float X { get; set; }
        public float Z { get; set; }
        public float Height { get; set; }

        /// <summary>
        /// Defaults to 2 when unset.
        /// </summary>
        public float Radius { get; set; } = 2f;

        /// The player it belongs to.
        public string OwnerCode { get; set; } = "";

        /// The property it belongs to.
        public string PropertyCode { get; set; } = "";
        public bool Restore { get; set; }

        /// <summary>
        /// MemberwiseClone gives a shallow copy; every field is a string or value type, so editing
        /// the copy never changes the original.
        /// </summary>
        public GroundPatch Copy() => (GroundPatch)MemberwiseClone();
    }
}
