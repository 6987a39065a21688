/*
 * Builds one host with the plug-in's helper and annotation manager wired to it, and gives the
 * tests short ways to make lengths, angles, positions, frames and tile sets. The two caches are
 * handed to the helper, so the tests can read back parameters the helper records, or plant their
 * own, through the same fields. WaitFor lets tests wait for work the plug-in finishes later on its
 * timers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Stub;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    /// <summary>The stand-in host with the plug-in's classes created as the host creates them.</summary>
    public class HostFixture
    {
        public readonly PerseusHost Host = new PerseusHost();
        public readonly LayerDataCache<FrameParameters> FrameCache = new LayerDataCache<FrameParameters>();
        public readonly LayerDataCache<LayerGroupParameters> GroupCache = new LayerDataCache<LayerGroupParameters>();
        public readonly ArrayTomoLayerHelper Helper;
        public readonly AnnotationManager AnnotationManager;

        public HostFixture()
        {
            // The same host object is passed for every host service the helper takes.
            Helper = new ArrayTomoLayerHelper(Host, Host, FrameCache, GroupCache, Host, Host, Host, Host);
            AnnotationManager = new AnnotationManager(Host);
        }

        public static Length Um(double micrometers) => new Length(micrometers, Length.LengthUnit.Micrometers);

        public static Angle Deg(double degrees) => Angle.FromDegrees(degrees);

        public static Position Pos(double x, double y) => new Position(Um(x), Um(y), Um(0), Deg(0));

        public IAnnotationLayer AddFrame(ILayerGroup sampleArray, double x, double y, double rotation) =>
            Helper.CreateFrameLayer(Helper.GetFrameGroup(sampleArray), Pos(x, y), Um(100), Um(80), Deg(rotation), Deg(rotation), AnnotationManager);

        /// <summary>
        /// The tile set covers the frame exactly: it has the same origin, the 100 by 80 µm size
        /// AddFrame uses, and the frame's rotation.
        /// </summary>
        public ITileLayer AddTileSet(ILayerGroup tileSetArray, IAnnotationLayer frame, bool scanRotationSupported = true) =>
            Helper.CreateTilesetInFrame(tileSetArray, frame, frame.Origin, Um(100), Um(80), frame.Rotation, new TileLayerManager(scanRotationSupported));

        /// <summary>Waits, at most five seconds, for what the plug-in's timers do.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(20);
            }
            // Checked once more after the loop, so a condition that turns true at the very end
            // still passes.
            Assert.True(condition(), "timed out");
        }
    }
}
