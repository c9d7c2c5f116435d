using System.CodeDom.Compiler;
using Gluon.Model;

namespace Toolbox.Model
{
	[GeneratedCode("Gluon", "2.0")]
	public class ToolboxModel : ModelBuilder
	{
		public virtual ToolboxModel ConfigureEntities()
		{
			ConfigureEntity<ToolboxNfc.Model.Command>(builder => { new ToolboxNfc.Model.CommandConfiguration().ConfigureEntity(builder); });
			return this;
		}
	}
}
