/*
 * Entity Framework 6 context that exposes queryable, saveable sets for six DBModel entity types,
 * each mapped to the table named in that entity's Table attribute.
 */
using System.Data.Entity;
using DBModel;

namespace CheckAml
{
    class DataContext:DbContext
    {
        public DbSet<Modules_Logs> MModules_Logs { get; set; }
        public DbSet<User_Master> MUser_Master { get; set; }
        public DbSet<SystemIDs> MSystemIDs { get; set; }
        public DbSet<User_Lite> MUser_Lite { get; set; }
        public DbSet<AML_Config> MAML_Config { get; set; }
        public DbSet<User_Blocked_AML> MUser_Blocked_AML { get; set; }
    }
}
