// Stand-in for the namespace System.Runtime.InteropServices.WindowsRuntime (WinRT interop helpers,
// Windows only). WindowsPdfExporter imports it but calls nothing from it; C# needs the namespace
// to exist, and a namespace exists only through a type in it.
namespace System.Runtime.InteropServices.WindowsRuntime;

internal static class WindowsRuntimeNamespace;
