namespace DaldaTia.Infrastructure.WPF;

/// <summary>The button a <see cref="DaldaTiaMessageBoxWindow"/> was closed with; <see cref="None"/> when closed without one.</summary>
public enum DaldaTiaMessageBoxResultOptions
{
    None,
    OK,
    Cancel,
    Abort,
    Retry,
    Ignore,
    Yes,
    No
}
