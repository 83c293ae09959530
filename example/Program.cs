// The host's part, and no more: loads the plug-in, inserts a photo with it, prints the HTML it
// publishes, and shows its editor until that window closes.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WindowsLive.Writer.Api;

static class Program
{
	[STAThread]
	static void Main () {
		Application.EnableVisualStyles ();
		var type = Assembly.Load ("Alnolor.YandexFotki.WLW").GetTypes ()
			.First (t => t.IsDefined (typeof (WriterPluginAttribute), false));
		var plugin = (WriterPluginAttribute)type.GetCustomAttributes (typeof (WriterPluginAttribute), false)[0];
		using (var icon = new Bitmap (type, plugin.ImagePath))
			Console.WriteLine ("{0} ({1}x{2} icon)", plugin.Name, icon.Width, icon.Height);

		var source = (SmartContentSource)Activator.CreateInstance (type);
		var content = new SmartContent ();
		if (source.CreateContent (null, content) != DialogResult.OK)
			return;
		Console.WriteLine (source.GeneratePublishHtml (content, null));

		var editor = source.CreateEditor (null);
		editor.ContentEdited += delegate { Console.WriteLine (source.GeneratePublishHtml (content, null)); };
		editor.Dock = DockStyle.Fill;
		var window = new Form { Text = plugin.Name, ClientSize = new Size (200, 260) };
		window.Controls.Add (editor);
		editor.SelectedContent = content;
		Application.Run (window);
	}
}
