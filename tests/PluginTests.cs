/*
 * Drives the plug-in the way a host does, against the test server that each constructor starts.
 * Insert sets a WinForms timer before calling CreateContent, so the answer runs on the same thread
 * while the dialog is open, and the checks on the stored content come after CreateContent returns.
 * The demo account has album "Город" with photo 1 "Мост" and album "Лето" with photos 2 and 3;
 * guest has a single photo. Some tests reach protected or private members through reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alnolor.YandexFotki;
using Alnolor.YandexFotki.WLW;
using WindowsLive.Writer.Api;
using Xunit;

/// <summary>
/// The plug-in as the host calls it; the photo dialog is answered from the test while it is open.
/// </summary>
public class PluginTests
{
	/// <summary>
	/// xUnit builds a new instance for each Fact, so every test gets its own content source.
	/// </summary>
	readonly YandexFotkiContentSource source = new YandexFotkiContentSource ();

	/// <summary>
	/// Runs before every test, so each Fact gets the server again, including the test that stops
	/// it.
	/// </summary>
	public PluginTests () {
		TestServer.Start ();
		// as .NET does under a debugger: a control touched off its own thread throws
		Control.CheckForIllegalCrossThreadCalls = true;
	}

	/// <summary>
	/// Searches all descendants. Single throws when no control or more than one control has the
	/// name, so a renamed or duplicated control fails the test here.
	/// </summary>
	static T Find<T> (Control parent, string name) where T : Control {
		return (T)parent.Controls.Find (name, true).Single ();
	}

	/// <summary>
	/// Checks the condition before each wait. It pumps messages with DoEvents between 20 ms sleeps
	/// so the dialog's own work on this thread can go on. It fails through Assert once 30 seconds
	/// have passed.
	/// </summary>
	static void WaitFor (Func<bool> condition) {
		for (var end = DateTime.Now.AddSeconds (30); !condition (); Thread.Sleep (20)) {
			Assert.True (DateTime.Now < end, "timed out");
			Application.DoEvents ();
		}
	}

	/// <summary>
	/// Calls CreateContent, and answers the dialog once it is shown.
	/// </summary>
	DialogResult Insert (ISmartContent content, Action<CreateContentForm> answer) {
		// An assertion thrown in the Tick handler is kept here and the dialog is closed, so
		// CreateContent returns and the failure is raised afterwards on the test's own stack.
		Exception error = null;
		using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
			// A WinForms timer ticks on this thread only while messages are pumped, so the answer
			// runs inside CreateContent once its dialog is visible.
			timer.Tick += delegate {
				var dialog = Application.OpenForms.OfType<CreateContentForm> ().FirstOrDefault ();
				if (dialog == null || !dialog.Visible)
					return;
				// Stopped first because answer pumps messages through WaitFor, and a further tick
				// would run answer again on the same dialog.
				timer.Stop ();
				try {
					answer (dialog);
				} catch (Exception e) {
					error = e;
					dialog.Close ();
				}
			};
			timer.Start ();
			var result = source.CreateContent (null, content);
			// The wrapper keeps the original assertion as its InnerException.
			if (error != null)
				throw new TargetInvocationException (error);
			return result;
		}
	}

	static void SignIn (CreateContentForm dialog, string login, string password) {
		Find<TextBox> (dialog, "username").Text = login;
		Find<TextBox> (dialog, "password").Text = password;
		Find<Button> (dialog, "initButton").PerformClick ();
	}

	/// <summary>
	/// Signs in as demo on each call and looks the photo up across all albums. Single throws when
	/// the id is not listed.
	/// </summary>
	static Photo ListedPhoto (int id) {
		var service = new Service ();
		return service.GetAlbumsWithPhotos (service.Auth ("demo", "secret", true, null, null), true)
			.SelectMany (album => album.Photos).Single (photo => photo.Id == id);
	}

	/// <summary>
	/// Finds the plug-in type through the same reflection the example host uses, then loads the
	/// icon named by ImagePath as a resource beside that type.
	/// </summary>
	[Fact]
	public void TheHostFindsThePluginWithItsNameAndIcon () {
		var type = typeof (YandexFotkiContentSource).Assembly.GetTypes ()
			.Single (t => t.IsDefined (typeof (WriterPluginAttribute), false));
		var plugin = (WriterPluginAttribute)type.GetCustomAttributes (typeof (WriterPluginAttribute), false)[0];
		var menu = (InsertableContentSourceAttribute)type.GetCustomAttributes (typeof (InsertableContentSourceAttribute), false)[0];

		Assert.Equal ("Яндекс.Фотки", plugin.Name);
		Assert.Equal ("Яндекс.Фотки", menu.MenuText);
		using (var icon = new Bitmap (type, plugin.ImagePath))
			Assert.Equal (new Size (32, 32), icon.Size);
	}

	[Fact]
	public void InsertsTheChosenPhotoAt800Pixels () {
		var content = new SmartContent ();

		var result = Insert (content, dialog => {
			SignIn (dialog, "demo", "secret");
			WaitFor (() => dialog.photosView.Items.Count == 3);
			Assert.Equal (new[] { "Город", "Лето" }, dialog.photosView.Groups.Cast<ListViewGroup> ().Select (g => g.Header));
			WaitFor (() => dialog.photosView.Items.Cast<ListViewItem> ().All (item => item.ImageKey != "0"));
			dialog.photosView.Items[2].Selected = true;
			Find<Button> (dialog, "okButton").PerformClick ();
		});

		Assert.Equal (DialogResult.OK, result);
		var photo = content.GetInfo ();
		Assert.Equal (Service.Url + "get/demo/3_XL", photo.Url);
		Assert.Equal ("Поле", photo.Title);
		Assert.Equal (3, photo.Id);
		Assert.Equal (2, photo.ParentAlbum.Id);
		Assert.Equal ("demo", photo.ParentAlbum.Author);
	}

	[Fact]
	public void ADoubleClickInsertsThePhoto () {
		var content = new SmartContent ();

		var result = Insert (content, dialog => {
			SignIn (dialog, "demo", "secret");
			WaitFor (() => dialog.photosView.Items.Count == 3);
			dialog.photosView.Items[0].Selected = true;
			// OnDoubleClick is protected, so it is invoked through reflection to raise the list's
			// DoubleClick as a real double click would.
			typeof (Control).GetMethod ("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke (dialog.photosView, new object[] { EventArgs.Empty });
		});

		Assert.Equal (DialogResult.OK, result);
		Assert.Equal ("Мост", content.GetInfo ().Title);
	}

	[Fact]
	public void AStoredSessionFillsInTheLoginAndCancelStoresNothing () {
		// a new host process: no session from an earlier dialog
		typeof (CreateContentForm).GetField ("_lastCookies", BindingFlags.NonPublic | BindingFlags.Static).SetValue (null, null);
		// Names a file holding a fresh demo session as the stored browser session. The finally
		// block clears the variable and deletes the file so later tests find no stored session.
		var path = TestServer.WriteCookieFile (new Service ().Auth ("demo", "secret", true, null, null));
		Environment.SetEnvironmentVariable ("WININET_COOKIES", path);
		var content = new SmartContent ();
		try {
			var result = Insert (content, dialog => {
				var password = Find<TextBox> (dialog, "password");
				Assert.Equal ("demo", Find<TextBox> (dialog, "username").Text);
				Assert.True (password.UseSystemPasswordChar);
				Assert.NotEqual ("", password.Text);
				Find<Button> (dialog, "initButton").PerformClick ();
				WaitFor (() => dialog.photosView.Items.Count == 3);
				dialog.photosView.Items[0].Selected = true;
				Find<Button> (dialog, "cancelButton").PerformClick ();
			});

			Assert.Equal (DialogResult.Cancel, result);
			// Cancel leaves the content without a stored address, so GetInfo gives an empty Url.
			Assert.Equal ("", content.GetInfo ().Url);
		} finally {
			Environment.SetEnvironmentVariable ("WININET_COOKIES", null);
			File.Delete (path);
		}
	}

	[Fact]
	public void AWrongPasswordIsShownThenTheCaptchaCodeIsSentWithTheNextTry () {
		var content = new SmartContent ();

		var result = Insert (content, dialog => {
			var error = Find<Label> (dialog, "errorLabel");
			var captcha = Find<PictureBox> (dialog, "codePictureBox");
			var initButton = Find<Button> (dialog, "initButton");
			TestServer.LastIdKey = null;
			SignIn (dialog, "guest", "wrong");
			WaitFor (() => error.Visible);
			Assert.Equal ("Неправильное имя или пароль", error.Text);

			SignIn (dialog, "guest", "guest");
			WaitFor (() => captcha.Visible);
			Assert.False (error.Visible);
			Assert.Equal (new Size (120, 40), captcha.Image.Size);

			// a wrong code brings a new captcha into the one already shown
			var first = TestServer.LastIdKey;
			Find<TextBox> (dialog, "codeTextBox").Text = "0";
			initButton.PerformClick ();
			// Waits for the button to be enabled again before checking that the error label stayed
			// hidden.
			WaitFor (() => initButton.Enabled);
			Assert.False (error.Visible);
			WaitFor (() => TestServer.LastIdKey != first);

			Find<TextBox> (dialog, "codeTextBox").Text = TestServer.CaptchaCode (TestServer.LastIdKey);
			initButton.PerformClick ();
			WaitFor (() => dialog.photosView.Items.Count == 1);
			Assert.False (captcha.Visible);
			Find<Button> (dialog, "cancelButton").PerformClick ();
		});

		Assert.Equal (DialogResult.Cancel, result);
	}

	[Fact]
	public void NoServiceShowsAnUnknownError () {
		// With no server the sign-in request fails. The finally block restarts the server for the
		// tests that follow in this process.
		TestServer.Stop ();
		try {
			Insert (new SmartContent (), dialog => {
				SignIn (dialog, "demo", "secret");
				var error = Find<Label> (dialog, "errorLabel");
				WaitFor (() => error.Visible);
				Assert.Equal ("Неизвестная ошибка", error.Text);
				Find<Button> (dialog, "cancelButton").PerformClick ();
			});
		} finally {
			TestServer.Start ();
		}
	}

	[Fact]
	public void TheEditorPreviewsSizeSAndRewritesTheStoredSize () {
		var content = new SmartContent ();
		content.SetInfo (ListedPhoto (1));
		var edits = 0;

		using (var editor = source.CreateEditor (null)) {
			editor.ContentEdited += delegate { edits++; };
			var preview = Find<PictureBox> (editor, "photoBox");
			editor.SelectedContent = content;

			var sizes = Enum.GetNames (typeof (PhotoSize.Sizes));
			Assert.Equal (sizes, Find<FlowLayoutPanel> (editor, "sizesLayout").Controls.Cast<Control> ().Select (c => c.Name));
			Assert.True (Find<RadioButton> (editor, "LongestSide800").Checked);
			WaitFor (() => preview.Image.Width == 150);
			edits = 0;

			Find<RadioButton> (editor, "Original47").Checked = true;

			Assert.Equal (1, edits);
			Assert.False (Find<RadioButton> (editor, "LongestSide800").Checked);
			Assert.Equal (Service.Url + "get/demo/1_orig", content.GetInfo ().Url);
		}
	}

	[Fact]
	public void PublishesALinkToThePhotosPage () {
		var content = new SmartContent ();
		var photo = ListedPhoto (1);
		photo.Title = "<Мост> & река";
		content.SetInfo (photo);

		var html = source.GeneratePublishHtml (content, null);

		Assert.Contains (@"<a href=""http://fotki.yandex.ru/users/demo/view/1/""><img src=""" + Service.Url + @"get/demo/1_XL"" width=""800"" height=""600"" title=""&lt;", html);
		Assert.Contains (@"&gt; &amp; ", html);
		Assert.DoesNotContain ("Посмотреть", html);

		photo.Title = "";
		photo.Url = Service.Url + "get/demo/99_XL";
		content.SetInfo (photo);
		html = source.GeneratePublishHtml (content, null);

		Assert.DoesNotContain ("width=", html);
		Assert.Contains (@"title="""" alt="""" border=""0""/></a><br/>Посмотреть на ", html);
	}
}
