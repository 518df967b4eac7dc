// The start: does Android's part in launching the app, and no more. It boots the app in the device folder
// (--device DIR, else $DEVICE_FOLDER, else ./device) and starts its launcher activity, or, given an intent,
// delivers that instead, as Android does for boot, Tasker or a shortcut:
//   dotnet run --project stubs/Launcher [-- --device DIR]
//   dotnet run --project stubs/Launcher -- [--device DIR] broadcast ACTION [KEY=VALUE...]
//   dotnet run --project stubs/Launcher -- [--device DIR] activity NAME [DATA-URI] [KEY=VALUE...]
//   dotnet run --project stubs/Launcher -- [--device DIR] backup|restore
// (dotnet run takes a --device of its own: the "--" hands it to the launcher.)
// It keeps the UI thread running until Ctrl+C, and stands in for a screen: whenever the shown page changes,
// it prints the page's title and texts (tabs, toolbar items, labels, buttons, entries, cells, list headers,
// rows and footers, a WebView's address).
// Lines on its input do what another app, a user or adb would do meanwhile: "broadcast ..." and "activity ..."
// deliver one more intent as above, "tap N" taps row N of the list an activity shows, "remove-task" swipes
// the app away from the recent apps, "backup" and "restore" run the backup service as `bmgr backupnow` and
// `bmgr restore` do (given as arguments, these run on a phone where no activity started).
// And they stand in for the touchscreen, on the shown page (TEXT is what the page prints for the thing, or
// its tab title; TEXT#N, FIELD#N: the Nth such thing counted as printed):
//   show                    prints the page again (its texts change in place)
//   click TEXT              a tab (or carousel page), toolbar item, button, table cell, list row, or a view
//                           with a tap gesture; a button in a list row is tapped rather than its row
//   toggle TEXT             the SwitchCell showing TEXT, or the Switch of the row or cell showing TEXT
//   type FIELD: VALUE       the Entry whose placeholder is FIELD, or the EntryCell labelled FIELD, gets VALUE
//                           (may be empty) and its Completed, as the keyboard's done key sends
//   hold ROWTEXT: ACTION    the context action ACTION of the row showing ROWTEXT (long press, menu entry)
//   answer TEXT             the next dialog's answer: an alert's accept text, an action sheet's button, a
//                           prompt's text (none queued: the dialog is cancelled)
//   pick PATH...            what the next document picker returns
//   back                    Android's back button: the main page handles it, else the activity finishes
//   wifi                    after wifi.txt was edited, Android's Wi-Fi and connectivity broadcasts
// A line that finds nothing to act on prints "Nothing to VERB: TEXT" and changes nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AndroidStub;
using Xamarin.Forms;
using Screen = System.Collections.Generic.List<(Xamarin.Forms.Element Element, string Line, string[] Texts)>;

static class Program
{
    static async Task Main(string[] args)
    {
        var vArgs = args.ToList();
        string vDevice = Environment.GetEnvironmentVariable("DEVICE_FOLDER") ?? "device";
        if (vArgs.Count >= 2 && vArgs[0] == "--device")
        {
            vDevice = vArgs[1];
            vArgs.RemoveRange(0, 2);
        }
        Host.PageChanged += page => Task.Delay(500).ContinueWith(_ => Host.RunOnUiThread(() =>
        {
            if (Host.CurrentPage == page)
            {
                Show(page);
            }
        }));
        var vQuit = new TaskCompletionSource<bool>();
        Console.CancelKeyPress += (s, e) =>
        {
            e.Cancel = true;
            vQuit.TrySetResult(true);
        };
        Host.Boot(vDevice, vArgs.Count == 0);
        if (vArgs.Count > 0)
        {
            await Do(vArgs, string.Join(" ", vArgs));
        }
        _ = Task.Run(async () =>
        {
            string vLine;
            while ((vLine = Console.ReadLine()) != null)
            {
                await Do(vLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(), vLine.Trim());
            }
        });
        await vQuit.Task;
        Host.Shutdown();
    }

