namespace Setup.Core
{
    /// <summary>
    /// The installer's registry values.
    /// </summary>
    public static class RegistryOperations
    {
        /// <summary>
        /// Where the program is registered: for the current user or for all users of the machine.
        /// </summary>
        public enum Location
        {
            CurrentUser,
            LocalMachine
        }
    }
}
