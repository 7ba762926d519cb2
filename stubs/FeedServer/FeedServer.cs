// Stand-in for the vendor's update server: serves tool manifests and packages on localhost
// from a folder laid out <root>/<productId>/<version>/<architecture>/<file>.
// Run as "FeedServer.exe <root> [port]", or start it in-process with Start.

namespace Stubs;

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>An update feed on localhost over a folder of packages.</summary>
public sealed class FeedServer : IDisposable
{
	private readonly HttpListener _listener = new();
	private readonly string _root;

	/// <summary>Creates a feed over the root folder on the given port, or on a free one.</summary>
	public FeedServer(string root, int port = 0)
	{
		_root = Path.GetFullPath(root);
		BaseUri = new Uri($"http://localhost:{(port != 0 ? port : FreePort())}/");
		_listener.Prefixes.Add(BaseUri.ToString());
	}

	/// <summary>The address of the feed: manifests are at &lt;BaseUri&gt;&lt;productId&gt;.xml.</summary>
	public Uri BaseUri { get; }

	public static void Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("usage: FeedServer.exe <root> [port]");
			Environment.Exit(2);
		}

		using var server = new FeedServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
		server.Start();
		Console.WriteLine($"Serving {server._root} at {server.BaseUri}");
		Thread.Sleep(Timeout.Infinite);
	}

	/// <summary>Starts answering requests.</summary>
	public void Start()
	{
		_listener.Start();
		Task.Run(async () =>
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;

				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception) when (!_listener.IsListening)
				{
					return;
				}

				_ = Task.Run(() => Answer(context));
			}
		});
	}

	/// <summary>Stops the feed.</summary>
	public void Dispose()
	{
		_listener.Close();
	}

	private void Answer(HttpListenerContext context)
	{
		using var response = context.Response;

		try
		{
			var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
			byte[]? body = null;

			if (segments.Length == 1 && segments[0].EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
			{
				body = Manifest(Path.GetFileNameWithoutExtension(segments[0]));
				response.ContentType = "application/xml";
			}
			else if (segments.Length == 4 && !segments.Any(segment => segment is "" or "." or ".."))
			{
				var file = Path.Combine(_root, Path.Combine(segments));
				body = File.Exists(file) ? File.ReadAllBytes(file) : null;
			}

			if (body == null)
			{
				response.StatusCode = 404;
				return;
			}

			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine($"FeedServer: {context.Request.Url} failed: {e.Message}");
			response.StatusCode = 500;
		}
	}

	// The manifest of the highest version folder that holds a file, or null when there is none.
	private byte[]? Manifest(string productId)
	{
		var product = Path.Combine(_root, productId);

		if (!Directory.Exists(product))
		{
			return null;
		}

		var release = Directory.GetDirectories(product)
			.Select(folder => (Folder: folder, Version: Version.TryParse(Path.GetFileName(folder), out var version) ? version : null))
			.Where(candidate => candidate.Version != null && Directory.GetFiles(candidate.Folder, "*", SearchOption.AllDirectories).Length > 0)
			.OrderByDescending(candidate => candidate.Version)
			.FirstOrDefault();

		if (release.Folder == null)
		{
			return null;
		}

		var files = Directory.GetDirectories(release.Folder)
			.SelectMany(architecture => Directory.GetFiles(architecture).OrderBy(file => file).Take(1))
			.ToList();
		var style = files.Any(file => file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) ? "msi" : "portable";
		var xml = new StringBuilder($"<manifest version=\"{release.Version}\" style=\"{style}\">");

		using var sha256 = SHA256.Create();

		foreach (var file in files)
		{
			var relative = string.Join("/", new[] { productId, Path.GetFileName(release.Folder), Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file) }.Select(Uri.EscapeDataString));
			var hash = string.Concat(sha256.ComputeHash(File.ReadAllBytes(file)).Select(b => b.ToString("x2")));
			xml.Append($"<package architecture=\"{SecurityElement.Escape(Path.GetFileName(Path.GetDirectoryName(file)))}\" url=\"{SecurityElement.Escape(relative)}\" size=\"{new FileInfo(file).Length}\" sha256=\"{hash}\"/>");
		}

		return Encoding.UTF8.GetBytes(xml.Append("</manifest>").ToString());
	}

	private static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}
}
