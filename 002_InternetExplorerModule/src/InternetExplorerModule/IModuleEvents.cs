using System.Runtime.InteropServices;

namespace InternetExplorerModule
{
    // Event source interface named by [ComSourceInterfaces] on Main and IEModuleDelegate:
    // the script side receives PluginEvent(text) through IDispatch.
    [ComVisible(true)]
    [Guid("319c0dc3-c77c-4856-a836-5ec2c66ad9b6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IModuleEvents
    {
        /// <summary>
        /// Script event sinks bind PluginEvent by this DispId, so it has to stay 1.
        /// </summary>
        [DispId(1)]
        void PluginEvent(string text);
    }
}
