using System;
using System.Windows.Input;

/// <summary>
/// Indicates that the cursor should be a "working" cursor (the cursor resembles
/// an hourglass) until this object is disposing.
/// </summary>
/// 
/// <remarks>
/// This class implements the I-Disposable pattern.
/// </remarks>
public class WorkingState : IDisposable
{
    private Cursor _previousCursor;

    public WorkingState(object form = null)
    {
        _previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
    }

    public void Dispose()
    {
        Mouse.OverrideCursor = _previousCursor;
    }
}
