namespace AgentHost
{
    /// <summary>
    /// Declare the synchronization context here as is required by the Chromeleon Access Agent Host.
    /// </summary>
    public static class Synchronization
    {
        /// <summary>
        /// Synchronization context should be unique string (32 hex digits with dashes) like a GUID, e.g. 12345678-90AB-CDEF-11AB-111111111111
        /// </summary>
        public static readonly string Id = "C0C06E08-F6F1-48CA-9F25-8DFC202C27A0";
    }
}
