using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device's list of buttons, one for each of the device's button texts.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECListButtonsDevice parentDevice;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            parentDevice = device;
            // Set before newList runs, so that the list's creation is logged.
            onConsole = owner.onConsole;
            _list = newList(item, number);
            _list.setTexts(device.Buttons);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(
                getListParent(), getListOptions().coverType, 100, item, number
                );
        }

        protected object getListParent()
        {
            return owner.getListParent();
        }

        protected CPLLCSDKExtensionUIListOptions getListOptions()
        {
            return owner.getListOptions();
        }
    }
}
