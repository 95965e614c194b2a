namespace DaldaTia.Infrastructure.WPF.Services;

public interface IDaldaTiaDialogService
{
    /// <summary>Asks a Yes/No question; true when the user answers Yes.</summary>
    bool Confirm(string messageText, string messageTitle);
}
