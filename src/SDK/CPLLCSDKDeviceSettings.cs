using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// One driver's settings, shared by its owner and its pages. The driver sets the prompt* and
    /// def* values; the screen control turns them into the has* values the pages read.
    /// </summary>
    public class CPLLCSDKDeviceSettings
    {
        public bool isTesting;
        public bool isExtension;
        public bool isDevice;
        public bool useSaveState;

        public string licenseKey = string.Empty;
        /// <summary>
        /// Empty: the driver is licensed on its own, not as part of a bundle.
        /// </summary>
        public string licenseBundle = string.Empty;

        public bool isTcp;
        public string defHost = string.Empty;
        public int defPort;
        public bool hasLogin;

        /// <summary>
        /// Pages are built unless a driver turns them off.
        /// </summary>
        public bool hasUi = true;
        public bool hasEnableDisable;
        public bool hasEvents;
        public List<string> deviceEvents = new List<string>();

        public string coverType = string.Empty;
        public string uiTitle = string.Empty;
        public string iconClose = string.Empty;
        public string iconOpen = string.Empty;
        public string uiClose = string.Empty;
        public string uiOpen = string.Empty;
        public string uiCloseFeedback = string.Empty;
        public string uiOpenFeedback = string.Empty;

        public bool promptScreen;
        public bool promptClick;
        public bool promptFields;
        public bool promptPin;
        public bool promptAuto;
        public bool promptFeedback;
        public bool promptTileOnly;
        public bool promptPolling;
        public bool promptIcons;

        public bool defClick;
        public bool defFeedback;
        public bool defHome;
        public bool defRoom;
        public bool defTileOnly;

        public bool hasHome;
        public bool hasRoom;
        public bool hasClick;
        public bool hasTileOnly;
        public bool hasPin;
        public bool hasClose;
        public bool hasOpen;
    }
}
