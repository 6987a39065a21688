using Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager;
using Rendario.Applications.Perseus.Stub;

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
            Helper = new ArrayTomoLayerHelper(Host, Host, FrameCache, GroupCache, Host, Host, Host, Host);
            AnnotationManager = new AnnotationManager(Host);
        }
    }
}
