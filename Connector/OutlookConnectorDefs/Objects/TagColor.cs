namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// Named tag with an id and a color string, where NoColorSet records which constructor built
    /// it.
    /// </summary>
    public class TagColor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// Get-only, so it can be assigned only in the constructors and is fixed afterwards.
        /// </summary>
        public bool NoColorSet { get; }

        /// <summary>
        /// Chains to the three-argument constructor, so NoColorSet is false even though Color is
        /// empty.
        /// </summary>
        public TagColor()
            : this(string.Empty, string.Empty, string.Empty)
        {
        }

        /// <summary>
        /// The only constructor that sets NoColorSet to true, leaving Id and Color empty.
        /// </summary>
        public TagColor(string name)
        {
            Id = string.Empty;
            Name = name;
            Color = string.Empty;
            NoColorSet = true;
        }

        public TagColor(string id, string name, string color)
        {
            Id = id;
            Name = name;
            Color = color;
            NoColorSet = false;
        }
    }
}
