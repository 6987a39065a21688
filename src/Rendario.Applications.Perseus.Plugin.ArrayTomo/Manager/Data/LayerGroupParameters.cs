/*
 * Adds no members. It carries only the layer type and the behaviour inherited from
 * BaseLayerParameters.
 */
namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	public class LayerGroupParameters : BaseLayerParameters
	{
	}
}
