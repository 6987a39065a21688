using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Common.Manager;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /// <summary>
    /// Contract shared by every ArrayTomo layer helper; adding, renaming or changing the signature
    /// of a member breaks each implementing class and each caller. The creation methods take their
    /// ITileLayerManager or IAnnotationManager as arguments, but CreateNewSampleArrayGroup and
    /// GetAllFrames take none, so an implementation has to keep whatever sample array state those
    /// two work from. The members build on each other: CreateTileArrayGroup takes a sample array
    /// group, and the tile layer methods take a frame and its parent group, so the groups and frame
    /// have to exist first. Callers of GetFrameGroup, GetSampleArrayGroup and
    /// FindFrameThatHasTileLayer have to handle a null result.
    /// </summary>
    public interface IArrayTomoLayerHelper
    {
        /// <summary>
        /// Does this layer belong to the ArrayTomo plugin?
        /// </summary>
        /// <param name="layer">Layer that might belong to the ArrayTomo plugin</param>
        /// <returns>True if belongs to ArrayTomo plugin</returns>
        /// <remarks>If false, likely make cause developer problems if methods are called with this layer</remarks>
        bool IsLayerFromArrayTomo(ILayer layer);

        /// <summary>
        /// Get the type of ArrayTomo Layer this is
        /// </summary>
        /// <param name="layer">Layer who's type we are getting</param>
        /// <returns>Type of layer this is</returns>
        /// <remarks>This Call IsLayerFromArrayTomo under the cover if layer is not from ArrayTomo will return ArrayTomoLayerType.Other</remarks>
        ArrayTomoLayerType GetArrayTomoLayerType(ILayer layer);

        /// <summary>
        /// Is this layer a frame built in Array Tomography?
        /// </summary>
        /// <param name="layer">Layer that might be a frame built in array tomography</param>
        /// <returns>True if is a frame defined in Array Tomography</returns>
        bool IsLayerAFrame(ILayer layer);

        /// <summary>
        /// This gets the group that has the frame
        /// </summary>
        /// <param name="layer">Layer in a group that is a Frame</param>
        /// <returns>null if this is not a valid frame, group a frame resides in</returns>
        ILayerGroup GetFrameGroup(ILayer layer);

        /// <summary>
        /// This gets the group that has the sample array
        /// </summary>
        /// <param name="layer">Layer in a group that is a sample array</param>
        /// <returns>null if this is not a valid sample array, group a sample array resides in</returns>
        ILayerGroup GetSampleArrayGroup(ILayer layer);

        /// <summary>
        /// Create a tile layer for use within a frame
        /// </summary>
        /// <param name="parentGroup">Group destination of tile layer</param>
        /// <param name="frame">Frame the tile layer will be placed an will be sized one to one with the frame</param>
        /// <param name="position">Position of the tile layer, this is in base coordinates and will be adjusted for the rotation of the teh parent frame</param>
        /// <param name="width">width in base units of the layer, typically the same width as the frame</param>
        /// <param name="height">height of the tile unit in base units, typically the same as the frame's height</param>
        /// <param name="rotation">Rotation of tileset, typically the same as the frame's stage rotation</param>
        /// <param name="tileLayerManager">Tile Layer Manager needed to manager the tile layers in the base system</param>
        /// <returns>Tilelayer create, already placed in the parentGroup</returns>
        /// <remarks>If width rotation, and position don't match frame's rotation, this will likely cause problems</remarks>
        ITileLayer CreateTilesetInFrame(ILayerGroup parentGroup, IAnnotationLayer frame, Position position, 
            Length width, Length height, Angle rotation, ITileLayerManager tileLayerManager);

        /// <summary>
        /// This creates a group of tiles that can be added into a sample array
        /// </summary>
        /// <param name="sampleArrayGroup">Group of that has the sample array where the structure of the group will be placed</param>
        /// <returns>Group that has the tile array where tiles can be placed</returns>
        ILayerGroup CreateTileArrayGroup(ILayerGroup sampleArrayGroup);

        /// <summary>
        /// This copies the tile set from one frame into a tile set that will be written into another frame
        /// </summary>
        /// <param name="parentGroup">Group where the tile layer will be placed, usually this is the parent group of the tile layer being copied, we assume this group has already been placed when this is called</param>
        /// <param name="frame">Frame where the tileset that has the array will be copied to</param>
        /// <param name="tileLayerToCopy">Tile layer that is copied</param>
        /// <param name="position">Position where the tile's bounds should start (top left corner)</param>
        /// <returns>The tile layer was added to based on it's path make it the same as the source layer</returns>
        ITileLayer CopyTileSetToFrame(ILayerGroup parentGroup, IAnnotationLayer frame, ITileLayer tileLayerToCopy, Position position);

        /// <summary>
        /// This create a frame layer used in Array Tomography
        /// </summary>
        /// <param name="frameGroup">Group where frame will be placed and its the parent of that group</param>
        /// <param name="position">Position where the frame will start (top left corner)</param>
        /// <param name="width">Width of the frame</param>
        /// <param name="height">Height of the frame</param>
        /// <param name="scanRotation">Ratation of the scan</param>
        /// <param name="stageRotation">Rotation of the stage (typically the same as Scan rotation)</param>
        /// <param name="annotationManager">Layer manager needed to create the annotation in the base system.</param>
        /// <returns>Annotation instance of the new frame made</returns>
        IAnnotationLayer CreateFrameLayer( ILayerGroup frameGroup, Position position, Length width, Length height, Angle scanRotation, Angle stageRotation, 
            IAnnotationManager annotationManager);

        /// <summary>
        /// This creates a group of tiles where the subordinate groups are frames
        /// </summary>
        /// <returns>Group that can hold a sample array build </returns>
        ILayerGroup CreateNewSampleArrayGroup();

        /// <summary>
        /// This gets all the frames in the sample array
        /// </summary>
        /// <returns>enumeration of frames in the sample array</returns>
        IEnumerable<IAnnotationLayer> GetAllFrames();

        /// <summary>
        /// This adjust a position based on it's position and the rotation point and angle of the rotation
        /// </summary>
        /// <param name="rotation">Angle of rotation</param>
        /// <param name="originalPosition">original position</param>
        /// <param name="rotationPoint">Rotation point</param>
        /// <returns>new <see cref="Position"/> that is adjusted based on rotation around the rotation point</returns>
        Position AdjustPostionForRotation(Angle rotation, Position originalPosition, Position rotationPoint);

        /// <summary>
        /// This find the frame layer that containes the tile layer.
        /// </summary>
        /// <param name="tilelayer">Tilelayer in the frame</param>
        /// <returns>null if could not find, otherwise the anotation layer that contains the tile layer</returns>
        /// <remarks>frames have to have a single tile layer to make this work</remarks>
        IAnnotationLayer FindFrameThatHasTileLayer(ITileLayer tilelayer);

        /// <summary>
        /// This takes an angle and normalizes it to the value between 0 and 360
        /// </summary>
        /// <param name="angle"><see cref="Angle"/> to normalize</param>
        /// <returns>An <see cref="Angle"/> that has been mapped the range 0 to 360</returns>
        Angle NormalizeAngleTo360(Angle angle);

        /// <summary>
        /// This moves the view to the frame frame
        /// </summary>
        /// <param name="currentFrame">Current frame that is represented in the view</param>
        /// <param name="targetFrame">Target frame that we want to view</param>
        /// <param name="animate">If the method should perform a smooth panning animation between current frame and target frame, otherwise frames are swapped instantaneously</param>
        void MoveViewToFrame(IAnnotationLayer currentFrame, IAnnotationLayer targetFrame, bool animate);
    }
}
