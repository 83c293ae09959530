/*
 * Declares the attribute C# needs to compile extension methods such as GetMd5Sum.
 */
namespace System.Runtime.CompilerServices
{
  public class ExtensionAttribute : Attribute
  {
  }
}
