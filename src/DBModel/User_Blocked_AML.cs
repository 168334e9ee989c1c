/*
 * Maps a User_Blocked_AML row that ties UserID, BOuserID and EntityID together, with a status and
 * with creation and treatment dates held as strings. The database generates ID.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DBModel
{
    [Table("User_Blocked_AML")]
    public class User_Blocked_AML
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal ID { get; set; }
        public decimal UserID { get; set; }
        public decimal BOuserID { get; set; }
        public decimal EntityID { get; set; }
        public string Datecreated { get; set; }
        public string DateTreated { get; set; }
        public string Status { get; set; }
    }
}
