/*
 * Base for the layer parameter types: it holds the layer's ArrayTomoLayerType, raises
 * PropertyChanged when it is set, and serializes as a data contract. After deserialization, a
 * private [OnDeserialized] hook calls the virtual InternalOnDeserialized, so subclasses can
 * rebuild state that is not serialized. CopyFrom copies only the layer type.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	[Serializable]
	[DataContract(IsReference = true)]
	public class BaseLayerParameters : IAcquisitionParameters, INotifyPropertyChanged
	{
		[DataMember]
		private ArrayTomoLayerType arrayTomoLayerType;

		public ArrayTomoLayerType ArrayTomoLayerType
		{
			get { return arrayTomoLayerType; }
			set
			{
				arrayTomoLayerType = value;
				OnPropertyChanged("ArrayTomoLayerType");
			}
		}

		#region INotifyPropertyChanged
			/// <summary>
			/// The event is marked NonSerialized so that, under binary serialization, subscribers
			/// are not written out along with the parameters.
			/// </summary>
			[field: NonSerialized]
			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged(string propertyName)
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}
		#endregion

		#region IDeserializationCallback
		/// <summary>
		/// The attribute sits on a private method, and that method forwards to a virtual one, so
		/// subclasses can extend post-deserialization work without putting attributes on overrides.
		/// </summary>
		[OnDeserialized]
		private void OnDeserializedPrivate(StreamingContext context)
		{
			InternalOnDeserialized(context);
		}

		protected virtual void InternalOnDeserialized(StreamingContext context) {}
		#endregion

		public virtual void Clear()
		{

		}

		public virtual void CopyFrom(IAcquisitionParameters iAcquisitionParameters)
		{
			// If the source is not a BaseLayerParameters (or is null), nothing is copied.
			var parameters = iAcquisitionParameters as BaseLayerParameters;
			if (parameters != null)
			{
				this.ArrayTomoLayerType = parameters.ArrayTomoLayerType;
			}
		}

		public virtual void ResetAcquisition()
		{
			
		}
	}
}
