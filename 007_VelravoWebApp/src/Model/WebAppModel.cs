using System;
using System.CodeDom.Compiler;
using Gluon.Model;

namespace Velravo.WebApp.Model
{
    [GeneratedCode("Gluon", "2.0")]
    public class WebAppModel : ModelBuilder
    {
        public virtual WebAppModel ConfigureEntities()
        {
            base.ConfigureEntity<Version>(builder => {
                new VersionConfiguration().ConfigureEntity(builder);
            });

            return this;
        }
        

    }
}
