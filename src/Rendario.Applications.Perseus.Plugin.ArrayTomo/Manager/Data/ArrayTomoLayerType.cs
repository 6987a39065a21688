namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	/// <summary>
	/// An unset field of this type holds None, its first member.
	/// </summary>
	public enum ArrayTomoLayerType
	{
		None, //This will be treated like a non-grouping layer.
		SampleArrayGroup,
		TilesetArrayGroup,
		FrameGroup,
		Frame,
		Tileset
	}
}
