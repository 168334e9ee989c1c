/*
 * Maps the SystemIDs table as eight int columns named for the last user, transaction, merchant,
 * element, category, subcategory, account and AML identifiers.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DBModel
{
    [Table("SystemIDs")]
    public class SystemIDs
    {
        /// <summary>
        /// LastUserID is the key and is generated by the database.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int LastUserID { get; set; }
        public int LastTransactionID { get; set; }
        public int LastMerchantID { get; set; }
        public int LastElementID { get; set; }
        public int LastCategoryID { get; set; }
        public int LastSubCategoryID { get; set; }
        public int LastAccountNo { get; set; }
        public int LastAMLID { get; set; }
    }
}
