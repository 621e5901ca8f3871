using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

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
    /// A page controller's lifecycle as its driver runs it: established and linked once, then on
    /// every error-free configuration pass retrieved, offered again and initialized.
    /// </summary>
    public interface ICPLLCDeviceExtension : IDisposable
    {
        void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
        void establishProperties();
        void Link();
        void RetrieveAttributes();
        void establishActions();
        void establishEvents();
        void handleInitialization();
        void updateUIInitialize();
        void updateUI();
    }
}
