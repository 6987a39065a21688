using System;

using Rendario.Applications.Perseus.Plugin.Interfaces;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.ArrayTomo.Manager
{
    /**
     * class: Annotation Manager
     */
    public class AnnotationManager : IAnnotationManager, IPluginDescriptor
    {
        #region Ctor

        public AnnotationManager(IServiceFactory serviceFactory)
        {
           
        }//Ctor

        #endregion Ctor

        #region Properties

        #region AnnotationName

        public string AnnotationDefaultName
        {
            get { return "ArrayTomoFrame"; }
        }

        #endregion AnnotationName

        #endregion Properties

        #region Methods


        #region CanServe

        /**
         * CanServe():
         * This method allows a plugin manager to have a first pass at the layer
         * to see if it can serve it.
         */
        public bool CanServe(IAnnotationLayer layer)
        {
           // The cast throws InvalidCastException for a layer that does not implement
           // ILayerPluginInfo, and a null layer throws NullReferenceException, so callers must
           // pass plugin-aware layers.
           return (((ILayerPluginInfo) layer).PluginGuid == PluginGuid);
        }

        #endregion CanServe

        #region IAnnotationManager Members

        /**
         * OnCreateNewAnnotationLayer():
         * Optionally create a new annotation layer. If the annotation layer is not served back 
         * to the plugin factory, then a new layer will be created that is served by the core plugin
         * (which currently only provides rudimentary functionality).
         * 
         * The plugin layer should only be served if the plugin guid is an exact match.
         * 
         */

        public bool OnCreateNewAnnotationLayer(IAnnotationLayer layer)
        {
            // Same cast rules as CanServe; a non-matching guid hands the layer back to the core
            // plugin.
            if (((ILayerPluginInfo) layer).PluginGuid != PluginGuid)
            {
                return(false);
            }

            return (true);
        }


        #endregion


        #endregion Methods

        #region IPluginDescriptor Members


        public Guid PluginGuid
        {
            // CanServe and OnCreateNewAnnotationLayer both compare against this value, so changing
            // it changes which layers this manager claims.
            get { return (PluginGuidHolder.Guid); }
        }

        /**
         * DisplayName:
         * 
         * Returns:
         * A string for the display name.
         * 
         * Remarks:
         * This property is shown in the plugin listings, etc.
         *
         */
        public string DisplayName
        {
            get { return ("Annotation Manager"); }
        }


        #endregion
    }//class:AnnotationManager
}
