using System;
using System.CodeDom.Compiler;
using System.Linq.Expressions;
using Gluon.Model;

namespace Velravo.WebApp.Model
{
    [GeneratedCode("Gluon", "2.0")]
    public class Version
    {
        public string Id { get; set; }

        public string Filename { get; set; }
    }

    [GeneratedCode("Gluon", "2.0")]
    class VersionConfiguration
    {
        public virtual void ConfigureEntity(MetaEntityBuilder<Version> builder)
        {
            builder.BackendName("versions");

            builder.Property(e => e.Id)
                .BackendName("id");

            builder.Property(e => e.Filename)
                .BackendName("filename");
        }
    }
}
