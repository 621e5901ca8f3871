using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Xunit;

// The tests share the console, the file flags and the pollers' clock, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// What the tests do as the host does it.
    /// </summary>
    public static class Host
    {
        public static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static SOLNOTEC.SDK.LaMetric.Extension create()
        {
            return new SOLNOTEC.SDK.LaMetric.Extension(new DriverControllerCreationArgs(), new DriverImplementationResources());
        }

        /// <summary>
        /// Saves the settings as the host's settings screen does (Apply on the Driver step).
        /// </summary>
        public static ConfigurationItemErrors apply(SOLNOTEC.SDK.Extension.CPLLCSDKExtensionBase driver, params (string name, object value)[] values)
        {
            return driver.ConfigurationController.ApplyConfigurationItems(
                DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "Driver",
                values.ToDictionary(it => it.name, it => (DriverEntityValue?)new DriverEntityValue(it.value)));
        }

        public static bool eventually(Func<bool> condition, int milliseconds = 5000)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }

    /// <summary>
    /// Collects what is written to the console (the controller's console and error log) while
    /// it lives.
    /// </summary>
    public sealed class ConsoleCapture : IDisposable
    {
        private readonly TextWriter _was = Console.Out;
        private readonly StringWriter _text = new StringWriter();
        private readonly TextWriter _synchronized;

        public ConsoleCapture()
        {
            _synchronized = TextWriter.Synchronized(_text);
            Console.SetOut(_synchronized);
        }

        /// <summary>
        /// The synchronized writer locks itself while writing.
        /// </summary>
        public string Text
        {
            get { lock (_synchronized) { return _text.ToString(); } }
        }

        public void Dispose()
        {
            Console.SetOut(_was);
        }
    }
}
