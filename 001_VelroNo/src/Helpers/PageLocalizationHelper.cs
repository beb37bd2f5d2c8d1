using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using VelroNo.Shared.Localization;

namespace VelroNo.Helpers
{
    /// <summary>
    /// ترجمة النصوص الظاهرة في صفحة أو نافذة إلى اللغة الحالية وإرجاعها للعربية.
    /// كل نص يطابق أحد مدخلات جدول LocalizationManager يُستبدل بنص اللغة الحالية، وما عداه يبقى كما هو.
    /// </summary>
    public static class PageLocalizationHelper
    {
        public static void Apply(DependencyObject element) => Walk(element, new HashSet<DependencyObject>());

        private static void Walk(DependencyObject node, HashSet<DependencyObject> seen)
        {
            if (!seen.Add(node)) return;

            switch (node)
            {
                case Window:
                    Translate(node, Window.TitleProperty);
                    break;
                case TextBlock:
                    Translate(node, TextBlock.TextProperty);
                    break;
                case HeaderedContentControl:   // TabItem, Expander, GroupBox
                    Translate(node, HeaderedContentControl.HeaderProperty);
                    break;
                case HeaderedItemsControl:     // MenuItem, TreeViewItem
                    Translate(node, HeaderedItemsControl.HeaderProperty);
                    break;
                case DataGrid grid:
                    // Columns are not part of the logical tree, so their headers are reached here.
                    foreach (var col in grid.Columns)
                        Translate(col, DataGridColumn.HeaderProperty);
                    break;
            }

            // Button, Label, CheckBox, RadioButton, ComboBoxItem and the headered controls above
            // carry a plain string Content; content that is an element is walked below instead.
            if (node is ContentControl)
                Translate(node, ContentControl.ContentProperty);

            if (node is FrameworkElement fe)
            {
                if (fe.ToolTip is ToolTip tip)
                    Translate(tip, ContentControl.ContentProperty);
                else
                    Translate(fe, FrameworkElement.ToolTipProperty);
            }

            foreach (var child in LogicalTreeHelper.GetChildren(node))
                if (child is DependencyObject d)
                    Walk(d, seen);

            // Items that are elements (ComboBoxItem, TabItem, MenuItem...); data items are left
            // alone.
            if (node is ItemsControl items)
                foreach (var item in items.Items)
                    if (item is FrameworkElement d)
                        Walk(d, seen);
        }

        // The Arabic text each element had when it was put into English, with the English it got.
        private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, (string Ar, string En)>> Originals = new();

        // -- يستبدل النص فقط إذا كان نصاً ثابتاً غير مربوط ببيانات --
        // Back in Arabic an element gets its own text again, not the first Arabic text that shares its English.
        private static void Translate(DependencyObject d, DependencyProperty property)
        {
            if (d.GetValue(property) is not string text || BindingOperations.IsDataBound(d, property))
                return;
            var localized = !LocalizationManager.IsLTR && Originals.TryGetValue(d, out var originals)
                && originals.TryGetValue(property, out var kept) && kept.En == text
                ? kept.Ar
                : LocalizationManager.Localize(text);
            if (localized == text) return;
            if (LocalizationManager.IsLTR) Originals.GetOrCreateValue(d)[property] = (text, localized);
            d.SetValue(property, localized);
        }
    }
}
