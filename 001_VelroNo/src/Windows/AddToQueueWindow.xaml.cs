/*
 * Collects patient details for a new waiting-queue entry. It autocompletes the name from every
 * stored patient name, loaded once when the window opens. After two or more typed characters it
 * shows up to eight alphabetically sorted, case-insensitive substring matches. Picking one by
 * keyboard or mouse fills the name and prefills age, gender and phone from the stored patient. Add
 * checks the name and an age from 0 to 150, queues the entry and closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelroNo.Shared.Database;
using VelroNo.Shared.Models;

namespace VelroNo.Windows;

public partial class AddToQueueWindow : Window
{
    private readonly DatabaseService _db = new();
    private List<string> _allNames = new();
    /// <summary>
    /// True only while SelectName writes NameBox.Text, so the resulting TextChanged does not reopen
    /// the popup for the chosen name.
    /// </summary>
    private bool _suppress = false;

    public AddToQueueWindow()
    {
        InitializeComponent();
        Loaded += (s, e) =>
        {
            // If loading fails, the list stays empty: no suggestions appear, but manual entry
            // still works.
            try { _allNames = _db.GetAllPatientNames(); } catch { }
            NameBox.Focus();
        };
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppress) return;

        string term = NameBox.Text.Trim();
        // For example "a" closes the popup, while "ah" starts a search.
        if (term.Length < 2) { SuggestionsPopup.IsOpen = false; return; }

        var matches = _allNames
            .Where(n => n.Contains(term, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n)
            .Take(8)
            .ToList();

        if (matches.Count == 0) { SuggestionsPopup.IsOpen = false; return; }

        SuggestionsList.ItemsSource = matches;
        SuggestionsPopup.IsOpen = true;
    }

    private void NameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (!SuggestionsPopup.IsOpen) return;

        // Down moves keyboard focus into the list and preselects the first match.
        if (e.Key == Key.Down)
        {
            SuggestionsList.Focus();
            if (SuggestionsList.Items.Count > 0)
                SuggestionsList.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SuggestionsPopup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Return && SuggestionsList.SelectedItem != null)
        {
            SelectName(SuggestionsList.SelectedItem.ToString()!);
            e.Handled = true;
        }
    }

    private void SuggestionsList_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (SuggestionsList.SelectedItem is string name)
            SelectName(name);
    }

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Delay closing so a list item click can register first
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!SuggestionsList.IsKeyboardFocusWithin)
                SuggestionsPopup.IsOpen = false;
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SelectName(string name)
    {
        SuggestionsPopup.IsOpen = false;
        _suppress = true;
        // This assignment raises TextChanged, which the flag set just above makes return early.
        NameBox.Text = name;
        NameBox.CaretIndex = name.Length;
        _suppress = false;

        // A failed lookup is swallowed, leaving age, gender and phone as the user typed them.
        try
        {
            var patient = _db.GetPatientByName(name);
            if (patient != null)
            {
                AgeBox.Text = patient.Age.ToString();
                // A stored gender of "أنثى" selects the second combo item; any other value selects
                // the first.
                GenderBox.SelectedIndex = patient.Gender == "أنثى" ? 1 : 0;
                // The phone is overwritten only when the stored one is non-empty, so a typed
                // number is otherwise kept.
                if (patient.Phone.Length > 0)
                    PhoneBox.Text = patient.Phone;
            }
        }
        catch { }

        AgeBox.Focus();
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show("ادخل اسم المريض", "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Non-numeric text or ages outside 0 to 150 are rejected, e.g. "151" or "-1".
        if (!int.TryParse(AgeBox.Text.Trim(), out int age) || age < 0 || age > 150)
        {
            MessageBox.Show("ادخل عمراً صحيحاً", "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With no item selected, the gender falls back to "ذكر".
        string gender = (GenderBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ذكر";
        string phone = PhoneBox.Text.Trim();
        // The chosen item's Tag is the visit type; without a selected item it falls back to "Blood".
        string visitType = (VisitTypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Blood";

        WaitingQueue.Add(name, age, gender, phone, string.Empty, visitType, new List<string>());
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();
}
