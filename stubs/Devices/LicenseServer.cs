// Stands in for the maker's licence server, which can't be had here. It ALWAYS refuses: every
// request, whatever its key, gets 403 with {"licensed":false}, so no driver is ever licensed
// through it. It listens on loopback only and prints each request it handled.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs {
  public class LicenseServer : IDisposable {
    const string refusal = "{\"licensed\":false}";

    readonly HttpListener listener = new HttpListener();
    readonly int port;
    int refusedCount;

    public LicenseServer(int port) {
      this.port = port;
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    // How many requests were answered so far; a test reads it to know its check arrived.
    public int refused {
      get { return Volatile.Read(ref refusedCount); }
    }

    // `license PORT`: runs until Ctrl+C.
    public static int Main(string[] rest) {
      int port;
      if (rest.Length < 1 || !int.TryParse(rest[0], out port)) {
        Console.Error.WriteLine("usage: license PORT");
        return 2;
      }
      ManualResetEvent stop = new ManualResetEvent(false);
      Console.CancelKeyPress += (sender, e) => {
        // Ended by Ctrl+C, the server still closes its port and Main returns 0.
        e.Cancel = true;
        stop.Set();
      };
      try {
        using (LicenseServer server = new LicenseServer(port)) {
          server.Start();
          stop.WaitOne();
        }
      } catch (HttpListenerException e) {
        Console.Error.WriteLine("license: can't listen on port " + port + ": " + e.Message);
        return 1;
      }
      return 0;
    }

    public void Start() {
      listener.Start();
      new Thread(serve) { Name = "license-server", IsBackground = true }.Start();
      Console.WriteLine("license: listening on http://127.0.0.1:" + port + "/ (refuses every request)");
    }

    void serve() {
      while (true) {
        HttpListenerContext context;
        try {
          context = listener.GetContext();
        } catch (Exception) {
          // Dispose closed the listener.
          return;
        }
        try {
          refuse(context);
        } catch (Exception e) {
          // A client that went away must not stop the server.
          Console.WriteLine("license: answering failed: " + e.Message);
        }
      }
    }

    void refuse(HttpListenerContext context) {
      string body;
      using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
        body = reader.ReadToEnd();
      }
      byte[] answer = Encoding.UTF8.GetBytes(refusal);
      context.Response.StatusCode = 403;
      context.Response.ContentType = "application/json";
      context.Response.ContentLength64 = answer.Length;
      context.Response.OutputStream.Write(answer, 0, answer.Length);
      context.Response.Close();
      Interlocked.Increment(ref refusedCount);
      Console.WriteLine("license: refused " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
    }

    public void Dispose() {
      listener.Close();
    }
  }
}
