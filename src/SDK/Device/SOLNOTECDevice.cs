namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The property keys a page writes: a signal kind prefix plus an index, both created by the
    /// owner's establishPropertiesUI and establishPropertiesMain.
    /// </summary>
    public static class SOLNOTECDevice
    {
        public const string consoleHeader = "SOLNOTECDevice: ";

        public const string CSIG_DITO = "digital";
        public const string CSIG_SERIAL = "serial";

        public const int IX_LICENSED_OUT = 1;

        public const int IX_PAGE_WARNING = 1;
        public const int IX_PAGE_HEADER = 2;
        public const int IX_ICON_OPEN = 3;
        public const int IX_TITLE_WARNING = 4;
        public const int IX_TEXT_CLOSED = 5;
        public const int IX_TEXT_WARNING = 6;
        public const int IX_SCREEN = 7;
        public const int IX_STATE = 8;
    }
}
