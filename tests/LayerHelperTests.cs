/*
 * Tests the layer helper against a fresh host in each test. They cover building the sample array,
 * frame group, frames and tile set groups; telling the plug-in's layers from others; copying tile
 * sets between frames with the rotation difference applied; moving the view between frames; and
 * what follows when frames or tile sets are deleted. Several results arrive later from the
 * plug-in's timers, so those tests poll with WaitFor before asserting. Expected names such as
 * "Frame 2" or "Tile Set_1" carry the frame number the helper assigns.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Stub;
using Xunit;
using static Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests.HostFixture;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    public class LayerHelperTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test starts with an empty
        /// host and empty caches.
        /// </summary>
        private readonly HostFixture fixture = new HostFixture();
        private ArrayTomoLayerHelper Helper => fixture.Helper;
        private PerseusHost Host => fixture.Host;

        /// <summary>
        /// Compares in micrometers to six decimal places, so rounding from the rotation math does
        /// not fail the test.
        /// </summary>
        private static void AssertAt(double x, double y, Position position)
        {
            Assert.Equal(x, position.X.Value.Micrometers, 6);
            Assert.Equal(y, position.Y.Value.Micrometers, 6);
        }

        [Fact]
        public void NewSampleArrayIsATopLevelGroupHoldingFrames()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();

            Assert.Same(sampleArray, Host.TopLevelLayers.Single());
            Assert.Equal("Sample Array", sampleArray.DisplayName);
            Assert.True(sampleArray.IsExpanded);
            Assert.Equal(PluginGuidHolder.Guid, sampleArray.PluginGuid);
            Assert.Equal(LayerPermission.Delete | LayerPermission.Custom, sampleArray.Permissions);
            Assert.Equal(ArrayTomoLayerType.SampleArrayGroup, Helper.GetArrayTomoLayerType(sampleArray));
            var frames = (ILayerGroup)sampleArray.Layers.Single();
            Assert.Equal("Frames", frames.DisplayName);
            Assert.True(frames.IsExpanded);
            // The Frames group must not be deleted or cut on its own; its other permission bits
            // are not checked.
            Assert.Equal(LayerPermission.None, frames.Permissions & (LayerPermission.Delete | LayerPermission.Cut));
            Assert.Equal(ArrayTomoLayerType.FrameGroup, Helper.GetArrayTomoLayerType(frames));
        }

        [Fact]
        public void NewFramesAreNumberedServedByThePlugInAndTurnedByTheScanRotation()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            // A first frame is added so that the next one gets index 2 and the name "Frame 2".
            fixture.AddFrame(sampleArray, 0, 0, 0);

            var frame = Helper.CreateFrameLayer(Helper.GetFrameGroup(sampleArray), Pos(500, 0), Um(100), Um(80), Deg(30), Deg(10),
                fixture.AnnotationManager);

            Assert.Equal("Frame 2", frame.DisplayName);
            Assert.Equal(2, fixture.FrameCache.GetParameters(frame).FrameIndex);
            Assert.Equal(30, frame.Rotation.Degrees);
            Assert.Equal(System.Drawing.Color.SandyBrown, frame.Color);
            Assert.Equal(0.10, frame.FillOpacity);
            // Frames may be moved and turned while none of their tile sets has acquired tiles; see
            // AcquiredTilesLockTheirFrame.
            Assert.Equal(LayerPermission.Custom | LayerPermission.Move | LayerPermission.Rotate, frame.Permissions);
            Assert.Equal(PluginGuidHolder.Guid, frame.PluginGuid);
            Assert.True(fixture.AnnotationManager.CanServe(frame));
        }

        [Fact]
        public void EachKindOfLayerIsClassifiedAndLayersThePlugInDidNotMakeAreNone()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var frame = fixture.AddFrame(sampleArray, 0, 0, 0);
            var tileSetArray = Helper.CreateTileArrayGroup(sampleArray);
            var tileSet = fixture.AddTileSet(tileSetArray, frame);
            // These layers are made straight through the host and are never recorded in the
            // fixture's caches; the loop expects every one of them to be treated as foreign.
            var otherGroup = Host.CreateLayerGroup("Other", null);
            var otherAnnotation = Host.CreateAnnotationLayer("Note", otherGroup, Pos(0, 0), Deg(0), Um(1), Um(1), null);
            var otherTiles = Host.CreateTileLayer(new TileCreationParameters("Tiles", otherGroup, Pos(0, 0), Um(1), Um(1), Deg(0),
                new TileLayerManager(true), null));

            Assert.Equal(ArrayTomoLayerType.Frame, Helper.GetArrayTomoLayerType(frame));
            Assert.Equal(ArrayTomoLayerType.TilesetArrayGroup, Helper.GetArrayTomoLayerType(tileSetArray));
            Assert.Equal(ArrayTomoLayerType.Tileset, Helper.GetArrayTomoLayerType(tileSet));
            Assert.True(Helper.IsLayerAFrame(frame));
            Assert.False(Helper.IsLayerAFrame(tileSet));
            foreach (var other in new ILayer[] { otherGroup, otherAnnotation, otherTiles })
            {
                Assert.False(Helper.IsLayerFromArrayTomo(other));
                Assert.Equal(ArrayTomoLayerType.None, Helper.GetArrayTomoLayerType(other));
                Assert.False(Helper.IsLayerAFrame(other));
                Assert.Null(Helper.GetSampleArrayGroup(other));
            }
        }

        [Fact]
        public void GroupsFramesAndTheFrameOfATileSetAreFound()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var first = fixture.AddFrame(sampleArray, 0, 0, 0);
            var second = fixture.AddFrame(sampleArray, 500, 0, 0);
            var tileSet = fixture.AddTileSet(Helper.CreateTileArrayGroup(sampleArray), second);
            // A frame in a second sample array shows that GetAllFrames collects frames across
            // sample arrays, in creation order.
            var otherFrame = fixture.AddFrame(Helper.CreateNewSampleArrayGroup(), 0, 0, 0);

            Assert.Same(sampleArray, Helper.GetSampleArrayGroup(tileSet));
            Assert.Same(sampleArray.Layers[0], Helper.GetFrameGroup(tileSet));
            // The lookup must pick the second frame, the one AddTileSet recorded the tile set in,
            // not the first.
            Assert.Same(second, Helper.FindFrameThatHasTileLayer(tileSet));
            Assert.Equal(new[] { first, second, otherFrame }, Helper.GetAllFrames());
        }

        [Fact]
        public void NewTileSetArrayIsACustomGroupInTheSampleArray()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();

            var tileSetArray = Helper.CreateTileArrayGroup(sampleArray);

            // The new group goes after the Frames group, at the end of the sample array.
            Assert.Same(tileSetArray, sampleArray.Layers.Last());
            Assert.Equal("TileSetArray", tileSetArray.DisplayName);
            Assert.Equal(ArrayTomoLayerType.TilesetArrayGroup, Helper.GetArrayTomoLayerType(tileSetArray));
            Assert.Equal(LayerPermission.Custom, tileSetArray.Permissions);
        }

        [Fact]
        public void NewTileSetInAFrameIsNamedAfterItsFrameAndRecordedThere()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var frame = fixture.AddFrame(sampleArray, 0, 0, 30);
            var unturnableFrame = fixture.AddFrame(sampleArray, 500, 0, 30);
            var tileSetArray = Helper.CreateTileArrayGroup(sampleArray);

            var tileSet = fixture.AddTileSet(tileSetArray, frame);
            // With scan rotation unsupported by its manager, this tile set's scan rotation stays
            // at 0 even though its frame is turned 30 degrees.
            var unturnable = fixture.AddTileSet(Helper.CreateTileArrayGroup(sampleArray), unturnableFrame, false);

            Assert.Equal("Tile Set_1", tileSet.DisplayName);
            // The group was created as "TileSetArray" and is expected to be renamed once it holds
            // a tile set.
            Assert.Equal("Tile Set", tileSetArray.DisplayName);
            Assert.Equal(30, tileSet.ScanRotation.Degrees);
            Assert.Equal(0, unturnable.ScanRotation.Degrees);
            Assert.Equal(LayerPermission.Custom | LayerPermission.Move | LayerPermission.Rotate, tileSet.Permissions);
            // The frame's parameters hold exactly one record, which links the tile set to its
            // group by their GUIDs.
            var recorded = fixture.FrameCache.GetParameters(frame).Layers.Single();
            Assert.Equal(tileSet.Guid, recorded.LayerGuid);
            Assert.Equal(tileSetArray.Guid, recorded.ParentLayerGuid);
        }

        [Fact]
        public void CopyToAnotherFrameIsTurnedByTheFramesRotationDifference()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var source = fixture.AddFrame(sampleArray, 0, 0, -90);
            var target = fixture.AddFrame(sampleArray, 1000, 0, 0);
            var tileSetArray = Helper.CreateTileArrayGroup(sampleArray);
            var tileSet = fixture.AddTileSet(tileSetArray, source);
            tileSet.ScanRotation = Deg(-80);

            var copy = Helper.CopyTileSetToFrame(tileSetArray, target, tileSet, Pos(1010, 0));

            // From -90 (taken as 270) to 0 is -270 degrees, about the target frame's origin.
            AssertAt(1000, 10, copy.Origin);
            // The scan rotation turns by the same -270: -80 - 270 = -350, which maps into 0 to 360
            // as 10.
            Assert.Equal(10, copy.ScanRotation.Degrees, 6);
            // The copy is named after its target, which is frame 2.
            Assert.Equal("Tile Set_2", copy.DisplayName);
            Assert.Equal(copy.Guid, fixture.FrameCache.GetParameters(target).Layers.Single().LayerGuid);
            Assert.Same(target, Helper.FindFrameThatHasTileLayer(copy));
        }

        [Fact]
        public void CopiesStayInFrameOrderWithinTheirGroup()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            // Ten frames make "Tile Set_10" possible; in plain text order it would sort before
            // "Tile Set_2", so the expected order shows the group is ordered by frame number.
            var frames = Enumerable.Range(0, 10).Select(i => fixture.AddFrame(sampleArray, 500 * i, 0, 0)).ToList();
            var tileSetArray = Helper.CreateTileArrayGroup(sampleArray);
            var tileSet = fixture.AddTileSet(tileSetArray, frames[0]);

            // The copy for frame 10 is made before the one for frame 2, so the group's order
            // cannot come from creation order alone.
            var tenth = Helper.CopyTileSetToFrame(tileSetArray, frames[9], tileSet, Pos(4500, 0));
            var second = Helper.CopyTileSetToFrame(tileSetArray, frames[1], tileSet, Pos(500, 0));

            Assert.Equal(new[] { tileSet, second, tenth }, tileSetArray.Layers);
        }

        [Fact]
        public void PositionsTurnAboutAPointAndAnglesAreMappedInto0To360()
        {
            // (20, 0) is turned 90 degrees about (10, 0): the offset (10, 0) becomes (0, 10),
            // giving (10, 10).
            AssertAt(10, 10, Helper.AdjustPostionForRotation(Deg(90), Pos(20, 0), Pos(10, 0)));
            // -30 + 360 = 330, and 750 - 2 * 360 = 30.
            Assert.Equal(330, Helper.NormalizeAngleTo360(Deg(-30)).Degrees);
            Assert.Equal(30, Helper.NormalizeAngleTo360(Deg(750)).Degrees);
        }

        [Fact]
        public void MovingTheViewKeepsItsPlaceInTheFrameAndTurnsOnlyWithoutAnimation()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var first = fixture.AddFrame(sampleArray, 0, 0, 0);
            var third = fixture.AddFrame(sampleArray, 1000, 0, 90);
            // The view starts at offset (10, 5) from the first frame's origin, unrotated.
            Host.CenterOn(new FieldOfView { X = Um(10), Y = Um(5) }, false);

            Helper.MoveViewToFrame(first, third, false);
            // The offset (10, 5) turned 90 degrees becomes (-5, 10); added to the third frame's
            // origin (1000, 0) it gives (995, 10), and the viewer takes the frame's 90 degrees.
            AssertAt(995, 10, new Position(Host.ActualFieldOfView.X, Host.ActualFieldOfView.Y));
            Assert.Equal(90, Host.ViewerRotation);

            Helper.MoveViewToFrame(third, first, true);
            // Going back, (995, 10) minus (1000, 0) is (-5, 10), which turns -90 degrees back to
            // (10, 5); with animation on, the viewer rotation is left at 90.
            AssertAt(10, 5, new Position(Host.ActualFieldOfView.X, Host.ActualFieldOfView.Y));
            Assert.Equal(90, Host.ViewerRotation);
        }

        [Fact]
        public void AcquiredTilesLockTheirFrame()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var frame = fixture.AddFrame(sampleArray, 0, 0, 0);
            var tileSet = (TileLayer)fixture.AddTileSet(Helper.CreateTileArrayGroup(sampleArray), frame);

            tileSet.AcquireTiles();

            // Once tiles are acquired, the frame keeps only Custom and loses Move and Rotate.
            Assert.Equal(LayerPermission.Custom, frame.Permissions);
        }

        [Fact]
        public void DeletingAMiddleFrameDeletesItsTileSetAndRenumbersTheFollowingFrames()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var frames = new[] { 0, 500, 1000 }.Select(x => fixture.AddFrame(sampleArray, x, 0, 30)).ToList();
            var tileSetArray = Helper.CreateTileArrayGroup(sampleArray);
            // The first frame gets a new tile set; frames 2 and 3 get copies of it, each placed at
            // its own frame's origin.
            var tileSets = frames.Select((frame, i) => i == 0 ? fixture.AddTileSet(tileSetArray, frame)
                : Helper.CopyTileSetToFrame(tileSetArray, frame, tileSetArray.Layers[0] as ITileLayer, frame.Origin)).ToList();

            Host.DeleteLayer(frames[1]);
            var added = fixture.AddFrame(sampleArray, 1500, 0, 30);
            var copy = Helper.CopyTileSetToFrame(tileSetArray, added, tileSets[0], added.Origin); // while "Tile Set_2_" is renamed

            Assert.True(tileSets[1].IsDestroyed);
            Assert.Equal(new[] { frames[0], frames[2], added }, Helper.GetFrameGroup(sampleArray).Layers);
            // The last frame's index drops to 2 as soon as the delete returns, while its display
            // name and its tile set's name change later on a timer, hence the WaitFor.
            Assert.Equal(2, fixture.FrameCache.GetParameters(frames[2]).FrameIndex);
            WaitFor(() => frames[2].DisplayName == "Frame 2" && tileSets[2].DisplayName == "Tile Set_2");
            // The copy into the newly added frame lands after the renumbered tile sets.
            Assert.Equal(new[] { tileSets[0], tileSets[2], copy }, tileSetArray.Layers);
        }

        [Fact]
        public void AnErrorInTheFrameCleanupGoesToTheMessageService()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var frame = fixture.AddFrame(sampleArray, 0, 0, 0);
            // A plain group that is not a frame sits inside the Frames group, so the frame cleanup
            // runs into an unexpected layer.
            Host.CreateLayerGroup("Notes", Helper.GetFrameGroup(sampleArray));
            // Console output is captured because the expected error text is written there; the
            // original writer is put back in finally so later tests are unaffected even if the
            // delete throws.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Host.DeleteLayer(frame);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("[Error] Error occurred trying to clean up a frame. Message: Invalid layer type found in the frame group", output.ToString());
        }

        [Fact]
        public void DeletingTheLastTileSetOfAGroupDeletesTheGroup()
        {
            var sampleArray = Helper.CreateNewSampleArrayGroup();
            var frame = fixture.AddFrame(sampleArray, 0, 0, 0);
            var tileSetArray = Helper.CreateTileArrayGroup(sampleArray);
            var tileSet = fixture.AddTileSet(tileSetArray, frame);

            Host.DeleteLayer(tileSet);

            // The frame's record of the tile set is removed at once, but the empty group is
            // deleted later, so the test polls for it.
            Assert.Empty(fixture.FrameCache.GetParameters(frame).Layers);
            WaitFor(() => tileSetArray.IsDestroyed);
            Assert.DoesNotContain(tileSetArray, sampleArray.Layers);
        }

        [Fact]
        public void AnOpenedProjectsFrameWithAcquiredTilesIsLockedAndCleansUp()
        {
            ILayerGroup tileSetArray = null;
            IAnnotationLayer frame = null, note = null;
            TileLayer tileSet = null;

            // The layers are built inside OpenProject straight through the host, with their
            // plug-in parameters planted in the caches by hand, as a loaded project would have
            // them.
            Host.OpenProject(() =>
            {
                var sampleArray = Host.CreateLayerGroup("Sample Array", null);
                var frames = Host.CreateLayerGroup("Frames", sampleArray);
                tileSetArray = Host.CreateLayerGroup("Tile Set", sampleArray);
                frame = Host.CreateAnnotationLayer("Frame 1", frames, Pos(0, 0), Deg(0), Um(100), Um(80), fixture.AnnotationManager);
                note = Host.CreateAnnotationLayer("Note", null, Pos(0, 0), Deg(0), Um(1), Um(1), null);
                tileSet = (TileLayer)Host.CreateTileLayer(new TileCreationParameters("Tile Set_1", tileSetArray, Pos(0, 0), Um(100), Um(80),
                    Deg(0), new TileLayerManager(true), null));
                // The tile set is marked as having acquired tiles without acquiring any, so
                // locking the frame must come from the opened project's state.
                tileSet.HasAcquiredTiles = true;
                fixture.GroupCache.GetOrCreateParameters(sampleArray).ArrayTomoLayerType = ArrayTomoLayerType.SampleArrayGroup;
                fixture.GroupCache.GetOrCreateParameters(frames).ArrayTomoLayerType = ArrayTomoLayerType.FrameGroup;
                fixture.GroupCache.GetOrCreateParameters(tileSetArray).ArrayTomoLayerType = ArrayTomoLayerType.TilesetArrayGroup;
                var parameters = fixture.FrameCache.GetOrCreateParameters(frame);
                parameters.ArrayTomoLayerType = ArrayTomoLayerType.Frame;
                parameters.FrameIndex = 1;
                parameters.Layers.Add(new LayerData(tileSet.Guid, tileSetArray.Guid));
            });

            // After opening, the frame is locked to Custom because its tile set already has
            // acquired tiles.
            Assert.Equal(LayerPermission.Custom, frame.Permissions);
            Assert.False(Helper.IsLayerFromArrayTomo(note));
            // Deleting the tile set must still clear the planted record and remove the now empty
            // group, which shows the links were restored.
            Host.DeleteLayer(tileSet);
            Assert.Empty(fixture.FrameCache.GetParameters(frame).Layers);
            WaitFor(() => tileSetArray.IsDestroyed);
        }
    }
}
