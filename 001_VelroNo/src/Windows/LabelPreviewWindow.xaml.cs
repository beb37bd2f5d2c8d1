using System;
using System.Collections.Generic;
using System.Windows;
using VelroNo.Helpers;
using VelroNo.Shared.Localization;
using VelroNo.Shared.Pdf;

namespace VelroNo.Windows;

public partial class LabelPreviewWindow : Window
{
    private readonly PdfService _pdf = new();
    private readonly int _visitId;
    private readonly string _name;
    private readonly int _age;
    private readonly string _gender;
    private readonly List<string> _tests;

    public LabelPreviewWindow(int visitId, string name, int age, string gender, List<string> tests)
    {
        InitializeComponent();
        _visitId = visitId;
        _name    = name;
        _age     = age;
        _gender  = gender;
        _tests   = tests;

        // The same code the printed barcode carries.
        CodeText.Text  = "ID LC" + visitId.ToString("D6");
        NameText.Text  = name;
        InfoText.Text  = age + "  |  " + gender;
        TestsText.Text = string.Join("  |  ", tests);
        ApplyLanguage();
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The combo items are listed in the order of LabelSize.
        var size = (LabelSize)SizeBox.SelectedIndex;
        _pdf.PrintTubeLabel(_visitId, _name, DateTime.Now, _age, _gender, size, _tests);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void ApplyLanguage()
    {
        FlowDirection = LocalizationManager.IsLTR ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
        PageLocalizationHelper.Apply(this);
    }
}
