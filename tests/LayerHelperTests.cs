using System.Linq;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Tests
{
    public class LayerHelperTests
    {
        private readonly HostFixture fixture = new HostFixture();

        [Fact]
        public void NewSampleArrayIsATopLevelGroupHoldingFrames()
        {
            var sampleArray = fixture.Helper.CreateNewSampleArrayGroup();

            Assert.Same(sampleArray, fixture.Host.TopLevelLayers.Single());
            Assert.Equal("Sample Array", sampleArray.DisplayName);
            Assert.True(sampleArray.IsExpanded);
            Assert.Equal(PluginGuidHolder.Guid, sampleArray.PluginGuid);
            Assert.Equal(LayerPermission.Delete | LayerPermission.Custom, sampleArray.Permissions);
            Assert.Equal(ArrayTomoLayerType.SampleArrayGroup, fixture.Helper.GetArrayTomoLayerType(sampleArray));
            var frames = (ILayerGroup)sampleArray.Layers.Single();
            Assert.Equal("Frames", frames.DisplayName);
            Assert.True(frames.IsExpanded);
            Assert.Equal(0, (int)(frames.Permissions & (LayerPermission.Delete | LayerPermission.Cut)));
            Assert.Equal(ArrayTomoLayerType.FrameGroup, fixture.Helper.GetArrayTomoLayerType(frames));
        }
    }
}
