using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// A relay as its driver sees it: the commands the page sends are recorded.
    /// </summary>
    public class RecordingRelay : SOLNOTECRelayDevice
    {
        public readonly List<string> calls = new List<string>();

        public override void setClose() { calls.Add("close"); }

        public override void setOpen() { calls.Add("open"); }
    }

    public class RecordingPlayer : SOLNOTECMediaPlayerDevice
    {
        public readonly List<string> calls = new List<string>();

        public override void setPlay() { calls.Add("play"); }

        public override void setPause() { calls.Add("pause"); }

        public override void setStop() { calls.Add("stop"); }

        public override void setPrevious() { calls.Add("previous"); }

        public override void setNext() { calls.Add("next"); }
    }

    /// <summary>
    /// A relay driver as a driver author writes one: the page is built, established and linked
    /// in the constructor, and each error-free configuration pass does what the LaMetric
    /// Extension does with its page.
    /// </summary>
    public sealed class RelayDriver : CPLLCSDKExtension
    {
        public readonly RecordingRelay relay;
        public readonly CPLLCSDKDeviceRelay page;

        public RelayDriver(RecordingRelay device, CPLLCSDKDeviceSettings settings)
            : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), device, settings, "Relay")
        {
            relay = device;
            page = new CPLLCSDKDeviceRelay(this, device) { onConsole = toConsole, onException = onException };
            Controllers.Add(page);
            page.establishAttributes(ApplyConfigurationItems);
            page.establishProperties();
            page.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                page.RetrieveAttributes();
                page.establishActions();
                page.establishEvents();
                page.handleInitialization();
                onEnd();
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void onInitialize() { page.updateUIInitialize(); }

        public override void onUpdate() { page.updateUI(); }

        public override void Dispose()
        {
            page.Dispose();
            base.Dispose();
        }
    }

    public sealed class MediaPlayerDriver : CPLLCSDKExtension
    {
        public readonly RecordingPlayer player;
        public readonly CPLLCSDKDeviceMediaPlayer page;

        public MediaPlayerDriver(RecordingPlayer device, CPLLCSDKDeviceSettings settings)
            : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), device, settings, "Player")
        {
            player = device;
            page = new CPLLCSDKDeviceMediaPlayer(this, device) { onConsole = toConsole, onException = onException };
            Controllers.Add(page);
            page.establishAttributes(ApplyConfigurationItems);
            page.establishProperties();
            page.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {
                page.RetrieveAttributes();
                page.establishActions();
                page.establishEvents();
                page.handleInitialization();
                onEnd();
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void onInitialize() { page.updateUIInitialize(); }

        public override void onUpdate() { page.updateUI(); }

        public override void Dispose()
        {
            page.Dispose();
            base.Dispose();
        }
    }
}
