using Gluon.Model;

namespace ToolboxNfc.Model
{
}
