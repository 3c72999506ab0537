/*
 * Lowercase string constants naming content formats, with Load declared apart from Html, Pdf and
 * File.
 */
namespace Pegasus.Scheduler.EF
{
    public static class ContentFormat
    {
        public const string Html = @"html";
        public const string Pdf = @"pdf";
        public const string File = @"file";

        public const string Load = @"load";
    }
}
