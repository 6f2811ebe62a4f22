using System;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The program that owns the panel lists: it hands each device list its console, the
    /// panel the list is shown on and the list's options.
    /// </summary>
    public interface ICPLLCOwner
    {
        Action<string> onConsole { get; }
        object getListParent();
        CPLLCSDKExtensionUIListOptions getListOptions();
    }
}
