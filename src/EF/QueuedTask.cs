/*
 * Entity placing a task in a named band with an ordering number. When a task's mode is Q,
 * Task.AsXML uses the Band of the first such row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class QueuedTask
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int QueuedTaskId { get; set; }

        [MaxLength(30)]
        public string Band { get; set; }

        [Required]
        public int Sequence { get; set; }
        public bool Enabled { get; set; }

        [Required]
        public virtual Task Task { get; set; }
    }
}
