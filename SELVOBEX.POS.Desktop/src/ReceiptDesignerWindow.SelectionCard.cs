/*
 * Builds the designer's side panel for whatever is selected on the free-layout canvas and turns
 * each edit into a change to that selection. FreeSelectionCard sends the items table to ItemsCard
 * and a selection of several elements to MultiCard; otherwise it builds an editor for one element,
 * with controls that depend on its kind. Every control writes back through ApplySelected,
 * SetSelected or Update, which rebuild the element records with `with` copies rather than changing
 * them in place. Copy, duplicate and paste all share the 150-element limit and the `_clipboard`
 * list, and each one selects the new copies on the canvas once they are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SELVOBEX.POS.Desktop;

/// <summary>Receipt and A4 invoice free-layout designer</summary>
internal sealed partial class ReceiptDesignerWindow : Window
{
    private StackPanel FreeSelectionCard(ReceiptDesign design)
    {
        var card = Card(T("العنصر المحدد", "Selected element"));
        card.Name = "FreeSelectedCard";
        var free = design.Free;
        // The items table is checked before the multi-selection count, so it always gets its own
        // column card.
        if (_freeCanvas.SelectedId == "ITEMS")
        {
            ItemsCard(card, design);
            return card;
        }
        if (_freeCanvas.SelectedIds.Count > 1)
        {
            MultiCard(card, design);
            return card;
        }
        // A missing id and an id that no longer matches any element both end in the hint below.
        var element = _freeCanvas.SelectedId == null ? null
            : free.Elements.FirstOrDefault(e => e.Id == _freeCanvas.SelectedId);
        if (element == null)
        {
            card.Children.Add(Hint(T(
                "اضغط على عنصر في الصفحة لتحديده، أو على جدول الأصناف لاختيار أعمدته.",
                "Click an element on the page to select it, or the items table to choose its columns.")));
            return card;
        }
        card.Children.Add(new TextBlock
        {
            Text = ReceiptFreeCanvas.Caption(element),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        });
        var elementName = new TextBox { Name = "FreeElementNameBox", Text = element.Name, MaxLength = 100 };
        // Each keystroke is checked against Current's layout rather than the captured design, so
        // names given since this card was built also count as duplicates.
        elementName.TextChanged += (_, _) =>
        {
            var name = elementName.Text.Trim();
            var layout = Current?.Free;
            // The name is trimmed and compared without regard to case against every other element,
            // so "Total" and " total " collide; a rejected name is never applied and the previous
            // one stays.
            if (name.Length == 0 || layout?.Elements.Any(e => e.Id != element.Id
                    && e.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)) == true)
            {
                Fail(T("الاسم فارغ أو مكرر", "Empty or duplicate name"));
                return;
            }
            ApplySelected(e => e with { Name = name }, false);
        };
        card.Children.Add(Field(T("اسم العنصر في قائمة العناصر", "Element name in layers"), elementName));
        if (element.Kind == "FIELD")
        {
            var fields = ReceiptFreeDesign.FieldsFor(design).Select(x => (x.Key, x.Name)).ToArray();
            var field = Choice(fields, element.Field, v => ApplySelected(e => e with { Field = v }));
            field.Name = "FreeSelectedFieldBox";
            // An element that Removable rejects keeps its field, so a required tax-invoice field
            // cannot be swapped for another one.
            field.IsEnabled = Removable(design, element);
            card.Children.Add(Field(T("الحقل", "Field"), field));
        }
        var bands = new List<(string, string)> {
            ("HEADER", T("الرأس", "Header")),
            ("FOOTER", T("التذييل بعد الأصناف", "Footer after the items"))
        };
        // The per-page footer is offered only on A4 designs; Paste moves PAGE_FOOTER elements to
        // FOOTER on other designs for the same reason.
        if (design.A4)
        {
            bands.Add(("PAGE_FOOTER", T("تذييل كل صفحة", "Every page footer")));
        }
        var band = Choice(bands.ToArray(), element.Band, v => ApplySelected(e => e with { Band = v }));
        card.Children.Add(Field(T("المنطقة", "Area"), band));

        // Local helper that builds a decimal box clamped to 0..max, which routes each accepted
        // value through ApplySelected using the given record change.
        TextBox Measure(string name, double value, double max, Func<ReceiptFreeElement, double, ReceiptFreeElement> change)
        {
            var box = Dec(value, 0, max, v => ApplySelected(e => change(e, v)));
            box.Name = name;
            return box;
        }

        var printable = ReceiptFreeDesign.Printable(design);
        // The band height has a floor of 0.2, so the Y and height boxes keep a usable maximum even
        // in an empty band.
        var bandHeight = Math.Max(ReceiptFreeDesign.BandHeight(design, element.Band), .2);
        card.Children.Add(Pair(
            Field(T("من اليسار X (مم)", "From left X (mm)"),
                Measure("FreeXBox", element.X, printable, (e, v) => e with { X = v })),
            Field(T("من أعلى المنطقة Y (مم)", "From area top Y (mm)"),
                Measure("FreeYBox", element.Y, bandHeight, (e, v) => e with { Y = v }))));
        // Width is kept at no less than 1 and height at no less than 0.2 even when the box allows
        // 0, so an element cannot shrink to nothing.
        card.Children.Add(Pair(
            Field(T("العرض (مم)", "Width (mm)"),
                Measure("FreeWBox", element.Width, printable, (e, v) => e with { Width = Math.Max(1, v) })),
            Field(T("الارتفاع (مم)", "Height (mm)"),
                Measure("FreeHBox", element.Height, bandHeight, (e, v) => e with { Height = Math.Max(.2, v) }))));

        // Text styling applies only to kinds that print text; QR and logo fields and sources whose
        // key ends in "/BACKGROUND" print no text and skip it.
        if (element.Kind is "FIELD" or "TEXT" or "SOURCE" && element.Field is not ("QR" or "LOGO")
            && !element.SourceKey.EndsWith("/BACKGROUND", StringComparison.Ordinal))
        {
            // Empty FontFamily is stored as "no font"; the box shows this localised entry in its
            // place, and ApplyFont maps it back to "".
            var defaultFont = T("الخط الافتراضي", "Default font");
            var font = new ComboBox
            {
                Name = "FreeFontFamilyBox",
                IsEditable = true,
                IsTextSearchEnabled = true,
                MaxDropDownHeight = 260,
                ItemsSource = (new[] { defaultFont }).Concat(WindowsFontNames),
                Text = element.FontFamily.Length > 0 ? element.FontFamily : defaultFont
            };
            void ApplyFont(string? text)
            {
                var family = (text ?? "").Trim();
                if (family == defaultFont) family = "";
                ApplySelected(e => e with { FontFamily = family });
            }
            // SelectionChanged covers picks from the list, while LostKeyboardFocus covers a name
            // typed into the editable box that never raised a selection change.
            font.SelectionChanged += (_, _) => ApplyFont(font.SelectedItem as string ?? font.Text);
            font.LostKeyboardFocus += (_, _) => ApplyFont(font.Text);
            card.Children.Add(Field(T("الخط — خطوط Windows المثبتة", "Font — installed Windows fonts"), font));
            var fontSize = Dec(element.FontSize, 5, 72, v => ApplySelected(e => e with { FontSize = v }));
            fontSize.Name = "FreeFontBox";
            var align = Choice(new[] {
                ("START", T("بداية السطر", "Line start")),
                ("CENTER", T("وسط", "Centre")),
                ("END", T("نهاية السطر", "Line end"))
            }, element.Align, v => ApplySelected(e => e with { Align = v }));
            align.Name = "FreeAlignBox";
            card.Children.Add(Pair(Field(T("حجم الخط (نقطة)", "Font size (pt)"), fontSize),
                Field(T("المحاذاة", "Alignment"), align)));
            var languageBox = Choice(new[] {
                ("", T("لغة التصميم", "Design language")),
                ("ar", T("عربي", "Arabic")),
                ("en", T("إنجليزي", "English")),
                ("both", T("عربي وإنجليزي", "Arabic and English"))
            }, element.Language, v => ApplySelected(e => e with { Language = v }));
            languageBox.Name = "FreeLanguageBox";
            var flags = new WrapPanel { Margin = new Thickness(0, 22, 0, 0) };
            void Toggle(string name, string ar, string en, bool value, Func<ReceiptFreeElement, bool, ReceiptFreeElement> change)
            {
                var check = new CheckBox { Name = name, Content = T(ar, en), IsChecked = value, Margin = new Thickness(0, 0, 12, 4) };
                // Click runs after the box has toggled, so IsChecked already holds the new value.
                check.Click += (_, _) => ApplySelected(e => change(e, check.IsChecked == true));
                flags.Children.Add(check);
            }
            Toggle("FreeBoldCheck", "عريض", "Bold", element.Bold,
                (e, v) => e with { Bold = v });
            Toggle("FreeItalicCheck", "مائل", "Italic", element.Italic,
                (e, v) => e with { Italic = v });
            Toggle("FreeUnderlineCheck", "تحته خط", "Underline", element.Underline,
                (e, v) => e with { Underline = v });
            if (element.Kind == "FIELD")
            {
                var fieldInfo = ReceiptFreeDesign.Field(element.Field);
                // The label toggle is offered only when the field has an Arabic label, because
                // without one there is nothing to print.
                if (!string.IsNullOrEmpty(fieldInfo?.LabelAr))
                {
                    Toggle("FreeLabelCheck", "مع العنوان", "With label",
                        element.ShowLabel, (e, v) => e with { ShowLabel = v });
                }
            }
            Toggle("FreeBorderCheck", "إطار", "Border", element.Border,
                (e, v) => e with { Border = v });
            Toggle("FreeShadeCheck", "تظليل", "Shading", element.Shade,
                (e, v) => e with { Shade = v });
            Toggle("FreeInvertCheck", "أبيض على أسود", "White on black", element.Invert,
                (e, v) => e with { Invert = v });
            card.Children.Add(Pair(Field(T("اللغة", "Language"), languageBox), flags));
            if (element.Kind is "FIELD" or "SOURCE"
                && ReceiptFreeDesign.Field(element.Field) is { } labelField
                && !string.IsNullOrEmpty(labelField.LabelAr))
            {
                var label = new TextBox
                {
                    Name = "FreeLabelTextBox",
                    Text = element.LabelOverride ?? (UiLanguage.English ? labelField.LabelEn : labelField.LabelAr),
                    MaxLength = 100
                };
                label.TextChanged += (_, _) =>
                {
                    var caption = label.Text.Trim();
                    // Clearing the box stores null instead of "", which brings back the field's
                    // built-in label.
                    ApplySelected(e => e with { LabelOverride = caption.Length == 0 ? null : caption }, false);
                };
                card.Children.Add(Field(T("عنوان الحقل المطبوع", "Printed field label"), label));
            }
            if (element.Kind == "FIELD" && element.Field == "TOTALS")
            {
                // Until a value is set, the box suggests 1.2 times the body font size, rounded to
                // one decimal; for example 9 pt gives 10.8 pt.
                var totalFont = Dec(element.TotalFontSize ?? Math.Round(element.FontSize * 1.2, 1),
                    5, 72, v => ApplySelected(e => e with { TotalFontSize = v }));
                totalFont.Name = "FreeTotalFontBox";
                card.Children.Add(Field(T("حجم خط الإجمالي المستحق (نقطة)",
                    "Total due font size (pt)"), totalFont));
            }
            if (element.Kind == "TEXT")
            {
                // Multiple lines: Enter inside the box, wrapped to the box width.
                var text = new TextBox
                {
                    Name = "FreeTextBox", Text = element.Text,
                    AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                    MinHeight = 60, MaxLength = 2000, VerticalContentAlignment = VerticalAlignment.Top
                };
                text.TextChanged += (_, _) => ApplySelected(e => e with { Text = text.Text }, false);
                card.Children.Add(Field(T("النص", "Text"), text));
            }
        }
        else if (element.Kind == "IMAGE")
        {
            card.Children.Add(ImageField(T("الصورة", "Image"), element.ImagePath,
                value => ApplySelected(e => e with { ImagePath = value })));
        }
        else if (element.Kind == "BOX")
        {
            var shade = new CheckBox { Content = T("تظليل", "Shading"), IsChecked = element.Shade, Margin = new Thickness(0, 6, 0, 0) };
            shade.Click += (_, _) => ApplySelected(e => e with { Shade = shade.IsChecked == true });
            card.Children.Add(shade);
        }
        // Required elements can still be moved, styled and locked, but the hide and condition
        // controls below are disabled for them.
        var required = !Removable(design, element);
        var kinds = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var locked = new CheckBox { Name = "FreeLockCheck", Content = T("قفل الموضع", "Lock position"), IsChecked = element.Locked, Margin = new Thickness(0, 0, 12, 4) };
        // Locking is passed to ApplySelected with the same false argument as the text edits,
        // unlike the hide toggle below.
        locked.Click += (_, _) => ApplySelected(e => e with { Locked = locked.IsChecked == true }, false);
        var hidden = new CheckBox
        {
            Name = "FreeHideCheck", Content = T("إخفاء من الطباعة", "Hide from print"),
            IsChecked = element.Hidden,
            IsEnabled = !required,
            Margin = new Thickness(0, 0, 12, 4)
        };
        hidden.Click += (_, _) => ApplySelected(e => e with { Hidden = hidden.IsChecked == true });
        kinds.Children.Add(locked);
        kinds.Children.Add(hidden);
        card.Children.Add(kinds);
        var condition = Choice(
            ReceiptFreeDesign.Conditions.Select(x => (x.Value, T(x.Ar, x.En))).ToArray(),
            element.Condition, v => ApplySelected(e => e with { Condition = v }));
        condition.Name = "FreeConditionBox";
        condition.IsEnabled = !required;
        card.Children.Add(Field(T("يظهر", "Shows"), condition));
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var duplicate = new Button { Name = "FreeDuplicateButton", Content = T("تكرار (Ctrl+D)", "Duplicate (Ctrl+D)"), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
        UiStyle.SetIcon(duplicate, "action");
        duplicate.Click += (_, _) =>
        {
            // Current is read at click time, not the design captured when the card was built, so
            // the limit and clamps use the latest state.
            var current = Current;
            var layout = current?.Free;
            if (current == null || layout == null) return;
            // One duplicate is allowed while fewer than 150 elements exist, so 149 can grow to 150
            // but no further.
            if (layout.Elements.Count >= ReceiptFreeDesign.MaxElements) { Fail(T("الحد 150 عنصرًا", "Maximum 150 elements")); return; }
            // The copy is shifted 2 mm right and down but clamped inside the page and band; for
            // example with a width of 80, X 70 and element width 12, it lands at min(72, 68) = 68.
            var copy = element with
            {
                Id = Guid.NewGuid().ToString("N"), Name = element.Name + " / " + T("نسخة", "copy"),
                Locked = false, X = Math.Min(element.X + 2, Math.Max(0, ReceiptFreeDesign.Printable(current) - element.Width)),
                Y = Math.Min(element.Y + 2, Math.Max(0, ReceiptFreeDesign.BandHeight(current, element.Band) - element.Height)),
                ZOrder = (layout.Elements.Count == 0 ? 0 : layout.Elements.Max(e => e.ZOrder)) + 1
            };
            Update(d => d with { Free = d.Free with { Elements = d.Free.Elements.Append(copy).ToList() } }, false);
            // Selecting the copy moves further edits, and this panel, onto the new element instead
            // of the original.
            _freeCanvas.Select(copy.Id);
        };
        var delete = new Button { Name = "FreeDeleteButton", Content = T("حذف", "Delete"), Padding = new Thickness(8, 2, 8, 2) };
        UiStyle.SetIcon(delete, "delete");
        delete.IsEnabled = Removable(design, element);
        // A single delete goes through the same RemoveFreeElements path as the multi-select
        // delete, with a one-id set.
        delete.Click += (_, _) => RemoveFreeElements(new HashSet<string> { element.Id });
        actions.Children.Add(duplicate);
        actions.Children.Add(delete);
        card.Children.Add(actions);
        // Elements that Removable rejects get the tax-invoice hint and a disabled delete button.
        if (!Removable(design, element))
        {
            card.Children.Add(Hint(T(
                "حقل إلزامي للفاتورة الضريبية: يُحرّك ويُنسّق ولا يُحذف.",
                "Required on a tax invoice: it can be moved and styled, not deleted.")));
        }
        else if (required)
        {
            card.Children.Add(Hint(T(
                "حقل إلزامي للفاتورة الضريبية: لا يُخفى ولا يُشترط ظهوره.",
                "Required on a tax invoice: it is never hidden or conditional.")));
        }
        return card;
    }

    /// <summary>
    /// Fills the card for two or more selected elements, offering only actions that apply to all of
    /// them; it has no property editors.
    /// </summary>
    private void MultiCard(StackPanel card, ReceiptDesign design)
    {
        var ids = _freeCanvas.SelectedIds;
        card.Children.Add(new TextBlock
        {
            Text = T($"{ids.Count} عناصر محددة", $"{ids.Count} elements selected"),
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4)
        });
        card.Children.Add(Hint(T("حرّك العناصر المحددة معًا بالسحب أو الأسهم.",
            "Move the selected elements together by dragging or with the arrow keys.")));
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };

        void Button(string name, string ar, string en, Action action)
        {
            var button = new Button { Name = name, Content = T(ar, en), Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
            // The icon is picked from the button name, so only names containing "Delete" get the
            // delete icon.
            UiStyle.SetIcon(button, name.Contains("Delete", StringComparison.Ordinal) ? "delete" : "action");
            button.Click += (_, _) => action();
            actions.Children.Add(button);
        }
        Button("FreeLockAllButton", "قفل الكل", "Lock all", () => SetSelected(e => e with { Locked = true }));
        Button("FreeUnlockAllButton", "فك القفل", "Unlock all", () => SetSelected(e => e with { Locked = false }));
        Button("FreeCopyButton", "نسخ (Ctrl+C)", "Copy (Ctrl+C)", CopySelection);
        Button("FreeDuplicateAllButton", "تكرار (Ctrl+D)", "Duplicate (Ctrl+D)", () =>
        {
            var current = Current;
            var layout = current?.Free;
            // The whole batch is refused when it would pass 150; for example 140 elements plus 12
            // selected gives 152, so nothing is copied.
            if (current == null || layout == null || layout.Elements.Count + ids.Count > ReceiptFreeDesign.MaxElements) { Fail(T("الحد 150 عنصرًا", "Maximum 150 elements")); return; }
            var next = layout.Elements.Count == 0 ? 0 : layout.Elements.Max(e => e.ZOrder);
            // Copies keep the order of the layout's element list, and ++next gives them
            // consecutive ZOrders above the old maximum, so they stack on top in that order.
            var copies = layout.Elements.Where(e => ids.Contains(e.Id)).Select(e => e with
            {
                Id = Guid.NewGuid().ToString("N"), Name = e.Name + " / " + T("نسخة", "copy"),
                Locked = false, X = Math.Min(e.X + 2, Math.Max(0, ReceiptFreeDesign.Printable(current) - e.Width)),
                Y = Math.Min(e.Y + 2, Math.Max(0, ReceiptFreeDesign.BandHeight(current, e.Band) - e.Height)),
                ZOrder = ++next
            }).ToList();
            Update(d => d with { Free = d.Free with { Elements = d.Free.Elements.Concat(copies).ToList() } }, false);
            // The new copies become the selection, so a further duplicate or arrow-key move acts
            // on them.
            _freeCanvas.SelectMany(copies.Select(e => e.Id), false);
        });
        Button("FreeDeleteAllButton", "حذف المحدد", "Delete selected", () => RemoveFreeElements(ids));
        card.Children.Add(actions);
    }

    /// <summary>
    /// Applies one record change to every selected element; the ids are copied into a HashSet first
    /// so each lookup is fast and the set stays fixed while Update runs.
    /// </summary>
    private void SetSelected(Func<ReceiptFreeElement, ReceiptFreeElement> change)
    {
        var ids = _freeCanvas.SelectedIds.ToHashSet();
        Update(d =>
        {
            var layout = d.Free;
            // A design with no free layout is returned unchanged, and unselected elements pass
            // through as the same records.
            return layout == null ? d : d with { Free = layout with
            {
                Elements = layout.Elements.Select(x => ids.Contains(x.Id) ? change(x) : x).ToList()
            } };
        }, true, false);
    }

    /// <summary>
    /// Copies the selected element records into `_clipboard`; with nothing selected the clipboard
    /// becomes empty, so a later Paste does nothing.
    /// </summary>
    private void CopySelection()
    {
        var layout = Current?.Free;
        if (layout == null) return;
        var ids = _freeCanvas.SelectedIds;
        _clipboard = layout.Elements.Where(x => ids.Contains(x.Id)).ToList();
        // The success message is shown only when something was copied.
        if (_clipboard.Count > 0)
        {
            _status.Foreground = ThemeBrushes.Success;
            _status.Text = T($"✓ نُسخ {_clipboard.Count} عنصر.", $"✓ Copied {_clipboard.Count} element(s).");
        }
    }

    private void Paste()
    {
        // Stops early with an empty clipboard or with no current design or free layout; otherwise
        // the pattern binds both the design and its layout.
        if (_clipboard.Count == 0 || Current is not { Free: { } layout } design) return;
        var allowed = ReceiptFreeDesign.FieldsFor(design).Select(x => x.Key).ToHashSet();
        // FIELD elements whose field is not offered for this design are dropped, which keeps
        // pasting across receipt and A4 designs within each design's own field list.
        var pasted = _clipboard.Where(x => x.Kind != "FIELD" || allowed.Contains(x.Field)).Select(x => x with
        {
            Id = Guid.NewGuid().ToString("N"), X = x.X + 2, Y = x.Y + 2, Locked = false,
            Band = design.A4 || x.Band != "PAGE_FOOTER" ? x.Band : "FOOTER"
        }).ToList();
        if (pasted.Count == 0) return;
        // Like multi-duplicate, a paste that would pass 150 elements is refused as a whole rather
        // than cut short.
        if (layout.Elements.Count + pasted.Count > ReceiptFreeDesign.MaxElements) { Fail(T("الحد 150 عنصرًا", "Maximum 150 elements")); return; }
        Update(d => d with { Free = d.Free with { Elements = d.Free.Elements.Concat(pasted).ToList() } }, false);
        // Keeping the pasted copies as the clipboard makes repeated pastes cascade; for example an
        // element at X 10 pastes to 12, then 14, and each paste gets new ids.
        _clipboard = pasted;
        _freeCanvas.SelectMany(pasted.Select(x => x.Id), false);
    }
}
