/*
 * Maps one AML_Config row holding a last-read ID, a service delay in milliseconds, minutes before
 * a maintenance notice, an XML path and an auto-switch flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DBModel
{
    [Table("AML_Config")]
    public class AML_Config
    {
        /// <summary>
        /// The database assigns ID on insert.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal ID { get; set; }
        public string Datecreated { get; set; }
        public int LastIDRead { get; set; }
        public int srv_minutesToNotifyMaintenance { get; set; }
        public int srv_MsTimeDelay { get; set; }
        public string XMLPath { get; set; }
        public bool srv_autoSwitch { get; set; }
    }
}
