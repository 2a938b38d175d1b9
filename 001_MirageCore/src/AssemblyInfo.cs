using System.Runtime.CompilerServices;

// The Mirage app's region picker draws with the same Win32 declarations as the overlays.
[assembly: InternalsVisibleTo("Mirage")]
