// Plays the Perseus host's part: it creates the stand-in host from stubs/ and the plug-in's classes as the host would,
// then goes through the plug-in's jobs on small sample data and prints what changed after each step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Stub;

namespace ArrayTomo.Example
{
    /// <summary>
    /// Keeps one host and both parameter caches in static fields, so Main and LoadProject (which
    /// runs later, inside Host.OpenProject) work on the same objects that the helper was given.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// PerseusHost implements every service interface the plug-in's classes take here, so this
        /// one object fills all the host arguments below.
        /// </summary>
        private static readonly PerseusHost Host = new PerseusHost();
        /// <summary>
        /// The helper is given these two caches, and LoadProject writes to them directly, so
        /// parameters put back for a loaded project reach the helper through them; entries are
        /// keyed by layer Guid.
        /// </summary>
        private static readonly LayerDataCache<FrameParameters> FrameCache = new LayerDataCache<FrameParameters>();
        private static readonly LayerDataCache<LayerGroupParameters> GroupCache = new LayerDataCache<LayerGroupParameters>();
        /// <summary>
        /// Static so that Print can call GetArrayTomoLayerType; it is set at the start of Main, and
        /// nothing may print before that.
        /// </summary>
        private static ArrayTomoLayerHelper helper;

        private static void Main()
        {
            // Apart from the two caches, every argument is the same host object.
            helper = new ArrayTomoLayerHelper(Host, Host, FrameCache, GroupCache, Host, Host, Host, Host);
            var annotationManager = new AnnotationManager(Host);
            var controller = new TileLayerCollectionController(helper, Host);

            Step("New sample array");
            var sampleArray = helper.CreateNewSampleArrayGroup();
            PrintTree();

            Step("Three frames, turned 0, 30 and 90 degrees");
            // The index places frame i at (600·i, 100·i) um, giving origins (0, 0), (600, 100) and
            // (1200, 200), each 400 x 300 um. ToList makes every frame once, in order, and lets
            // later code index the frames.
            var frames = new[] { 0.0, 30.0, 90.0 }.Select((rotation, i) => helper.CreateFrameLayer(helper.GetFrameGroup(sampleArray),
                Pos(600 * i, 100 * i), Um(400), Um(300), Deg(rotation), Deg(rotation), annotationManager)).ToList();
            PrintTree();

            Step("A tile set array, a tile set in Frame 1, copied to Frames 2 and 3 (50 um in from each frame's origin)");
            var tileSetArray = helper.CreateTileArrayGroup(sampleArray);
            // The cast is needed because Drag and AcquireTiles, used later, exist only on the
            // TileLayer class of stubs/, not on ITileLayer.
            var tileSets = new List<TileLayer> { (TileLayer)helper.CreateTilesetInFrame(tileSetArray, frames[0], Pos(50, 50), Um(200),
                Um(150), frames[0].Rotation, new TileLayerManager(true)) };
            foreach (var frame in frames.Skip(1))
            {
                // For Frame 2 this gives (650, 150) um and for Frame 3 (1250, 250) um. Unlike Pos,
                // this Position leaves Z and R null.
                var position = new Position(frame.Origin.X + Um(50), frame.Origin.Y + Um(50));
                tileSets.Add((TileLayer)helper.CopyTileSetToFrame(tileSetArray, frame, tileSets[0], position));
            }
            PrintTree();

            Step("What the plug-in makes of its layers, and of a note it did not make");
            // With no group it goes to the top level, and with no annotation manager PerseusHost
            // leaves its PluginGuid empty.
            var note = Host.CreateAnnotationLayer("Note", null, Pos(0, 0), Deg(0), Um(10), Um(10), null);
            foreach (var layer in Host.GetAllLayers())
            {
                // The ?? "none" covers layers for which GetSampleArrayGroup returns null.
                Console.WriteLine($"  {layer.DisplayName}: {helper.GetArrayTomoLayerType(layer)}, from ArrayTomo {helper.IsLayerFromArrayTomo(layer)}, " +
                    $"a frame {helper.IsLayerAFrame(layer)}, sample array {helper.GetSampleArrayGroup(layer)?.DisplayName ?? "none"}");
            }
            Console.WriteLine($"  {annotationManager.DisplayName} serves Frame 1: {annotationManager.CanServe(frames[0])}, the note: {annotationManager.CanServe(note)}");
            Console.WriteLine($"  Tile Set_3 lies in {helper.FindFrameThatHasTileLayer(tileSets[2]).DisplayName}; all frames: " +
                string.Join(", ", helper.GetAllFrames().Select(frame => frame.DisplayName)));
            // The note is removed here so that the trees printed later hold only the layers the
            // plug-in made.
            Host.DeleteLayer(note);

            Step("Geometry");
            Console.WriteLine($"  (20, 0) turned 90 degrees about (10, 0): {Format(helper.AdjustPostionForRotation(Deg(90), Pos(20, 0), Pos(10, 0)))}");
            Console.WriteLine($"  -30 and 750 degrees normalised: {helper.NormalizeAngleTo360(Deg(-30)).Degrees}, {helper.NormalizeAngleTo360(Deg(750)).Degrees}");

            Step("Controller in All mode: Tile Set_1 gets 4 columns and 3 rows");
            // The controller gets its layers and its mode before any tile set changes below.
            // ToList<ITileLayer> builds a new list typed by the interface.
            controller.UpdateLayersToControl(tileSets.ToList<ITileLayer>());
            controller.ChangeMode = ApplyChangesOption.All;
            // Each setter raises its own PropertyChanged, so the controller sees two separate
            // changes, first Columns and then Rows.
            tileSets[0].Columns = 4;
            tileSets[0].Rows = 3;
            PrintTileSets(tileSets);

            Step("All mode: Tile Set_1 dragged by (10, 0) um, then turned by 15 degrees");
            // Only X changes; with an rDelta of zero the origin keeps its R.
            tileSets[0].Drag(Um(10), Um(0), Deg(0));
            // The += goes through the ScanRotation setter, which raises ScanRotationChanged with
            // the difference: from 0 to 15 degrees gives a delta of 15.
            tileSets[0].ScanRotation += Deg(15);
            PrintTileSets(tileSets);

            Step("Following mode: Tile Set_2 gets 6 columns (Tile Set_3 follows, Tile Set_1 stays)");
            controller.ChangeMode = ApplyChangesOption.Following;
            tileSets[1].Columns = 6;
            PrintTileSets(tileSets);

            Step("Following mode: Tile Set_2 dragged by (0, 20) um and turned by -20 degrees (Tile Set_3 follows, Tile Set_1 stays)");
            tileSets[1].Drag(Um(0), Um(20), Deg(0));
            // Here the event carries a delta of -20 degrees.
            tileSets[1].ScanRotation -= Deg(20);
            PrintTileSets(tileSets);

            Step("View centred at (20, 10) um in Frame 1, moved to Frame 3 without animation");
            // PerseusHost only stores this centre and ignores the animate flag, so this sets the
            // view's starting point.
            Host.CenterOn(new FieldOfView { X = Um(20), Y = Um(10) }, false);
            // PerseusHost only adds up the angles passed to RotateViewerAt, so PrintView shows the
            // total turn, not an absolute one.
            helper.MoveViewToFrame(frames[0], frames[2], false);
            PrintView();

            Step("View moved back to Frame 1 with animation");
            helper.MoveViewToFrame(frames[2], frames[0], true);
            PrintView();

            Step("Tiles acquired in Frame 1's tile set: Frame 1 locks");
            // HasAcquiredTiles is set before AcquisitionProgressChanged is raised, so any handler
            // already reads true.
            tileSets[0].AcquireTiles();
            PrintTree();

            Step("Frame 2 deleted: its tile set goes, Frame 3 and its tile set become number 2");
            // Deleting a layer in PerseusHost raises its Destroyed event first and then removes it
            // from its parent. The frames and tileSets lists still hold the deleted objects.
            Host.DeleteLayer(frames[1]);
            PrintTree();

            Step("A second tile set array with one tile set in Frame 1");
            var secondArray = helper.CreateTileArrayGroup(sampleArray);
            // This tile set's manager does not support scan rotation, unlike those made earlier.
            var lone = helper.CreateTilesetInFrame(secondArray, frames[0], Pos(250, 200), Um(100), Um(80), frames[0].Rotation,
                new TileLayerManager(false));
            PrintTree();

            Step("That tile set deleted: its empty group goes");
            Host.DeleteLayer(lone);
            PrintTree();

            Step("A project opened whose Frame 1 already holds acquired tiles: it comes out locked");
            // OpenProject clears only the layer tree, not the caches, so parameters of earlier
            // layers stay in them under their Guids.
            Host.OpenProject(() => LoadProject(annotationManager));
            PrintTree();

            Step("The opened project's Frame 1 deleted: its tile set and then its empty group go");
            // Single throws unless the helper reports exactly one frame, so this step depends on
            // the opened project holding just Frame 1.
            Host.DeleteLayer(helper.GetAllFrames().Single());
            PrintTree();
        }

