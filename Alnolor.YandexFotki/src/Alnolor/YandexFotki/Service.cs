using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security;
using System.Xml.Serialization;

namespace Alnolor.YandexFotki
{
  public class Service
  {
    /// <summary>
    /// The service's address: the environment variable FOTKI_URL, else the real service.
    /// </summary>
    public static readonly Uri Url = new Uri(Environment.GetEnvironmentVariable("FOTKI_URL") ?? "http://fotki.yandex.ru/");

    static readonly XmlSerializer responseSerializer = new XmlSerializer(typeof(Response));
    static readonly XmlSerializer albumsSerializer = new XmlSerializer(typeof(Album[]), new XmlRootAttribute("albums"));
    static readonly XmlSerializer photosSerializer = new XmlSerializer(typeof(PhotoCollection));

    /// <summary>
    /// The browser's stored cookies for the service.
    /// </summary>
    public static CookieCollection GetYaCookies()
    {
      return Utils.HttpCookieManager.GetCookiesContainer(Url).GetCookies(Url);
    }

    /// <summary>
    /// The login the session cookies belong to, "" when there is none.
    /// </summary>
    public static string GetStoredUsername(CookieCollection cookies)
    {
      Cookie login = cookies["yandex_login"];
      return login == null ? "" : login.Value;
    }

    /// <summary>
    /// Signs in and returns the session cookies; remember asks for lasting ones. idKey and code
    /// answer the captcha of the previous YandexSecurityException.
    /// </summary>
    public CookieCollection Auth(string login, string password, bool remember, string idKey, string code)
    {
      NameValueCollection form = new NameValueCollection();
      form.Add("login", login);
      form.Add("password", password);
      form.Add("remember", remember ? "yes" : "no");
      if (idKey != null)
      {
        form.Add("idkey", idKey);
        form.Add("code", code);
      }
      Response response;
      using (WebClient client = new WebClient())
      using (MemoryStream stream = new MemoryStream(client.UploadValues(new Uri(Url, "auth"), form)))
        response = (Response)responseSerializer.Deserialize(stream);
      if (!string.IsNullOrEmpty(response.Captcha))
        throw new YandexSecurityException(response.Captcha, response.IdKey);
      if (response.Status != "ok")
        throw new SecurityException("Неправильное имя или пароль");
      CookieContainer container = new CookieContainer();
      container.SetCookies(Url, response.Cookie);
      return container.GetCookies(Url);
    }

    /// <summary>
    /// The signed-in user's albums, each with its photos. hq false sends the requests without
    /// keep-alive.
    /// </summary>
    public Album[] GetAlbumsWithPhotos(CookieCollection cookies, bool hq)
    {
      string login = GetStoredUsername(cookies);
      string user = "users/" + Uri.EscapeDataString(login) + "/";
      Album[] albums = (Album[])Get(user + "albums/", cookies, hq, albumsSerializer);
      foreach (Album album in albums)
      {
        album.Author = login;
        // An empty album's <images/> leaves Photos null.
        album.Photos = ((PhotoCollection)Get(user + "album/" + album.Id + "/", cookies, hq, photosSerializer)).Photos ?? new Photo[0];
        foreach (Photo photo in album.Photos)
          photo.ParentAlbum = album;
      }
      return albums;
    }

    static object Get(string path, CookieCollection cookies, bool hq, XmlSerializer serializer)
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Url, path));
      request.CookieContainer = new CookieContainer();
      request.CookieContainer.Add(Url, cookies);
      request.KeepAlive = hq;
      using (WebResponse response = request.GetResponse())
      using (Stream stream = response.GetResponseStream())
        return serializer.Deserialize(stream);
    }
  }
}
