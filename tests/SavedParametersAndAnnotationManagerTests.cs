/*
 * Checks the plug-in's saved parameter classes and its annotation manager. Parameters go through a
 * DataContractSerializer round trip as a project save and load would put them. CopyFrom must copy
 * without sharing the list, settings must raise PropertyChanged only on a real change, and the
 * manager must accept only layers that carry the plug-in's GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Xunit;
using static Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests.HostFixture;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    public class SavedParametersAndAnnotationManagerTests
    {
        /// <summary>Writes and reads back the parameters as the host does with a project.</summary>
        private static T RoundTrip<T>(T parameters)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, parameters);
                // Rewinds the stream after writing; reading from the end would find nothing.
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void TheAnnotationManagerServesOnlyLayersWithThePlugInsGuid()
        {
            var fixture = new HostFixture();
            var manager = fixture.AnnotationManager;
            var served = fixture.Host.CreateAnnotationLayer("Frame", null, Pos(0, 0), Deg(0), Um(1), Um(1), manager);
            var other = fixture.Host.CreateAnnotationLayer("Note", null, Pos(0, 0), Deg(0), Um(1), Um(1), null);

            Assert.Equal(PluginGuidHolder.Guid, served.PluginGuid);
            // A layer created with the manager carries the plug-in's GUID, so the manager both
            // serves it and accepts its creation; a layer with no manager is refused both ways.
            Assert.True(manager.CanServe(served) && manager.OnCreateNewAnnotationLayer(served));
            Assert.False(manager.CanServe(other) || manager.OnCreateNewAnnotationLayer(other));
            Assert.Equal("Annotation Manager", manager.DisplayName);
        }

        [Fact]
        public void FrameAndGroupParametersRoundTripAndTheirLayersAreLiveAgain()
        {
            var frame = new FrameParameters { ArrayTomoLayerType = ArrayTomoLayerType.Frame, FrameIndex = 3 };
            var layer = new LayerData(Guid.NewGuid(), Guid.NewGuid());
            frame.Layers.Add(layer);

            var read = RoundTrip(frame);
            // DataContractSerializer builds objects without running their constructors, so adding
            // to the read list checks that Layers still works and is still tied to LayerData: one
            // record read plus one added makes 2.
            read.Layers.Add(new LayerData(Guid.NewGuid(), Guid.NewGuid()));

            Assert.Equal(ArrayTomoLayerType.Frame, read.ArrayTomoLayerType);
            Assert.Equal(3, read.FrameIndex);
            Assert.Equal(layer.LayerGuid, read.Layers[0].LayerGuid);
            Assert.Equal(layer.ParentLayerGuid, read.Layers[0].ParentLayerGuid);
            Assert.Equal(2, read.LayerData.Count);
            var group = new LayerGroupParameters { ArrayTomoLayerType = ArrayTomoLayerType.TilesetArrayGroup };
            Assert.Equal(ArrayTomoLayerType.TilesetArrayGroup, RoundTrip(group).ArrayTomoLayerType);
        }

        [Fact]
        public void CopyFromCopiesTypeIndexAndLayers()
        {
            var source = new FrameParameters { ArrayTomoLayerType = ArrayTomoLayerType.Frame, FrameIndex = 2 };
            source.Layers.Add(new LayerData(Guid.NewGuid(), Guid.NewGuid()));
            var copy = new FrameParameters();

            copy.CopyFrom(source);

            Assert.Equal(ArrayTomoLayerType.Frame, copy.ArrayTomoLayerType);
            Assert.Equal(2, copy.FrameIndex);
            Assert.Equal(source.Layers, copy.Layers);
            // Adding to the copy leaves the source with its single record, so CopyFrom gives the
            // copy its own list.
            copy.Layers.Add(new LayerData(Guid.NewGuid(), Guid.NewGuid()));
            Assert.Single(source.Layers);
            Assert.Equal(copy.Layers, copy.LayerData);
        }

        [Fact]
        public void PluginSettingsRoundTripAndReportOnlyRealChanges()
        {
            var settings = new PluginSettings { IntSetting = 7, BoolSetting = true };
            var changed = new List<string>();
            // The handler is subscribed after the initializer, so the values set there raise
            // nothing that is recorded.
            settings.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);

            // Setting 7 again is no change and must raise nothing; only the switch of BoolSetting
            // to false is reported.
            settings.IntSetting = 7;
            settings.BoolSetting = false;
            var read = RoundTrip(settings);

            Assert.Equal(new[] { "BoolSetting" }, changed);
            Assert.Equal(7, read.IntSetting);
            Assert.False(read.BoolSetting);
        }
    }
}