        /// <summary>Puts back the layers and parameters of a saved project, as the host does before it raises CurrentProjectChanged.</summary>
        private static void LoadProject(AnnotationManager annotationManager)
        {
            // The tree is built through the host alone, not the helper, just as a saved project's
            // layers would come back.
            var sampleArray = Host.CreateLayerGroup("Sample Array", null);
            var frameGroup = Host.CreateLayerGroup("Frames", sampleArray);
            var tileSetArray = Host.CreateLayerGroup("Tile Set", sampleArray);
            // Passing the annotation manager lets PerseusHost keep the plug-in's Guid on the frame
            // if the manager accepts the layer.
            var frame = Host.CreateAnnotationLayer("Frame 1", frameGroup, Pos(100, 100), Deg(45), Um(400), Um(300), annotationManager);
            var tileSet = (TileLayer)Host.CreateTileLayer(new TileCreationParameters("Tile Set_1", tileSetArray, Pos(150, 150), Um(200),
                Um(150), Deg(45), new TileLayerManager(true), null));
            // Set directly, so no AcquisitionProgressChanged is raised, as for a layer loaded with
            // tiles already acquired.
            tileSet.HasAcquiredTiles = true;
            foreach (var group in new[] { sampleArray, frameGroup, tileSetArray })
            {
                // sampleArray maps to SampleArrayGroup, frameGroup to FrameGroup, and the
                // remaining group to TilesetArrayGroup.
                GroupCache.GetOrCreateParameters(group).ArrayTomoLayerType = group == sampleArray ? ArrayTomoLayerType.SampleArrayGroup
                    : group == frameGroup ? ArrayTomoLayerType.FrameGroup : ArrayTomoLayerType.TilesetArrayGroup;
            }
            var frameParameters = FrameCache.GetOrCreateParameters(frame);
            frameParameters.ArrayTomoLayerType = ArrayTomoLayerType.Frame;
            frameParameters.FrameIndex = 1;
            // Records the tile set's Guid together with the Guid of the group that holds it.
            frameParameters.Layers.Add(new LayerData(tileSet.Guid, tileSetArray.Guid));
        }

