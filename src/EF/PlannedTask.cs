/*
 * Entity linking a task to a timed schedule. Task.AsXML copies the Schedule text verbatim into its
 * Schedule element.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class PlannedTask
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int PlannedTaskId { get; set; }

        [MaxLength(30)]
        public string Band { get; set; }

        public string Schedule { get; set; }

        public bool Enabled { get; set; }

        [Required]
        public virtual Task Task { get; set; }
    }
}
