/*
 * Maps a Modules_Logs row with an application name, a function name, a description and a date
 * stored as a string, keyed by a database-generated Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DBModel
{
    [Table("Modules_Logs")]
    public class Modules_Logs
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal Id { get; set; }
        public string ApplicationName { get; set; }
        public string FunctionName { get; set; }
        public string Description { get; set; }
        public string Date { get; set; }
    }
}
