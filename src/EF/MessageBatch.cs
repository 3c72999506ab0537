/*
 * Entity for a message batch. It holds origin and sender details, one-character transport,
 * priority and status codes, three optional timestamps and per-state item counters, with child
 * items and batch-level contents reached through two collections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class MessageBatch
    {
        /// <summary>
        /// The database assigns the key on insert, and ScaffoldColumn(false) keeps it out of
        /// generated editing views.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int MessageBatchId { get; set; }

        [MaxLength(64)]
        public string Origin { get; set; }

        public string SenderAddress { get; set; }
        public string SenderDisplay { get; set; }

        /// <summary>
        /// Transport, Priority and Status are each limited to a single-character code.
        /// </summary>
        [MaxLength(1)]
        public string Transport { get; set; }

        [MaxLength(1)]
        public string Priority { get; set; }

        [MaxLength(1)]
        public string Status { get; set; }

        [DataType(DataType.Date)]
        public DateTime? LastSent { get; set; }

        [DataType(DataType.Date)]
        public DateTime? CreatedDate { get; set; }

        [DataType(DataType.Date)]
        public DateTime? ExpiryDate { get; set; }

        /// <summary>
        /// These are separate counters for items in each state. Nothing in this class keeps them in
        /// step with MessageItems.
        /// </summary>
        public int TransformCount { get; set; }
        public int ReadyCount { get; set; }
        public int PassedCount { get; set; }
        public int FailedCount { get; set; }
        public int CancelledCount { get; set; }

        /// <summary>
        /// Virtual navigation properties let Entity Framework load the items and contents lazily on
        /// first access.
        /// </summary>
        public virtual ICollection<MessageItem> MessageItems { get; set; }
        public virtual ICollection<MessageBatchContent> MessageBatchContents { get; set; }
    }
}
