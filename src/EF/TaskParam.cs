/*
 * Entity for one named parameter value belonging to a task, with the XML fragment that Task.AsXML
 * joins into its parameter list.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class TaskParam
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int TaskParamId { get; set; }

        [MaxLength(50)]
        public string Name { get; set; }

        public string Value { get; set; }

        [Required]
        public Task Task { get; set; }

        [NotMapped]
        public string AsXML
        {
            get
            {
                // Only Value passes through ToXML. Name is inserted as stored, so it must be
                // attribute-safe text.
                return string.Format("<Param name=\"{0}\">{1}</Param>", Name, Utilities.ToXML(Value));
            }
        }
    }
}
