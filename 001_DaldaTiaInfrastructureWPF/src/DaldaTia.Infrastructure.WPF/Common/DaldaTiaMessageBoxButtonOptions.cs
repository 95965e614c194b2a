namespace DaldaTia.Infrastructure.WPF;

/// <summary>
/// The buttons a <see cref="DaldaTiaMessageBoxWindow"/> shows: the sets it switches on,
/// and the single buttons whose names serve as the default captions.
/// </summary>
public enum DaldaTiaMessageBoxButtonOptions
{
    OK,
    OKCancel,
    AbortRetryIgnore,
    YesNoCancel,
    YesNo,
    RetryCancel,
    Abort,
    Retry,
    Ignore,
    Cancel,
    Yes,
    No
}
