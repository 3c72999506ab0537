/*
 * Changes the AuthTokens table in both directions. Up renames two columns, adds RefreshedAt, drops
 * ExpiryDate and alters six string columns to nullable with set lengths. Down undoes each of these
 * steps in reverse order and makes those columns required again.
 */
namespace Pegasus.Scheduler.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AuthTokenColumns : DbMigration
    {
        public override void Up()
        {
            // IX_IUS is dropped while Identity and Usage change and is then made again as before.
            DropIndex("dbo.AuthTokens", "IX_IUS");
            // Renaming keeps the Token and AuthenticationDate values, and the AlterColumn on
            // AccessToken below has to come after this rename to find the column.
            RenameColumn("dbo.AuthTokens", "Token", "AccessToken");
            RenameColumn("dbo.AuthTokens", "AuthenticationDate", "IssuedAt");
            // Added as required with no defaultValue, so the value each existing row gets comes
            // from the SQL generator's default for the type.
            AddColumn("dbo.AuthTokens", "RefreshedAt", c => c.DateTime(nullable: false));
            AlterColumn("dbo.AuthTokens", "Identity", c => c.String(maxLength: 64));
            AlterColumn("dbo.AuthTokens", "Usage", c => c.String(maxLength: 64));
            AlterColumn("dbo.AuthTokens", "AccessToken", c => c.String(maxLength: 256));
            AlterColumn("dbo.AuthTokens", "RefreshToken", c => c.String(maxLength: 256));
            AlterColumn("dbo.AuthTokens", "TokenType", c => c.String(maxLength: 64));
            AlterColumn("dbo.AuthTokens", "Scope", c => c.String(maxLength: 256));
            // ExpiryDate's values are lost here; Down adds the column back but cannot restore
            // them.
            DropColumn("dbo.AuthTokens", "ExpiryDate");
            CreateIndex("dbo.AuthTokens", new[] { "Identity", "Usage", "Sandbox" }, unique: true, name: "IX_IUS");
        }
        
        public override void Down()
        {
            // Fails if a row holds NULL in a column made required again, or text longer than its
            // old length.
            DropIndex("dbo.AuthTokens", "IX_IUS");
            AddColumn("dbo.AuthTokens", "ExpiryDate", c => c.DateTime(nullable: false));
            AlterColumn("dbo.AuthTokens", "Scope", c => c.String(nullable: false, maxLength: 64));
            AlterColumn("dbo.AuthTokens", "TokenType", c => c.String(nullable: false, maxLength: 256));
            AlterColumn("dbo.AuthTokens", "RefreshToken", c => c.String(nullable: false, maxLength: 256));
            // AccessToken is altered under its new name and only renamed back to Token further
            // down.
            AlterColumn("dbo.AuthTokens", "AccessToken", c => c.String(nullable: false, maxLength: 256));
            AlterColumn("dbo.AuthTokens", "Usage", c => c.String(nullable: false, maxLength: 64));
            AlterColumn("dbo.AuthTokens", "Identity", c => c.String(nullable: false, maxLength: 64));
            DropColumn("dbo.AuthTokens", "RefreshedAt");
            RenameColumn("dbo.AuthTokens", "IssuedAt", "AuthenticationDate");
            RenameColumn("dbo.AuthTokens", "AccessToken", "Token");
            CreateIndex("dbo.AuthTokens", new[] { "Identity", "Usage", "Sandbox" }, unique: true, name: "IX_IUS");
        }
    }
}
