using System.Runtime.InteropServices;
using Mirage.Core;

namespace Mirage.Services;

/// <summary>
/// Die Teile der COM-Schnittstelle von UI Automation (UIAutomationCore), die Mirage braucht: Passwortfelder eines
/// Fensters und ihre Rechtecke. Nicht benutzte Methoden stehen nur als Platzhalter in der Tabelle.
/// </summary>
internal static class UiAutomation
{
    private const int IsPasswordPropertyId = 30019;
    private const int BoundingRectanglePropertyId = 30001;
    private const int IsOffscreenPropertyId = 30022;
    private const int TreeScopeDescendants = 4;

    /// <summary>
    /// These are vtable interfaces: each placeholder keeps a slot so the used methods land at their
    /// positions. Never reorder or remove entries.
    /// </summary>
    [ComImport, Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomation
    {
        void CompareElements();
        void CompareRuntimeIds();
        void GetRootElement();
        IUIAutomationElement ElementFromHandle(nint hwnd);
        void ElementFromPoint();
        void GetFocusedElement();
        void GetRootElementBuildCache();
        void ElementFromHandleBuildCache();
        void ElementFromPointBuildCache();
        void GetFocusedElementBuildCache();
        void CreateTreeWalker();
        void GetControlViewWalker();
        void GetContentViewWalker();
        void GetRawViewWalker();
        void GetRawViewCondition();
        void GetControlViewCondition();
        void GetContentViewCondition();
        void CreateCacheRequest();
        void CreateTrueCondition();
        void CreateFalseCondition();
        IUIAutomationCondition CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value);
    }

    [ComImport, Guid("352FFBA8-0973-437C-A61F-F64CAFD81DF9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationCondition;

    [ComImport, Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElement
    {
        void SetFocus();
        void GetRuntimeId();
        void FindFirst();
        IUIAutomationElementArray FindAll(int scope, IUIAutomationCondition condition);
        void FindFirstBuildCache();
        void FindAllBuildCache();
        void BuildUpdatedCache();
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetCurrentPropertyValue(int propertyId);
    }

    [ComImport, Guid("14314595-B4BC-4055-95F2-58F2E42C9855"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElementArray
    {
        int GetLength();
        IUIAutomationElement GetElement(int index);
    }

    [ComImport, Guid("FF48DBA4-60EF-4201-AA87-54103EEF594E")]
    private class CUIAutomation;

    /// <summary>
    /// The COM object and the condition are cached per thread and only used on the thread that
    /// created them. Each calling thread builds its own pair.
    /// </summary>
    [ThreadStatic] private static IUIAutomation? _automation;
    [ThreadStatic] private static IUIAutomationCondition? _isPassword;

    /// <summary>Die sichtbaren Passwortfelder des Fensters, in physischen Bildschirmpixeln (außen gerundet).</summary>
    public static List<ScreenRect> PasswordFields(nint window)
    {
        _automation ??= (IUIAutomation)new CUIAutomation();
        _isPassword ??= _automation.CreatePropertyCondition(IsPasswordPropertyId, true);
        // Descendants scope excludes the window element itself.
        var found = _automation.ElementFromHandle(window).FindAll(TreeScopeDescendants, _isPassword);
        var rects = new List<ScreenRect>();
        for (int i = 0, n = found.GetLength(); i < n; i++)
        {
            var element = found.GetElement(i);
            // Only a boolean true skips the field; any other value keeps it.
            if (element.GetCurrentPropertyValue(IsOffscreenPropertyId) is true) continue;
            // The rectangle arrives as left, top, width, height. A missing, wrong-sized or
            // non-finite value skips the field.
            if (element.GetCurrentPropertyValue(BoundingRectanglePropertyId) is not double[] { Length: 4 } r
                || r.Any(v => !double.IsFinite(v)))
                continue;
            // Start edges are floored and end edges ceiled, so rounding only grows the rectangle.
            // Example: left 10.4 and width 20.2 give left 10 and right ceil(30.6) = 31, so width
            // 21.
            int left = (int)Math.Floor(r[0]), top = (int)Math.Floor(r[1]);
            rects.Add(new ScreenRect(left, top, (int)Math.Ceiling(r[0] + r[2]) - left, (int)Math.Ceiling(r[1] + r[3]) - top));
        }
        return rects;
    }
}
