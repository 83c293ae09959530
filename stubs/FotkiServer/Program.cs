// Stand-in for the photo service and its sign-in (not the real service): a small HttpListener
// program on a loopback port that serves a data folder: <login>/password.txt, then one folder an
// album (its title) holding one image file a photo (its title). Ids follow sorted order.
// Usage: mono FotkiServer.exe PORT [DATA_FOLDER]
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Xml.Linq;

static class Program
{
	static string data;
	static readonly Dictionary<string, string> sessions = new Dictionary<string, string> ();
	// login -> the idkey of the captcha it must answer (null: demanded, not yet drawn)
	static readonly Dictionary<string, string> captchaFor = new Dictionary<string, string> ();
	static readonly Dictionary<string, string> captchaCodes = new Dictionary<string, string> ();
	static readonly Random random = new Random ();

	static void Main (string[] args) {
		data = args.Length > 1 ? args[1] : Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "data");
		var listener = new HttpListener ();
		listener.Prefixes.Add ("http://127.0.0.1:" + int.Parse (args[0]) + "/");
		listener.Start ();
		Console.WriteLine ("listening on http://127.0.0.1:{0}/ with {1}", args[0], data);
		while (true) {
			var context = listener.GetContext ();
			try {
				Handle (context.Request, context.Response);
			} catch (Exception e) {
				Console.WriteLine (e);
				context.Response.StatusCode = 500;
			}
			context.Response.Close ();
		}
	}

	static void Handle (HttpListenerRequest request, HttpListenerResponse response) {
		var path = request.Url.AbsolutePath.Trim ('/').Split ('/').Select (Uri.UnescapeDataString).ToArray ();
		Console.WriteLine ("{0} {1}", request.HttpMethod, request.Url.AbsolutePath);
		if (path[0] == "auth" && request.HttpMethod == "POST") {
			string body;
			using (var reader = new StreamReader (request.InputStream))
				body = reader.ReadToEnd ();
			Write (response, Auth (HttpUtility.ParseQueryString (body), request, response));
		} else if (path[0] == "captcha" && path.Length == 2 && captchaCodes.ContainsKey (path[1])) {
			using (var image = DrawCaptcha (captchaCodes[path[1]]))
				Write (response, image, ImageFormat.Png, "image/png");
		} else if (path[0] == "users" && path.Length == 3 && path[2] == "albums") {
			if (SignedIn (request, response, path[1]))
				Write (response, new XElement ("albums", Albums (path[1]).Select ((album, i) =>
					new XElement ("album", new XAttribute ("id", i + 1), new XAttribute ("title", Path.GetFileName (album))))));
		} else if (path[0] == "users" && path.Length == 4 && path[2] == "album") {
			if (SignedIn (request, response, path[1]))
				Write (response, new XElement ("images", Photos (path[1])
					.Where (photo => photo.Album == int.Parse (path[3]))
					.Select (photo => new XElement ("image",
						new XAttribute ("id", photo.Id),
						new XAttribute ("url", string.Format ("http://{0}/get/{1}/{2}_XL", request.Url.Authority, Uri.EscapeDataString (path[1]), photo.Id)),
						new XAttribute ("title", Path.GetFileNameWithoutExtension (photo.File))))));
		} else if (path[0] == "get" && path.Length == 3) {
			var name = path[2].Split ('_');
			var photo = Photos (path[1]).FirstOrDefault (p => p.Id.ToString () == name[0]);
			var longest = name[1] == "S" ? 150 : name[1] == "XL" ? 800 : name[1] == "orig" ? 0 : -1;
			if (photo == null || longest < 0)
				response.StatusCode = 404;
			else if (longest == 0)
				Write (response, File.ReadAllBytes (photo.File), "image/" + Path.GetExtension (photo.File).TrimStart ('.'));
			else
				using (var original = Image.FromFile (photo.File)) {
					var scale = Math.Min (1.0, (double)longest / Math.Max (original.Width, original.Height));
					using (var scaled = new Bitmap (original, (int)Math.Round (original.Width * scale), (int)Math.Round (original.Height * scale)))
						Write (response, scaled, ImageFormat.Jpeg, "image/jpeg");
				}
		} else
			response.StatusCode = 404;
	}

	/// <summary>
	/// After a wrong password a login must answer a captcha before its password is checked again.
	/// </summary>
	static XElement Auth (System.Collections.Specialized.NameValueCollection form, HttpListenerRequest request, HttpListenerResponse response) {
		var login = form["login"] ?? "";
		string idKey;
		if (captchaFor.TryGetValue (login, out idKey) &&
				!(idKey != null && form["idkey"] == idKey && form["code"] == captchaCodes[idKey])) {
			if (idKey != null)
				captchaCodes.Remove (idKey);
			idKey = Guid.NewGuid ().ToString ("N");
			captchaFor[login] = idKey;
			captchaCodes[idKey] = random.Next (10000, 100000).ToString ();
			Console.WriteLine ("captcha {0} {1}", idKey, captchaCodes[idKey]);
			return new XElement ("response", new XAttribute ("status", "error"), new XAttribute ("exception", 2),
				new XAttribute ("captcha", string.Format ("http://{0}/captcha/{1}", request.Url.Authority, idKey)),
				new XAttribute ("idkey", idKey));
		}
		captchaFor.Remove (login);
		var folder = UserFolder (login);
		var passwordFile = folder == null ? null : Path.Combine (folder, "password.txt");
		if (passwordFile == null || !File.Exists (passwordFile) || File.ReadAllText (passwordFile).Trim () != form["password"]) {
			captchaFor[login] = null;
			return new XElement ("response", new XAttribute ("status", "error"), new XAttribute ("exception", 1));
		}
		var session = Guid.NewGuid ().ToString ("N");
		sessions[session] = login;
		var cookies = new[] { "Session_id=" + session, "yandex_login=" + Uri.EscapeDataString (login) };
		var expires = form["remember"] == "yes" ? "; expires=" + DateTime.UtcNow.AddDays (14).ToString ("R") : "";
		foreach (var cookie in cookies)
			response.Headers.Add ("Set-Cookie", cookie + "; path=/" + expires);
		return new XElement ("response", new XAttribute ("status", "ok"), new XAttribute ("cookie", string.Join (",", cookies)));
	}

	static bool SignedIn (HttpListenerRequest request, HttpListenerResponse response, string login) {
		var cookie = request.Cookies["Session_id"];
		string owner;
		if (cookie != null && sessions.TryGetValue (cookie.Value, out owner) && owner == login)
			return true;
		response.StatusCode = 403;
		return false;
	}

	/// <summary>
	/// The login's folder in the data, null for an unknown login.
	/// </summary>
	static string UserFolder (string login) {
		var folder = Path.Combine (data, login);
		return login.IndexOfAny (Path.GetInvalidFileNameChars ()) < 0 && !login.StartsWith (".") && Directory.Exists (folder) ? folder : null;
	}

	static string[] Albums (string login) {
		var folder = UserFolder (login);
		if (folder == null)
			return new string[0];
		var albums = Directory.GetDirectories (folder);
		Array.Sort (albums, StringComparer.Ordinal);
		return albums;
	}

	class PhotoFile {
		public int Id, Album;
		public string File;
	}

	static List<PhotoFile> Photos (string login) {
		var photos = new List<PhotoFile> ();
		var albums = Albums (login);
		for (int album = 0; album < albums.Length; album++) {
			var files = Directory.GetFiles (albums[album]);
			Array.Sort (files, StringComparer.Ordinal);
			foreach (var file in files)
				photos.Add (new PhotoFile { Id = photos.Count + 1, Album = album + 1, File = file });
		}
		return photos;
	}

	static Bitmap DrawCaptcha (string code) {
		var image = new Bitmap (120, 40);
		using (var graphics = Graphics.FromImage (image))
		using (var font = new Font (FontFamily.GenericSansSerif, 18, FontStyle.Bold)) {
			graphics.Clear (Color.White);
			for (int i = 0; i < 8; i++)
				graphics.DrawLine (Pens.LightGray, random.Next (120), random.Next (40), random.Next (120), random.Next (40));
			for (int i = 0; i < code.Length; i++)
				graphics.DrawString (code[i].ToString (), font, Brushes.DarkBlue, 8 + i * 21, random.Next (2, 10));
		}
		return image;
	}

	static void Write (HttpListenerResponse response, XElement document) {
		Write (response, System.Text.Encoding.UTF8.GetBytes (document.ToString ()), "text/xml; charset=utf-8");
	}

	static void Write (HttpListenerResponse response, Image image, ImageFormat format, string type) {
		using (var stream = new MemoryStream ()) {
			image.Save (stream, format);
			Write (response, stream.ToArray (), type);
		}
	}

	static void Write (HttpListenerResponse response, byte[] bytes, string type) {
		response.ContentType = type;
		response.ContentLength64 = bytes.Length;
		response.OutputStream.Write (bytes, 0, bytes.Length);
	}
}
