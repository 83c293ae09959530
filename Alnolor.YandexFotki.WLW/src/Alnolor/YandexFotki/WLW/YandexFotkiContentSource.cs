/*
 * Writer plugin entry point for inserting photos. CreateContent shows CreateContentForm and, on
 * OK, stores the selected photo with the LongestSide800 size into the new content. CreateEditor
 * returns EditContentForm for later editing. GeneratePublishHtml reads the photo back and builds a
 * linked image plus a caption link, adding width and height only when the cached image can be
 * measured.
 */
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Alnolor.YandexFotki.WLW {
	using WindowsLive.Writer.Api;

	[
		WriterPlugin ("26AABC97-D84A-43B6-AFE6-8D70DDE8F49B", "Яндекс.Фотки",
				ImagePath = "fotki.ico",
				PublisherUrl = "http://publisher.example/fotki.html",
				Description = "Встака в блоги фотографий из Яндекс.Фоток"),
		InsertableContentSource ("Яндекс.Фотки"),
	]
	public class YandexFotkiContentSource : SmartContentSource {
		public override SmartContentEditor CreateEditor (ISmartContentEditorSite editorSite) {
			return new EditContentForm ();
		}

		public override DialogResult CreateContent (IWin32Window dialogOwner, ISmartContent newContent) {
			using (var dialog = new CreateContentForm ()) {
				var result = dialog.ShowDialog ();
				if (result == DialogResult.OK)
					foreach (ListViewItem item in dialog.photosView.SelectedItems) {
						var photo = ((Photo)item.Tag);
						// Size is set before SetInfo copies the album id, author, photo id, Url
						// and Title into newContent.
						photo.Size = PhotoSize.Sizes.LongestSide800;
						newContent.SetInfo (photo);
					}
				return result;
			}
		}

		public override string GeneratePublishHtml(
			ISmartContent content, IPublishingContext publishingContext
		) {
			var photo = content.GetInfo ();
			// null when the image is not in the local cache, in which case the img tag gets no
			// width or height.
			var size = photo.GetDimensions ();
			var url = WebUtility.HtmlEncode (photo.Url);
			var pageUrl = WebUtility.HtmlEncode (photo.PageUrl);
			var title = WebUtility.HtmlEncode (photo.Title);
			// {0} is the image URL, {1} the photo page, and {2} the title for both title and alt.
			// {3} is either size attributes such as width="800" height="600" or nothing. {4} is
			// the caption: a page link with the title in guillemets, or the fixed text
			// "Посмотреть" when the title is empty. The URL, page URL and title are HTML-encoded
			// first.
			return string.Format (
@"<a href=""{1}""><img src=""{0}"" {3} title=""{2}"" alt=""{2}"" border=""0""/></a><br/>{4} на <a href=""http://fotki.yandex.ru"">Яндекс.Фотках</a>",
				url,
				pageUrl,
				title,
				size == null ? "" : string.Format (@"width=""{0}"" height=""{1}""", size.Value.Width, size.Value.Height),
				string.IsNullOrEmpty (photo.Title) ? "Посмотреть" :
					string.Format(@"<a href=""{0}"">«{1}»</a>", pageUrl, title)
			);
		}
	}
}
