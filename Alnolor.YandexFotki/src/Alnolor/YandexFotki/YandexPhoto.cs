/*
 * Defines the XML-bound types for photo lists and service responses. Only Photo's id, url, title,
 * description and tags are mapped to XML attributes. Its flags, access level and parent album are
 * ignored by the serializer and keep their defaults after deserialization. PhotoCollection turns
 * each image element into a Photo, and Photo's size members pass its Url through PhotoSize.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Net;

namespace Alnolor.YandexFotki
{
  [Serializable]
  public class Photo
  {
    public Photo()
    {
    }

    /// <summary>
    /// This is a shallow copy: the Tags and ParentAlbum references are shared with the source.
    /// PageUrl and Size are not copied because they are computed from Id, ParentAlbum and Url.
    /// </summary>
    public Photo(Photo photo)
    {
      Id = photo.Id;
      Url = photo.Url;
      Title = photo.Title;
      Description = photo.Description;
      Tags = photo.Tags;
      NoComments = photo.NoComments;
      Adult = photo.Adult;
      NoOriginal = photo.NoOriginal;
      NoNew = photo.NoNew;
      Access = photo.Access;
      ParentAlbum = photo.ParentAlbum;
    }

    [XmlAttribute("id")]
    public int Id { get; set; }

    [XmlAttribute("url")]
    public string Url { get; set; }

    [XmlAttribute("title")]
    public string Title { get; set; }

    [XmlAttribute("description")]
    public string Description { get; set; }

    [XmlAttribute("tags")]
    public string Tags { get; set; }

    [XmlIgnore]
    public bool NoComments { get; set; }

    [XmlIgnore]
    public bool Adult { get; set; }

    [XmlIgnore]
    public bool NoOriginal { get; set; }

    [XmlIgnore]
    public bool NoNew { get; set; }

    [XmlIgnore]
    public PhotoAccess Access { get; set; }

    [XmlIgnore]
    public Album ParentAlbum { get; set; }

    /// <summary>
    /// Throws NullReferenceException when ParentAlbum is unset, as it is after XML deserialization.
    /// </summary>
    [XmlIgnore]
    public string PageUrl { get { return string.Format("http://fotki.yandex.ru/users/{0}/view/{1}/", ParentAlbum.Author, Id); } }

    [XmlIgnore]
    public PhotoSize.Sizes Size
    {
      get
      { return PhotoSize.GetSize(Url); }
      // Setting Size rewrites Url instead of storing the size separately.
      set
      { Url = PhotoSize.GetSizeUrl(Url, value); }
    }

    public string GetNecessarySizeUrl(PhotoSize.Sizes size)
    {
      return PhotoSize.GetSizeUrl(Url, size);
    }
  }

  [Serializable, XmlRoot("response")]
  public class Response
  {
    [XmlAttribute("status")]
    public string Status { get; set; }

    [XmlAttribute("exception")]
    public int Exception { get; set; }

    [XmlAttribute("cookie")]
    public string Cookie { get; set; }

    /// <summary>
    /// Set when the service wants a captcha: the image's address and the key to send with its code.
    /// </summary>
    [XmlAttribute("captcha")]
    public string Captcha { get; set; }

    [XmlAttribute("idkey")]
    public string IdKey { get; set; }
  }

  [XmlRoot("images")]
  public class PhotoCollection
  {
    [XmlElement("image")]
    public Photo[] Photos;
  }

  public enum PhotoAccess
  {
    /// <summary>
    /// The Description values hold the display label for each access level.
    /// </summary>
    [Description("все")]
    Public,

    [Description("друзья")]
    Friends,

    [Description("только я")]
    Private
  }
}
