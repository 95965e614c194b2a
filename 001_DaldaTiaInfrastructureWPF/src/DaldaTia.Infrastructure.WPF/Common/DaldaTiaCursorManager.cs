/*
 * Sets an app-wide cursor override until Dispose clears it to null, not to any earlier override.
 */
using System;
using System.Windows.Input;

namespace DaldaTia.Infrastructure.WPF;

public class DaldaTiaCursorManager : IDisposable
{
    public DaldaTiaCursorManager(Cursor newCursor)
    {
        Mouse.OverrideCursor = newCursor;
    }

    public void Dispose()
    {
        Mouse.OverrideCursor = null;
    }
}
