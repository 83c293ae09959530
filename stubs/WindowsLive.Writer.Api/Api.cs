// Stand-in for the blog editor's plug-in API assembly WindowsLive.Writer.Api (not the host's own):
// only the members the plug-in and the example host call, plus the host's in-memory content item.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WindowsLive.Writer.Api
{
	[AttributeUsage (AttributeTargets.Class)]
	public class WriterPluginAttribute : Attribute
	{
		public WriterPluginAttribute (string id, string name) {
			Id = id;
			Name = name;
		}

		public string Id { get; private set; }
		public string Name { get; private set; }
		/// <summary>An embedded resource beside the plug-in class.</summary>
		public string ImagePath { get; set; }
		public string PublisherUrl { get; set; }
		public string Description { get; set; }
	}

	[AttributeUsage (AttributeTargets.Class)]
	public class InsertableContentSourceAttribute : Attribute
	{
		public InsertableContentSourceAttribute (string menuText) {
			MenuText = menuText;
		}

		public string MenuText { get; private set; }
	}

	public interface IProperties
	{
		int GetInt (string key, int defaultValue);
		string GetString (string key, string defaultValue);
		void SetInt (string key, int value);
		void SetString (string key, string value);
		IProperties GetSubProperties (string key);
	}

	public interface ISmartContent
	{
		IProperties Properties { get; }
	}

	public interface ISmartContentEditorSite
	{
	}

	public interface IPublishingContext
	{
	}

	public abstract class SmartContentSource
	{
		public abstract DialogResult CreateContent (IWin32Window dialogOwner, ISmartContent newContent);
		public abstract SmartContentEditor CreateEditor (ISmartContentEditorSite editorSite);
		public abstract string GeneratePublishHtml (ISmartContent content, IPublishingContext publishingContext);
	}

	public class SmartContentEditor : UserControl
	{
		ISmartContent selectedContent;

		public event EventHandler SelectedContentChanged;
		/// <summary>Tells the host that the editor changed the selected content.</summary>
		public event EventHandler ContentEdited;

		public ISmartContent SelectedContent {
			get { return selectedContent; }
			set {
				selectedContent = value;
				if (SelectedContentChanged != null)
					SelectedContentChanged (this, EventArgs.Empty);
			}
		}

		protected void OnContentEdited () {
			if (ContentEdited != null)
				ContentEdited (this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The host's content item: keeps the properties set on it, with sub-properties.
	/// </summary>
	public class SmartContent : ISmartContent, IProperties
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object> ();
		readonly Dictionary<string, SmartContent> subProperties = new Dictionary<string, SmartContent> ();

		public IProperties Properties {
			get { return this; }
		}

		public int GetInt (string key, int defaultValue) {
			object value;
			return values.TryGetValue (key, out value) ? (int)value : defaultValue;
		}

		public string GetString (string key, string defaultValue) {
			object value;
			return values.TryGetValue (key, out value) ? (string)value : defaultValue;
		}

		public void SetInt (string key, int value) {
			values[key] = value;
		}

		public void SetString (string key, string value) {
			values[key] = value;
		}

		public IProperties GetSubProperties (string key) {
			if (!subProperties.ContainsKey (key))
				subProperties[key] = new SmartContent ();
			return subProperties[key];
		}
	}
}
