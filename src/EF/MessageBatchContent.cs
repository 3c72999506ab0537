/*
 * Entity for an attachment shared by every message in a batch: the raw bytes, a file name, and the
 * required owning batch.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
  public class MessageBatchContent
  {
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
    public int MessageBatchContentId { get; set; }

    [DataType("varbinary(max)")]
    public byte[] Content { get; set; }
    
    [MaxLength(64)]
    public string Name { get; set; }

    [Required]
    public MessageBatch MessageBatch { get; set; }

  }

}
