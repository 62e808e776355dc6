namespace Setup.Core
{
    /// <summary>
    /// Interface for localizable items
    /// </summary>
    public interface ILocalizable
    {
        /// <summary>
        /// Localize itself
        /// </summary>
        void Localize();
    }
}
