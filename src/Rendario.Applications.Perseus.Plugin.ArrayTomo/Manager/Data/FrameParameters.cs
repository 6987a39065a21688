/*
 * Holds a frame's index and its list of child LayerData entries in two forms. The plain List in
 * the layers field is what gets serialized. The ObservableCollection in Layers is what callers
 * edit. Every change to Layers replaces LayerData with a new snapshot list, and that raises
 * PropertyChanged. Layers is not a data member, so it is rebuilt from LayerData after
 * deserialization and when copying.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	[Serializable]
	[DataContract(IsReference = true)]
	public class FrameParameters : BaseLayerParameters
	{
		[DataMember]
		private List<LayerData> layers;
		[DataMember]
		private int frameIndex;

		//Convert the observable collection when we read back in. We need it observable for the
		//drag-n-drop to work so... convert dynamically to a list for serializing.

		public List<LayerData> LayerData
		{
			get { return layers; }
			set
			{
				layers = value;
				OnPropertyChanged("LayerData");
			}
		}

		public ObservableCollection<LayerData> Layers { get; private set; }


		public int FrameIndex
		{
			get { return frameIndex; }
			set
			{
				frameIndex = value;
				OnPropertyChanged("FrameIndex");
			}
		}

		public FrameParameters()
		{
			LayerData = new List<LayerData>(); //Serialize..
			Layers = new ObservableCollection<LayerData>();
			// The constructor is not run when the data contract serializer creates the object, so
			// the same wiring is repeated in InternalOnDeserialized.
			Layers.CollectionChanged += (sender, args) => LayerData = Layers.ToList();
		}


		protected override void InternalOnDeserialized(StreamingContext context)
		{
			Layers = new ObservableCollection<LayerData>(LayerData);
			Layers.CollectionChanged += (sender, args) => LayerData = Layers.ToList();
		}

		public override void CopyFrom(IAcquisitionParameters iAcquisitionParameters)
		{
			var parameters = iAcquisitionParameters as FrameParameters;
			if (parameters != null)
			{
				// The new collection holds the same LayerData references as the source's
				// collection, not clones. Building it raises no CollectionChanged, which is why
				// LayerData is assigned explicitly afterwards.
				Layers = new ObservableCollection<LayerData>(parameters.Layers);
				Layers.CollectionChanged += (sender, args) => LayerData = Layers.ToList();
				LayerData = Layers.ToList();
				FrameIndex = parameters.FrameIndex;
			}
			// The base copy runs for any input, so the layer type is copied even when the source
			// is not a FrameParameters.
			base.CopyFrom(iAcquisitionParameters);
		}
	}
}
