using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// Runs the stand-in photo service (stubs/FotkiServer) on a free loopback port for the whole test
/// run, with FOTKI_URL pointing at it before Service is first used.
/// </summary>
static class TestServer
{
	public static readonly int Port = FreePort ();
	static Process server;
	static readonly Dictionary<string, string> captchas = new Dictionary<string, string> ();
	public static string LastIdKey;

	static TestServer () {
		Environment.SetEnvironmentVariable ("FOTKI_URL", "http://127.0.0.1:" + Port + "/");
		AppDomain.CurrentDomain.ProcessExit += delegate { Stop (); };
	}

	static int FreePort () {
		var listener = new TcpListener (IPAddress.Loopback, 0);
		listener.Start ();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop ();
		return port;
	}

	public static void Start () {
		if (server != null)
			return;
		var started = new ManualResetEvent (false);
		server = new Process { StartInfo = new ProcessStartInfo ("mono", "FotkiServer.exe " + Port) {
			WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
			UseShellExecute = false, RedirectStandardOutput = true,
		} };
		server.OutputDataReceived += (sender, e) => {
			if (e.Data == null)
				return;
			var words = e.Data.Split (' ');
			if (words[0] == "listening")
				started.Set ();
			if (words[0] == "captcha")
				lock (captchas) {
					captchas[words[1]] = words[2];
					LastIdKey = words[1];
				}
		};
		server.Start ();
		server.BeginOutputReadLine ();
		Assert.True (started.WaitOne (30000), "the stand-in server did not start");
	}

	public static void Stop () {
		if (server == null)
			return;
		server.Kill ();
		server.WaitForExit ();
		server = null;
	}

	/// <summary>
	/// The code the server drew into the captcha with this idkey (it prints each one).
	/// </summary>
	public static string CaptchaCode (string idKey) {
		for (int i = 0; i < 100; i++) {
			lock (captchas)
				if (idKey != null && captchas.ContainsKey (idKey))
					return captchas[idKey];
			Thread.Sleep (50);
		}
		throw new TimeoutException ("no captcha " + idKey);
	}

	/// <summary>
	/// A Netscape cookies.txt with these cookies for the server, for the wininet stand-in.
	/// </summary>
	public static string WriteCookieFile (CookieCollection cookies) {
		var path = Path.GetTempFileName ();
		using (var writer = new StreamWriter (path))
			foreach (Cookie cookie in cookies)
				writer.WriteLine ("127.0.0.1\tFALSE\t/\tFALSE\t0\t{0}\t{1}", cookie.Name, cookie.Value);
		return path;
	}
}
