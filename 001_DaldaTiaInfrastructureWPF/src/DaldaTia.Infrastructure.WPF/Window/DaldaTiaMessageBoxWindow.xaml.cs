/*
 * Shows a modal message box whose buttons, captions, icon, size and font style are chosen per
 * call, and returns which button the user picked. Every public Show overload fills in one or more
 * defaults and forwards down a chain to the overload that takes an owner and all options. That
 * overload builds the window through the private constructor, replaces the button captions,
 * optionally enlarges the window, then blocks on ShowDialog. The constructor fills three fixed
 * button slots according to the button option and stores that option in MessageBoxButton. Each
 * click handler reads MessageBoxButton to turn its slot into a result, then closes the dialog by
 * setting DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DaldaTia.Infrastructure.WPF
{
  /// <summary>
  /// Message box window that is similar to a standard <i>System.Windows.MessageBox</i>
  /// </summary>
  public partial class DaldaTiaMessageBoxWindow : DaldaTiaBaseWindow
  {
    #region Static public methods

    /// <summary>
    /// Builds an error report from a fixed lead-in line and the short message, adding the full text
    /// through the error log template only when exceptionFullMessage is neither null nor empty. It
    /// then shows the report with a single OK button and both scaling factors at 1.5, so the window
    /// grows by half in each direction to make room for longer text.
    /// </summary>
    public static DaldaTiaMessageBoxResultOptions ShowExceptionMessageBox(
      Window owner,
      string exceptionTitle,
      string exceptionMessage,
      string exceptionFullMessage)
    {
      var fullMessage = "An unexpected error has occurred!" + Constants.DaldaTiaConstants.SINGLE_LINE + exceptionMessage + Constants.DaldaTiaConstants.DOUBLE_LINE;
      if (!string.IsNullOrEmpty(exceptionFullMessage))
      {
        fullMessage += string.Format(Constants.DaldaTiaConstants.ERROR_LOG_TEMPLATE, exceptionFullMessage);
      }

      // Passing null as the icon keeps the window's own icon. With the 1.5 factors, a window
      // designed 400 wide and 200 high opens at 600 by 300.
      return Show(owner, fullMessage, exceptionTitle, DaldaTiaMessageBoxButtonOptions.OK, null, 1.5, 1.5);
    }

    /// <summary>Displays a message box that has a message and return a result.</summary>
    /// <param name="messageText">A <see cref="T:System.String" /> that specifies the text to display.</param>
    /// <returns>A <see cref="DaldaTiaMessageBoxResultOptions" />, which is the return value of the message box.</returns>
    public static DaldaTiaMessageBoxResultOptions Show(string messageText)
    {
      // Each owner-less overload adds one default and forwards: an empty title, then OK, then no
      // icon, then factors of 1, then no custom captions.
      return Show(messageText, string.Empty);
    }

    /// <summary>Displays a message box that has a message and title bar caption; and that returns a result.</summary>
    /// <param name="messageText">A <see cref="T:System.String" /> that specifies the text to display.</param>
    /// <param name="messageTitle">A <see cref="T:System.String" /> that specifies the title bar caption to display.</param>
    /// <returns>A <see cref="DaldaTiaMessageBoxResultOptions" />, which is the return value of the message box.</returns>
    public static DaldaTiaMessageBoxResultOptions Show(string messageText, string messageTitle)
    {
      return Show(messageText, messageTitle, DaldaTiaMessageBoxButtonOptions.OK);
    }

    /// <summary>Displays a message box that has a message, title bar caption, and button; and that returns a result.</summary>
    /// <param name="messageText">A <see cref="T:System.String" /> that specifies the text to display.</param>
    /// <param name="messageTitle">A <see cref="T:System.String" /> that specifies the title bar caption to display.</param>
    /// <param name="messageBoxButton">A <see cref="DaldaTiaMessageBoxButtonOptions" /> value that specifies the button or buttons to display.</param>
    /// <returns>A <see cref="DaldaTiaMessageBoxResultOptions" />, which is the return value of the message box.</returns>
    public static DaldaTiaMessageBoxResultOptions Show(string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton)
    {
      return Show(messageText, messageTitle, messageBoxButton, null);
    }

    /// <summary>Displays a message box that has a message, title bar caption, button, and icon; and that returns a result.</summary>
    /// <param name="messageText">A <see cref="T:System.String" /> that specifies the text to display.</param>
    /// <param name="messageTitle">A <see cref="T:System.String" /> that specifies the title bar caption to display.</param>
    /// <param name="messageBoxButton">A <see cref="DaldaTiaMessageBoxButtonOptions" /> value that specifies the button or buttons to display.</param>
    /// <param name="appIcon">A <see cref="T:System.Windows.Media.ImageSource" /> object that should be displayed as the icon.</param>
    /// <returns>A <see cref="DaldaTiaMessageBoxResultOptions" />, which is the return value of the message box.</returns>
    public static DaldaTiaMessageBoxResultOptions Show(string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton, ImageSource appIcon)
    {
      // Factors of 1 are not above 1, so the full overload leaves the window size untouched.
      return Show(messageText, messageTitle, messageBoxButton, appIcon, 1, 1);
    }

    /// <summary>
    /// The scaling factors multiply the window's designed Width and Height, and only when they are
    /// above 1.
    /// </summary>
    public static DaldaTiaMessageBoxResultOptions Show(string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton, ImageSource appIcon, double widthScalingFactor, double heightScalingFactor)
    {
      return Show(messageText, messageTitle, messageBoxButton, appIcon, widthScalingFactor, heightScalingFactor, null);
    }

    /// <summary>Displays a message box that has a message, title bar caption, button, and icon; and that returns a result.</summary>
    /// <param name="messageText">A <see cref="T:System.String" /> that specifies the text to display.</param>
    /// <param name="messageTitle">A <see cref="T:System.String" /> that specifies the title bar caption to display.</param>
    /// <param name="messageBoxButton">A <see cref="DaldaTiaMessageBoxButtonOptions" /> value that specifies the button or buttons to display.</param>
    /// <param name="appIcon">A <see cref="T:System.Windows.Media.ImageSource" /> object that should be displayed as the icon.</param>
    /// <param name="widthScalingFactor"></param>
    /// <param name="heightScalingFactor"></param>
    /// <param name="buttonTexts"></param>
    /// <returns>A <see cref="DaldaTiaMessageBoxResultOptions" />, which is the return value of the message box.</returns>
    public static DaldaTiaMessageBoxResultOptions Show(string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton, ImageSource appIcon, double widthScalingFactor, double heightScalingFactor, Tuple<string, string, string> buttonTexts)
    {
      // Joins the owner chain with a null owner, so the window gets no Owner and uses the wrapped,
      // non-fixed-width message style.
      return Show(null, messageText, messageTitle, messageBoxButton, appIcon, widthScalingFactor, heightScalingFactor, buttonTexts, false);
    }

    /// <summary>
    /// The owner overloads mirror the owner-less chain with the same defaults and end in the full
    /// overload with null captions and useFixedWidthFont false.
    /// </summary>
    public static DaldaTiaMessageBoxResultOptions Show(Window owner, string messageText)
    {
      return Show(owner, messageText, string.Empty);
    }

    public static DaldaTiaMessageBoxResultOptions Show(Window owner, string messageText, string messageTitle)
    {
      return Show(owner, messageText, messageTitle, DaldaTiaMessageBoxButtonOptions.OK);
    }

    public static DaldaTiaMessageBoxResultOptions Show(Window owner, string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton)
    {
      return Show(owner, messageText, messageTitle, messageBoxButton, null);
    }

    public static DaldaTiaMessageBoxResultOptions Show(Window owner, string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton, ImageSource appIcon)
    {
      return Show(owner, messageText, messageTitle, messageBoxButton, appIcon, 1, 1);
    }

    public static DaldaTiaMessageBoxResultOptions Show(Window owner, string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton, ImageSource appIcon, double widthScalingFactor, double heightScalingFactor)
    {
      return Show(owner, messageText, messageTitle, messageBoxButton, appIcon, widthScalingFactor, heightScalingFactor, null, false);
    }

    /// <summary>
    /// Does the real work for every overload. buttonTexts supplies captions in the option's button
    /// order: for YesNo, Item1 is Yes and Item2 is No, and Item3 is read only by the three-button
    /// options. A null tuple or a null item falls back to the default caption.
    /// </summary>
    public static DaldaTiaMessageBoxResultOptions Show(Window owner, string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton, ImageSource appIcon, double widthScalingFactor, double heightScalingFactor, Tuple<string, string, string> buttonTexts, bool useFixedWidthFont = false)
    {
      // Fallback captions keyed by button name. The keys match the nameof values used below, so a
      // missing caption shows the same text the constructor already set.
      var defaultTexts = new Dictionary<string, string>
      {
        { "Abort", "Abort" },
        { "Retry", "Retry" },
        { "Ignore", "Ignore" },
        { "OK", "OK" },
        { "Cancel", "Cancel" },
        { "Yes", "Yes" },
        { "No", "No" }
      };

      // The constructor has already set icons, visibility, the Enter and Escape buttons, and
      // captions. The switch below only replaces caption text.
      var daldaTiaMessageBoxWindow = new DaldaTiaMessageBoxWindow(owner, messageText, messageTitle, messageBoxButton, appIcon, useFixedWidthFont);
      // Slots follow the constructor's layout: a one-button option uses slot three, two-button
      // options use slots two and three, and three-button options use all three. An option with no
      // case here keeps the constructor's captions.
      switch (messageBoxButton)
      {
        case DaldaTiaMessageBoxButtonOptions.OK:
          daldaTiaMessageBoxWindow.ButtonThreeText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.OK), buttonTexts?.Item1);
          break;
        case DaldaTiaMessageBoxButtonOptions.OKCancel:
          daldaTiaMessageBoxWindow.ButtonTwoText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.OK), buttonTexts?.Item1);
          daldaTiaMessageBoxWindow.ButtonThreeText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Cancel), buttonTexts?.Item2);
          break;
        case DaldaTiaMessageBoxButtonOptions.AbortRetryIgnore:
          daldaTiaMessageBoxWindow.ButtonOneText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Abort), buttonTexts?.Item1);
          daldaTiaMessageBoxWindow.ButtonTwoText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Retry), buttonTexts?.Item2);
          daldaTiaMessageBoxWindow.ButtonThreeText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Ignore), buttonTexts?.Item3);
          break;
        case DaldaTiaMessageBoxButtonOptions.YesNoCancel:
          daldaTiaMessageBoxWindow.ButtonOneText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Yes), buttonTexts?.Item1);
          daldaTiaMessageBoxWindow.ButtonTwoText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.No), buttonTexts?.Item2);
          daldaTiaMessageBoxWindow.ButtonThreeText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Cancel), buttonTexts?.Item3);
          break;
        case DaldaTiaMessageBoxButtonOptions.YesNo:
          daldaTiaMessageBoxWindow.ButtonTwoText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Yes), buttonTexts?.Item1);
          daldaTiaMessageBoxWindow.ButtonThreeText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.No), buttonTexts?.Item2);
          break;
        case DaldaTiaMessageBoxButtonOptions.RetryCancel:
          daldaTiaMessageBoxWindow.ButtonTwoText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Retry), buttonTexts?.Item1);
          daldaTiaMessageBoxWindow.ButtonThreeText.Text = GetButtonText(nameof(DaldaTiaMessageBoxButtonOptions.Cancel), buttonTexts?.Item2);
          break;
      }

      // A local function may be called before its declaration and captures defaultTexts. Only a
      // null caption falls back, so an empty string is kept and shows a blank caption. Example:
      // buttonTexts ("Save", null, null) with YesNo gives the captions "Save" and "No".
      string GetButtonText(string defaultKey, string buttonText) => buttonText ?? defaultTexts[defaultKey];

      // Factors at or below 1 are ignored, so the box can only grow, never shrink. A factor of 1.5
      // on a height of 200 gives 300.
      if (widthScalingFactor > 1d)
      {
        daldaTiaMessageBoxWindow.Width *= widthScalingFactor;
      }
      if (heightScalingFactor > 1d)
      {
        daldaTiaMessageBoxWindow.Height *= heightScalingFactor;
      }

      // ShowDialog blocks until the window closes. Each click handler sets DialogResult to true,
      // so a false or null result means the window was closed another way, such as the title bar's
      // close button, and None is returned instead of the stored result.
      var showDialogResult = daldaTiaMessageBoxWindow.ShowDialog();
      if (showDialogResult != true)
      {
        return DaldaTiaMessageBoxResultOptions.None;
      }

      return daldaTiaMessageBoxWindow.DaldaTiaMessageBoxResult;
    }

    #endregion Static public methods

    #region Instance private properties

    /// <summary>
    /// Set once by the constructor. The click handlers read it to map the clicked slot to a result.
    /// </summary>
    private DaldaTiaMessageBoxButtonOptions MessageBoxButton { get; set; }

    /// <summary>
    /// Has no backing field: the value is derived from the style txtMessage currently uses. It
    /// reads true only while that style is the same FixedWidthMessage object taken from Resources.
    /// </summary>
    public bool UseFixedWidthFont
    {
      get => txtMessage.Style == (Style)Resources["FixedWidthMessage"];
      // Setting false selects the WrappedMessage style, so the property has only these two states.
      set => txtMessage.Style = (Style)Resources[value ? "FixedWidthMessage" : "WrappedMessage"];
    }

    #endregion Instance private properties

    #region Instance public methods

    /// <summary>
    /// Message box window that is similar to a standard <i>System.Windows.MessageBox</i>
    /// </summary>
    public DaldaTiaMessageBoxWindow()
    {
      // All three slots start collapsed, so each option only needs to reveal the buttons it uses.
      // Called alone, this constructor gives a window with no visible buttons.
      InitializeComponent();
      ButtonOne.Visibility = Visibility.Collapsed;
      ButtonTwo.Visibility = Visibility.Collapsed;
      ButtonThree.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Runs the parameterless constructor first, so the buttons are collapsed before the switch
    /// configures them.
    /// </summary>
    private DaldaTiaMessageBoxWindow(Window owner, string messageText, string messageTitle, DaldaTiaMessageBoxButtonOptions messageBoxButton, ImageSource appIcon, bool useFixedWidthFont = false) : this()
    {
      // A null owner or icon leaves the window's current value in place instead of assigning null.
      if (owner != null)
        Owner = owner;
      if (appIcon != null)
        Icon = appIcon;

      Title = messageTitle;
      MessageBoxButton = messageBoxButton;
      UseFixedWidthFont = useFixedWidthFont;

      // Disabling all buttons before the switch keeps every slot the option does not use hidden
      // and inert. For an option with no case, no button is usable, the box can only be closed
      // from the title bar, and Show returns None.
      ButtonOne.IsEnabled = false;
      ButtonTwo.IsEnabled = false;
      ButtonThree.IsEnabled = false;

      txtMessage.Text = messageText;

      // Each case sets the icon glyph and colour, the caption, the enabled state and visibility,
      // and which button answers Enter (IsDefault) and Escape (IsCancel).
      switch (MessageBoxButton)
      {
        case DaldaTiaMessageBoxButtonOptions.AbortRetryIgnore:
          ButtonOneIcon.Text = "⛔ ";
          ButtonOneIcon.Foreground = Brushes.DarkRed;
          ButtonOneText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Abort);
          ButtonOne.IsEnabled = true;
          ButtonOne.Visibility = Visibility.Visible;
          // In AbortRetryIgnore, Abort answers Escape and Retry answers Enter. Ignore answers
          // neither.
          ButtonOne.IsCancel = true;

          ButtonTwoIcon.Text = $"{char.ConvertFromUtf32(128257)} ";
          ButtonTwoIcon.Foreground = Brushes.OrangeRed;
          ButtonTwoText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Retry);
          ButtonTwo.IsEnabled = true;
          ButtonTwo.Visibility = Visibility.Visible;
          ButtonTwo.IsDefault = true;

          ButtonThreeIcon.Text = $"{char.ConvertFromUtf32(128683)} ";
          ButtonThreeIcon.Foreground = Brushes.Blue;
          ButtonThreeText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Ignore);
          ButtonThree.IsEnabled = true;
          ButtonThree.Visibility = Visibility.Visible;

          break;

        case DaldaTiaMessageBoxButtonOptions.OK:
          ButtonThreeIcon.Text = "✓ ";
          ButtonThreeIcon.Foreground = Brushes.Green;
          ButtonThreeIcon.FontWeight = FontWeights.Bold;
          ButtonThreeText.Text = nameof(DaldaTiaMessageBoxButtonOptions.OK);
          ButtonThree.IsEnabled = true;
          ButtonThree.Visibility = Visibility.Visible;
          ButtonThree.IsDefault = true;

          break;

        case DaldaTiaMessageBoxButtonOptions.OKCancel:
          ButtonTwoIcon.Text = "✓ ";
          ButtonTwoIcon.Foreground = Brushes.Green;
          ButtonTwoIcon.FontWeight = FontWeights.Bold;
          ButtonTwoText.Text = nameof(DaldaTiaMessageBoxButtonOptions.OK);
          ButtonTwo.IsEnabled = true;
          ButtonTwo.Visibility = Visibility.Visible;
          ButtonTwo.IsDefault = true;

          ButtonThreeIcon.Text = "✗ ";
          ButtonThreeIcon.Foreground = Brushes.Red;
          ButtonThreeIcon.FontWeight = FontWeights.Bold;
          ButtonThreeText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Cancel);
          ButtonThree.IsEnabled = true;
          ButtonThree.Visibility = Visibility.Visible;
          ButtonThree.IsCancel = true;

          break;

        case DaldaTiaMessageBoxButtonOptions.RetryCancel:
          ButtonTwoIcon.Text = $"{char.ConvertFromUtf32(128257)} ";
          ButtonTwoIcon.Foreground = Brushes.OrangeRed;
          ButtonTwoText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Retry);
          ButtonTwo.IsEnabled = true;
          ButtonTwo.Visibility = Visibility.Visible;
          ButtonTwo.IsDefault = true;

          ButtonThreeIcon.Text = "✗ ";
          ButtonThreeIcon.Foreground = Brushes.Red;
          ButtonThreeIcon.FontWeight = FontWeights.Bold;
          ButtonThreeText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Cancel);
          ButtonThree.IsEnabled = true;
          ButtonThree.Visibility = Visibility.Visible;
          ButtonThree.IsCancel = true;

          break;

        case DaldaTiaMessageBoxButtonOptions.YesNo:
          ButtonTwoIcon.Text = $"✅ ";
          ButtonTwoIcon.Foreground = Brushes.Green;
          ButtonTwoText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Yes);
          ButtonTwo.IsEnabled = true;
          ButtonTwo.Visibility = Visibility.Visible;
          ButtonTwo.IsDefault = true;

          ButtonThreeIcon.Text = $"❎ ";
          ButtonThreeIcon.Foreground = Brushes.Red;
          ButtonThreeText.Text = nameof(DaldaTiaMessageBoxButtonOptions.No);
          ButtonThree.IsEnabled = true;
          ButtonThree.Visibility = Visibility.Visible;
          ButtonThree.IsCancel = true;

          break;

        case DaldaTiaMessageBoxButtonOptions.YesNoCancel:
          ButtonOneIcon.Text = $"✅ ";
          ButtonOneIcon.Foreground = Brushes.Green;
          ButtonOneText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Yes);
          ButtonOne.IsEnabled = true;
          ButtonOne.Visibility = Visibility.Visible;
          // In YesNoCancel, Yes answers Enter and Cancel answers Escape. No answers neither.
          ButtonOne.IsDefault = true;

          ButtonTwoIcon.Text = $"❎ ";
          ButtonTwoIcon.Foreground = Brushes.Red;
          ButtonTwoText.Text = nameof(DaldaTiaMessageBoxButtonOptions.No);
          ButtonTwo.IsEnabled = true;
          ButtonTwo.Visibility = Visibility.Visible;

          ButtonThreeIcon.Text = "✗ ";
          ButtonThreeIcon.Foreground = Brushes.Red;
          ButtonThreeIcon.FontWeight = FontWeights.Bold;
          ButtonThreeText.Text = nameof(DaldaTiaMessageBoxButtonOptions.Cancel);
          ButtonThree.IsEnabled = true;
          ButtonThree.Visibility = Visibility.Visible;
          ButtonThree.IsCancel = true;

          break;
      }
    }

    /// <summary>
    /// Slot one is shown only for AbortRetryIgnore and YesNoCancel, so only those options are
    /// mapped here. Any other option leaves DaldaTiaMessageBoxResult unchanged.
    /// </summary>
    private void ButtonOne_Click(object sender, RoutedEventArgs e)
    {
      switch (MessageBoxButton)
      {
        case DaldaTiaMessageBoxButtonOptions.AbortRetryIgnore:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Abort;
          break;

        case DaldaTiaMessageBoxButtonOptions.YesNoCancel:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Yes;
          break;
      }
      // Setting DialogResult on a window opened with ShowDialog closes it and makes ShowDialog
      // return true. Show then returns the result stored just above.
      DialogResult = true;
    }

    /// <summary>
    /// Slot two's meaning depends on the option. It is Retry for AbortRetryIgnore and RetryCancel,
    /// OK for OKCancel, Yes for YesNo, and No for YesNoCancel. OK has no case because that option
    /// uses only slot three.
    /// </summary>
    private void ButtonTwo_Click(object sender, RoutedEventArgs e)
    {
      switch (MessageBoxButton)
      {
        case DaldaTiaMessageBoxButtonOptions.AbortRetryIgnore:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Retry;
          break;

        case DaldaTiaMessageBoxButtonOptions.OKCancel:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.OK;
          break;

        case DaldaTiaMessageBoxButtonOptions.RetryCancel:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Retry;
          break;

        case DaldaTiaMessageBoxButtonOptions.YesNo:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Yes;
          break;

        case DaldaTiaMessageBoxButtonOptions.YesNoCancel:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.No;
          break;
      }
      DialogResult = true;
    }

    /// <summary>
    /// Slot three is the last button of every option, so every option has a case here. For example,
    /// OKCancel maps it to Cancel and YesNo maps it to No.
    /// </summary>
    private void ButtonThree_Click(object sender, RoutedEventArgs e)
    {
      switch (MessageBoxButton)
      {
        case DaldaTiaMessageBoxButtonOptions.AbortRetryIgnore:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Ignore;
          break;

        case DaldaTiaMessageBoxButtonOptions.OK:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.OK;
          break;

        case DaldaTiaMessageBoxButtonOptions.OKCancel:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Cancel;
          break;

        case DaldaTiaMessageBoxButtonOptions.RetryCancel:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Cancel;
          break;

        case DaldaTiaMessageBoxButtonOptions.YesNo:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.No;
          break;

        case DaldaTiaMessageBoxButtonOptions.YesNoCancel:
          DaldaTiaMessageBoxResult = DaldaTiaMessageBoxResultOptions.Cancel;
          break;
      }
      DialogResult = true;
    }

    #endregion Instance public methods
  }
}
