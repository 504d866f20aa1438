/*
 * Shows a text prompt that closes with the typed text (empty string, never null) on OK or Enter,
 * or with null on Cancel or Escape, so callers can tell a cancel from an empty entry. SetContent
 * fills in the title, message and starting text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

#nullable disable
namespace Draderel.Desktop.Views;

public partial class InputWindow : Window
{
    public InputWindow()
    {
        // The XAML must load first, because FindControl only finds named controls after loading.
        InitializeComponent();
        
        var okButton = this.FindControl<Button>("OkButton");
        var cancelButton = this.FindControl<Button>("CancelButton");
        var inputBox = this.FindControl<TextBox>("InputBox");

        // Each handler is attached only if its control was found, so a missing name leaves that
        // action unwired instead of throwing.
        if (okButton != null)
            okButton.Click += (s, e) => Close(inputBox?.Text ?? string.Empty);
            
        if (cancelButton != null)
            cancelButton.Click += (s, e) => Close(null);
            
        if (inputBox != null)
        {
            inputBox.KeyDown += (s, e) => 
            {
                if (e.Key == Key.Enter) Close(inputBox.Text ?? string.Empty);
                if (e.Key == Key.Escape) Close(null);
            };
        }
    }

    public void SetContent(string title, string message, string defaultText)
    {
        var titleText = this.FindControl<TextBlock>("TitleText");
        var messageText = this.FindControl<TextBlock>("MessageText");
        var inputBox = this.FindControl<TextBox>("InputBox");

        if (titleText != null) titleText.Text = title;
        if (messageText != null) messageText.Text = message;
        if (inputBox != null) 
        {
            inputBox.Text = defaultText;
            // Selecting the default text lets the first keystroke replace it.
            inputBox.SelectAll();
            inputBox.Focus();
        }
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
