/*
 * Entity for one configuration value addressed by a required Group and Item pair. Value itself may
 * be null.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class Setting
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int Id { get; set; }

        [Required]
        public string Group { get; set; }
        [Required]
        public string Item { get; set; }

        public string Value { get; set; }
    }
}
