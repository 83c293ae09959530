/*
 * Calls Service and PhotoSize directly against the test server started for each test. Albums and
 * photos get ids in ordinal name order, with photo ids counted across all albums. Each test
 * reaches the server over HTTP with the session cookies that Auth returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using Alnolor.YandexFotki;
using Xunit;

public class ServiceTests
{
	public ServiceTests () {
		TestServer.Start ();
	}

	[Fact]
	public void SignsInAndListsAlbumsWithPhotos () {
		var service = new Service ();
		// The server's cookie attribute joins Session_id and yandex_login with a comma.
		// CookieContainer.SetCookies splits on commas, so both come back in the collection.
		var cookies = service.Auth ("demo", "secret", true, null, null);
		Assert.Equal ("demo", Service.GetStoredUsername (cookies));

		var albums = service.GetAlbumsWithPhotos (cookies, true);

		// Ordinal order puts "Город" first, since Г comes before Л in Unicode. Город holds one
		// photo, so Лето's photos are numbered 2 and 3.
		Assert.Equal (new[] { "Город", "Лето" }, albums.Select (a => a.Title));
		Assert.Equal (new[] { 1, 2 }, albums.Select (a => a.Id));
		Assert.Equal (new[] { "Море", "Поле" }, albums[1].Photos.Select (p => p.Title));
		Assert.Equal (new[] { 2, 3 }, albums[1].Photos.Select (p => p.Id));
		Assert.All (albums, album => Assert.Equal ("demo", album.Author));
		Assert.All (albums, album => Assert.All (album.Photos, photo => Assert.Same (album, photo.ParentAlbum)));
		Assert.Equal ("http://fotki.yandex.ru/users/demo/view/3/", albums[1].Photos[1].PageUrl);
		Assert.Equal (PhotoSize.Sizes.LongestSide800, albums[1].Photos[1].Size);
		// without keep-alive, as after a KeepAliveFailure
		Assert.Equal (3, service.GetAlbumsWithPhotos (cookies, false).Sum (a => a.Photos.Length));
	}

	[Fact]
	public void ReadsTheStoredSessionThroughWininet () {
		// With no stored session there is no yandex_login cookie, so GetStoredUsername gives "".
		Assert.Equal ("", Service.GetStoredUsername (Service.GetYaCookies ()));
		var path = TestServer.WriteCookieFile (new Service ().Auth ("demo", "secret", true, null, null));
		Environment.SetEnvironmentVariable ("WININET_COOKIES", path);
		try {
			var stored = Service.GetYaCookies ();

			Assert.Equal ("demo", Service.GetStoredUsername (stored));
			Assert.Equal (2, new Service ().GetAlbumsWithPhotos (stored, true).Length);
		} finally {
			Environment.SetEnvironmentVariable ("WININET_COOKIES", null);
			File.Delete (path);
		}
	}

	[Fact]
	public void AlbumsWithoutAValidSessionAreForbidden () {
		// The server knows no session "stale", so it answers 403. GetResponse turns that answer
		// into a WebException that still carries the response.
		var cookies = new CookieCollection ();
		cookies.Add (new Cookie ("Session_id", "stale"));
		cookies.Add (new Cookie ("yandex_login", "demo"));

		var error = Assert.Throws<WebException> (() => new Service ().GetAlbumsWithPhotos (cookies, true));

		Assert.Equal (HttpStatusCode.Forbidden, ((HttpWebResponse)error.Response).StatusCode);
	}

	[Fact]
	public void AWrongPasswordIsRefusedThenACaptchaIsDemandedUntilItsCodeIsSent () {
		var service = new Service ();
		var wrong = Assert.Throws<SecurityException> (() => service.Auth ("guest", "wrong", true, null, null));
		Assert.Equal ("Неправильное имя или пароль", wrong.Message);

		var captcha = Assert.Throws<YandexSecurityException> (() => service.Auth ("guest", "guest", true, null, null));
		Assert.StartsWith (Service.Url + "captcha/", captcha.Captcha);
		Assert.Equal ("image/png", WebRequest.Create (captcha.Captcha).GetResponse ().ContentType);
		var again = Assert.Throws<YandexSecurityException> (() => service.Auth ("guest", "guest", true, captcha.IdKey, "wrong"));

		var cookies = service.Auth ("guest", "guest", true, again.IdKey, TestServer.CaptchaCode (again.IdKey));
		Assert.Equal ("guest", Service.GetStoredUsername (cookies));
	}

	[Fact]
	public void PhotoSizesFollowTheAddressSuffix () {
		Assert.Equal (PhotoSize.Sizes.S, PhotoSize.GetSize ("http://host/get/a_b/1_S"));
		Assert.Equal (PhotoSize.Sizes.Original47, PhotoSize.GetSize ("http://host/get/a_b/1_orig"));
		Assert.Throws<ArgumentException> (() => PhotoSize.GetSize ("http://host/get/a/1_XXL"));
		Assert.Equal ("http://host/get/a_b/1_XL", PhotoSize.GetSizeUrl ("http://host/get/a_b/1_S", PhotoSize.Sizes.LongestSide800));

		// GetNecessarySizeUrl leaves Url unchanged, while setting Size rewrites Url.
		var photo = new Photo { Url = "http://host/get/a/1_XL" };
		Assert.Equal ("http://host/get/a/1_S", photo.GetNecessarySizeUrl (PhotoSize.Sizes.S));
		Assert.Equal ("http://host/get/a/1_XL", photo.Url);
		photo.Size = PhotoSize.Sizes.Original47;
		Assert.Equal ("http://host/get/a/1_orig", photo.Url);
	}

	[Fact]
	public void Md5SumHashesFromThePositionToTheEnd () {
		var stream = new MemoryStream (Encoding.ASCII.GetBytes ("xabc"));
		stream.Position = 1;

		Assert.Equal ("900150983CD24FB0D6963F7D28E17F72", stream.GetMd5Sum ());
		Assert.Equal (4, stream.Position);
	}
}
