/*
 * Single-letter codes that mark content as a message body or an attachment.
 */
namespace Pegasus.Scheduler.EF
{
    public static class ContentUsage
    {
        public const string Body = @"B";
        public const string Attachment = @"A";
    }
}
