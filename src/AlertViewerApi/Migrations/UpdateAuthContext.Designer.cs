using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace AlertViewerApi.Migrations
{
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class UpdateAuthContext : IMigrationMetadata
    {        
        private readonly ResourceManager Resources = new ResourceManager(typeof(UpdateAuthContext));
        
        string IMigrationMetadata.Id
        {
            get { return "201607171134250_UpdateAuthContext"; }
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
