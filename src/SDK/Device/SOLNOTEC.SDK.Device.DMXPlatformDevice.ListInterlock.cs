/*
 * Builds a button-list device whose list is an interlock-style UI list, and exposes that list's
 * current value and mode through casts.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        /// <summary>
        /// Logs the device name, item and count, then creates the list using the parent's cover
        /// type.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("List Item Name: {0} => {1}/{2}", parentDevice.Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(
                getListParent(), getListOptions().coverType, 100, item, number
                );
        }
        /// <summary>
        /// Gives an empty string when the list is unset or of another type.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        /// <summary>
        /// Always logs the mode, but applies it only when the list is the interlock type.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke("Device.List." + parentDevice.Name + " => MODE:" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
