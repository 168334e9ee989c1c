/*
 * Maps a User_Lite row holding personal details, device and activation data, check flags, address,
 * pictures and per-field change flags. Nullable properties let a column read back as null instead
 * of a default value.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DBModel
{
    [Table("User_Lite")]
    public class User_Lite
    {
        /// <summary>
        /// ID, not UserID, is the key, and the database assigns it on insert.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public decimal ID { get; set; }
        public int? UserID { get; set; }
        public string MobileNo { get; set; }
        public string Status { get; set; }
        public string DeviceID { get; set; }
        public string Fname { get; set; }
        public string Lname { get; set; }
        public string FatherName { get; set; }
        public string MotherName { get; set; }
        /// <summary>
        /// DOB and the other dates here, such as DateAC, DateAdded and DateTreated, are plain
        /// strings, so the type enforces no format.
        /// </summary>
        public string DOB { get; set; }
        public string Gender { get; set; }
        public string MaritalStatus { get; set; }
        public bool? isPassport { get; set; }
        /// <summary>
        /// Byte arrays map to binary columns, and a null array stands for a missing value.
        /// </summary>
        public byte[] Picture1 { get; set; }
        public byte[] Picture2 { get; set; }
        public string Token { get; set; }
        public string Model { get; set; }
        public string LocalModel { get; set; }
        public string SysName { get; set; }
        public string SysVersion { get; set; }
        public string ActivationCode { get; set; }
        /// <summary>
        /// This is a nullable byte, so it holds a value from 0 to 255 or null.
        /// </summary>
        public byte? WrongAC { get; set; }
        public byte? ResendAC { get; set; }
        public string DateAC { get; set; }
        /// <summary>
        /// These four check flags are nullable, so each can hold true, false or null.
        /// </summary>
        public bool? isCheckedID { get; set; }
        public bool? isCheckedelectoral { get; set; }
        public bool? isCheckedBlackList { get; set; }
        public bool? isCheckedDNFS { get; set; }
        public string DateAdded { get; set; }
        public string DateTreated { get; set; }
        public string CitizenID { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string Longitude { get; set; }
        public string Latitude { get; set; }
        public byte[] ProfilePicture { get; set; }
        public string PIN { get; set; }
        public byte[] BillPicture { get; set; }
        /// <summary>
        /// These are non-nullable bools. Unlike the check flags above, each must hold true or
        /// false.
        /// </summary>
        public bool isCitizenIDChanged { get; set; }
        public bool isFnameChanged { get; set; }
        public bool isLnameChanged { get; set; }
        public bool isFathernameChanged { get; set; }
        public bool isMothernameChanged { get; set; }
        public bool isDOBChanged { get; set; }
        public bool isGenderChanged { get; set; }
        public string BillType { get; set; }
    }
}
