/*
 * Gives the button-list device an interlock list and exposes that list's current value and mode
 * through the inherited _list field.
 */
using SOLNOTEC.SDK.Extension;
namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = CPLLCSDKExtensionUIButtonList.cMaximum) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Logs, then builds the interlock list from the inherited device and cover type.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{ent.Name} adding {item} list with {number}");
            return new CPLLCSDKExtensionUIListInterlock(dev, coverType, 100, item, number);
        }

        public string Current
        {
            get
            {
                // Empty string when _list is unset or not an interlock list.
                return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        public void setMode(string mode)
        {
            // Logged even when _list is not an interlock list; the call then does nothing.
            onConsole?.Invoke($"{ent.Name} setting mode {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
