/*
 * Entity for a scheduled job, with its parameters, event history, and queue or plan entries. It
 * adds helpers that render the job as XML and look up parameter values by name.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pegasus.Scheduler.EF
{
    public class Task
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int TaskId { get; set; }

        [MaxLength(50)]
        public string Name { get; set; }

        public string Description { get; set; }

        [MaxLength(50)]
        public string Type { get; set; }

        [MaxLength(50)]
        public string Owner { get; set; }

        [MaxLength(1)]
        public string Mode { get; set; }

        public string NotificationIds { get; set; }

        public virtual ICollection<TaskParam> TaskParams { get; set; }
        public virtual ICollection<TaskEvent> TaskEvents { get; set; }
        public virtual ICollection<QueuedTask> QueuedTask { get; set; }
        public virtual ICollection<PlannedTask> PlannedTask { get; set; }

        [NotMapped]
        public string AsXML
        {
            get
            {
                string tempScheduleAsXml = string.Empty;
                // Mode Q needs at least one QueuedTask and mode P at least one PlannedTask,
                // because First throws on an empty collection. Any other mode leaves the Schedule
                // element out.
                switch (Mode)
                {
                    case "Q":
                        tempScheduleAsXml = "<Schedule mode=\"Queued " + QueuedTask.First().Band + "\"/>";
                        break;
                    case "P":
                        // Schedule is inserted unescaped, so it must already be valid attribute
                        // text.
                        tempScheduleAsXml = "<Schedule " + PlannedTask.First().Schedule + "/>";
                        break;
                    case "U":
                        tempScheduleAsXml = "<Schedule mode=\"Unplanned\"/>";
                        break;
                }
                // Each parameter renders its own Param element. For mode U the result looks like
                // <Task id="7" ...><Type>...</Type><Schedule mode="Unplanned"/>...</Task>.
                string paramsAsXML = Utilities.EncloseXML(string.Join(string.Empty, TaskParams.Select(x => x.AsXML)), "Params");
                return
                    string.Format("<Task id=\"{0}\" name=\"{1}\" description=\"{2}\" owner=\"{3}\"><Type>{4}</Type>{5}{6}</Task>", TaskId,
                        Utilities.ToXML(Name), Utilities.ToXML(Description), Utilities.ToXML(Owner), Utilities.ToXML(Type), tempScheduleAsXml, paramsAsXML);
            }
        }

        public string SafeGetParam(string paramName)
        {
            return SafeGetParam(paramName, string.Empty);
        }

        public string SafeGetParam(string paramName, string notFoundDefault)
        {
            // When names repeat, the first matching parameter wins. The stored value has &lt; and
            // &gt; turned back into < and >, so "a &lt; b" comes back as "a < b".
            if (TaskParams.Any(x => x.Name == paramName))
            {
                return TaskParams.First(x => x.Name == paramName).Value.Replace("&lt;", "<").Replace("&gt;", ">");
            }
            return notFoundDefault;
        }
    }
}
