/*
 * Provides HTTP and hashing helpers. SetAllowUnsafeHeaderParsing uses reflection to set a private
 * flag on the framework's internal network settings section. HttpCookieManager reads the cookies
 * wininet holds for a URL, rewrites their separators and loads them into a CookieContainer, which
 * SetCookies attaches to a request. GetMd5Sum hashes a stream to hex.
 */
using System;
using System.Text;
using System.Reflection;
using System.Net.Configuration;
using System.Net;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Web;

namespace Alnolor.YandexFotki
{
  public static class Utils
  {
    /// <summary>
    /// Each reflection lookup is null-checked, so if the internal type, property or field is
    /// missing the method returns false instead of throwing. On success the flag is written into
    /// the instance returned by the static Section property.
    /// </summary>
    public static bool SetAllowUnsafeHeaderParsing()
    {
      Assembly assembly = Assembly.GetAssembly(typeof(SettingsSection));
      if (assembly != null)
      {
        Type type = assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
        if (type != null)
        {
          object section = type.InvokeMember("Section", BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });
          if (section != null)
          {
            FieldInfo fieldInfo = type.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fieldInfo != null)
            {
              fieldInfo.SetValue(section, true);
              return true;
            }
          }
        }
      }
      return false;
    }

    internal class HttpCookieManager
    {
      /// <summary>
      /// The URL-encoded comma that replaces literal commas in cookie values before semicolons are
      /// turned into separators.
      /// </summary>
      private static readonly string escapedComma = HttpUtility.UrlEncode(",");

      [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
      static extern Boolean InternetGetCookie(
        string lpszUrl,
        string lpszCookieName,
        StringBuilder lpCookieData,
        ref Int32 lpdwSize
        );

      public static CookieContainer GetCookiesContainer(Uri uri)
      {
        return GetCookieContainerUri(uri);
      }

      public static void SetCookies(HttpWebRequest request)
      {
        CookieContainer container = GetCookieContainerUri(request.RequestUri);
        // An empty container is not assigned, so a container already on the request is kept.
        if (container.Count > 0)
        {
          request.CookieContainer = container;
        }
      }

      static CookieContainer GetCookieContainerUri(Uri url)
      {
        CookieContainer container = new CookieContainer();
        string cookieStr = RetrieveIECookiesForUrl(url.AbsoluteUri);
        if (cookieStr.Length > 0)
        {
          try
          {
            container.SetCookies(url, cookieStr);
          }
          catch (CookieException)
          {
            // Suppress cookie exceptions just in case anything wonky happens in domain naming.
          }
        }

        return container;
      }

      static string RetrieveIECookiesForUrl(string url)
      {
        StringBuilder cookieHolder = new StringBuilder(new string(' ', 256), 256);
        Int32 datasize = cookieHolder.Length;
        // The first call uses a 256-character buffer. If it fails, datasize holds the size needed,
        // and the buffer is rebuilt at that size for a second call. A negative size is treated as
        // no cookies.
        if (!InternetGetCookie(url, null, cookieHolder, ref datasize))
        {
          if (datasize < 0) return string.Empty; // NO Cookies exist in this instance

          cookieHolder = new StringBuilder(datasize);
          InternetGetCookie(url, null, cookieHolder, ref datasize);
        }

        return FixupIECookies(cookieHolder);
      }

      /// <summary>
      /// wininet separates cookies with semicolons, but CookieContainer.SetCookies splits on
      /// commas, so any commas in values are escaped first. For example, "a=1; b=x,y" becomes "a=1,
      /// b=x%2cy", and "a=1;b=2" becomes "a=1,b=2".
      /// </summary>
      static string FixupIECookies(StringBuilder cookieHolder)
      {
        string cookieStr = cookieHolder.ToString();

        // IE does not always escape the , and ; characters in a cookie.
        if (cookieStr.IndexOf(",") >= 0 && cookieStr.IndexOf(";") >= 0)
        {
          cookieStr = cookieStr.Replace(",", escapedComma);
        }

        cookieStr = cookieStr.Replace(";", ",");

        return cookieStr;
      }
    }

    /// <summary>
    /// Reads from the stream's current position to its end and returns the 16-byte digest as 32
    /// uppercase hex digits.
    /// </summary>
    public static string GetMd5Sum(this Stream stream)
    {
      byte[] hash;
      using (MD5 md5 = new MD5CryptoServiceProvider())
        hash = md5.ComputeHash(stream);
      StringBuilder sb = new StringBuilder();
      Array.ForEach(hash, delegate(byte h){ sb.AppendFormat("{0:X2}", h); });
      return sb.ToString();
    }
  }
}
