/*
 * Pairs an attachment's bytes with the file name it should carry in the email.
 */
namespace Pegasus.Scheduler.Messaging
{
  public struct SMTPAttach
  {
    public byte[] BinaryContent;
    public string DesiredFilename;

    public SMTPAttach(string filename, byte[] content)
    {
      DesiredFilename = filename;
      BinaryContent = content;
    }
  }
}
