using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Small helpers between the drivers and the host: available values, the testing switch,
    /// the settings definition and the errors shown beside a setting.
    /// </summary>
    public static class CPLLCIO
    {
        /// <summary>
        /// The environment variable that turns a driver's trace on from its start.
        /// </summary>
        public const string testingVariable = "SOLNOTEC_TESTING";

        /// <summary>
        /// The step the host shows a setting on unless the driver names another.
        /// </summary>
        public const string driverStep = "Driver";

        public static DriverEntityAvailableValue CreateAvailableValue(string id, string text)
        {
            return new DriverEntityAvailableValue(id, text);
        }

        /// <summary>
        /// Only forces the trace on; it has nothing to do with the licence.
        /// </summary>
        public static bool isTesting()
        {
            return Environment.GetEnvironmentVariable(testingVariable) == "1";
        }

        /// <summary>
        /// Completes the settings the drivers added, so the host can show each on a step.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (ConfigurationItem it in items)
            {
                it.StepId = it.StepId ?? driverStep;
                it.Label = it.Label ?? it.Id;
            }
        }

        public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKNodeDevice nd)
        {
            invalid(eDict, nd, "IPAddress", "address");
        }

        public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKNodeDevice nd)
        {
            invalid(eDict, nd, "Username", "user name or password");
        }

        public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKNodeDevice nd)
        {
            invalid(eDict, nd, "LicenseKey", "token");
        }

        public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKNodeDevice nd)
        {
            invalid(eDict, nd, "URL", "URL");
        }

        /// <summary>
        /// Keyed by the setting, so the host shows the message beside the one to correct.
        /// </summary>
        private static void invalid(Dictionary<string, string> eDict, CPLLCSDKNodeDevice nd, string id, string what)
        {
            eDict[id] = string.Format("Invalid {0}, check '{1}'", what, nd.labelOf(id));
        }
    }
}
