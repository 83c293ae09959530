using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The C# compiler emits this attribute when it encounters an extension method.
    /// </summary>
    /// <remarks>
    /// By declaring the attribute at the assembly level you tell the C# 2.0 compiler that it is
    /// safe to use the new language features for extension methods.
    /// </remarks>
    public class ExtensionAttribute : Attribute
    {
    }
}
