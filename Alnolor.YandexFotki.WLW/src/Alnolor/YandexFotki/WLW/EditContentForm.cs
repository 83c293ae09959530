/*
 * Edits a photo inserted as Writer smart content, using a preview box and one radio button per
 * PhotoSize.Sizes value. When the selected content changes, its stored Photo info starts a
 * background download of the small preview and checks the button for its size. Checking a button
 * writes that size back into the content and reports the edit to Writer.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using WindowsLive.Writer.Api;

namespace Alnolor.YandexFotki.WLW
{
    public partial class EditContentForm : SmartContentEditor
    {
        public EditContentForm()
        {
            InitializeComponent();
            using (Bitmap icon = new Bitmap(this.GetType(), "fotki.ico"))
                this.photoBox.Image = Helpers.GetCenteredImage(icon, this.photoBox.Size);

            // Each button's Name is the enum name, so the content-change handler can find it with
            // Controls.Find, and Tag keeps the enum value for the write-back.
            foreach (PhotoSize.Sizes eSize in Enum.GetValues(typeof(PhotoSize.Sizes)))
            {
                RadioButton r = new RadioButton
                {
                    Name = eSize.ToString(),
                    Text = eSize.ToString(),
                    Tag = eSize
                };
                r.CheckedChanged += new EventHandler(sizeRadio_CheckedChanged);
                this.sizesLayout.Controls.Add(r);
                this.sizesLayout.SetFlowBreak(r, true);


            }
            this.SelectedContentChanged += new EventHandler(EditContentForm_SelectedContentChanged);

        }

        private void sizeRadio_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            // Unchecking the previous button raises this event too, so returning here limits the
            // write to the newly checked one.
            if (!rb.Checked) return;
            Photo info = Helpers.GetInfo(this.SelectedContent);
            info.Size = (PhotoSize.Sizes)rb.Tag;
            Helpers.SetInfo(this.SelectedContent, info);
            this.OnContentEdited();
        }

        private void EditContentForm_SelectedContentChanged(object sender, EventArgs e)
        {
            Photo info = Helpers.GetInfo(this.SelectedContent);
            WebClient client = new WebClient
            {
                CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable)
            };
            client.DownloadDataCompleted += (sender1, e1) =>
            {
                if (e1.Error == null)
                {
                    // The preview is a copy, as an image read from a stream needs that stream open.
                    Helpers.ProcessAsStream(e1.Result, mem =>
                    {
                        using (Image image = Image.FromStream(mem))
                            this.photoBox.Image = new Bitmap(image);
                    });
                }

                ((WebClient)sender1).Dispose();

            };
            // The request runs in the background, so the icon stays until it completes, and a
            // failed download leaves the icon in place.
            client.DownloadDataAsync(new Uri(info.GetNecessarySizeUrl(PhotoSize.Sizes.S)));


            // Unless the button was already checked, checking it raises sizeRadio_CheckedChanged,
            // which stores the same size again and reports an edit.
            foreach (Control c in this.sizesLayout.Controls.Find(info.Size.ToString(), false))
                ((RadioButton)c).Checked = true;
        }
    }
}