    /// <summary>
    /// Delivers one intent (broadcast ACTION [KEY=VALUE...], activity NAME [DATA-URI] [KEY=VALUE...]), or does
    /// what a user or adb does (tap N, remove-task, backup, restore, and the touchscreen's lines on pLine).
    /// </summary>
    static async Task Do(List<string> pWords, string pLine)
    {
        string vRest = pLine.Substring(pWords.FirstOrDefault()?.Length ?? 0).Trim();
        string vValue = vRest.Contains(':') ? vRest.Substring(vRest.IndexOf(':') + 1) : null;
        vValue = vValue?.StartsWith(' ') == true ? vValue.Substring(1) : vValue;
        string vField = vValue == null ? vRest : vRest.Substring(0, vRest.IndexOf(':'));
        Dictionary<string, string> vExtras = pWords.Skip(2).Where(a => a.Contains('=') && !a.Contains("://"))
            .ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
        switch (pWords.FirstOrDefault())
        {
            case "broadcast":
                Console.WriteLine($"Result: {await Host.SendBroadcast(pWords[1], vExtras)}");
                break;
            case "activity":
                Host.StartActivity(pWords[1], pWords.Skip(2).FirstOrDefault(a => a.Contains("://")), vExtras);
                break;
            case "tap":
                await Host.RunOnUiThread(() => (Host.CurrentActivity?.FindViewById(Android.Resource.Id.List) as Android.Widget.ListView)?.PerformItemClick(null, int.Parse(pWords[1]), int.Parse(pWords[1])));
                break;
            case "remove-task":
                await Host.RemoveTask();
                break;
            case "backup":
                await Host.Backup();
                break;
            case "restore":
                await Host.Restore();
                break;
            case "show":
                await Host.RunOnUiThread(() => Show(Shown));
                break;
            case "click":
                await Act("click", vRest, Click);
                break;
            case "toggle":
                await Act("toggle", vRest, e => e is SwitchCell vCell ? (vCell, vCell.IsEnabled ? () => vCell.On = !vCell.On : null)
                    : Find<Switch>(RowOf(e)) is Switch vSwitch ? (vSwitch, vSwitch.IsEnabled ? () => vSwitch.IsToggled ^= true : null) : (null, null));
                break;
            case "type" when vValue != null:
                await Act("type", vField, e => e is EntryCell vCell ? (vCell, () => { vCell.Text = vValue; vCell.SendCompleted(); })
                    : (e as Entry, () => { ((Entry)e).Text = vValue; ((Entry)e).SendCompleted(); }));
                break;
            case "hold" when vValue != null:
                await Act("hold", vField, e => RowOf(e)?.ContextActions.FirstOrDefault(a => a.Text == vValue) is MenuItem vItem ? (vItem, ((IMenuItemController)vItem).Activate) : (null, null));
                break;
            case "answer":
                Host.EnqueueAnswer(vRest);
                break;
            case "pick":
                Host.SetPickerAnswer(pWords.Skip(1).ToArray());
                break;
            case "back":
                await Host.RunOnUiThread(() =>
                {
                    if (!(Shown != null && Application.Current.MainPage.SendBackButtonPressed()))
                    {
                        Host.CurrentActivity?.Finish();
                    }
                });
                break;
            case "wifi":
                await Host.RunOnUiThread(Host.NotifyWifiChanged);
                break;
            case string vVerb when vVerb == "type" || vVerb == "hold":
                Console.WriteLine($"Nothing to {vVerb}: {vRest}");
                break;
        }
    }

    /// <summary>The page on the screen: none while an activity other than Xamarin.Forms' is on top, or none is.</summary>
    static Page Shown => Host.CurrentActivity is Xamarin.Forms.Platform.Android.FormsAppCompatActivity ? Host.CurrentPage : null;

    /// <summary>
    /// Acts on the pText#N'th thing of the shown page that shows pText (in print order) and that pAct can act on:
    /// pAct gives for an element the thing it acts on (null: none) and the action (null: it is disabled).
    /// </summary>
    static async Task Act(string pVerb, string pText, Func<Element, (object Target, Action Action)> pAct)
    {
        Match vMatch = Regex.Match(pText, @"^(.*)#(\d+)$");
        string vText = vMatch.Success ? vMatch.Groups[1].Value : pText;
        int vNth = vMatch.Success ? int.Parse(vMatch.Groups[2].Value) : 1;
        bool vDone = await Host.RunOnUiThread(() =>
        {
            var vFound = Walk(Shown, new Screen())
                .Where(a => a.Texts.Contains(vText)).Select(a => pAct(a.Element)).Where(a => a.Target != null)
                .DistinctBy(a => a.Target).Skip(vNth - 1).FirstOrDefault();
            vFound.Action?.Invoke();
            return vFound.Action != null;
        });
        if (!vDone)
        {
            Console.WriteLine($"Nothing to {pVerb}: {pText}");
        }
    }

    /// <summary>
    /// What a tap on pElement does: a tab becomes current, a toolbar item is activated, a button clicked;
    /// else the first view with a tap gesture, or the table cell or list row, that holds it is tapped.
    /// </summary>
    static (object, Action) Click(Element pElement)
    {
        switch (pElement)
        {
            case ToolbarItem vItem:
                return (vItem, ((IMenuItemController)vItem).Activate);
            case Button vButton:
                return (vButton, vButton.SendClicked);
            case Page vPage:
                return (vPage, () => _ = vPage.Parent is TabbedPage vTabbed ? vTabbed.CurrentPage = vPage : ((CarouselPage)vPage.Parent).CurrentPage = (ContentPage)vPage);
        }
        for (Element vOne = pElement; vOne != null; vOne = vOne.Parent)
        {
            if (vOne is View vView && vView.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer vTap)
            {
                return (vView, () => vTap.SendTapped(vView));
            }
            if (vOne is Cell vCell && vCell.Parent is TableView vTable)
            {
                return (vCell, () => ((ITableViewController)vTable).Model.RowSelected(vCell));
            }
            if (vOne is Cell vRow && vRow.Parent is ListView vList)
            {
                var vIndex = vList.TemplatedItems.GetGroupAndIndexOfItem(vRow.BindingContext);
                return (vRow, () => vList.NotifyRowTapped(vIndex.Item1, vIndex.Item2, vRow));
            }
        }
        return (null, null);
    }

