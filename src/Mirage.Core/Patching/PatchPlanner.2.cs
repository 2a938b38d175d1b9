namespace Mirage.Core.Patching;

public static partial class PatchPlanner
{
}
