/*
 * Stores plugin settings as an int and a bool, serialized as a data contract, and raises
 * PropertyChanged when either one changes. Initialize runs both from the constructor and after
 * deserialization, because the data contract serializer does not run the constructor.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	[Serializable]
	[DataContract(IsReference = true)]
	public class PluginSettings : INotifyPropertyChanged
	{
		[DataMember]
		private int intSetting;
		[DataMember]
		private bool boolSetting;

		public PluginSettings()
		{
			Initialize();
		}

		[OnDeserialized]
		void OnDeserialized(StreamingContext context)
		{
			Initialize();
		}

		void Initialize()
		{
			//Do any needed initialization.
		}

		public int IntSetting
		{
			get { return intSetting; }
			set
			{
				// Assigning the current value again raises no notification. For example, setting
				// IntSetting to 0 on a new instance does nothing.
				if (intSetting != value)
				{
					intSetting = value;
					OnPropertyChanged("IntSetting");
				}
			}
		}

		public bool BoolSetting
		{
			get { return boolSetting; }
			set
			{
				if (boolSetting != value)
				{
					boolSetting = value;
					OnPropertyChanged("BoolSetting");
				}
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
