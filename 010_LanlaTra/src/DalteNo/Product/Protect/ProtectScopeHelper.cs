// Copy of the Agent code for Disposable Protect Scope
using System.Threading;



namespace DalteNo.Product.Protect
{

public sealed class ProtectScopeHelper : System.IDisposable
{
    private readonly bool _ownsScope;

    /// <summary>
    /// AsyncLocal keeps the flag per async flow: a value set here flows into later awaits and child
    /// tasks, but a child's change does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<bool> _isInsideProtectEvent = new AsyncLocal<bool>();

    public static bool IsInsideProtectEvent => _isInsideProtectEvent.Value;

    public ProtectScopeHelper()
    {
        // Only the outermost scope takes ownership, so disposing a nested scope leaves the flag
        // set.
        if (!_isInsideProtectEvent.Value)
        {
            _isInsideProtectEvent.Value = true;
            _ownsScope = true;
        }
    }

    public static void SetIsInsideProtectEvent(bool value)
    {
        _isInsideProtectEvent.Value = value;
    }

    public void Dispose()
    {
        if (_ownsScope)
        {
            _isInsideProtectEvent.Value = false;
        }
    }
}

}
