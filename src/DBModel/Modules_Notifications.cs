/*
 * Maps a Modules_Notifications row holding a module name, subject, body, integer priority, text
 * date, and pop-up and read flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DBModel
{
    [Table("Modules_Notifications")]
    public class Modules_Notifications
    {
        /// <summary>
        /// The database generates this int key on insert.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int id { set; get; }
        public string module_name { set; get; }
        public string subject { set; get; }
        public string body { set; get; }
        public int priority { set; get; }
        public string date { set; get; }
        public bool isNotificationPopUp { set; get; }
        public bool isRead { set; get; }
    }
}
