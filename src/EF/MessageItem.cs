/*
 * Entity for a single message within a batch. It holds a reference, recipients, subject, hold
 * settings, a status with text, and its attached contents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class MessageItem
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int MessageItemId { get; set; }

        [MaxLength(64)]
        public string Reference { get; set; }

        /// <summary>
        /// Recipient lists are kept as unbounded strings; this class does not split them.
        /// </summary>
        public string RecipientsTo { get; set; }
        public string RecipientsCC { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// HoldUntil is non-nullable, unlike LastUpdate, so every row carries a hold value.
        /// </summary>
        [DataType(DataType.Date)]
        public DateTime HoldUntil { get; set; }

        public string HoldOther { get; set; }

        [DataType(DataType.Date)]
        public DateTime? LastUpdate { get; set; }

        [MaxLength(1)]
        public string Status { get; set; }

        public string StatusText { get; set; }

        public virtual ICollection<MessageContent> MessageContents { get; set; }

        /// <summary>
        /// Required makes every item belong to a batch.
        /// </summary>
        [Required]
        public MessageBatch MessageBatch { get; set; }
    }
}
