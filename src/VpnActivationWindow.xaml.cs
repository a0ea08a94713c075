/*
 * Modal dialog that asks for an enrollment code. Pressing Activate or Enter closes it with
 * DialogResult true only if the trimmed code is not empty. Cancel closes it with false.
 */
using System.Windows;
using System.Windows.Input;

namespace DormeTec;

public partial class VpnActivationWindow : Window
{
    public string EnrollmentCode => EnrollmentCodeBox.Text.Trim();

    public VpnActivationWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => EnrollmentCodeBox.Focus();
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty code leaves the dialog open and puts the focus back in the box.
        if (string.IsNullOrWhiteSpace(EnrollmentCode))
        {
            EnrollmentCodeBox.Focus();
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void EnrollmentCodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        ActivateButton_Click(sender, e);
        e.Handled = true;
    }
}
