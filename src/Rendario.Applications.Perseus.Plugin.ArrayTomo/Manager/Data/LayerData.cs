/*
 * Pairs a layer's Guid with its parent layer's Guid. Both setters are private, so the pair is
 * fixed once the constructor runs.
 */
using System;
using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	[Serializable]
	public class LayerData
	{
		[DataMember]
		private Guid layerGuid;
		[DataMember]
		private Guid parentLayerGuid;

		//Only the layer guids.  Our parent layers handle the rest.
		public Guid LayerGuid
		{
			get { return layerGuid; }
			private set { layerGuid = value; }
		}

		public Guid ParentLayerGuid
		{
			get { return parentLayerGuid; }
			private set { parentLayerGuid = value; }
		}

		public LayerData(Guid layerG, Guid parentG)
		{
			LayerGuid = layerG;
			ParentLayerGuid = parentG;
		}
	}
}
