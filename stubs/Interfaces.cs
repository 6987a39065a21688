// Stands in for the Perseus host's SDK (the interfaces that the host and its plug-ins share), which is not to be had.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface ILayerPluginInfo
    {
        Guid PluginGuid { get; set; }
    }

    public interface ILayer : ILayerPluginInfo
    {
        Guid Guid { get; }
        string DisplayName { get; set; }
        LayerPermission Permissions { get; set; }
        bool IsDestroyed { get; }
        event EventHandler Destroyed;
    }

    public interface ILayerGroup : ILayer
    {
        IList<ILayer> Layers { get; }
        bool IsExpanded { get; set; }
    }

    public interface IAnnotationLayer : ILayer
    {
        Position Origin { get; }
        Angle Rotation { get; set; }
        double FillOpacity { get; set; }
        System.Drawing.Color Color { get; set; }
    }

    public interface ITileLayer : ILayer, INotifyPropertyChanged
    {
        Position Origin { get; set; }
        Angle ScanRotation { get; set; }
        bool HasAcquiredTiles { get; }
        int Columns { get; set; }
        int Rows { get; set; }
        bool AutoHistogramEqualization { get; set; }
        int DisplayPlaneIndex { get; set; }
        double HorizontalOverlap { get; set; }
        double VerticalOverlap { get; set; }
        int PixelFormat { get; set; }
        int Planes { get; set; }
        bool PlanesUnaligned { get; set; }
        int ReferenceChannelIndex { get; set; }
        int ReferencePlaneIndex { get; set; }
        Length TileHfw { get; set; }
        Length TotalHfw { get; set; }
        int TilePixelWidth { get; set; }
        int TilePixelHeight { get; set; }
        int TimeFrames { get; set; }
        event EventHandler AcquisitionProgressChanged;
        event EventHandler AcquistionParameterChanged;
        event EventHandler<LayerDraggedEventArgs> Dragged;
        event EventHandler<RotatedEventArgs> ScanRotationChanged;
    }

    public interface IAnnotationManager
    {
        bool CanServe(IAnnotationLayer layer);
        bool OnCreateNewAnnotationLayer(IAnnotationLayer layer);
    }

    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
        string DisplayName { get; }
    }

    /// <summary>What the host hands a plug-in's managers when it creates them.</summary>
    public interface IServiceFactory
    {
    }

    /// <summary>Parameters that the host keeps for a layer and saves with a project.</summary>
    public interface IAcquisitionParameters
    {
        void Clear();
        void CopyFrom(IAcquisitionParameters iAcquisitionParameters);
        void ResetAcquisition();
    }
}

namespace Rendario.Applications.Perseus.Common.Manager
{
    public interface ITileLayerManager
    {
        bool IsScanRotationSupported { get; }
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    public interface ILayerDataCache<T> where T : IAcquisitionParameters
    {
        /// <returns>The layer's parameters, or null when none were made for it.</returns>
        T GetParameters(ILayer layer);
        T GetOrCreateParameters(ILayer layer);
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    public class TileCreationParameters
    {
        public TileCreationParameters(string name, ILayerGroup parentGroup, Position position, Length width, Length height,
            Angle rotation, ITileLayerManager tileLayerManager, object tag)
        {
            Name = name; ParentGroup = parentGroup; Position = position; Rotation = rotation; TileLayerManager = tileLayerManager;
        }

        public string Name { get; }
        public ILayerGroup ParentGroup { get; }
        public Position Position { get; }
        public Angle Rotation { get; }
        public ITileLayerManager TileLayerManager { get; }
    }

    public class TileCopyParameters
    {
        public TileCopyParameters(string name, ILayerGroup parentGroup, Position position, Guid pluginGuid)
        {
            Name = name; ParentGroup = parentGroup; Position = position; PluginGuid = pluginGuid;
        }

        public string Name { get; }
        public ILayerGroup ParentGroup { get; }
        public Position Position { get; }
        public Guid PluginGuid { get; }
    }

    public interface ILayersManagerService
    {
        IEnumerable<ILayer> GetAllLayers();
        ILayer FindLayer(Guid guid);
        /// <returns>The layer's group; a top-level group is its own parent.</returns>
        ILayerGroup FindParent(Guid guid);
        ILayerGroup CreateLayerGroup(string name, ILayerGroup parent);
        IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup group, Position origin, Angle rotation, Length width, Length height,
            IAnnotationManager annotationManager);
        ITileLayerManager GetTileLayerManager(ITileLayer tileLayer);
        void MoveLayer(ILayer layer, ILayerGroup group, int index);
        void DeleteLayer(ILayer layer);
    }

    public interface ITileLayerCreationService
    {
        ITileLayer CreateTileLayer(TileCreationParameters parameters);
        ITileLayer CreateCopyOfTileLayer(TileCopyParameters parameters, ITileLayer source);
        void CopyParameters(ITileLayer source, IList<ITileLayer> targets);
    }

    public interface IApplicationService
    {
        event EventHandler CurrentProjectChanged;
    }

    public interface IMessageService
    {
        void ShowError(string message, string caption);
    }

    public interface IDispatcherService
    {
        object Invoke(Delegate method, params object[] args);
    }

    public interface IViewerService
    {
        FieldOfView ActualFieldOfView { get; }
        void RotateViewerAt(double angle, System.Windows.Point center);
        void CenterOn(FieldOfView fieldOfView, bool animate);
    }
}

namespace Rendario.Logging
{
    public static class Log
    {
        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Console.WriteLine("[" + category + "] " + source + ": " + message + " (" + exception.GetType().Name + ")");
        }
    }
}
