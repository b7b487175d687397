// Stand-in for Rhino's SDK (RhinoCommon): plug-ins, and the host's way to load one from its file.
using System.Reflection;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        // Loads the plug-in assembly from its file, creates its PlugIn subclass and calls OnLoad.
        public static PlugIn Load(string assemblyPath)
        {
            Type type = Assembly.LoadFrom(assemblyPath).GetTypes()
                .First(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract);
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            string error = "";
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success)
                throw new InvalidOperationException("plug-in failed to load: " + error);
            return plugIn;
        }
    }
}
