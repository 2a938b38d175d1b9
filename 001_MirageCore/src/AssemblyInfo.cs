using System.Runtime.CompilerServices;

// The Mirage app's region picker and tray icon use the same Win32 declarations as the overlays.
[assembly: InternalsVisibleTo("Mirage")]
