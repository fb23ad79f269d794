/*
 * Handles the invoice designer's list of designs and its free-layout editing. Saved designs are
 * loaded into the shared _designs list, and the list selection falls back to a ready-made template
 * or the first entry. Almost every edit, from name and paper to band sizes and element moves, goes
 * through Update with a function that returns a changed copy of the design record, so callers
 * never change the design in place. New elements are sized in millimetres, capped to the printable
 * width and placed in the band picked in the band combo box.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SELVOBEX.POS.Application.Abstractions;
using SELVOBEX.POS.Persistence;

namespace SELVOBEX.POS.Desktop;

internal sealed partial class ReceiptDesignerWindow : Window
{
    private async void LoadDesignsAsync()
    {
        try
        {
            // A selection stored with the "DESIGN:" prefix is stripped to the bare id so it can be
            // matched against design ids below.
            var selected = selectedDesign?.StartsWith("DESIGN:", StringComparison.Ordinal) == true
                ? selectedDesign["DESIGN:".Length..]
                : selectedDesign;

            // designs refers to the same list as _designs, so the refreshed designs are appended
            // to whatever _designs already holds.
            var designs = _designs;
            designs.AddRange(await ReceiptDesigns.RefreshAsync(_settings));

            var index = _designs.FindIndex(x => x.Id == selected);
            // If no loaded design has the selected id but the selection names a ready-made
            // template, a design built from that template is appended and selected instead.
            if (index < 0 && ReceiptDesigns.IsReadyTemplate(selectedDesign))
            {
                _designs.Add(FromTemplate(selectedDesign));
                index = _designs.Count - 1;
            }

            // An index of -1 becomes 0, so a selection that matches nothing falls back to the
            // first design in the list.
            RefreshList(Math.Max(0, index));
        }
        catch (Exception ex)
        {
            // The method is async void, so any failure in loading must be caught here and reported
            // through Fail.
            Fail(ex.Message);
        }
    }

    private async void RestoreOriginal_Click(object sender, RoutedEventArgs e)
    {
        await RestoreOriginalAsync();
    }
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        await DeleteAsync();
    }
    private async void Gallery_Click(object sender, RoutedEventArgs e)
    {
        await GalleryAsync();
    }
    private async void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        var current = Current;
        if (current != null)
        {
            // The copy gets the current name with a localized " — copy" suffix.
            await CreateNamedAsync(ReceiptDesignNaming.Copy(current, ""), string.Concat(current.Name, T(" — نسخة", " — copy")), null);
        }
    }

    private void LanguageChanged(string language)
    {
        Update(design => design with { Language = language });
    }

    private void ApplyAction_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every click, so the restore item's enabled state reflects
        // CanRestoreOriginal at the moment the menu opens.
        var view = new ContextMenu();
        view.Items.Add(MenuEntry("تصدير النموذج", "Export design", ExportDesign_Click));
        view.Items.Add(MenuEntry("استيراد نموذج", "Import design", ImportDesign_Click));
        var restore = MenuEntry("استعادة الشكل الأساسي", "Restore original layout", RestoreOriginal_Click);
        // Naming the restore item lets it be found in the menu later by name.
        restore.Name = "RestoreOriginalDesignItem";
        restore.IsEnabled = CanRestoreOriginal;
        view.Items.Add(restore);
        view.Items.Add(new Separator());
        view.Items.Add(MenuEntry("حذف النموذج", "Delete design", Delete_Click));
        more.ContextMenu = view;
        OpenMenu(more, view);
    }

    private Button AddDesignAction(string name, string ar, string en, string icon, RoutedEventHandler click)
    {
        var button = new Button
        {
            Name = name,
            Content = T(ar, en),
            FontSize = 11,
            Height = 28,
            MinHeight = 26,
            MinWidth = 0,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(7, 1, 7, 1)
        };
        UiStyle.SetIcon(button, icon);
        button.Click += click;
        actions.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Each move carries the element's new box and band, which are applied together in a single
    /// Update.
    /// </summary>
    private void MoveElements(IReadOnlyList<(string Id, double X, double Y, double Width, double Height, string Band)> moves)
    {
        Update(design =>
        {
            ReceiptFreeLayout layout = design.Free;
            if (layout == null)
            {
                return design;
            }
            var elements = layout.Elements.Select(x =>
            {
                // An element with no entry in moves gets a default tuple whose Id is null, so it
                // is returned unchanged.
                var move = moves.FirstOrDefault(m => m.Id == x.Id);
                if (move.Id == null)
                {
                    return x;
                }
                // SourceStyleChanged stays true once it is set, and for a SOURCE element it
                // becomes true only when the width or height actually differs from the move.
                return x with
                {
                    X = move.X,
                    Y = move.Y,
                    Width = move.Width,
                    Height = move.Height,
                    Band = move.Band,
                    SourceStyleChanged = x.SourceStyleChanged || x.Kind == "SOURCE" && (x.Width != move.Width || x.Height != move.Height)
                };
            }).ToList();
            // Header and footer heights only ever grow to fit the lowest bottom edge in their
            // band; for example, a 20 mm header with a header element at Y 15 and height 8 becomes
            // 23 mm, while an empty band keeps its height.
            return design with
            {
                Free = layout with
                {
                    Elements = elements,
                    HeaderMm = Math.Max(layout.HeaderMm, elements.Where(x => x.Band == "HEADER").Select(x => x.Y + x.Height).DefaultIfEmpty(0d).Max()),
                    FooterMm = Math.Max(layout.FooterMm, elements.Where(x => x.Band == "FOOTER").Select(x => x.Y + x.Height).DefaultIfEmpty(0d).Max())
                }
            };
        });
    }

    private void DocumentKindChanged(string value)
    {
        Update(design =>
        {
            // Purchase and purchase-return documents count as purchase, and all other kinds count
            // as sale.
            bool purchase = value == "PURCHASE" || value == "PURCHASE_RETURN";
            return design with
            {
                DocumentKind = value,
                Free = design.Free != null && ReceiptFreeDesign.Purchase(design) != purchase
                    ? ReceiptFreeDesign.SwitchKind(design.Free, purchase)
                    : design.Free
            };
        });
    }

    private void Name_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Passes both Update flags as false, the same as the band-size setters, while orientation,
        // roll and reset pass true for the first flag.
        Update(design => design with { Name = ((TextBox)sender).Text }, false, false);
    }

    private void SetOrientation(string value)
    {
        Update(design => design with { Orientation = value }, true, false);
    }

    private void SetRoll(string value)
    {
        Update(design => design with { Roll = value }, true, false);
    }

    /// <summary>
    /// apply receives the current layout and the new value and returns a changed copy, which the
    /// four size setters below use to set one field each.
    /// </summary>
    private void SetFree(Func<ReceiptFreeLayout, double, ReceiptFreeLayout> apply, double value)
    {
        Update(design => design with { Free = apply(design.Free, value) }, false, false);
    }

    private void SetHeaderMm(double value) => SetFree((layout, x) => layout with { HeaderMm = x }, value);

    private void SetFooterMm(double value) => SetFree((layout, x) => layout with { FooterMm = x }, value);

    private void SetMarginMm(double value) => SetFree((layout, x) => layout with { MarginMm = x }, value);

    private void SetPageFooterMm(double value) => SetFree((layout, x) => layout with { PageFooterMm = x }, value);

    private async void FreePreview_Click(object sender, RoutedEventArgs e)
    {
        await FreePreviewAsync();
    }

    private void ResetFree_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, T("إعادة عناصر هذا التصميم لترتيبها الافتراضي؟", "Reset this design's elements to the default arrangement?"), Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            // The canvas is reset before the design's layout is replaced with the starter
            // arrangement for that design.
            _freeCanvas.Reset();
            Update(design => design with { Free = ReceiptFreeDesign.Starter(design) }, true, false);
        }
    }

    private void FillFieldPicker()
    {
        // The search term matches a field's Arabic or English name, or the title of its group,
        // ignoring case, so a term that matches a group title lists every field in that group.
        string term = search.Text.Trim();
        picker.Items.Clear();
        foreach ((string group, string ar, string en) in ReceiptFreeDesign.Groups)
        {
            var matches = ReceiptFreeDesign.FieldsFor(Current!)
                .Where(x => ReceiptFreeDesign.Group(x.Key) == group
                    && (term.Length == 0
                        || x.NameAr.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || x.NameEn.Contains(term, StringComparison.OrdinalIgnoreCase)
                        || T(ar, en).Contains(term, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Groups with no matching fields are skipped, so no header appears without fields
            // under it.
            if (matches.Count == 0)
            {
                continue;
            }
            // Group headers are disabled and tagged with "GROUP:" so they cannot be picked and are
            // ignored when a field is added.
            picker.Items.Add(new ListBoxItem
            {
                Content = T(ar, en),
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold,
                Tag = "GROUP:" + group
            });
            foreach (var field in matches)
            {
                picker.Items.Add(new ListBoxItem { Content = "   " + field.Name, Tag = field.Key });
            }
        }
        // Selects the first enabled item, which is the first field shown, or nothing when no field
        // matches.
        picker.SelectedItem = picker.Items.Cast<ListBoxItem>().FirstOrDefault(x => x.IsEnabled);
    }

    private void FieldSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        FillFieldPicker();
    }

    private string SelectedBand()
    {
        // Falls back to the header band when the combo box has no selection or the selected item
        // has no string tag.
        return band.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "HEADER";
    }

    private double FitWidth(double wanted)
    {
        // Caps a width to the printable width; for example, a 120 mm request on a 72 mm printable
        // area gives 72 mm.
        return Math.Min(wanted, ReceiptFreeDesign.Printable(Current!));
    }

    private Button AddTool(string name, string ar, string en, Action click)
    {
        var button = new Button
        {
            Name = name,
            Content = T(ar, en),
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(8, 2, 8, 2)
        };
        UiStyle.SetIcon(button, "add");
        button.Click += (_, _) => click();
        tools.Children.Add(button);
        return button;
    }

    private void AddPickedField()
    {
        // Nothing is added when there is no selection or the selected item is a group header.
        if (picker.SelectedItem is not ListBoxItem { Tag: string key } || key.StartsWith("GROUP:", StringComparison.Ordinal))
        {
            return;
        }
        // Sizes are in millimetres; any field not listed here gets a 60 by 5 box.
        var (width, height) = key switch
        {
            "LOGO" => (30d, 18d),
            "QR" => (30d, 30d),
            "TOTALS" => (80d, 30d),
            "NOTES" => (120d, 10d),
            _ => (60d, 5d)
        };
        AddElement(new ReceiptFreeElement { Band = SelectedBand(), Kind = "FIELD", Field = key, Width = FitWidth(width), Height = height });
    }

    private void AddText()
    {
        AddElement(new ReceiptFreeElement { Band = SelectedBand(), Kind = "TEXT", Text = T("نص جديد", "New text"), Width = FitWidth(60), Height = 5 });
    }

    private void AddImage()
    {
        string path = PickImage();
        // An element is added only when PickImage returns a path.
        if (path != null)
        {
            AddElement(new ReceiptFreeElement { Band = SelectedBand(), Kind = "IMAGE", ImagePath = path, Width = FitWidth(35), Height = 25 });
        }
    }

    private void AddLine()
    {
        // A line is an element with a 0.3 mm height that is capped to the printable width like the
        // other elements.
        AddElement(new ReceiptFreeElement { Band = SelectedBand(), Kind = "LINE", Width = FitWidth(80), Height = 0.3 });
    }
}