    /// <summary>The table cell or list row that holds pElement.</summary>
    static Cell RowOf(Element pElement)
    {
        while (pElement != null && !(pElement is Cell))
        {
            pElement = pElement.Parent;
        }
        return (Cell)pElement;
    }

    /// <summary>The first T pElement shows.</summary>
    static T Find<T>(Element pElement) where T : Element => Walk(pElement, new Screen()).Select(a => a.Element).OfType<T>().FirstOrDefault();

    static void Show(Page pPage)
    {
        if (pPage == null)
        {
            Console.WriteLine("===== (no page of the app on top) =====");
            return;
        }
        Console.WriteLine($"===== {pPage.Title ?? pPage.GetType().Name} =====");
        foreach (var vOne in Walk(pPage, new Screen()).Where(a => !string.IsNullOrWhiteSpace(a.Line)))
        {
            Console.WriteLine("  " + vOne.Line);
        }
        Console.WriteLine("=====");
    }

    /// <summary>
    /// Adds what pElement shows to pScreen in print order, and gives pScreen: each element with its printed line
    /// and the texts that find it. The shown page adds first its multi-page's tabs line (a tab, or carousel
    /// page, is found by its title) and its toolbar items.
    /// </summary>
    static Screen Walk(Element pElement, Screen pScreen)
    {
        void Print(string pLine, params string[] pTexts) => pScreen.Add((pElement, pLine, pTexts));
        if (pElement == null || pElement is VisualElement vVisual && !vVisual.IsVisible)
        {
            return pScreen;
        }
        if (pElement is Page vPage)
        {
            if (vPage.Parent is TabbedPage || vPage.Parent is CarouselPage)
            {
                var vTabs = ((IElementController)vPage.Parent).LogicalChildren.OfType<Page>().ToList();
                pScreen.Add((vPage.Parent, $"{vPage.Parent.GetType().Name} tabs: " + string.Join(" ", vTabs.Select(t => t == vPage ? $"<{t.Title}>" : $"({t.Title})")), new string[0]));
                pScreen.AddRange(vTabs.Select(t => ((Element)t, (string)null, new[] { t.Title })));
            }
            pScreen.AddRange(vPage.ToolbarItems.Select(t => ((Element)t, $"[{t.Text}]", new[] { t.Text })));
        }
        switch (pElement)
        {
            case Label vLabel:
                Print(vLabel.Text ?? vLabel.FormattedText?.ToString(), vLabel.Text ?? vLabel.FormattedText?.ToString());
                break;
            case Button vButton:
                Print($"[{vButton.Text}]", vButton.Text);
                break;
            case Entry vEntry:
                Print($"{vEntry.Placeholder}: {vEntry.Text}", vEntry.Placeholder);
                break;
            case Editor vEditor:
                Print(vEditor.Text, vEditor.Text);
                break;
            case Switch vSwitch:
                Print(vSwitch.IsToggled ? "(on)" : "(off)");
                break;
            case WebView vWeb:
                Print((vWeb.Source as UrlWebViewSource)?.Url);
                break;
            case TextCell vTextCell:
                Print($"{vTextCell.Text} {vTextCell.Detail}", vTextCell.Text, vTextCell.Detail);
                break;
            case EntryCell vEntryCell:
                Print($"{vEntryCell.Label}: {vEntryCell.Text}", vEntryCell.Label);
                break;
            case SwitchCell vSwitchCell:
                Print($"{vSwitchCell.Text} ({(vSwitchCell.On ? "on" : "off")})", vSwitchCell.Text);
                break;
            case ViewCell vViewCell:
                return Walk(vViewCell.View, pScreen);
            case TableView vTable:
                foreach (TableSection vSection in vTable.Root)
                {
                    Print(vSection.Title);
                    foreach (Cell vCell in vSection)
                    {
                        Walk(vCell, pScreen);
                    }
                }
                return pScreen;
            case ListView vList:
                Walk(((IListViewController)vList).HeaderElement, pScreen);
                foreach (object vRow in (IEnumerable)vList.TemplatedItems)
                {
                    foreach (Cell vCell in vRow is Cell vOne ? new[] { vOne } : ((IEnumerable)vRow).Cast<Cell>())
                    {
                        Walk(vCell, pScreen);
                    }
                }
                return Walk(((IListViewController)vList).FooterElement, pScreen);
        }
        foreach (Element vChild in ((IElementController)pElement).LogicalChildren)
        {
            Walk(vChild, pScreen);
        }
        return pScreen;
    }
}
