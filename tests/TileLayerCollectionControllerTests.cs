/*
 * Tests how the tile set collection controller spreads a change on one controlled tile set to the
 * others. Property changes pass through the controller's debounce, so those tests poll with
 * WaitFor, while drags and scan rotation changes are expected at once. Tile sets with acquired
 * tiles are left alone, and the change mode picks which neighbours follow. A failed apply, or a
 * layer dropped from control, must not leave changes behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Stub;
using Xunit;
using static Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests.HostFixture;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    /// <summary>Tile sets in three frames turned 0, 90 and 0 degrees, under one controller; the tests' App.config
    /// sets the debounce to 100 ms.</summary>
    public class TileLayerCollectionControllerTests
    {
        private readonly ArrayTomoLayerHelper helper;
        private readonly TileLayerCollectionController controller;
        /// <summary>
        /// These sit at x 0, 500 and 1000 µm in frames turned 0, 90 and 0 degrees; the second and
        /// third are copies of the first, so their scan rotations start at 0, 90 and 0.
        /// </summary>
        private readonly TileLayer first, second, third;

        /// <summary>
        /// xUnit runs this constructor for every test, so each test gets fresh layers and a
        /// controller set to apply changes to all.
        /// </summary>
        public TileLayerCollectionControllerTests()
        {
            var fixture = new HostFixture();
            helper = fixture.Helper;
            var sampleArray = helper.CreateNewSampleArrayGroup();
            var frames = new[] { 0, 90, 0 }.Select((rotation, i) => fixture.AddFrame(sampleArray, 500 * i, 0, rotation)).ToList();
            var tileSetArray = helper.CreateTileArrayGroup(sampleArray);
            first = (TileLayer)fixture.AddTileSet(tileSetArray, frames[0]);
            second = (TileLayer)helper.CopyTileSetToFrame(tileSetArray, frames[1], first, frames[1].Origin);
            third = (TileLayer)helper.CopyTileSetToFrame(tileSetArray, frames[2], first, frames[2].Origin);
            controller = new TileLayerCollectionController(helper, fixture.Host) { ChangeMode = ApplyChangesOption.All };
            controller.UpdateLayersToControl(new[] { first, second, third });
        }

        [Fact]
        public void APropertyChangeReachesTheOtherTileSetsWithoutAcquiredTilesButNotTheirOrigin()
        {
            third.AcquireTiles();

            first.Columns = 4;
            first.Rows = 3;
            first.HorizontalOverlap = 0.1;
            first.VerticalOverlap = 0.2;
            first.Planes = 2;
            first.TilePixelWidth = 1024;
            first.TilePixelHeight = 768;
            first.TileHfw = Um(50);
            first.TotalHfw = Um(200);
            first.Origin = new Position(Um(5), Um(5), Um(0), Deg(15));

            // The wait is on the origin's rotation, which is set last; the X of 500 shows that
            // only the rotation of the origin is passed on, not its position.
            WaitFor(() => second.Origin.R.Value.Degrees == 15);
            Assert.Equal(new object[] { 4, 3, 0.1, 0.2, 2, 1024, 768, 50.0, 200.0 }, new object[] { second.Columns, second.Rows,
                second.HorizontalOverlap, second.VerticalOverlap, second.Planes, second.TilePixelWidth, second.TilePixelHeight,
                second.TileHfw.Micrometers, second.TotalHfw.Micrometers });
            Assert.Equal(500, second.Origin.X.Value.Micrometers, 6);
            // The third tile set has acquired tiles, so it keeps its default of 0 columns.
            Assert.Equal(0, third.Columns);
        }

        [Fact]
        public void APropertyChangeReachesOnlyTheTileSetsTheChangeModePicks()
        {
            controller.ChangeMode = ApplyChangesOption.Following;

            second.Columns = 5;

            WaitFor(() => third.Columns == 5);
            Assert.Equal(0, first.Columns);
        }

        /// <summary>A host whose copy of the channel and plane parameters fails.</summary>
        private class FailingCopyService : ITileLayerCreationService
        {
            public ITileLayer CreateTileLayer(TileCreationParameters parameters) => throw new NotSupportedException();

            public ITileLayer CreateCopyOfTileLayer(TileCopyParameters parameters, ITileLayer source) => throw new NotSupportedException();

            public void CopyParameters(ITileLayer source, IList<ITileLayer> targets) => throw new InvalidOperationException("copy failed");
        }

        [Fact]
        public void ChangesStillReachTheOthersAfterAnApplyFailed()
        {
            // The fixture's controller is detached by handing it an empty list, so only the
            // controller with the failing service reacts.
            controller.UpdateLayersToControl(new ITileLayer[0]);
            new TileLayerCollectionController(helper, new FailingCopyService()) { ChangeMode = ApplyChangesOption.All }
                .UpdateLayersToControl(new[] { first, second, third });

            first.Columns = 4;
            WaitFor(() => second.Columns == 4);
            // This is longer than the 100 ms debounce, so the second change starts a new apply
            // after the failed one.
            Thread.Sleep(200); // let the failed apply finish
            first.Rows = 3;

            WaitFor(() => second.Rows == 3);
        }

        [Fact]
        public void SelectingATileSetIsNotAChange()
        {
            second.Rows = 3;
            // The rows change on the second tile set is still pending when the first is selected,
            // and the first must still receive it.
            first.IsSelected = true;

            WaitFor(() => first.Rows == 3);
        }

        [Fact]
        public void AChangeOnATileSetNoLongerControlledIsDropped()
        {
            first.Columns = 4;
            // Dropping the first tile set from control before the debounce fires must discard its
            // pending change.
            controller.UpdateLayersToControl(new[] { second, third });

            Thread.Sleep(500); // nothing to poll for: the change must not arrive
            Assert.Equal(0, second.Columns);
        }

        [Fact]
        public void ADragMovesTheOthersByTheDragTurnedIntoTheirFrame()
        {
            third.AcquireTiles();

            first.Drag(Um(10), Um(0), Deg(0));

            // The drag (10, 0) turned by the second frame's 90 degrees is (0, 10), so the second
            // moves from (500, 0) to (500, 10); the third has acquired tiles and stays where it
            // is.
            Assert.Equal(500, second.Origin.X.Value.Micrometers, 6);
            Assert.Equal(10, second.Origin.Y.Value.Micrometers, 6);
            Assert.Equal(1000, third.Origin.X.Value.Micrometers, 6);
        }

        [Fact]
        public void AScanRotationChangeTurnsTheOthersByTheSameDeltaWithin0To360()
        {
            first.ScanRotation = Deg(-30);

            // The delta is -30: the second goes from 90 to 60, and the third from 0 to -30, which
            // maps to 330.
            Assert.Equal(60, second.ScanRotation.Degrees, 6);
            Assert.Equal(330, third.ScanRotation.Degrees, 6);
        }

        [Theory]
        [InlineData(ApplyChangesOption.Single, false, false)]
        [InlineData(ApplyChangesOption.Previous, true, false)]
        [InlineData(ApplyChangesOption.Following, false, true)]
        public void TheChangeModePicksWhichTileSetsFollow(ApplyChangesOption mode, bool firstFollows, bool thirdFollows)
        {
            controller.ChangeMode = mode;

            // The second goes from 90 to 100, a delta of 10, which moves each following tile set
            // from 0 to 10.
            second.ScanRotation = Deg(100);

            Assert.Equal(firstFollows ? 10 : 0, first.ScanRotation.Degrees, 6);
            Assert.Equal(thirdFollows ? 10 : 0, third.ScanRotation.Degrees, 6);
        }
    }
}
