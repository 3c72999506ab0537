/*
 * Entity for one piece of content attached to a message item. It holds the raw bytes, current and
 * wanted format codes, an optional name, password and save-as name, and a one-character status
 * with text.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class MessageContent
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int MessageContentId { get; set; }

        [MaxLength(1)]
        public string Usage { get; set; }

        [MaxLength(8)]
        public string CurrentFormat { get; set; }

        [MaxLength(8)]
        public string DesiredFormat { get; set; }

        /// <summary>
        /// The DataType attribute carries the SQL type name varbinary(max), so the byte array is
        /// not bound to a fixed length.
        /// </summary>
        [DataType("varbinary(max)")]
        public byte[] Content { get; set; }

        [MaxLength(64)]
        public string Name { get; set; }

        [MaxLength(64)]
        public string Password { get; set; }

        [MaxLength(255)]
        public string SaveAs { get; set; }

        [MaxLength(1)]
        public string Status { get; set; }

        public string StatusText { get; set; }

        /// <summary>
        /// Required makes the link to MessageItem mandatory, so content cannot be saved without an
        /// owning item.
        /// </summary>
        [Required]
        public MessageItem MessageItem { get; set; }
    }
}
