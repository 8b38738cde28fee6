/*
 * Adds a required Discriminator column of up to 128 characters to dbo.AspNetRoles, and drops it
 * again when the migration is rolled back.
 */
namespace AlertViewerApi.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class UpdateAuthContext : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.AspNetRoles", "Discriminator", c => c.String(nullable: false, maxLength: 128));
        }
        
        public override void Down()
        {
            DropColumn("dbo.AspNetRoles", "Discriminator");
        }
    }
}
