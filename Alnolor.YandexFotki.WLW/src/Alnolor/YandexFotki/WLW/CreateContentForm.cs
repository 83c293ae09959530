/*
 * Dialog that signs the user in to the photo service, lists their albums as ListView groups with
 * thumbnails, and lets them pick one photo. A click on initButton starts backgroundWorker1, whose
 * RetrievePhotos runs off the UI thread and reaches every control through Invoke. CompletedPhotos
 * then either restarts the worker for two kinds of WebException, or shows the result and
 * re-enables the button. Sign-in cookies are cached in the static _lastCookies across dialog
 * instances and cleared whenever the credentials change or sign-in fails. A captcha challenge
 * reveals codePictureBox and codePanel, and the next click sends the typed code with the stored
 * _lastIdKey.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security;
using System.Windows.Forms;

namespace Alnolor.YandexFotki.WLW {
	public class CreateContentForm : Form {
		/// <summary>
		/// Local delegate types that shadow System.Func inside this class and put the result type
		/// first: Func&lt;ListViewGroup, string, string&gt; below takes two strings and returns a
		/// ListViewGroup. Read and write the lambdas in RetrievePhotos with this order in mind.
		/// </summary>
		delegate RESULT Func<RESULT> ();
		delegate RESULT Func<RESULT, T1> (T1 t1);
		delegate RESULT Func<RESULT, T1, T2> (T1 t1, T2 t2);
		/// <summary>
		/// Shown in the password box when a stored username is found. RetrievePhotos treats this
		/// exact text as a request to load the stored cookies from Service.GetYaCookies instead of
		/// signing in with a typed password.
		/// </summary>
		const string fakePass = "********";

		IContainer components;
		Panel dataPanel;
		Button okButton;
		ImageList photoList;
		/// <summary>
		/// Default icon drawn centered on a canvas of photoList.ImageSize. It is the thumbnail
		/// under key "0" for every item until that item's own download arrives.
		/// </summary>
		readonly System.Drawing.Image centerdDefaultImage;

		static readonly Bitmap defaultImage = new Bitmap (typeof(CreateContentForm), "fotki.ico");
		/// <summary>
		/// IdKey of the last captcha challenge, sent back with the typed code on the next sign-in.
		/// </summary>
		string _lastIdKey;
		/// <summary>
		/// Static, so cookies from a successful sign-in outlive the dialog and are reused by the
		/// next instance. Setting it to null forces RetrievePhotos to sign in again.
		/// </summary>
		static CookieCollection _lastCookies;
		/// <summary>
		/// Retries that CompletedPhotos has started since the last click; after two, a network error
		/// is shown instead of retried.
		/// </summary>
		int _retries;
		/// <summary>
		/// Public so YandexFotkiContentSource.CreateContent can read SelectedItems after the dialog
		/// closes; each item's Tag holds its Photo.
		/// </summary>
		public ListView photosView;
		Button initButton;
		BackgroundWorker backgroundWorker1;
		Button cancelButton;
		LinkLabel teamLink;
		TextBox password;
		TextBox username;
		Label errorLabel;
		Label label1;
		Label label2;
		TableLayoutPanel tablePanel;
		PictureBox codePictureBox;
		Label label3;
		TextBox codeTextBox;
		Panel codePanel;
		Label verLabel;

		protected override void Dispose (bool disposing) {
			if (disposing && (components != null))
				components.Dispose ();
			base.Dispose (disposing);
		}

		/// <summary>
		/// The form is a three-row table. photosView fills the stretchable top row, and dataPanel
		/// with the sign-in fields and buttons takes a fixed 54-pixel row. The auto-sized bottom
		/// row holds the captcha image and code box, both hidden until a captcha is requested.
		/// </summary>
		void InitializeComponent () {
			this.components = new System.ComponentModel.Container ();
			this.dataPanel = new System.Windows.Forms.Panel ();
			this.okButton = new System.Windows.Forms.Button ();
			this.initButton = new System.Windows.Forms.Button ();
			this.password = new System.Windows.Forms.TextBox ();
			this.username = new System.Windows.Forms.TextBox ();
			this.label2 = new System.Windows.Forms.Label ();
			this.label1 = new System.Windows.Forms.Label ();
			this.errorLabel = new System.Windows.Forms.Label ();
			this.teamLink = new System.Windows.Forms.LinkLabel ();
			this.cancelButton = new System.Windows.Forms.Button ();
			this.verLabel = new System.Windows.Forms.Label ();
			this.photosView = new System.Windows.Forms.ListView ();
			this.photoList = new System.Windows.Forms.ImageList (this.components);
			this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker ();
			this.tablePanel = new System.Windows.Forms.TableLayoutPanel ();
			this.codePictureBox = new System.Windows.Forms.PictureBox ();
			this.codePanel = new System.Windows.Forms.Panel ();
			this.label3 = new System.Windows.Forms.Label ();
			this.codeTextBox = new System.Windows.Forms.TextBox ();
			this.dataPanel.SuspendLayout ();
			this.tablePanel.SuspendLayout ();
			this.codePanel.SuspendLayout ();
			((System.ComponentModel.ISupportInitialize)(this.codePictureBox)).BeginInit ();
			this.SuspendLayout ();
			// 
			// dataPanel
			// 
			this.tablePanel.SetColumnSpan (this.dataPanel, 2);
			this.dataPanel.Controls.Add (this.verLabel);
			this.dataPanel.Controls.Add (this.label2);
			this.dataPanel.Controls.Add (this.label1);
			this.dataPanel.Controls.Add (this.errorLabel);
			this.dataPanel.Controls.Add (this.password);
			this.dataPanel.Controls.Add (this.username);
			this.dataPanel.Controls.Add (this.teamLink);
			this.dataPanel.Controls.Add (this.cancelButton);
			this.dataPanel.Controls.Add (this.initButton);
			this.dataPanel.Controls.Add (this.okButton);
			this.dataPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dataPanel.Location = new System.Drawing.Point (3, 216);
			this.dataPanel.Name = "dataPanel";
			this.dataPanel.Size = new System.Drawing.Size (657, 48);
			this.dataPanel.TabIndex = 0;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			// Closes the dialog with OK; it stays disabled until photosView has a selection.
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Enabled = false;
			this.okButton.Location = new System.Drawing.Point (498, 13);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size (75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "Вставить";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// initButton
			// 
			this.initButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.initButton.Enabled = false;
			this.initButton.Location = new System.Drawing.Point (311, 13);
			this.initButton.Name = "initButton";
			this.initButton.Size = new System.Drawing.Size (75, 23);
			this.initButton.TabIndex = 2;
			this.initButton.Text = "Запросить фотографии";
			this.initButton.UseVisualStyleBackColor = true;
			this.initButton.Click += new System.EventHandler (this.initButton_Click);
			// 
			// password
			// 
			this.password.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.password.Location = new System.Drawing.Point (205, 15);
			this.password.Name = "password";
			this.password.Size = new System.Drawing.Size (100, 20);
			this.password.TabIndex = 1;
			this.password.UseSystemPasswordChar = true;
			// 
			// username
			// 
			this.username.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.username.Location = new System.Drawing.Point (41, 16);
			this.username.Name = "username";
			this.username.Size = new System.Drawing.Size (100, 20);
			this.username.TabIndex = 0;
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point (151, 19);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size (48, 13);
			this.label2.TabIndex = 8;
			this.label2.Text = "Пароль:";
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point (3, 19);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size (32, 13);
			this.label1.TabIndex = 7;
			this.label1.Text = "Имя:";
			// 
			// errorLabel
			// 
			this.errorLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.errorLabel.AutoSize = true;
			this.errorLabel.ForeColor = System.Drawing.Color.Red;
			this.errorLabel.Location = new System.Drawing.Point (3, -1);
			this.errorLabel.Name = "errorLabel";
			this.errorLabel.Size = new System.Drawing.Size (32, 13);
			this.errorLabel.TabIndex = 6;
			this.errorLabel.Text = "Error!";
			this.errorLabel.Visible = false;
			// 
			// teamLink
			// 
			this.teamLink.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.teamLink.AutoSize = true;
			this.teamLink.Location = new System.Drawing.Point (403, 19);
			this.teamLink.Name = "teamLink";
			this.teamLink.Size = new System.Drawing.Size (49, 13);
			this.teamLink.TabIndex = 5;
			this.teamLink.TabStop = true;
			this.teamLink.Text = "Sample Team";
			this.teamLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler (this.teamLink_LinkClicked);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point (579, 13);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size (75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Отменить";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// verLabel
			// 
			this.verLabel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
			this.verLabel.AutoSize = true;
			this.verLabel.Font = new System.Drawing.Font ("Microsoft Sans Serif", 7.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.verLabel.ForeColor = System.Drawing.SystemColors.GrayText;
			this.verLabel.Location = new System.Drawing.Point (458, 19);
			this.verLabel.Name = "verLabel";
			this.verLabel.Size = new System.Drawing.Size (25, 13);
			this.verLabel.TabIndex = 9;
			// Format string; the constructor replaces {0} with the assembly version.
			this.verLabel.Text = "v{0}";
			this.verLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// photosView
			// 
			this.tablePanel.SetColumnSpan (this.photosView, 2);
			this.photosView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.photosView.LargeImageList = this.photoList;
			this.photosView.Location = new System.Drawing.Point (3, 3);
			this.photosView.MultiSelect = false;
			this.photosView.Name = "photosView";
			this.photosView.Size = new System.Drawing.Size (657, 207);
			this.photosView.TabIndex = 1;
			this.photosView.UseCompatibleStateImageBehavior = false;
			this.photosView.SelectedIndexChanged += new System.EventHandler (this.photosView_SelectedIndexChanged);
			this.photosView.DoubleClick += new EventHandler (photo_DoubleClick);
			// 
			// photoList
			// 
			this.photoList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.photoList.ImageSize = new System.Drawing.Size (75, 75);
			this.photoList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// backgroundWorker1
			// 
			this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler (this.RetrievePhotos);
			this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler (this.CompletedPhotos);
			// 
			// tablePanel
			// 
			this.tablePanel.ColumnCount = 2;
			this.tablePanel.ColumnStyles.Add (new System.Windows.Forms.ColumnStyle ());
			this.tablePanel.ColumnStyles.Add (new System.Windows.Forms.ColumnStyle (System.Windows.Forms.SizeType.Percent, 100F));
			this.tablePanel.Controls.Add (this.codePanel, 1, 2);
			this.tablePanel.Controls.Add (this.dataPanel, 0, 1);
			this.tablePanel.Controls.Add (this.codePictureBox, 0, 2);
			this.tablePanel.Controls.Add (this.photosView, 0, 0);
			this.tablePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tablePanel.Location = new System.Drawing.Point (0, 0);
			this.tablePanel.Name = "tablePanel";
			this.tablePanel.RowCount = 3;
			this.tablePanel.RowStyles.Add (new System.Windows.Forms.RowStyle (System.Windows.Forms.SizeType.Percent, 100F));
			this.tablePanel.RowStyles.Add (new System.Windows.Forms.RowStyle (System.Windows.Forms.SizeType.Absolute, 54F));
			this.tablePanel.RowStyles.Add (new System.Windows.Forms.RowStyle ());
			this.tablePanel.Size = new System.Drawing.Size (663, 337);
			this.tablePanel.TabIndex = 4;
			// 
			// codePictureBox
			// 
			this.codePictureBox.ImageLocation = "";
			this.codePictureBox.Location = new System.Drawing.Point (10, 277);
			this.codePictureBox.Margin = new System.Windows.Forms.Padding (10);
			this.codePictureBox.Name = "codePictureBox";
			this.codePictureBox.Size = new System.Drawing.Size (50, 50);
			this.codePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.codePictureBox.TabIndex = 0;
			this.codePictureBox.TabStop = false;
			this.codePictureBox.Visible = false;
			// Setting ImageLocation then loads the captcha synchronously, so the image is in place
			// before the box is made visible.
			this.codePictureBox.WaitOnLoad = true;
			// 
			// codePanel
			// 
			this.codePanel.Controls.Add (this.label3);
			this.codePanel.Controls.Add (this.codeTextBox);
			this.codePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.codePanel.Location = new System.Drawing.Point (73, 270);
			this.codePanel.Name = "codePanel";
			this.codePanel.Size = new System.Drawing.Size (587, 64);
			this.codePanel.TabIndex = 3;
			this.codePanel.Visible = false;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point (3, 7);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size (142, 13);
			this.label3.TabIndex = 2;
			this.label3.Text = "Введите, пожалуйста, код:";
			// 
			// codeTextBox
			// 
			this.codeTextBox.Location = new System.Drawing.Point (6, 24);
			this.codeTextBox.Name = "codeTextBox";
			this.codeTextBox.Size = new System.Drawing.Size (139, 20);
			this.codeTextBox.TabIndex = 1;
			// 
			// CreateContentForm
			// 
			this.AcceptButton = this.initButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size (663, 337);
			this.Controls.Add (this.tablePanel);
			this.Name = "CreateContentForm";
			this.Text = "Выберите фотографию";
			this.dataPanel.ResumeLayout (false);
			this.dataPanel.PerformLayout ();
			this.tablePanel.ResumeLayout (false);
			this.tablePanel.PerformLayout ();
			this.codePanel.ResumeLayout (false);
			this.codePanel.PerformLayout ();
			((System.ComponentModel.ISupportInitialize)(this.codePictureBox)).EndInit ();
			this.ResumeLayout (false);
		}

		public CreateContentForm () {
			InitializeComponent ();
			verLabel.Text = string.Format (verLabel.Text, Assembly.GetExecutingAssembly ().GetName ().Version.ToString (2));
			Icon = Icon.FromHandle (defaultImage.GetHicon ());
			centerdDefaultImage = defaultImage.GetCenteredImage (photoList.ImageSize);
			// Prefers cookies cached by an earlier dialog. If a username is found, the password
			// box gets fakePass, so the first click reuses the stored session without a typed
			// password.
			username.Text = Service.GetStoredUsername (_lastCookies ?? Service.GetYaCookies ());
			if (!string.IsNullOrEmpty (username.Text)) {
				password.Text = fakePass;
				initButton.Enabled = true;
			}
			// Handlers are attached only after the prefill above, so filling the boxes here does
			// not clear _lastCookies.
			username.TextChanged += new System.EventHandler (AuthInfoChanged);
			password.TextChanged += new System.EventHandler (AuthInfoChanged);
		}

		/// <summary>
		/// Double-clicking a photo confirms the dialog just as okButton does.
		/// </summary>
		void photo_DoubleClick (object sender, EventArgs e) {
			DialogResult = DialogResult.OK;
			Close ();
		}

		void initButton_Click (object sender, EventArgs e) {
			// RunWorkerAsync throws while the worker is still running, so clicks are ignored until
			// it finishes.
			if (backgroundWorker1.IsBusy)
				return;
			initButton.Enabled = false;
			// Each click starts a fresh retry budget for CompletedPhotos.
			_retries = 0;
			backgroundWorker1.RunWorkerAsync ();
		}

		void CompletedPhotos (object sender, RunWorkerCompletedEventArgs e) {
			var we = e.Error as WebException;
			// _retries is compared before it is incremented: the values 0 and 1 retry, and the
			// third consecutive failure (value 2) falls through to the error display. Other
			// WebException statuses skip the switch and are reported at once.
			if (we != null && _retries++ < 2)
				switch (we.Status) {
					case WebExceptionStatus.ServerProtocolViolation:
						// The worker reruns with unsafe header parsing switched on via Utils. It
						// gets no argument, so hq defaults to true.
						Utils.SetAllowUnsafeHeaderParsing();
						backgroundWorker1.RunWorkerAsync ();
						return;
					case WebExceptionStatus.KeepAliveFailure:
						// A keep-alive failure reruns with false, which RetrievePhotos passes as
						// the hq flag to GetAlbumsWithPhotos.
						backgroundWorker1.RunWorkerAsync (false);
						return;
				}
			// Field colours are reset first, so a previous credential error stops highlighting
			// them once a fetch succeeds.
			username.BackColor = password.BackColor = Color.FromKnownColor (KnownColor.Window);
			errorLabel.Visible = (e.Error != null);
			if (errorLabel.Visible) {
				// resp is null when the exception carried no response, which sends the error to
				// the generic branch.
				var resp = we != null ? (HttpWebResponse)we.Response : null;
				var se = e.Error as SecurityException;
				// A SecurityException rethrown from RetrievePhotos, or an HTTP 403, is treated as
				// bad credentials: the exception's message or a fixed text is shown, and both
				// boxes are highlighted.
				if (se != null || (resp != null && resp.StatusCode == HttpStatusCode.Forbidden)) {
					errorLabel.Text = se != null ? se.Message : "Неправильное имя или пароль";
					username.BackColor = password.BackColor = Color.LightSalmon;
				} else {
					// Any other error is written in full to the Windows event log under the
					// "Yandex.Fotki.WLW" source, and only a generic message is shown.
					EventLog.WriteEntry ("Yandex.Fotki.WLW", e.Error.ToString (), EventLogEntryType.Error);
					errorLabel.Text = "Неизвестная ошибка";
				}
			}
			// Reached on success, on a captcha request and on a reported error. It is not reached
			// when a retry was started above, so the button stays disabled while the worker runs
			// again.
			initButton.Enabled = true;
		}

		void RetrievePhotos (object source, DoWorkEventArgs e) {
			// This method runs on the worker thread, so every control access below goes through
			// Invoke; these lambdas are the bodies passed to it.
			Action<bool> setCodePictureVisibility = visible => {
				codePictureBox.Visible = codePanel.Visible = visible;
				if (!visible)
					codeTextBox.Text = "";
			};
			// Delegates over the UI collections' Add methods, called through Invoke. Groups and
			// items are created on the UI thread and handed back to the worker.
			var addGroup = new Func<ListViewGroup, string, string> (photosView.Groups.Add);
			var addItem = new Func<ListViewItem, ListViewItem> (photosView.Items.Add);
			// Adds a downloaded thumbnail to photoList under the photo id. It then switches every
			// item whose Name is that id from the placeholder key to the new image.
			Func<string, string, Stream> changeImage = (key, mem) => {
				photoList.Images.Add (key, Image.FromStream (mem));
				foreach (ListViewItem item in photosView.Items.Find (key, false))
					item.ImageKey = key;
				return key;
			};
			Action<Cursor> setCursor = cur => Cursor = cur;
			// The sign-in boxes are read on the UI thread too.
			Func<string, Control> getText = control => control.Text;
			// Whether a captcha is currently visible decides if the id key and typed code go with
			// the next sign-in.
			Func<bool> captchaShown = () => codePictureBox.Visible;

			// A null argument, as from initButton_Click, means true; the keep-alive retry passes
			// false.
			bool hq = Convert.ToBoolean (e.Argument ?? true);
			
			try {
				Invoke (setCursor, Cursors.WaitCursor);
				var service = new Service ();
				// Signs in only when no cookies are cached. If the password box still holds
				// fakePass, the stored cookies are loaded. Otherwise Auth gets the typed name and
				// password, plus _lastIdKey and the code text when a captcha is visible. The
				// result is cached in _lastCookies for later fetches.
				var cookies = _lastCookies = _lastCookies ?? (
					(string)Invoke (getText, password) == fakePass ?
						Service.GetYaCookies () :
						service.Auth ((string)Invoke (getText, username), (string)Invoke (getText, password), true,
							(bool)Invoke (captchaShown) ? _lastIdKey : null,
							(bool)Invoke (captchaShown) ? (string)Invoke (getText, codeTextBox) : null
						));
				// The network fetch comes before the list is cleared, so a failed sign-in or fetch
				// leaves the previous list in place.
				var elist = service.GetAlbumsWithPhotos (cookies, hq);
				// A successful fetch hides the captcha controls and empties the code box.
				Invoke (setCodePictureVisibility, false);
				// Clearing photoList removes all earlier thumbnails, so the placeholder is
				// re-added under key "0" before any item refers to it.
				Invoke (new MethodInvoker (() => {
					photosView.Clear ();
					photoList.Images.Clear ();
					photoList.Images.Add (0.ToString(), centerdDefaultImage);
				}));
				Invoke (new MethodInvoker (photosView.BeginUpdate));
				foreach (var album in elist) {
					// Each album becomes a ListViewGroup keyed by its id and headed by its title.
					var group = (ListViewGroup)Invoke (addGroup, album.Id.ToString (), album.Title);
					foreach (var photo in album.Photos) {
						// One WebClient per photo, allowed to answer from the cache; each one
						// disposes itself in its completion handler.
						var wc = new WebClient () {
							CachePolicy = new RequestCachePolicy (RequestCacheLevel.CacheIfAvailable),
						};
						// The handler is attached before the download starts. A failed download
						// leaves the placeholder in place. UserState carries the photo id that
						// serves as the image key.
						wc.DownloadDataCompleted += (sender, ev) => {
							if (ev.Error == null)
								ev.Result.ProcessAsStream (mem => Invoke (changeImage, (string)ev.UserState, mem));
							((WebClient)sender).Dispose ();
						};
						// The item is added before its download begins, with Name set to the photo
						// id so changeImage can find it. It starts on the placeholder image "0",
						// and Tag keeps the Photo for CreateContent.
						Invoke (addItem, new ListViewItem (photo.Title, 0.ToString ()) {
							Name = photo.Id.ToString (), Group = group, Tag = photo,
						});
						// Downloads run asynchronously, so the worker can finish and the list
						// become usable while thumbnails are still arriving.
						wc.DownloadDataAsync (
							new Uri (photo.GetNecessarySizeUrl (PhotoSize.Sizes.Original47)),
							photo.Id.ToString ()
						);
					}
				}
			} catch (YandexSecurityException ys) {
				// A captcha challenge is handled here and not rethrown, so CompletedPhotos sees no
				// error and re-enables the button. The user types the code and clicks again, and
				// the cleared cookies force a new sign-in that carries _lastIdKey.
				Invoke (new MethodInvoker (() => codePictureBox.ImageLocation = ys.Captcha));
				Invoke (setCodePictureVisibility, true);
				_lastIdKey = ys.IdKey;
				_lastCookies = null;
			} catch (SecurityException) {
				_lastCookies = null;
				throw;
			} finally {
				// Runs on every exit path, so the cursor is restored even after an error.
				Invoke (new MethodInvoker (photosView.EndUpdate));
				Invoke (setCursor, Cursors.Default);
			}
		}

		void photosView_SelectedIndexChanged (object sender, EventArgs e) {
			okButton.Enabled = ((ListView)sender).SelectedItems.Count > 0;
		}

		void teamLink_LinkClicked (object sender, LinkLabelLinkClickedEventArgs e) {
			Process.Start ("http://publisher.example/fotki.html");
		}

		void AuthInfoChanged (object sender, EventArgs e) {
			// Only the box that changed is checked, so an empty other box still leaves the button
			// enabled. Any edit drops the cached cookies, so the next fetch signs in again.
			initButton.Enabled = !string.IsNullOrEmpty (((TextBox)sender).Text);
			_lastCookies = null;
		}
	}
}
