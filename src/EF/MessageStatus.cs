namespace Pegasus.Scheduler.EF
{
    /// <summary>
    /// Single-letter codes stored on messages. A message moves from T to R once transformed, then
    /// to P, F or X.
    /// </summary>
    public static class MessageStatus
    {
        public const string Transform = "T";        // Waiting to be transformed
        public const string Ready = "R";            // Ready to be sent
        public const string Passed = "P";           // Sent
        public const string Failed = "F";           // Failed to send
        public const string Cancelled = "X";        // Cancelled
    }
}
