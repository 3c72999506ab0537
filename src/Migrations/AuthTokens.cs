/*
 * Adds an AuthTokens table with an auto-numbered key and a unique index on Identity, Usage and
 * Sandbox, and removes both when the migration is rolled back.
 */
namespace Pegasus.Scheduler.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AuthTokens : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.AuthTokens",
                c => new
                    {
                        AuthTokenId = c.Int(nullable: false, identity: true),
                        Identity = c.String(nullable: false, maxLength: 64),
                        Usage = c.String(nullable: false, maxLength: 64),
                        Sandbox = c.Boolean(nullable: false),
                        Token = c.String(nullable: false, maxLength: 256),
                        RefreshToken = c.String(nullable: false, maxLength: 256),
                        ExpiresIn = c.Int(nullable: false),
                        AuthenticationDate = c.DateTime(nullable: false),
                        ExpiryDate = c.DateTime(nullable: false),
                        Scope = c.String(nullable: false, maxLength: 64),
                        TokenType = c.String(nullable: false, maxLength: 256),
                    })
                .PrimaryKey(t => t.AuthTokenId);
            
            // The unique index permits at most one row per identity, usage and sandbox
            // combination, so inserting a second row with the same three values fails.
            CreateIndex("dbo.AuthTokens", new[] { "Identity", "Usage", "Sandbox" }, unique: true, name: "IX_IUS");
        }
        
        public override void Down()
        {
            // Down undoes Up in reverse order, dropping the index before its table.
            DropIndex("dbo.AuthTokens", "IX_IUS");
            DropTable("dbo.AuthTokens");
        }
    }
}
