using System.Security;

namespace Alnolor.YandexFotki
{
  /// <summary>
  /// The service wants the code from a captcha; the next Auth sends IdKey with the typed code.
  /// </summary>
  public class YandexSecurityException : SecurityException
  {
    public YandexSecurityException(string captcha, string idKey)
      : base("Введите код с картинки")
    {
      Captcha = captcha;
      IdKey = idKey;
    }

    /// <summary>
    /// The captcha image's address.
    /// </summary>
    public string Captcha { get; private set; }

    public string IdKey { get; private set; }
  }
}
