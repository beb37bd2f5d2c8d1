/*
 * A dialog that edits one result value; the caller reads NewValue when ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Input;

namespace VelroNo.Windows;

public partial class EditResultWindow : Window
{
    public string NewValue { get; private set; } = string.Empty;

    public EditResultWindow(string testName, string currentValue, string rangeDisplay)
    {
        InitializeComponent();

        TestNameText.Text = testName;
        RangeText.Text = "Normal: " + rangeDisplay;
        ValueBox.Text = currentValue;
        ValueBox.Focus();
        ValueBox.SelectAll();
    }

    private void Save()
    {
        var value = ValueBox.Text.Trim();
        // A blank or whitespace-only entry is rejected, and the dialog stays open with NewValue
        // unchanged.
        if (value.Length == 0)
        {
            MessageBox.Show("ادخل قيمة", "VelroNo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        NewValue = value;
        // Setting DialogResult closes the modal dialog and returns true to the caller.
        DialogResult = true;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e) => Save();

    private void ValueBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through the same check as the Save button.
        if (e.Key == Key.Enter) Save();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
