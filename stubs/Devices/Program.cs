// Stand-ins for the machines the driver talks to and that can't be had here: the LaMetric clock
// (LaMetricClock.cs) and the maker's licence server (LicenseServer.cs). Each runs on loopback.
using System;

namespace Stubs {
  public static class Program {
    public static int Main(string[] args) {
      // The first argument picks the stand-in; the rest are its own.
      string[] rest = args.Length > 0 ? args[1..] : args;
      switch (args.Length > 0 ? args[0] : string.Empty) {
        case "lametric": return LaMetricClock.Main(rest);
        case "license": return LicenseServer.Main(rest);
      }
      Console.Error.WriteLine("usage: lametric PORT KEY | license PORT");
      return 2;
    }
  }
}
