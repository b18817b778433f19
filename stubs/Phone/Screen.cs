// Stand-in for the phone: its screen. The page on screen as text lines (title bar, the visible
// views in order, the Shell's tabs, an open alert, then the toasts and requests since the last
// command), and the same walk gives the touch targets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PanCardView;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ObmeDor.Handset;

public sealed partial class Phone
{
    sealed class Item
    {
        public string Text = "", Alt, Line = "";
        public Action Tap;
        public InputView Input;
        public CardsView Cards;
        public bool Hidden, Dialog;
        public List<Item> Leaves; // a line made of parts: the parts shown in it
    }

    /// <summary>
    /// A real phone draws the page, but here the screen is text: a header with the type name of the
    /// top page, then the line of every item not hidden, then News(), with trailing whitespace
    /// trimmed.
    /// </summary>
    string Render()
    {
        var page = Chain().LastOrDefault();
        var lines = new List<string> { $"--- {page?.GetType().Name} ---" };
        lines.AddRange(Items().Where(i => !i.Hidden && i.Line.Length > 0).Select(i => i.Line));
        lines.Add(News());
        return string.Join("\n", lines).TrimEnd();
    }

    List<Item> Items()
    {
        var list = new List<Item>();
        var chain = Chain();
        var page = chain.LastOrDefault();
        if (page == null) return list;
        // The page's own fields that hold elements are found by reflection, so an input or card
        // kept in a field can be addressed by that field's name; an element held by several fields
        // takes the first name.
        var names = page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(f => typeof(Element).IsAssignableFrom(f.FieldType)).Select(f => (e: f.GetValue(page) as Element, f.Name))
            .Where(x => x.e != null).GroupBy(x => x.e).ToDictionary(g => g.Key, g => g.First().Name);

        var host = chain.Count > 1 ? chain[chain.Count - 2] : null;
        var shell = chain.OfType<Shell>().LastOrDefault();
        bool bar = host is Shell ? Shell.GetNavBarIsVisible(page) : host is NavigationPage && NavigationPage.GetHasNavigationBar(page);
        if (bar)
        {
            var parts = new List<Item>();
            var stack = host is Shell ? shell.CurrentItem?.CurrentItem?.Stack : host.Navigation.NavigationStack;
            if (stack?.Count > 1 && (host is Shell || NavigationPage.GetHasBackButton(page)))
            {
                var command = Shell.GetBackButtonBehavior(page)?.Command;
                parts.Add(new Item { Text = "<-", Line = "<-", Tap = () => { if (host is Shell && command != null) command.Execute(null); else page.Navigation.PopAsync(); } });
            }
            var titleView = host is Shell ? Shell.GetTitleView(page) : NavigationPage.GetTitleView(page);
            if (titleView != null) Walk(titleView, parts, null, names);
            else Add(parts, page.Title, null);
            Group(list, "Title: ", parts, " | ");
        }
        if (page is ContentPage content && content.Content != null) Walk(content.Content, list, null, names);

        if (shell?.CurrentItem is ShellItem tabs && tabs.Items.Count > 1 && Shell.GetTabBarIsVisible(page))
            Group(list, "Tabs: ", tabs.Items.Select(s => new Item
            {
                Text = s.Title, Line = s == tabs.CurrentItem ? $"*{s.Title}*" : s.Title,
                Tap = () => ((IShellItemController)tabs).ProposeSection(s, true),
            }).ToList(), " | ");

        var dialog = dialogs.LastOrDefault();
        if (dialog is AlertArguments alert)
        {
            list.Add(new Item { Line = "Alert: " + alert.Title + (alert.Message == null ? "" : "\n  " + Lines(alert.Message)) });
            Buttons(list, dialog, new[] { alert.Accept, alert.Cancel });
        }
        else if (dialog is ActionSheetArguments sheet)
        {
            list.Add(new Item { Line = "Action sheet: " + sheet.Title });
            Buttons(list, dialog, sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel));
        }
        return list;
    }

    void Buttons(List<Item> list, object dialog, IEnumerable<string> buttons) =>
        Group(list, "  ", buttons.Where(b => b != null).Select(b => new Item { Text = b, Line = $"[ {b} ]", Tap = () => Answer(dialog, b), Dialog = true }).ToList(), " ", dialog: true);

    void Walk(Element element, List<Item> list, Action tap, Dictionary<Element, string> names)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } gesture)
            tap = () => gesture.SendTapped(view);
        switch (element)
        {
            case Label label:
                Add(list, label.FormattedText is { } text ? string.Concat(text.Spans.Select(s => s.Text)) : label.Text, tap);
                return;
            case Button button:
                var caption = button.Text?.Trim() ?? "";
                list.Add(new Item { Text = caption, Line = $"[ {caption} ]" + (button.IsEnabled ? "" : " (disabled)"), Tap = () => { if (button.IsEnabled) ((IButtonController)button).SendClicked(); } });
                return;
            case ImageButton imageButton:
                list.Add(new Item { Text = File(imageButton.Source), Line = $"[<{File(imageButton.Source)}>]", Tap = () => ((IButtonController)imageButton).SendClicked() });
                return;
            case Image image:
                if (File(image.Source).Length > 0) list.Add(new Item { Text = File(image.Source), Line = $"<{File(image.Source)}>", Tap = tap });
                return;
            case InputView input:
                var name = names.TryGetValue(input, out var n) ? n + " " : "";
                list.Add(new Item { Text = n ?? "", Alt = input.Placeholder, Input = input, Line = $"{input.GetType().Name} {name}({input.Placeholder}): {input.Text}" });
                return;
            case ActivityIndicator spinner:
                if (spinner.IsRunning) list.Add(new Item { Line = "(busy)" });
                return;
            case ListView listView:
                Rows(listView, list, names);
                return;
            case TableView table:
                foreach (var cell in table.Root.SelectMany(s => s)) CellContent(cell, list, tap, names);
                return;
            // Where a phone lays children side by side, the text joins them into one line with " |
            // ", and each child stays a hidden touch target.
            case StackLayout { Orientation: StackOrientation.Horizontal } row: // one line, as on screen
                var parts = new List<Item>();
                foreach (var child in row.Children) Walk(child, parts, tap, names);
                Group(list, "", parts, " | ", tap);
                return;
            case CardsView cards:
                int count = cards.ItemsSource?.Cast<object>().Count() ?? 0;
                names.TryGetValue(cards, out var cardsName);
                list.Add(new Item { Cards = cards, Text = cardsName ?? "", Line = count == 0 ? "" : $"Card {cards.SelectedIndex + 1}/{count}" + (cardsName == null ? "" : $" ({cardsName})") });
                break;
        }
        foreach (var child in ((IElementController)element).LogicalChildren) Walk(child, list, tap, names);
    }

    void Rows(ListView listView, List<Item> list, Dictionary<Element, string> names)
    {
        var controller = (IListViewController)listView;
        var cells = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
        if (controller.HeaderElement != null) Walk(controller.HeaderElement, list, null, names);
        for (int g = 0; g < cells.Count; g++)
        {
            int group = g;
            if (!listView.IsGroupingEnabled)
            {
                var cell = cells[g];
                Row(list, cell, () => controller.NotifyRowTapped(group, cell), names);
                continue;
            }
            var items = cells.GetGroup(g);
            var heading = new List<Item>();
            CellContent(items.HeaderContent, heading, null, names);
            Group(list, "## ", heading, " | ");
            for (int i = 0; i < items.Count; i++)
            {
                int index = i;
                var cell = items[i];
                Row(list, cell, () => controller.NotifyRowTapped(group, index, cell), names);
            }
        }
        if (controller.FooterElement != null) Walk(controller.FooterElement, list, null, names);
    }

    void Row(List<Item> list, Cell cell, Action tap, Dictionary<Element, string> names)
    {
        var parts = new List<Item>();
        CellContent(cell, parts, tap, names);
        Group(list, "- ", parts, " | ", tap);
    }

    void CellContent(Cell cell, List<Item> list, Action tap, Dictionary<Element, string> names)
    {
        if (cell is ViewCell { View: { } view }) Walk(view, list, tap, names);
        else if (cell is TextCell text) { Add(list, text.Text, tap); Add(list, text.Detail, tap); }
    }

    static void Add(List<Item> list, string text, Action tap)
    {
        if (!string.IsNullOrWhiteSpace(text)) list.Add(new Item { Text = text.Trim(), Line = Lines(text.Trim()), Tap = tap });
    }

    /// <summary>One line that stands for parts (a row, the title bar, the tabs); the parts stay as
    /// hidden touch targets.</summary>
    static void Group(List<Item> list, string prefix, List<Item> parts, string separator, Action tap = null, bool dialog = false)
    {
        // Parts are flattened to their leaves before joining, so a nested row is shown once. When
        // no part shows, nothing is added, not even the parts. Hiding the parts after the summary
        // line keeps them reachable by Find but off the printed screen.
        var shown = parts.Where(p => !p.Hidden).SelectMany(p => p.Leaves ?? new List<Item> { p }).Where(p => p.Line.Length > 0).ToList();
        if (shown.Count == 0) return;
        list.Add(new Item { Text = string.Join(" ", shown.Select(p => p.Text)), Line = prefix + string.Join(separator, shown.Select(p => p.Line.Replace("\n  ", " / "))), Tap = tap, Dialog = dialog, Leaves = shown });
        parts.ForEach(p => p.Hidden = true);
        list.AddRange(parts);
    }

    static string Lines(string text) => Regex.Replace(text, @"\r?\n", "\n  ");

    static string File(ImageSource source) => source switch
    {
        FileImageSource file => Path.GetFileName(file.File ?? ""),
        UriImageSource uri => Path.GetFileName(uri.Uri?.AbsolutePath ?? ""),
        null => "",
        _ => source.ToString(),
    };

    /// <summary>The target of a command: an exact match of its text (or entry title), else one that
    /// contains it; "TEXT#n" takes the n-th. While an alert is open only its buttons count.</summary>
    Item Find(string what, Func<Item, bool> fits)
    {
        var items = Items().Where(fits).Where(i => dialogs.Count == 0 || i.Dialog).ToList();
        int nth = 1;
        var m = Regex.Match(what, @"^(.*)#(\d+)$");
        if (m.Success) { what = m.Groups[1].Value; nth = int.Parse(m.Groups[2].Value); }
        static string N(string s) => Regex.Replace(s ?? "", @"\s+", " ").Trim().ToLowerInvariant();
        var w = N(what);
        if (w == "") throw new PhoneException("Say what to look for.");
        var hits = items.Where(i => N(i.Text) == w || N(i.Alt) == w).ToList();
        if (hits.Count == 0) hits = items.Where(i => N(i.Text).Contains(w) || N(i.Alt).Contains(w)).ToList();
        if (hits.Count >= nth) return hits[nth - 1];
        throw new PhoneException($"Not on screen: {what}\n{Render()}");
    }
}
