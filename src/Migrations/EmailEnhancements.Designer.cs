namespace Pegasus.Scheduler.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    [GeneratedCode("EntityFramework.Migrations", "6.0.2-21211")]
    public sealed partial class EmailEnhancements : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(EmailEnhancements));
        
        string IMigrationMetadata.Id
        {
            get { return "201412120830394_EmailEnhancements"; }
        }
        
        string IMigrationMetadata.Source
        {
            get { return null; }
        }
        
        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
