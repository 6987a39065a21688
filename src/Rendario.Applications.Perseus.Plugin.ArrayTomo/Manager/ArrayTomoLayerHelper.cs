/*
 * Builds and maintains a layer tree of frames and tile layers. A top-level sample array group
 * holds a frames group, whose annotation-layer frames each record, in a FrameParameters entry from
 * the frame cache, the tile layers that belong to them. Tile layers are created or copied into a
 * parent group, named with a "_<frame index>" suffix, ordered by that suffix and registered with
 * their frame. Destroy events drive the cleanup: a destroyed frame deletes its recorded tile
 * layers and renumbers the later frames, and a destroyed tile layer unregisters itself and queues
 * its parent group for deletion if it is left empty. Two System.Timers timers defer name trimming
 * and empty-group deletion onto the dispatcher, using the shared pending lists layersToCleanUp and
 * tilesetArraysToCheckCleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using System.Windows;
using Rendario.Applications.Perseus.Common.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Logging;
using Matrix = System.Windows.Media.Matrix;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    public class ArrayTomoLayerHelper : IArrayTomoLayerHelper
    {
        private const string DeafultSampleArrayName = "Sample Array";
        private const string FrameGroupName = "Frames";

        private ILayersManagerService layersManagerService;
        private ITileLayerCreationService tileLayerCreationService;
        private ILayerDataCache<FrameParameters> frameLayerDataCache;
        private ILayerDataCache<LayerGroupParameters> layerGroupDataCache;
        private IMessageService messageService;
        private IDispatcherService dispatcherService;
        private IViewerService viewerService;
        /// <summary>
        /// Fires 100 ms after the latest renumbering in CorrectFrameIndices; its handler stops it,
        /// so it acts once per renumbering.
        /// </summary>
        private Timer layerNameCleanupTimer = new Timer(100.0);
        /// <summary>
        /// Layers renamed with a temporary trailing trimCharacter, waiting for
        /// LayerNameCleanupTimerOnElapsed to strip it.
        /// </summary>
        private List<ILayer> layersToCleanUp = new List<ILayer>();
        /// <summary>
        /// Appended to names during renumbering and trimmed later; FindTileLayerIndex also strips
        /// it before parsing the index suffix.
        /// </summary>
        private char trimCharacter = '_';

        /// <summary>
        /// Debounce for deleting empty groups: each CleanupLayer restarts it, so groups are checked
        /// only after 200 ms with no further tile layer removals.
        /// </summary>
        private Timer tilesetArrayCleanupTimer = new Timer(200.0);
        /// <summary>
        /// Groups that lost a tile layer; CleanupLayer checks Contains first, so no group is queued
        /// twice.
        /// </summary>
        private List<ILayerGroup> tilesetArraysToCheckCleanup = new List<ILayerGroup>();

        public ArrayTomoLayerHelper(ILayersManagerService layersManagerService ,ITileLayerCreationService tileLayerCreationService,
                                    ILayerDataCache<FrameParameters> frameLayerDataCache, ILayerDataCache<LayerGroupParameters> layerGroupDataCache,
                                    IApplicationService applicationService, IMessageService messageService, IDispatcherService dispatcherService,
                                    IViewerService viewerService)
        {
            this.layersManagerService = layersManagerService;
            this.tileLayerCreationService = tileLayerCreationService;
            this.frameLayerDataCache = frameLayerDataCache;
            this.layerGroupDataCache = layerGroupDataCache;
            this.messageService = messageService;
            this.dispatcherService = dispatcherService;
            this.viewerService = viewerService;

            // This handler is attached once here, unlike the name timer's handler, which is
            // attached and detached on each use.
            tilesetArrayCleanupTimer.Elapsed += TilesetArrayCleanupTimerOnElapsed;

            // Frames loaded with a project already have cached parameters, so they only need their
            // Destroyed handlers and lock state set up again; applicationService is used only here
            // and is not kept.
            applicationService.CurrentProjectChanged += (s, a) =>
            {
                var allLayers = layersManagerService.GetAllLayers();
                foreach (ILayer layer in allLayers)
                {
                    if (layer is IAnnotationLayer && IsLayerAFrame(layer))
                    {
                        var frameLayer = layer as IAnnotationLayer;
                        SetupFrameLayer(frameLayer);
                    }
                }
            };
        }

        /// <summary>
        /// Tile layers are classed as Tileset without a cache lookup, while frames and groups read
        /// their stored type. Any null or non-plugin layer gives None, and IsLayerFromArrayTomo
        /// guarantees the cache lookups below return non-null.
        /// </summary>
        public ArrayTomoLayerType GetArrayTomoLayerType(ILayer layer)
        {
            if (layer != null && IsLayerFromArrayTomo(layer))
            {
                if (layer is ITileLayer)
                {
                    return ArrayTomoLayerType.Tileset;
                }
                
                if (layer is IAnnotationLayer)
                {
                    var parameters = frameLayerDataCache.GetParameters(layer);
                    return parameters.ArrayTomoLayerType;
                }
                
                if (layer is ILayerGroup)
                {
                    var parameters = layerGroupDataCache.GetParameters(layer);
                    return parameters.ArrayTomoLayerType;
                }
            }
            return ArrayTomoLayerType.None;
        }

        /// <summary>
        /// A tile layer counts only if its parent counts, found recursively through FindParent. A
        /// null parent fails all three type checks and yields false, and a layer of any other type
        /// is false.
        /// </summary>
        public bool IsLayerFromArrayTomo(ILayer layer)
        {
            if (layer is ITileLayer)
            {
                return IsLayerFromArrayTomo(layersManagerService.FindParent(layer.Guid));
            }

            if (layer is IAnnotationLayer)
            {
                return frameLayerDataCache.GetParameters(layer) != null;
            }

            return layer is ILayerGroup && layerGroupDataCache.GetParameters(layer) != null;

        }

        public bool IsLayerAFrame(ILayer layer)
        {
            return IsLayerFromArrayTomo(layer) && GetArrayTomoLayerType(layer) == ArrayTomoLayerType.Frame;
        }

        /// <summary>
        /// Climbs to the topmost ancestor, which is the sample array group, then returns the first
        /// direct child stored as FrameGroup, or null when there is none.
        /// </summary>
        public ILayerGroup GetFrameGroup(ILayer layer)
        {
            ILayerGroup parentGroup = FindTopMostParentLayer(layer);
            foreach (ILayer childLayer in parentGroup.Layers)
            {
                if (GetArrayTomoLayerType(childLayer) == ArrayTomoLayerType.FrameGroup)
                {
                    return childLayer as ILayerGroup;
                }
            }

            return null;
        }

        /// <summary>
        /// Only plugin layers get their topmost ancestor; anything else gives null.
        /// </summary>
        public ILayerGroup GetSampleArrayGroup(ILayer layer)
        {
            bool fromArrayTomo = IsLayerFromArrayTomo(layer);
            return fromArrayTomo ? FindTopMostParentLayer(layer) : null;
        }

        /// <summary>
        /// The new group is tagged TilesetArrayGroup in the group cache, which is what makes
        /// IsLayerFromArrayTomo accept it and any tile layers inside it.
        /// </summary>
        public ILayerGroup CreateTileArrayGroup(ILayerGroup sampleArrayGroup)
        {
            var tileSetArrayGroup = layersManagerService.CreateLayerGroup("TileSetArray", sampleArrayGroup);
            var tileSetGroupParams = layerGroupDataCache.GetOrCreateParameters(tileSetArrayGroup);
            tileSetGroupParams.ArrayTomoLayerType = ArrayTomoLayerType.TilesetArrayGroup;
            tileSetArrayGroup.PluginGuid = PluginGuidHolder.Guid;
            tileSetArrayGroup.Permissions = LayerPermission.Custom;
            return tileSetArrayGroup;
        }

        /// <summary>
        /// Precondition: tileLayerToCopy must already be recorded in some frame's Layers, because
        /// its old frame is found through that record. The position is rotated about the new
        /// frame's origin by the difference between the two frame rotations: an old frame at 350°
        /// and a new one at 10° give 10 − 350 = −340°, the same turn as +20°.
        /// </summary>
        public ITileLayer CopyTileSetToFrame(ILayerGroup parentGroup, IAnnotationLayer frame, ITileLayer tileLayerToCopy, Position position)
        {
            var oldFrame = FindFrameThatHasTileLayer(tileLayerToCopy);
            position = AdjustPostionForRotation(DetermineRotationOffset(oldFrame.Rotation, frame.Rotation), position, frame.Origin);
            // The name is left empty because the display name is set after the layer has been
            // moved into its sorted place.
            TileCopyParameters parameters = new TileCopyParameters(string.Empty, parentGroup, position, tileLayerToCopy.PluginGuid);
            var newTileLayer = tileLayerCreationService.CreateCopyOfTileLayer(parameters, tileLayerToCopy);
            if (newTileLayer != null)
            {
                SetupTileLayer(newTileLayer, frame);
                var tileLayerManager = layersManagerService.GetTileLayerManager(newTileLayer);
                if (tileLayerManager.IsScanRotationSupported)
                {
                    var oldFrameLayer = FindFrameThatHasTileLayer(tileLayerToCopy);
                    // The tile's scan angle relative to its old frame is kept: old frame 30° with
                    // scan 45° gives an offset of 15°, so in a frame at 90° the copy scans at
                    // 105°.
                    var angleOffset = DetermineRotationOffset(oldFrameLayer.Rotation, tileLayerToCopy.ScanRotation);
                    newTileLayer.ScanRotation = frame.Rotation + angleOffset;
                }

                var frameParams = frameLayerDataCache.GetParameters(frame);
                // The "_<index>" suffix is what FindTileLayerIndex later parses to sort siblings
                // and what CorrectFrameIndices rewrites.
                string displayName = parentGroup.DisplayName + "_" + frameParams.FrameIndex;
                // Computed before the rename, on siblings only; FindCorrectIndex skips the new
                // layer itself, whose temporary name may have no numeric suffix.
                int orderToInsertInFrame = FindCorrectIndex(newTileLayer, parentGroup, frameParams.FrameIndex);
                layersManagerService.MoveLayer(newTileLayer, parentGroup, orderToInsertInFrame);
                newTileLayer.DisplayName = displayName;
                // This record pairs the tile with its parent group and is read by
                // FindFrameThatHasTileLayer, CleanupFrame and CorrectFrameIndices.
                frameParams.Layers.Add(new LayerData(newTileLayer.Guid, parentGroup.Guid));
                // Unregisters the tile from this frame on destruction and may queue parentGroup
                // for empty-group deletion.
                newTileLayer.Destroyed += (sender, args) => CleanupLayer(frameParams, newTileLayer);
            }

            return newTileLayer;
        }

        /// <summary>
        /// Unlike CopyTileSetToFrame, the layer is not moved or sorted. It is created unrotated and
        /// given the requested scan rotation only when its manager supports scan rotation.
        /// </summary>
        public ITileLayer CreateTilesetInFrame(ILayerGroup parentGroup, IAnnotationLayer frame, Position position, Length width, Length height, Angle rotation, ITileLayerManager tileLayerManager)
        {
            TileCreationParameters parameters = new TileCreationParameters("Tile Set", parentGroup, position, width, height, new Angle(0.0, Angle.AngleUnit.Degrees), tileLayerManager, null);
            var newTileLayer = tileLayerCreationService.CreateTileLayer(parameters); 
            if (newTileLayer != null)
            {
                var tileLayerManager2 = layersManagerService.GetTileLayerManager(newTileLayer);
                if (tileLayerManager2.IsScanRotationSupported)
                {
                    newTileLayer.ScanRotation = rotation;
                }
                SetupTileLayer(newTileLayer, frame);
               
                var frameParams = frameLayerDataCache.GetParameters(frame);
                // If the service names the layer "Tile Set", in frame 3 the layer becomes "Tile
                // Set_3" and the parent group takes "Tile Set".
                string oldName = newTileLayer.DisplayName;
                newTileLayer.DisplayName = oldName + "_" + frameParams.FrameIndex;
                parentGroup.DisplayName = oldName;
                frameParams.Layers.Add(new LayerData(newTileLayer.Guid, parentGroup.Guid));
                newTileLayer.Destroyed += (sender, args) => CleanupLayer(frameParams, newTileLayer);
            }

            return newTileLayer;
        }

        /// <summary>
        /// Frames get Move and Rotate rights, which LockFrame removes once tiles are acquired. The
        /// stage rotation goes to creation, and the scan rotation is then stored as the frame's
        /// Rotation.
        /// </summary>
        public IAnnotationLayer CreateFrameLayer(ILayerGroup frameGroup, Position position, Length width, Length height, Angle scanRotation, Angle stageRotation, IAnnotationManager annotationManager)
        {
            var newFrame = layersManagerService.CreateAnnotationLayer("Frame ", frameGroup, position, stageRotation, width, height, annotationManager);
            newFrame.Rotation = scanRotation;
            newFrame.FillOpacity = 0.10;
            newFrame.Color = System.Drawing.Color.SandyBrown;
            newFrame.Permissions = LayerPermission.Custom | LayerPermission.Move | LayerPermission.Rotate;
            // The parameters are created first, so SetupFrameLayer's GetOrCreateParameters returns
            // this same object, and the index and type set below land in it.
            var frameParams = frameLayerDataCache.GetOrCreateParameters(newFrame);
            SetupFrameLayer(newFrame);
            // The index is the 1-based position in the frame group: a frame added as the fourth
            // child gets index 4 and the name "Frame 4".
            frameParams.FrameIndex = frameGroup.Layers.IndexOf(newFrame) + 1;
            frameParams.ArrayTomoLayerType = ArrayTomoLayerType.Frame;
            newFrame.DisplayName += frameParams.FrameIndex;
            return newFrame;
        }
        /// <summary>
        /// Creates a top-level group tagged SampleArrayGroup and, inside it, the frames group
        /// tagged FrameGroup that GetFrameGroup looks for.
        /// </summary>
        public ILayerGroup CreateNewSampleArrayGroup()
        {
            var sampleArrayGroup = layersManagerService.CreateLayerGroup(DeafultSampleArrayName, null);
            sampleArrayGroup.IsExpanded = true;
            var parameters = layerGroupDataCache.GetOrCreateParameters(sampleArrayGroup);
            parameters.ArrayTomoLayerType = ArrayTomoLayerType.SampleArrayGroup;
            sampleArrayGroup.PluginGuid = PluginGuidHolder.Guid;
            sampleArrayGroup.Permissions = LayerPermission.Delete | LayerPermission.Custom;
            sampleArrayGroup.Permissions &= ~LayerPermission.Cut;
            var frameGroup = layersManagerService.CreateLayerGroup(FrameGroupName, sampleArrayGroup);
            frameGroup.IsExpanded = true;
            var frameGroupParameters = layerGroupDataCache.GetOrCreateParameters(frameGroup);
            frameGroupParameters.ArrayTomoLayerType = ArrayTomoLayerType.FrameGroup;
            frameGroup.PluginGuid = PluginGuidHolder.Guid;
            // Delete and Cut are cleared from the frames group's default permissions, so it stays
            // with its sample array group.
            frameGroup.Permissions &= ~LayerPermission.Delete;
            frameGroup.Permissions &= ~LayerPermission.Cut;

            return sampleArrayGroup;
        }

        /// <summary>
        /// Scans every layer in the manager, not just one frames group, so frames from all sample
        /// arrays are returned; a Frame-typed layer that is not an annotation layer raises an
        /// exception.
        /// </summary>
        public IEnumerable<IAnnotationLayer> GetAllFrames()
        {
            var allLayers = layersManagerService.GetAllLayers();
            var frames = new List<IAnnotationLayer>();
            foreach (ILayer layer in allLayers)
            {
                if (IsLayerFromArrayTomo(layer) && GetArrayTomoLayerType(layer) == ArrayTomoLayerType.Frame)
                {
                    var frameLayer = layer as IAnnotationLayer;
                    if (frameLayer != null)
                    {
                        frames.Add(frameLayer);
                    }
                    else
                    {
                        throw new Exception("Found non-frame layer inside frame group.");
                    }
                }
            }

            return frames;
        }

        /// <summary>
        /// Rotates only X and Y, working in micrometres, about rotationPoint with a WPF Matrix; Z,
        /// R, AT and BT are copied unchanged. For example, (10, 0) rotated by 90° about (0, 0)
        /// gives (0, 10).
        /// </summary>
        public Position AdjustPostionForRotation(Angle rotation, Position originalPosition, Position rotationPoint)
        {
            Matrix matrix = Matrix.Identity;
            matrix.RotateAt(rotation.Degrees, rotationPoint.X.Value.Micrometers, rotationPoint.Y.Value.Micrometers);
            var target = new System.Windows.Point(originalPosition.X.Value.Micrometers, originalPosition.Y.Value.Micrometers);
            target = matrix.Transform(target);
            var newPosition = new Position(new Length(target.X, Length.LengthUnit.Micrometers), new Length(target.Y, Length.LengthUnit.Micrometers), originalPosition.Z, originalPosition.R, originalPosition.AT, originalPosition.BT);
            return newPosition;
        }

        /// <summary>
        /// Looks through the frames group of the tile's sample array and returns the first frame
        /// whose recorded Layers contain the tile's Guid, or null.
        /// </summary>
        public IAnnotationLayer FindFrameThatHasTileLayer(ITileLayer tilelayer)
        {
            var parentGroup = GetFrameGroup(tilelayer);
            var frameMembers = parentGroup.Layers;
            foreach (ILayer member in frameMembers)
            {
                var parameters = frameLayerDataCache.GetParameters(member);
                var layerData = parameters.Layers;
                if (layerData.FirstOrDefault(item => item.LayerGuid == tilelayer.Guid) != null)
                {
                    return member as IAnnotationLayer;
                }
            }

            return null;
        }

        /// <summary>
        /// Brings any angle into [0, 360) by whole turns: 725° becomes 5° and −30° becomes 330°.
        /// </summary>
        public Angle NormalizeAngleTo360(Angle angle)
        {
            double currentAngle = angle.Degrees;
            while (currentAngle >= 360)
            {
                currentAngle -= 360;
            }

            while (currentAngle < 0)
            {
                currentAngle += 360;
            }
            
            return new Angle(currentAngle, Angle.AngleUnit.Degrees);
        }

        /// <summary>
        /// Keeps the view's offset from the current frame's origin, moves it to the target frame
        /// and rotates it about the target origin by the rotation change. With current origin (100,
        /// 100), view centre (110, 100), target origin (500, 100) and a 90° change, the view moves
        /// to (510, 100) and ends at (500, 110).
        /// </summary>
        public void MoveViewToFrame(IAnnotationLayer currentFrame, IAnnotationLayer targetFrame, bool animate)
        {
            Angle currentRotation = currentFrame.Rotation;
            Angle targetRotation = targetFrame.Rotation;
            Angle rotationChange = targetRotation - currentRotation;
            Position targetRotationPnt = targetFrame.Origin;
            Position fieldOfViewCenter = new Position(viewerService.ActualFieldOfView.X, viewerService.ActualFieldOfView.Y);
            Length deltaX = fieldOfViewCenter.X.Value - currentFrame.Origin.X.Value;
            Length deltaY = fieldOfViewCenter.Y.Value - currentFrame.Origin.Y.Value;
            Position relativePositionToNewFrameOrigin = new Position(targetFrame.Origin.X.Value + deltaX,
                targetFrame.Origin.Y.Value + deltaY);
            Position finalPositionTransformed = AdjustPostionForRotation(rotationChange, relativePositionToNewFrameOrigin, targetRotationPnt);
            var fieldOfView = viewerService.ActualFieldOfView;
            fieldOfView.X = finalPositionTransformed.X.Value;
            fieldOfView.Y = finalPositionTransformed.Y.Value;
            // Only the non-animated branch rotates the viewer, at the new centre expressed in
            // metres; the animated branch only recentres.
            if (!animate)
            {
                viewerService.RotateViewerAt(rotationChange.Degrees, new System.Windows.Point(fieldOfView.X.Meters, fieldOfView.Y.Meters));
                viewerService.CenterOn(fieldOfView, false);
            }
            else
            {
                viewerService.CenterOn(fieldOfView, animate);
            }
        }

        /// <summary>
        /// Runs both for new frames and for frames found after a project change, so it relies only
        /// on the cached parameters. The sample array group is resolved now, while the frame is
        /// still in the tree, and kept for the Destroyed handler.
        /// </summary>
        private void SetupFrameLayer(IAnnotationLayer frameLayer)
        {
            FrameParameters parameters = frameLayerDataCache.GetOrCreateParameters(frameLayer);
            ILayerGroup sampleArrayGroup = GetSampleArrayGroup(frameLayer);
            frameLayer.Destroyed += (sender, args) =>
            {
                try
                {
                    // Deleting the tile layers first lets each of their Destroyed handlers
                    // unregister them before the frames are renumbered.
                    CleanupFrame(parameters);
                    ReorganizeSampleArrayTree(sampleArrayGroup);
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex.Message, "InternalError", "ArrayTomoLayerHelper", ex);
                    messageService.ShowError("Error occurred trying to clean up a frame. Message: " + ex.Message, "Error");
                }
            };
            //Lock the frame if any tile layer in it already has acquired tiles
            bool shouldFrameBeLocked = false;
            foreach (LayerData data in parameters.Layers)
            {
                var layer = GetLayerFromGuid(data.LayerGuid);
                if (layer != null)
                {
                    // Hooks cleanup onto layers restored from cached records, matching what
                    // SetupTileLayer and the create and copy methods do for new tiles.
                    layer.Destroyed += (sender, args) => CleanupLayer(parameters, layer);
                    if (layer is ITileLayer)
                    {
                        var tileLayer = layer as ITileLayer;
                        if (tileLayer.HasAcquiredTiles)
                        {
                            shouldFrameBeLocked = true;
                        }
                    }
                }
            }

            if (shouldFrameBeLocked)
            {
                LockFrame(frameLayer);
            }
        }

        /// <summary>
        /// The tile gets Move and Rotate but not Delete. Its frame is locked the first time
        /// acquisition progress reports acquired tiles.
        /// </summary>
        private void SetupTileLayer(ITileLayer tilelayer, IAnnotationLayer containingFrame)
        {
            SetTileLayerPermissions(tilelayer);
            tilelayer.AcquisitionProgressChanged += (sender, args) =>
            {
                if (tilelayer.HasAcquiredTiles)
                {
                    LockFrame(containingFrame);
                }
            };
        }

        private void CleanupFrame(FrameParameters parameters)
        {
            //Clone list because collection will be modified when layers are deleted.
            var layerData = parameters.Layers.ToList();
            // The layers are gathered first because each DeleteLayer fires a Destroyed handler
            // that removes the entry from parameters.Layers.
            var layersToDelete = new List<ILayer>();
            foreach (LayerData data in layerData)
            {
                var layer = GetLayerFromGuid(data.LayerGuid);
                if (layer != null)
                {
                    layersToDelete.Add(layer);
                }
            }

            foreach (ILayer layer in layersToDelete)
            {
                layersManagerService.DeleteLayer(layer);
            }
        }

        /// <summary>
        /// Precondition: the layer must be recorded in parameters. Its parent group is queued and
        /// the debounce restarted, so a group emptied by several deletions is checked once.
        /// </summary>
        private void CleanupLayer(FrameParameters parameters, ILayer layer)
        {
            var item = parameters.Layers.FirstOrDefault(item2 => item2.LayerGuid == layer.Guid);
            parameters.Layers.Remove(item);
            var parentLayer = layersManagerService.FindLayer(item.ParentLayerGuid);
            if (parentLayer is ILayerGroup && !tilesetArraysToCheckCleanup.Contains(parentLayer))
            {
                tilesetArraysToCheckCleanup.Add(parentLayer as ILayerGroup);
                ResetCleanupTimer();
            }
        }

        /// <summary>
        /// A linear search over all layers that returns null when no layer has the Guid.
        /// </summary>
        private ILayer GetLayerFromGuid(Guid guid)
        {
            var layer =
                layersManagerService.GetAllLayers().FirstOrDefault(layer2 => layer2.Guid == guid);
            if (layer != null)
            {
                return layer;
            }

            return null;
        }

        /// <summary>
        /// Climbs through FindParent until it returns the same group it was given, and that group
        /// is the result. A layer with no parent yields null.
        /// </summary>
        private ILayerGroup FindTopMostParentLayer(ILayer layer)
        {
            ILayerGroup parentLayer = layersManagerService.FindParent(layer.Guid);
            while (parentLayer != null)
            {
                var tempParentLayer = parentLayer;
                parentLayer = layersManagerService.FindParent(parentLayer.Guid);
                if (tempParentLayer.Guid == parentLayer.Guid)
                { 
                    break;
                }
            }

            return parentLayer;
        }

        private void SetTileLayerPermissions(ITileLayer tileLayer)
        {
            tileLayer.Permissions = LayerPermission.Custom | LayerPermission.Move | LayerPermission.Rotate;
        }

        /// <summary>
        /// Adds 360 once to negative inputs and does not normalise the difference: first −10°
        /// (350°) and second 20° give −330°, the same turn as +30°.
        /// </summary>
        private Angle DetermineRotationOffset(Angle firstAngle, Angle secondAngle)
        {
            double angle1 = firstAngle.Degrees < 0 ? firstAngle.Degrees + 360 : firstAngle.Degrees;
            double angle2 = secondAngle.Degrees < 0 ? secondAngle.Degrees + 360 : secondAngle.Degrees;
            double angleOffset = angle2 - angle1;
            return Angle.FromDegrees(angleOffset);
        }

        /// <summary>
        /// Keeps only Custom, dropping the Move and Rotate rights that frames are created with.
        /// </summary>
        private void LockFrame(IAnnotationLayer frame)
        {
            frame.Permissions = LayerPermission.Custom;
        }

        /// <summary>
        /// Returns the position, among the siblings other than tilelayer, of the first sibling
        /// whose suffix exceeds frameIndex. With siblings "G_1", "G_2", "G_5" and frameIndex 3 it
        /// returns 2, so the new layer goes before "G_5". Every sibling name must end in
        /// "_&lt;int&gt;".
        /// </summary>
        private int FindCorrectIndex(ITileLayer tilelayer, ILayerGroup parentGroup, int frameIndex)
        {
            int index = 0;
            foreach (ILayer layer in parentGroup.Layers)
            {
                if (!tilelayer.Equals(layer))
                {
                    var indexInGroup = FindTileLayerIndex(layer);
                    if (indexInGroup > frameIndex)
                    {
                        return index;
                    }
                    index++;
                }
            }
            return index;
        }

        /// <summary>
        /// Trailing underscores are stripped before the text after the last '_' is parsed: "Tile
        /// Set_12_" becomes "Tile Set_12" and gives 12. A name with no '_' is parsed whole, and
        /// int.Parse throws on non-numeric text.
        /// </summary>
        private int FindTileLayerIndex(ILayer tilelayer)
        {
            var displayName = tilelayer.DisplayName.TrimEnd(trimCharacter);
            return int.Parse(displayName.Substring(displayName.LastIndexOf('_') + 1));
        }

        private void ReorganizeSampleArrayTree(ILayerGroup sampleArrayGroup)
        {
            var frameGroup = GetFrameGroup(sampleArrayGroup);
            CorrectFrameIndices(frameGroup);
        }

        /// <summary>
        /// Only frames after the first destroyed child are renamed, each to its new 1-based
        /// position among the live children. With frames 1 to 4 and frame 2 destroyed, frame 3
        /// becomes "Frame 2_" and its tiles "&lt;group&gt;_2_", and frame 4 becomes "Frame 3_".
        /// </summary>
        private void CorrectFrameIndices(ILayerGroup frameGroup)
        {
            int frameLayerIndex = 1;
            var frameLayersDestroyed = false;
            foreach (ILayer frameMember in frameGroup.Layers)
            {
                if (frameMember.IsDestroyed)
                {
                    frameLayersDestroyed = true;
                    continue;
                }

                if (frameLayersDestroyed)
                {
                    if (frameMember is IAnnotationLayer)
                    {
                        layersToCleanUp.Add(frameMember);
                        var frameLayer = frameMember as IAnnotationLayer;
                        var frameParameters = frameLayerDataCache.GetParameters(frameLayer);
                        frameParameters.FrameIndex = frameLayerIndex;
                        frameLayer.DisplayName = "Frame " + frameLayerIndex + trimCharacter;
                        foreach (LayerData data in frameParameters.LayerData)
                        {
                            var parent = GetLayerFromGuid(data.ParentLayerGuid);
                            var layerInFrame = GetLayerFromGuid(data.LayerGuid);
                            // Tile names are rebuilt from the parent group's display name,
                            // matching the naming used in CopyTileSetToFrame.
                            layerInFrame.DisplayName = parent.DisplayName + "_" + frameLayerIndex + trimCharacter;
                            layersToCleanUp.Add(layerInFrame);
                        }
                    }
                    else
                    {
                        // Only annotation layers are expected in the frames group, and any other
                        // type stops the renumbering.
                        throw new Exception("Invalid layer type found in the frame group");
                    }
                }

                frameLayerIndex++;
            }

            // The restart makes the 100 ms count from this renumbering. The handler is attached
            // here and detaches itself after running.
            layerNameCleanupTimer.Stop();
            layerNameCleanupTimer.Elapsed += LayerNameCleanupTimerOnElapsed;
            layerNameCleanupTimer.Start();
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, so the renaming is marshalled through the
        /// dispatcher. Every queued name loses its trailing trimCharacter, and errors are logged
        /// and shown to the user.
        /// </summary>
        private void LayerNameCleanupTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            dispatcherService.Invoke(new Action(() =>
            {
                try
                {
                    layerNameCleanupTimer.Stop();
                    foreach (ILayer layer in layersToCleanUp)
                    {
                        layer.DisplayName = layer.DisplayName.TrimEnd(new[] {trimCharacter});
                    }

                    layersToCleanUp.Clear();
                }
                catch (Exception exception)
                {
                    Log.WriteException(exception.Message, "InternalError", "ArrayTomoLayerHelper", exception);
                    messageService.ShowError("Error occurred during cleanup of layer names. Message: " + exception.Message, "Error");
                }
                finally
                {
                    // Detaching in finally ensures the next renumbering attaches the handler
                    // afresh.
                    layerNameCleanupTimer.Elapsed -= LayerNameCleanupTimerOnElapsed;
                }
            }), new object[0]);
        }

        /// <summary>
        /// Stopping and starting the timer pushes the deadline back a full 200 ms, which debounces
        /// bursts of tile layer removals.
        /// </summary>
        private void ResetCleanupTimer()
        {
            tilesetArrayCleanupTimer.Stop();
            tilesetArrayCleanupTimer.Start();
        }

        private void TilesetArrayCleanupTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Stopping makes each burst of removals trigger one check.
            tilesetArrayCleanupTimer.Stop();
            CleanupEmptyTilesetArrayGroups();
        }

        private void CleanupEmptyTilesetArrayGroups()
        {
            dispatcherService.Invoke(new Action(TryCleanupEmptyTilesetArrayGroups), new object[0]);
        }

        /// <summary>
        /// Works on a copy of the pending list and deletes only groups that are still alive and
        /// have no children. The list is cleared only if every deletion succeeds.
        /// </summary>
        private void TryCleanupEmptyTilesetArrayGroups()
        {
            try
            {
                var groups = tilesetArraysToCheckCleanup.ToList();
                foreach (ILayerGroup group in groups)
                {
                    if (!group.IsDestroyed)
                    {
                        if (group.Layers.Count == 0)
                        {
                            layersManagerService.DeleteLayer(group);
                        }
                    }
                }

                tilesetArraysToCheckCleanup.Clear();
            }
            catch (Exception ex)
            {
                string msg = "Error occurred trying to cleanup array tileset groups after tileset destroyed. Message: " + ex.Message;
                Log.WriteException(msg, "InternalError", "ArrayTomoLayerHelper", ex);
                messageService.ShowError(msg, "Error");
            }
        }
    }
}
