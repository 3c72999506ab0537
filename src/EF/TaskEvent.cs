/*
 * Entity recording one event of a task: its time, one-letter type and status, status text and log
 * file name. AsXML renders it as a History element for listing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pegasus.Scheduler.EF
{
    public class TaskEvent
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity), ScaffoldColumn(false)]
        public int TaskEventId { get; set; }

        [DataType(DataType.Date)]
        public DateTime When { get; set; }

        [MaxLength(1)]
        public string EventType { get; set; }

        [MaxLength(1)]
        public string Status { get; set; }

        public string StatusText { get; set; }

        public string LogFile { get; set; }

        [Required]
        public virtual Task Task { get; set; }

        [NotMapped]
        public string AsXML
        {
            get
            {
                // Only P and W get their own labels. Any other status, null included, is reported
                // as Fail.
                string result = Status == "P" ? "Pass" : Status == "W" ? "Warning" : "Fail";
                // When is formatted with the current culture's default pattern, so the text varies
                // with the machine's regional settings.
                return string.Format("<History id=\"{0}\" when=\"{1}\" results=\"{2}\" report=\"{3}\"/>", TaskEventId, When, Utilities.ToXML(result), Utilities.ToXML(LogFile));
            }
        }
    }
}
