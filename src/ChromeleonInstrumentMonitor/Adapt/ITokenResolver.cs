namespace ChromeleonInstrumentConfigurationMonitor
{
    /// <summary>
    /// Interface that is supported by token resolvers.
    /// </summary>
    public interface ITokenResolver
    {
        /// <summary>
        /// Performs token resolution for the specified token, returning the replacement value.
        /// </summary>
        /// <param name="token">Our special Adapt tokens.</param>
        /// <returns>The value which replaces the token or if no replacement could be found the token unchanged.</returns>
        string ResolveToken( string token );
    }
}
