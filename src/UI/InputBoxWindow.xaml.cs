/*
 * A modal text prompt. The default text starts selected so typing replaces it. OK copies the text
 * into Input and sets DialogResult true, so Input stays null if the window closes any other way.
 */
using System.Windows;

namespace CadBlockCloud.UI;

public partial class InputBoxWindow : Window
{
    public string? Input { get; private set; }

    public InputBoxWindow(string prompt, string title, string defaultValue = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputText.Text = defaultValue;
        InputText.SelectAll();
        InputText.Focus();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Input = InputText.Text;
        DialogResult = true;
        Close();
    }
}
