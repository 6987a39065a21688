/*
 * Keeps a list of tile layers in step. When one layer changes, the change is pushed to the other
 * layers picked by ChangeMode. Drags and scan rotations are relayed as soon as they happen. Other
 * property changes and acquisition-parameter changes only record the layer and restart a debounce
 * timer. When that timer runs out, ApplyChanges copies the recorded layer's settings and
 * parameters to its chosen siblings. Relaying handlers are taken off the targets while they are
 * being written, so the writes do not start another round of propagation.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using System.Timers;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
	/// <summary>
	/// Picks which layers in the controlled list a change spreads to, by their position relative to
	/// the changed layer; see GetListOfLayersToChange.
	/// </summary>
	public enum ApplyChangesOption
	{
		Single,
		All,
		Following,
		Previous
	}

	public class TileLayerCollectionController : INotifyPropertyChanged
	{
		private readonly IArrayTomoLayerHelper arrayTomoHelper;
		private readonly ITileLayerCreationService layerCreationService;
		/// <summary>
		/// Ordered list of controlled layers. Its order decides what Previous and Following mean,
		/// and UpdateLayersToControl replaces it as a whole.
		/// </summary>
		private List<ITileLayer> tileLayers = new List<ITileLayer>(); 
		public ApplyChangesOption ChangeMode { get; set; }
		/// <summary>
		/// Only the last layer that reported a change is kept. If several layers change within one
		/// quiet period, only the last one is propagated.
		/// </summary>
		private ITileLayer changedLayer = null;
		/// <summary>
		/// Default quiet period is 2000 ms; the constructor can override it from configuration.
		/// </summary>
		private Timer debounceTimer = new Timer(TimeSpan.FromSeconds(2).TotalMilliseconds);

		public TileLayerCollectionController(
			IArrayTomoLayerHelper arrayTomoHelper,
			ITileLayerCreationService layerCreationService)
		{
			this.arrayTomoHelper = arrayTomoHelper;
			this.layerCreationService = layerCreationService;

			// The value is read as milliseconds. Double.Parse throws on a non-numeric value, which
			// makes construction fail.
			var appSetting = ConfigurationManager.AppSettings["ChannelColorCorrelation.DebounceTimeout"];
			if (!String.IsNullOrEmpty(appSetting))
			{
				debounceTimer.Interval = Double.Parse(appSetting);
			}
			// One-shot: the timer fires once after the interval, and Debounce restarts it.
			debounceTimer.AutoReset = false;
			debounceTimer.Elapsed += debounceTimer_Elapsed;
		}

		public void UpdateLayersToControl(IList<ITileLayer> layers)
		{
			// Unsubscribe from the previous set first, so layers dropped from the list stop
			// triggering propagation.
			foreach (var layer in tileLayers)
			{
				DettachHandlers(layer);
			}
			// ToList takes a copy, so later edits to the caller's list do not change which layers
			// are controlled.
			tileLayers = layers.ToList();

			foreach (var layer in tileLayers)
			{
				SetupTileLayer(layer);
			}
		}

		private void TileLayerOnPropertyChanged(Object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// Changes to IsSelected and the ChangesApplied notification are ignored. Any other
			// property name restarts the debounce.
			if (propertyChangedEventArgs.PropertyName != "IsSelected" &&
				propertyChangedEventArgs.PropertyName != "ChannelDefinitions.ChangesApplied")
			{
				TileLayerPropertyChanged(sender);
			}
		}

		private void AcquistionParameterChanged(object sender, EventArgs eventArgs)
		{
			TileLayerPropertyChanged(sender);
		}

		private void TileLayerPropertyChanged(object sender)
		{
			// A sender that is not an ITileLayer leaves changedLayer null, and ApplyChanges then
			// does nothing.
			changedLayer = sender as ITileLayer;
			Debounce();
		}

		/// <summary>
		/// Copies grid, overlap, plane, channel, pixel, time-frame and HFW settings, and only R of
		/// the origin; each target keeps its own X, Y, Z, AT and BT. Any failure is rethrown
		/// wrapped, with the cause as inner exception, and the remaining targets are left
		/// unchanged.
		/// </summary>
		private void CopyProperties(ITileLayer sourceLayer, List<ITileLayer> targetLayers)
		{
			
			try
			{
				foreach (ITileLayer targetLayer in targetLayers)
				{
					//Skip this layer if there are acquired tiles.
					if (targetLayer.HasAcquiredTiles)
					{
						continue;
					}
					//Don't update rotation, origin, or FinalTileIndices because that's what
					//makes the grouping trick work.
					targetLayer.Columns = sourceLayer.Columns;
					targetLayer.Rows = sourceLayer.Rows;
					targetLayer.AutoHistogramEqualization = sourceLayer.AutoHistogramEqualization;
					targetLayer.DisplayPlaneIndex = sourceLayer.DisplayPlaneIndex;
					targetLayer.HorizontalOverlap = sourceLayer.HorizontalOverlap;
					targetLayer.PixelFormat = sourceLayer.PixelFormat;
					targetLayer.Planes = sourceLayer.Planes;
					targetLayer.PlanesUnaligned = sourceLayer.PlanesUnaligned;
					targetLayer.ReferenceChannelIndex = sourceLayer.ReferenceChannelIndex;
					targetLayer.ReferencePlaneIndex = sourceLayer.ReferencePlaneIndex;
					targetLayer.TileHfw = sourceLayer.TileHfw;
					targetLayer.TilePixelHeight = sourceLayer.TilePixelHeight;
					targetLayer.TilePixelWidth = sourceLayer.TilePixelWidth;
					targetLayer.TimeFrames = sourceLayer.TimeFrames;
					targetLayer.TotalHfw = sourceLayer.TotalHfw;
					targetLayer.VerticalOverlap = sourceLayer.VerticalOverlap;
					targetLayer.Origin = new Position(targetLayer.Origin.X, targetLayer.Origin.Y, targetLayer.Origin.Z, sourceLayer.Origin.R,
						targetLayer.Origin.AT,targetLayer.Origin.BT);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Error occurred when trying to apply changes to sibling tilesets. Message: " +
					ex.Message, ex);
			}
		}

		private void SetupTileLayer(ITileLayer tileLayer)
		{
			// Detaching before attaching keeps a layer that is set up twice at one subscription
			// per event.
			DettachHandlers(tileLayer);
			AttachHandlers(tileLayer);
		}

		private void AttachHandlers(ITileLayer tileLayer)
		{
			tileLayer.PropertyChanged += TileLayerOnPropertyChanged;
			tileLayer.AcquistionParameterChanged += AcquistionParameterChanged;
			tileLayer.Dragged += UpdateSiblingTileLayers;
			tileLayer.ScanRotationChanged += ScanRotationChanged;
		}

		private void DettachHandlers(ITileLayer tileLayer)
		{
			tileLayer.PropertyChanged -= TileLayerOnPropertyChanged;
			tileLayer.AcquistionParameterChanged -= AcquistionParameterChanged;
			tileLayer.Dragged -= UpdateSiblingTileLayers;
			tileLayer.ScanRotationChanged -= ScanRotationChanged;
		}

		private void ScanRotationChanged(object sender, RotatedEventArgs rotatedEventArgs)
		{
			// Adds the sender's rotation delta to each target's own ScanRotation and normalises
			// the sum through the helper. In Single mode the list holds only the sender, which is
			// skipped, so nothing happens.
			ITileLayer currentLayer = sender as ITileLayer;
			List<ITileLayer> targetLayers = GetListOfLayersToChange(currentLayer);

			foreach (var targetLayer in targetLayers)
			{
				if (targetLayer.Equals(sender))
				{
					continue;
				}

				var curScanRotation = targetLayer.ScanRotation;
				var newRotation = arrayTomoHelper.NormalizeAngleTo360(curScanRotation + rotatedEventArgs.RDelta);

				// The handler is removed during the assignment so that a ScanRotationChanged
				// raised by the target does not re-enter here and spread again.
				targetLayer.ScanRotationChanged -= ScanRotationChanged;
				targetLayer.ScanRotation = newRotation;
				targetLayer.ScanRotationChanged += ScanRotationChanged;
			}
		}

		/// <summary>
		/// Moves the chosen siblings by the sender's drag, re-expressed for each target's frame.
		/// The sender's origin before and after the drag are both passed to the helper with the
		/// frame-rotation difference and the source frame origin. The X and Y difference between
		/// the two adjusted points is added to the target's origin, and the target's Z and R are
		/// kept.
		/// </summary>
		private void UpdateSiblingTileLayers(object sender, LayerDraggedEventArgs dragData)
		{
			var currentLayer = sender as ITileLayer;
			List<ITileLayer> targetLayers = GetListOfLayersToChange(currentLayer);

			var beforeLocation = currentLayer.Origin;
			var afterLocation = new Position(beforeLocation.X + dragData.XDelta, beforeLocation.Y + dragData.YDelta, beforeLocation.Z,
				beforeLocation.R + dragData.RDelta);

			//Find the frame and its origin.
			var sourecFrame = arrayTomoHelper.FindFrameThatHasTileLayer(currentLayer);
			var sourceFrameRotation = sourecFrame.Rotation;
			
			foreach (var targetLayer in targetLayers)
			{
				//Skip the current layer.
				if (targetLayer.Equals(sender) || targetLayer.HasAcquiredTiles)
				{
					continue;
				}

				var targetLayerOrigin = targetLayer.Origin;
				var targetFrame = arrayTomoHelper.FindFrameThatHasTileLayer(targetLayer);

				var targetFrameRotation = targetFrame.Rotation;
				//NOTE: Not concerned with normalizing since it's just a delta.
				var rDelta = targetFrameRotation - sourceFrameRotation;
				var beforeLocationAdjusted = arrayTomoHelper.AdjustPostionForRotation(rDelta, beforeLocation, sourecFrame.Origin);
				var afterLocationAdjusted = arrayTomoHelper.AdjustPostionForRotation(rDelta, afterLocation, sourecFrame.Origin);

				var xDelta = afterLocationAdjusted.X.Value - beforeLocationAdjusted.X.Value;
				var yDelta = afterLocationAdjusted.Y.Value - beforeLocationAdjusted.Y.Value;
				var newOrigin = new Position(targetLayerOrigin.X + xDelta, targetLayerOrigin.Y + yDelta, targetLayerOrigin.Z,
					targetLayerOrigin.R);
				// The handler is removed so that a Dragged raised by the target while its Origin
				// is being set does not cascade.
				targetLayer.Dragged -= UpdateSiblingTileLayers;
				targetLayer.Origin = newOrigin;
				targetLayer.Dragged += UpdateSiblingTileLayers;

			}
		}

		/// <summary>
		/// With layers [A, B, C, D] and current C: Single gives [C], Previous gives [A, B, C],
		/// Following gives [C, D], and All gives all four. If the current layer is not in the list,
		/// Previous returns every layer and Following returns none.
		/// </summary>
		private List<ITileLayer> GetListOfLayersToChange(ITileLayer currentLayer)
		{
			var layersToChange = new List<ITileLayer>();
			switch (ChangeMode)
			{
				case ApplyChangesOption.Single:
					layersToChange.Add(currentLayer);
					break;
				case ApplyChangesOption.All:
					// This is the same list instance as tileLayers, not a copy.
					layersToChange = tileLayers; //All layers
					break;
				case ApplyChangesOption.Previous:
					foreach (var layer in tileLayers)
					{
						layersToChange.Add(layer);
						if (layer.Equals(currentLayer)) break;
					}
					break;
				case ApplyChangesOption.Following:
					var match = false;
					foreach (var layer in tileLayers)
					{
						if (!match && layer.Equals(currentLayer)) match = true;
						if (match) layersToChange.Add(layer);
					}
					break;
			}
			return layersToChange;
		}

		private void Debounce()
		{
			// Stop followed by Start restarts the countdown. A burst of changes therefore leads to
			// one ApplyChanges, one interval after the last change.
			debounceTimer.Stop();
			debounceTimer.Start();
		}

		private void debounceTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			debounceTimer.Stop();
			ApplyChanges();
		}

		private void ApplyChanges()
		{
			if (changedLayer != null)
			{
				//We could potentially have a timeout that's still set when the tilesets are redrawn for the new frame. 
				//Check if changedLayer is not in the list, and then bail.
				if (!tileLayers.Contains(changedLayer))
				{
					return;
				}
				// The changed layer is excluded, so in Single mode there are no targets.
				var otherLayers = GetListOfLayersToChange(changedLayer).Where((item) => !item.Equals(changedLayer)).ToList();

				//Make sure the sibling tile sets will be updated correctly when the change is applied
				foreach (ITileLayer otherLayer in tileLayers)
				{
					//Remove all the property change handlers;
					otherLayer.PropertyChanged -= TileLayerOnPropertyChanged;
					// Dragged and ScanRotationChanged stay attached. Only the two handlers that
					// feed the debounce are removed, so the copied values do not restart the
					// timer.
					otherLayer.AcquistionParameterChanged -= AcquistionParameterChanged;
				}

				try
				{
					//Update all the non-modified layer properties
					CopyProperties(changedLayer, otherLayers);

					//Update the channel/plane parameters on the layers
					layerCreationService.CopyParameters(changedLayer, otherLayers);
				}
				catch (Exception ex)
				{
					// Errors are logged, not rethrown, so the handlers below are always restored.
					// A failure in CopyProperties also skips CopyParameters.
					Log.WriteException(ex.Message, "InternalError", "TileLayerCollectionController", ex);
				}

				//Add back in the handlers
				foreach (ITileLayer otherLayer in tileLayers)
				{
					otherLayer.PropertyChanged += TileLayerOnPropertyChanged;
					otherLayer.AcquistionParameterChanged += AcquistionParameterChanged;
				}
			}
		}

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			// The local copy means a handler removed between the null check and the call cannot
			// cause a null invocation.
			var handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
	}
}
