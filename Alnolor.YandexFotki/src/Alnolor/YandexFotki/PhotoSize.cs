using System;

namespace Alnolor.YandexFotki
{
  /// <summary>
  /// A photo's address ends in the service's size suffix, the part after its last '_'.
  /// </summary>
  public static class PhotoSize
  {
    public enum Sizes
    {
      /// <summary>150 px, suffix "S".</summary>
      S,
      /// <summary>800 px on the longest side, suffix "XL".</summary>
      LongestSide800,
      /// <summary>The original, suffix "orig".</summary>
      Original47
    }

    static readonly string[] suffixes = { "S", "XL", "orig" };

    public static Sizes GetSize(string url)
    {
      int index = Array.IndexOf(suffixes, url.Substring(url.LastIndexOf('_') + 1));
      if (index < 0)
        throw new ArgumentException("No size suffix in " + url, "url");
      return (Sizes)index;
    }

    public static string GetSizeUrl(string url, Sizes size)
    {
      return url.Substring(0, url.LastIndexOf('_') + 1) + suffixes[(int)size];
    }
  }
}
