/*
 * Extension helpers for the plugin. GetInfo and SetInfo map a Photo to and from a smart content
 * property bag: album id and author sit at the top level, and photo id, Url and Title sit under
 * the "image" sub-properties. GetDimensions and GetCenteredImage measure and place images, and
 * ProcessAsStream wraps a byte array in a MemoryStream for one callback.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Cache;
using System.IO;

namespace Alnolor.YandexFotki.WLW
{
	public static class Helpers
	{
		/// <summary>
		/// Missing keys come back as 0 or an empty string, so content that was never set yields a
		/// Photo with empty fields.
		/// </summary>
		public static Photo GetInfo (this WindowsLive.Writer.Api.ISmartContent content) {
			return new Photo {
				ParentAlbum = new Album {
					Id = content.Properties.GetInt ("Id", 0),
					Author = content.Properties.GetString ("Author", ""),
				},
				Id = content.Properties.GetSubProperties ("image").GetInt ("Id", 0),
				Url = content.Properties.GetSubProperties ("image").GetString ("Url", ""),
				Title = content.Properties.GetSubProperties ("image").GetString ("Title", ""),
			};
		}

		public static void SetInfo (this WindowsLive.Writer.Api.ISmartContent content, Photo photo) {
			content.Properties.SetInt ("Id", photo.ParentAlbum.Id);
			content.Properties.SetString ("Author", photo.ParentAlbum.Author);
			var image = content.Properties.GetSubProperties ("image");
			image.SetInt ("Id", photo.Id);
			image.SetString ("Url", photo.Url);
			image.SetString ("Title", photo.Title);
		}

		public static Point GetCenter (this Size size) {
			return new Point (size.Width / 2, size.Height / 2);
		}

		public static void ProcessAsStream (this byte[] bytes, Action<Stream> ac) {
			using (var mem = new System.IO.MemoryStream (bytes))
				ac (mem);
		}

		/// <summary>
		/// Reads the image only from the local cache. If it is not cached, the WebException is
		/// swallowed and null is returned, so callers must handle a missing size.
		/// </summary>
		public static Size? GetDimensions (this Photo photo) {
			Size? size = null;
			try {
				using (var wc = new WebClient {
						CachePolicy = new RequestCachePolicy (RequestCacheLevel.CacheOnly),
					})
					wc.DownloadData (photo.Url).ProcessAsStream (
						mem => { using (var image = Image.FromStream (mem)) size = image.Size; }
					);
			} catch (WebException) {
				// so what
			}
			return size;
		}

		/// <summary>
		/// Draws the original at offset (target - original) / 2: a 32x32 bitmap on a 75x75 canvas
		/// lands at (21, 21). A larger original gets a negative offset and is cropped on every
		/// side.
		/// </summary>
		public static Image GetCenteredImage (this Bitmap originalImage, Size size) {
			var image = new Bitmap (size.Width, size.Height);
			using (var graph = Graphics.FromImage (image))
				graph.DrawImage (originalImage, (size - originalImage.Size).GetCenter ());
			return image;
		}
	}
}
