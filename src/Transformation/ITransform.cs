/*
 * Transforms bytes or files, returning success and reporting a status and status text through out
 * parameters.
 */
namespace Pegasus.Scheduler.Transformation
{
    public interface ITransform
    {
        bool Transform(byte[] source, out byte[] target, out string status, out string statusText);
        bool Transform(string sourceFile, string targetFile, out string status, out string statusText);
    }
}
