using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelroNo.Helpers;
using VelroNo.Shared.Database;
using VelroNo.Shared.Localization;
using VelroNo.Shared.Models;
using VelroNo.Shared.Pdf;

namespace VelroNo.Windows;

public partial class InvoiceWindow : Window
{
    private readonly DatabaseService _db = new();
    private readonly PdfService _pdf = new();
    private readonly int _visitId;
    private readonly string _patientName;
    private readonly List<InvoiceLine> _lines;
    private readonly double _subtotal;
    private readonly string _currency;

    public InvoiceWindow(int visitId, string patientName, List<(string Name, double Price)> items)
    {
        InitializeComponent();
        _visitId     = visitId;
        _patientName = patientName;
        _lines       = items.Select(i => new InvoiceLine { Name = i.Name, Price = i.Price }).ToList();
        _subtotal    = _lines.Sum(l => l.Price);
        _currency    = _db.GetSetting(SettingKeys.Currency, "IQD");

        PatientText.Text  = patientName;
        VisitText.Text    = visitId.ToString();
        LinesGrid.ItemsSource = _lines;
        SubtotalText.Text = Money(_subtotal);
        // Setting the boxes fires Amount_TextChanged, which fills the total and remaining.
        DiscountBox.Text  = "0";
        PaidBox.Text      = _subtotal.ToString("0.##", CultureInfo.InvariantCulture);
        ApplyLanguage();
    }

    private string Money(double value) => value.ToString("0.##") + " " + _currency;

    /// <summary>
    /// An empty box counts as 0; anything else must be a number of zero or more, with a dot as
    /// the decimal mark.
    /// </summary>
    private static bool TryAmount(string text, out double value)
    {
        text = text.Trim();
        if (text.Length == 0) { value = 0; return true; }
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    private void Amount_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (TryAmount(DiscountBox.Text, out double discount) && TryAmount(PaidBox.Text, out double paid))
        {
            TotalText.Text     = Money(_subtotal - discount);
            RemainingText.Text = Money(_subtotal - discount - paid);
        }
        else
        {
            TotalText.Text = RemainingText.Text = "-";
        }
    }

    private bool SaveInvoice(out double discount, out double paid)
    {
        paid = 0;
        if (!TryAmount(DiscountBox.Text, out discount) || !TryAmount(PaidBox.Text, out paid))
        {
            MessageBox.Show(LocalizationManager.Get("InvInvalidAmount"), "VelroNo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        _db.AddInvoice(new Invoice
        {
            VisitId     = _visitId,
            PatientName = _patientName,
            Subtotal    = _subtotal,
            Discount    = discount,
            Total       = _subtotal - discount,
            Paid        = paid,
            CreatedAt   = DateTime.Now
        });
        _db.LogAction(ActionTypes.Add,
            $"اضافة فاتورة للزيارة رقم {_visitId} للمريض {_patientName}: الصافي {Money(_subtotal - discount)}، المدفوع {Money(paid)}");
        return true;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (SaveInvoice(out _, out _)) Close();
    }

    private void BtnSavePrint_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveInvoice(out double discount, out double paid)) return;
        // Closed before printing, so a failed print cannot lead to saving the invoice twice.
        Close();
        _pdf.PrintInvoice(_visitId, _patientName, DateTime.Now,
            _lines.Select(l => new PdfService.InvoiceItem { Name = l.Name, Price = l.Price }).ToList(),
            discount, paid, _currency);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void ApplyLanguage()
    {
        FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        PageLocalizationHelper.Apply(this);
    }
}
