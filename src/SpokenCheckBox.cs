using System.Reflection;

namespace ExplorerNative;

// A checkbox whose toggles reach the screen reader. Windows Forms' own checkbox
// does not announce a toggle. This class raises UIA's toggle-state property
// change on the accessible object whenever the check state really changes.
internal class SpokenCheckBox : CheckBox
{
    // UIA_ToggleToggleStatePropertyId.
    const int UIA_ToggleToggleStatePropertyId = 30086;

    static readonly Func<AccessibleObject, int, int, bool> RaiseToggle = FindRaise();

    // Whether the accessible object has been created at all. Until it has, no
    // UIA client is listening and nothing is raised.
    static readonly PropertyInfo AccessibilityObjectCreated = typeof(Control).GetProperty("IsAccessibilityObjectCreated", BindingFlags.NonPublic | BindingFlags.Instance);

    // The raise method is not public, so it is found by reflection. Its property
    // id and value parameters are built from plain ints through their explicit
    // conversions.
    static Func<AccessibleObject, int, int, bool> FindRaise()
    {
        try
        {
            var raise = typeof(AccessibleObject).GetMethod("RaiseAutomationPropertyChangedEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            var sig = raise?.GetParameters();
            // Any other shape of the method means nothing is raised, and the box behaves as a
            // plain checkbox.
            if (raise == null || sig == null || sig.Length != 3 || !sig[0].ParameterType.IsEnum || sig[1].ParameterType != sig[2].ParameterType || raise.ReturnType != typeof(bool)) return null;
            var valueType = sig[1].ParameterType;
            MethodInfo fromInt = null;
            foreach (var m in valueType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name == "op_Explicit" && m.ReturnType == valueType && m.GetParameters() is { Length: 1 } p && p[0]?.ParameterType == typeof(int)) { fromInt = m; break; }
            if (fromInt == null) return null;
            // The property id is the first parameter's enum type, built from the UIA number.
            var property = Enum.ToObject(sig[0].ParameterType, UIA_ToggleToggleStatePropertyId);
            return (target, oldValue, newValue) => (bool)raise.Invoke(target, [property, fromInt.Invoke(null, [oldValue]), fromInt.Invoke(null, [newValue])]);
        }
        catch (Exception) { return null; }
    }

    // The value seen at handle creation, and the one already announced after
    // that, so a notification that leaves the state as it was says nothing.
    CheckState _announced;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _announced = CheckState;
    }

    protected override void OnCheckStateChanged(EventArgs e)
    {
        base.OnCheckStateChanged(e);
        var now = CheckState;
        var before = _announced;
        // This is recorded before any early return, so a change made while nothing listens is
        // never announced later.
        _announced = now;
        if (before == now || !IsHandleCreated || RaiseToggle == null) return;
        // Only a definite false skips the raise; if the property could not be found, the raise is
        // still tried.
        if (AccessibilityObjectCreated?.GetValue(this) is false) return;
        // A failing raise must not stop the toggle itself.
        try { RaiseToggle(AccessibilityObject, (int)before, (int)now); }
        catch (Exception) { }
    }
}
