/*
 * Maps a user_master row: IDs, usernames, name and contact details, device data, PIN, activation
 * and unlock codes with their Wrong* byte fields, QR values with usage limits, dates as strings,
 * and option flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DBModel
{
    [Table("user_master")]
    public class User_Master
    {
        /// <summary>
        /// The decimal ID is the key and is generated by the database. UserID and ParentID are
        /// plain ints with no key or relation mapping.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal ID { get; set; }
        public int UserID { get; set; }
        public int ParentID { get; set; }
        public string MBuserID { get; set; }
        public string RimNo { get; set; }
        public string IBusername { get; set; }
        public string MBusername { get; set; }
        /// <summary>
        /// Flags such as isMBuser and isLatinText are bytes, not bools, so they can hold any value
        /// from 0 to 255.
        /// </summary>
        public byte isMBuser { get; set; }
        public string Fname { get; set; }
        public string Mname { get; set; }
        public string Lname { get; set; }
        public string Title { get; set; }
        public string MobileNo { get; set; }
        public string Email { get; set; }
        public string DeviceID { get; set; }
        public string Token { get; set; }
        public string Model { get; set; }
        public string LocalModel { get; set; }
        public string SysName { get; set; }
        public string SysVersion { get; set; }
        public string Status { get; set; }
        public string PIN { get; set; }
        /// <summary>
        /// A byte ranges from 0 to 255. In unchecked C# arithmetic, adding 1 to 255 wraps to 0.
        /// </summary>
        public byte WrongPin { get; set; }
        public string ActivationCode { get; set; }
        public string DateAC { get; set; }
        public byte WrongAC { get; set; }
        public string UnlockCode { get; set; }
        public string DateUC { get; set; }
        public byte WrongUC { get; set; }
        public byte WrongHeader { get; set; }
        public string Serial { get; set; }
        public string QRstamp { get; set; }
        public string QRkey { get; set; }
        public string QRdata { get; set; }
        /// <summary>
        /// Short columns range from -32768 to 32767.
        /// </summary>
        public short MaxQRusage { get; set; }
        public short QRusage { get; set; }
        public short MaxSubAcc { get; set; }
        public string DateEnrollment { get; set; }
        public string DateLastLogin { get; set; }
        public byte isLatinText { get; set; }
        /// <summary>
        /// These bools are nullable, so a null column reads back as null, not false.
        /// </summary>
        public bool? IsExpress { get; set; }
        public string Branch { get; set; }
        public string BusinessOwner { get; set; }
        public bool? MerchantOffer { get; set; }
        public bool? AllowFingerPrint { get; set; }
        public byte PatternSettings { get; set; }
        public byte[] Picture { get; set; }
    }
}
