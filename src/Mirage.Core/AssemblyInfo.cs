using System.Runtime.CompilerServices;

// The Mirage app's region picker, tray icon and display list use the same Win32 declarations as the overlays.
[assembly: InternalsVisibleTo("Mirage")]
