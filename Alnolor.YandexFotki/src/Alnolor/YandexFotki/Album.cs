using System;
using System.Xml.Serialization;

namespace Alnolor.YandexFotki
{
  /// <summary>
  /// An album as the service lists it; Author and Photos are filled in by Service.
  /// </summary>
  [Serializable, XmlType("album")]
  public class Album
  {
    [XmlAttribute("id")]
    public int Id { get; set; }

    [XmlAttribute("title")]
    public string Title { get; set; }

    [XmlIgnore]
    public string Author { get; set; }

    [XmlIgnore]
    public Photo[] Photos { get; set; }
  }
}
