/*
 * Confirmation dialog whose caption, message and confirm-button label come from the caller. Each
 * button sets DialogResult, closing a window shown with ShowDialog and returning true or false.
 * Pressing the left button on the dialog drags it.
 */
using System.Windows;
using System.Windows.Input;

namespace DormeTec;

public partial class ConfirmationWindow : Window
{
    public ConfirmationWindow(string title, string message, string confirmText)
    {
        InitializeComponent();
        DialogTitleText.Text = title;
        DialogMessageText.Text = message;
        ConfirmButton.Content = confirmText;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = true;

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void Dialog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
