/*
 * Build settings; the default adapter repository starts empty.
 */
namespace Gluon.Model
{
	public class ModelBuildOptions
	{
		public IPropertyAdapterRepository PropertyAdapterRepository { get; set; } = new PropertyAdapterRepository();
	}
}
