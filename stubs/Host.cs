// Stands in for the Perseus host, which is not to be had: an in-memory layer tree with the services that the plug-in calls.
// It renders nothing; the viewer keeps only its centre and rotation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Stub
{
    public class PerseusHost : ILayersManagerService, ITileLayerCreationService, IApplicationService, IMessageService,
        IDispatcherService, IViewerService, IServiceFactory
    {
        private readonly List<ILayer> topLevelLayers = new List<ILayer>();
        private FieldOfView fieldOfView;

        public event EventHandler CurrentProjectChanged;

        public IList<ILayer> TopLevelLayers => topLevelLayers;

        public double ViewerRotation { get; private set; }

        /// <summary>Opens a project: the tree is emptied, load puts the saved layers and their parameters back,
        /// and then CurrentProjectChanged is raised.</summary>
        public void OpenProject(Action load)
        {
            topLevelLayers.Clear();
            load();
            CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        public IEnumerable<ILayer> GetAllLayers()
        {
            var all = new List<ILayer>();
            AddWithChildren(topLevelLayers, all);
            return all;
        }

        private static void AddWithChildren(IEnumerable<ILayer> layers, List<ILayer> all)
        {
            foreach (var layer in layers)
            {
                all.Add(layer);
                if (layer is ILayerGroup group)
                {
                    AddWithChildren(group.Layers, all);
                }
            }
        }

        public ILayer FindLayer(Guid guid) => GetAllLayers().FirstOrDefault(layer => layer.Guid == guid);

        public ILayerGroup FindParent(Guid guid)
        {
            var layer = FindLayer(guid) as Layer;
            return layer == null ? null : layer.Parent ?? layer as ILayerGroup;
        }

        public ILayerGroup CreateLayerGroup(string name, ILayerGroup parent) => Add(new LayerGroup { DisplayName = name }, parent);

        public IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup group, Position origin, Angle rotation, Length width,
            Length height, IAnnotationManager annotationManager)
        {
            var layer = new AnnotationLayer(origin) { DisplayName = name, Rotation = rotation };
            layer.PluginGuid = (annotationManager as IPluginDescriptor)?.PluginGuid ?? Guid.Empty;
            if (annotationManager == null || !annotationManager.OnCreateNewAnnotationLayer(layer))
            {
                layer.PluginGuid = Guid.Empty;
            }
            return Add(layer, group);
        }

        public ITileLayerManager GetTileLayerManager(ITileLayer tileLayer) => ((TileLayer)tileLayer).Manager;

        public void MoveLayer(ILayer layer, ILayerGroup group, int index)
        {
            SiblingsOf(layer).Remove(layer);
            group.Layers.Insert(index, layer);
            ((Layer)layer).Parent = group;
        }

        public void DeleteLayer(ILayer layer)
        {
            if (layer is ILayerGroup group)
            {
                foreach (var child in group.Layers.ToList())
                {
                    DeleteLayer(child);
                }
            }
            ((Layer)layer).Destroy();
            SiblingsOf(layer).Remove(layer);
        }

        private IList<ILayer> SiblingsOf(ILayer layer) => ((Layer)layer).Parent?.Layers ?? topLevelLayers;

        private T Add<T>(T layer, ILayerGroup parent) where T : Layer
        {
            layer.Parent = parent;
            (parent?.Layers ?? topLevelLayers).Add(layer);
            return layer;
        }

        public ITileLayer CreateTileLayer(TileCreationParameters parameters)
        {
            var layer = new TileLayer(parameters.TileLayerManager, parameters.Position, parameters.Rotation) { DisplayName = parameters.Name };
            return Add(layer, parameters.ParentGroup);
        }

        public ITileLayer CreateCopyOfTileLayer(TileCopyParameters parameters, ITileLayer source)
        {
            var copy = ((TileLayer)source).Copy(parameters.Position);
            copy.DisplayName = parameters.Name;
            copy.PluginGuid = parameters.PluginGuid;
            return Add(copy, parameters.ParentGroup);
        }

        public void CopyParameters(ITileLayer source, IList<ITileLayer> targets)
        {
            // The stand-in's tile layers hold no channel or plane parameters beyond their properties.
        }

        public void ShowError(string message, string caption) => Console.WriteLine("[" + caption + "] " + message);

        public object Invoke(Delegate method, params object[] args) => method.DynamicInvoke(args);

        public FieldOfView ActualFieldOfView => fieldOfView;

        public void RotateViewerAt(double angle, System.Windows.Point center)
        {
            // The view turns about center; the plug-in centres on that point next, so only the rotation is kept.
            ViewerRotation += angle;
        }

        public void CenterOn(FieldOfView newFieldOfView, bool animate) => fieldOfView = newFieldOfView;
    }

    public abstract class Layer : ILayer
    {
        public Guid Guid { get; private set; } = Guid.NewGuid();
        public Guid PluginGuid { get; set; }
        public virtual string DisplayName { get; set; }
        public LayerPermission Permissions { get; set; } = LayerPermission.Delete | LayerPermission.Cut | LayerPermission.Move | LayerPermission.Rotate;
        public bool IsDestroyed { get; private set; }
        public ILayerGroup Parent { get; set; }

        public event EventHandler Destroyed;

        internal void Destroy()
        {
            IsDestroyed = true;
            Destroyed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>A copy with the same settings but its own identity, events and place.</summary>
        protected Layer CloneAsNew()
        {
            var copy = (Layer)MemberwiseClone();
            copy.Guid = Guid.NewGuid();
            copy.Destroyed = null;
            copy.Parent = null;
            return copy;
        }
    }

    public class LayerGroup : Layer, ILayerGroup
    {
        public IList<ILayer> Layers { get; } = new List<ILayer>();
        public bool IsExpanded { get; set; }
    }

    public class AnnotationLayer : Layer, IAnnotationLayer
    {
        public AnnotationLayer(Position origin) { Origin = origin; }

        public Position Origin { get; }
        public Angle Rotation { get; set; }
        public double FillOpacity { get; set; }
        public System.Drawing.Color Color { get; set; }
    }

    public class TileLayerManager : ITileLayerManager
    {
        public TileLayerManager(bool isScanRotationSupported) { IsScanRotationSupported = isScanRotationSupported; }

        public bool IsScanRotationSupported { get; }
    }

    public class TileLayer : Layer, ITileLayer
    {
        private Position origin;
        private Angle scanRotation;
        private int columns, rows, displayPlaneIndex, pixelFormat, planes, referenceChannelIndex, referencePlaneIndex;
        private int tilePixelWidth, tilePixelHeight, timeFrames;
        private bool autoHistogramEqualization, planesUnaligned, isSelected;
        private double horizontalOverlap, verticalOverlap;
        private Length tileHfw, totalHfw;

        public TileLayer(ITileLayerManager manager, Position origin, Angle scanRotation)
        {
            Manager = manager;
            this.origin = origin;
            this.scanRotation = scanRotation;
        }

        public ITileLayerManager Manager { get; }

        /// <summary>Settable for a layer loaded with a project; acquiring tiles goes through AcquireTiles.</summary>
        public bool HasAcquiredTiles { get; set; }

        public override string DisplayName { get => base.DisplayName; set { base.DisplayName = value; OnPropertyChanged(); } }
        public Position Origin { get => origin; set => Set(ref origin, value); }
        public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
        public int Columns { get => columns; set => Set(ref columns, value); }
        public int Rows { get => rows; set => Set(ref rows, value); }
        public bool AutoHistogramEqualization { get => autoHistogramEqualization; set => Set(ref autoHistogramEqualization, value); }
        public int DisplayPlaneIndex { get => displayPlaneIndex; set => Set(ref displayPlaneIndex, value); }
        public double HorizontalOverlap { get => horizontalOverlap; set => Set(ref horizontalOverlap, value); }
        public double VerticalOverlap { get => verticalOverlap; set => Set(ref verticalOverlap, value); }
        public int PixelFormat { get => pixelFormat; set => Set(ref pixelFormat, value); }
        public int Planes { get => planes; set => Set(ref planes, value); }
        public bool PlanesUnaligned { get => planesUnaligned; set => Set(ref planesUnaligned, value); }
        public int ReferenceChannelIndex { get => referenceChannelIndex; set => Set(ref referenceChannelIndex, value); }
        public int ReferencePlaneIndex { get => referencePlaneIndex; set => Set(ref referencePlaneIndex, value); }
        public Length TileHfw { get => tileHfw; set => Set(ref tileHfw, value); }
        public Length TotalHfw { get => totalHfw; set => Set(ref totalHfw, value); }
        public int TilePixelWidth { get => tilePixelWidth; set => Set(ref tilePixelWidth, value); }
        public int TilePixelHeight { get => tilePixelHeight; set => Set(ref tilePixelHeight, value); }
        public int TimeFrames { get => timeFrames; set => Set(ref timeFrames, value); }

        public Angle ScanRotation
        {
            get => scanRotation;
            set
            {
                var delta = value - scanRotation;
                Set(ref scanRotation, value);
                ScanRotationChanged?.Invoke(this, new RotatedEventArgs(delta));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler AcquisitionProgressChanged;
        public event EventHandler AcquistionParameterChanged;
        public event EventHandler<LayerDraggedEventArgs> Dragged;
        public event EventHandler<RotatedEventArgs> ScanRotationChanged;

        /// <summary>The user drags the layer: it moves by the deltas, then Dragged is raised with them.</summary>
        public void Drag(Length xDelta, Length yDelta, Angle rDelta)
        {
            Origin = new Position(origin.X + xDelta, origin.Y + yDelta, origin.Z, origin.R + rDelta, origin.AT, origin.BT);
            Dragged?.Invoke(this, new LayerDraggedEventArgs(xDelta, yDelta, rDelta));
        }

        /// <summary>The microscope acquires tiles of this layer.</summary>
        public void AcquireTiles()
        {
            HasAcquiredTiles = true;
            AcquisitionProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        internal TileLayer Copy(Position newOrigin)
        {
            var copy = (TileLayer)CloneAsNew();
            copy.PropertyChanged = null;
            copy.AcquisitionProgressChanged = null;
            copy.AcquistionParameterChanged = null;
            copy.Dragged = null;
            copy.ScanRotationChanged = null;
            copy.HasAcquiredTiles = false;
            copy.origin = newOrigin;
            return copy;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Keeps one parameters object per layer, as the host does for a plug-in.</summary>
    public class LayerDataCache<T> : ILayerDataCache<T> where T : class, IAcquisitionParameters, new()
    {
        private readonly Dictionary<Guid, T> parameters = new Dictionary<Guid, T>();

        public T GetParameters(ILayer layer) => parameters.TryGetValue(layer.Guid, out var found) ? found : null;

        public T GetOrCreateParameters(ILayer layer)
        {
            var found = GetParameters(layer);
            if (found == null)
            {
                parameters[layer.Guid] = found = new T();
            }
            return found;
        }
    }
}
