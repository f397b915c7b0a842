using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace b
{
    /// <summary>
    /// The module's start-up state; its first word is the gcroot that holds the load error message.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
    }
}
