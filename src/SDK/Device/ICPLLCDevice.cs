namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A page controller that hears its owner's licence state.
    /// </summary>
    public interface ICPLLCDevice
    {
        void licenseStateChanged(bool state);
    }

    /// <summary>
    /// Marks a page controller that builds its page from UI controls on its owner.
    /// </summary>
    public interface ICPLLCDeviceExtension
    {
    }
}