        /// <summary>
        /// Length stores metres, so 50 um becomes 5e-5 m.
        /// </summary>
        private static Length Um(double micrometers) => new Length(micrometers, Length.LengthUnit.Micrometers);

        private static Angle Deg(double degrees) => Angle.FromDegrees(degrees);

        /// <summary>
        /// Z is set to 0 um and R to 0 degrees, not left null.
        /// </summary>
        private static Position Pos(double x, double y) => new Position(Um(x), Um(y), Um(0), Deg(0));

        /// <summary>
        /// The 0.## format hides floating-point noise from the metre-to-micrometre round trip, so
        /// 649.9999999 prints as 650. Value throws if X or Y is null.
        /// </summary>
        private static string Format(Position position) =>
            $"({position.X.Value.Micrometers:0.##}, {position.Y.Value.Micrometers:0.##}) um";

        private static void Step(string title)
        {
            Console.WriteLine();
            Console.WriteLine("== " + title);
        }

        /// <summary>Lets the plug-in's timers (debounce, renaming, empty groups) finish the step first.</summary>
        private static void PrintTree()
        {
            Thread.Sleep(500);
            // Walks the tree from the top-level layers down; Print recurses into groups.
            foreach (var layer in Host.TopLevelLayers)
            {
                Print(layer, "  ");
            }
        }

        private static void PrintTileSets(IEnumerable<TileLayer> tileSets)
        {
            Thread.Sleep(500);
            // Destroyed layers are skipped because the list keeps them after deletion.
            foreach (var tileSet in tileSets.Where(tileSet => !tileSet.IsDestroyed))
            {
                Print(tileSet, "  ");
            }
        }

        private static void Print(ILayer layer, string indent)
        {
            var line = $"{indent}{layer.DisplayName} [{helper.GetArrayTomoLayerType(layer)}] permissions {layer.Permissions}";
            if (layer is IAnnotationLayer frame)
            {
                line += $", origin {Format(frame.Origin)}, rotation {frame.Rotation.Degrees:0.##}";
            }
            if (layer is ITileLayer tileSet)
            {
                line += $", origin {Format(tileSet.Origin)}, scan rotation {tileSet.ScanRotation.Degrees:0.##}, {tileSet.Columns} x {tileSet.Rows} tiles" +
                    (tileSet.HasAcquiredTiles ? ", tiles acquired" : "");
            }
            Console.WriteLine(line);
            // A layer that is not a group yields an empty list, so the loop does nothing; each
            // level down adds two spaces of indent.
            foreach (var child in (layer as ILayerGroup)?.Layers ?? new List<ILayer>())
            {
                Print(child, indent + "  ");
            }
        }

        private static void PrintView()
        {
            // The centre is the last one passed to CenterOn.
            var view = Host.ActualFieldOfView;
            Console.WriteLine($"  viewer centre ({view.X.Micrometers:0.##}, {view.Y.Micrometers:0.##}) um, rotation {Host.ViewerRotation:0.##}");
        }
    }
}
