// The start: does Android's part in launching the app, and no more. It boots the app in the device folder
// (--device DIR, else $DEVICE_FOLDER, else ./device) and starts its launcher activity, or, given an intent,
// delivers that instead, as Android does for boot, Tasker or a shortcut:
//   dotnet run --project stubs/Launcher [-- --device DIR]
//   dotnet run --project stubs/Launcher -- [--device DIR] broadcast ACTION [KEY=VALUE...]
//   dotnet run --project stubs/Launcher -- [--device DIR] activity NAME [DATA-URI] [KEY=VALUE...]
//   dotnet run --project stubs/Launcher -- [--device DIR] backup|restore
// (dotnet run takes a --device of its own: the "--" hands it to the launcher.)
// It keeps the UI thread running until Ctrl+C, and stands in for a screen: whenever the shown page changes,
// it prints the page's title and texts (labels, buttons, entries, cells, list rows, toolbar items).
// Lines on its input do what another app, a user or adb would do meanwhile: "broadcast ..." and "activity ..."
// deliver one more intent as above, "tap N" taps row N of the list an activity shows, "remove-task" swipes
// the app away from the recent apps, "backup" and "restore" run the backup service as `bmgr backupnow` and
// `bmgr restore` do (given as arguments, these run on a phone where no activity started).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AndroidStub;
using Xamarin.Forms;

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
            await Do(vArgs);
        }
        _ = Task.Run(async () =>
        {
            string vLine;
            while ((vLine = Console.ReadLine()) != null)
            {
                await Do(vLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList());
            }
        });
        await vQuit.Task;
        Host.Shutdown();
    }

    /// <summary>
    /// Delivers one intent (broadcast ACTION [KEY=VALUE...], activity NAME [DATA-URI] [KEY=VALUE...]), or does
    /// what a user or adb does (tap N, remove-task, backup, restore).
    /// </summary>
    static async Task Do(List<string> pWords)
    {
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
        }
    }

    static void Show(Page pPage)
    {
        Console.WriteLine($"===== {pPage.Title ?? pPage.GetType().Name} =====");
        if (pPage.Parent is TabbedPage vTabbed)
        {
            Console.WriteLine($"  {vTabbed.GetType().Name} tabs: " + string.Join(" ", vTabbed.Children.Select(t => t == pPage ? $"<{t.Title}>" : $"({t.Title})")));
        }
        foreach (ToolbarItem vItem in pPage.ToolbarItems)
        {
            Console.WriteLine($"  [{vItem.Text}]");
        }
        Walk(pPage);
        Console.WriteLine("=====");
    }

    static void Print(string pText)
    {
        if (!string.IsNullOrWhiteSpace(pText))
        {
            Console.WriteLine("  " + pText);
        }
    }

    static void Walk(Element pElement)
    {
        if (pElement is VisualElement vVisual && !vVisual.IsVisible)
        {
            return;
        }
        switch (pElement)
        {
            case Label vLabel:
                Print(vLabel.Text ?? vLabel.FormattedText?.ToString());
                break;
            case Button vButton:
                Print($"[{vButton.Text}]");
                break;
            case Entry vEntry:
                Print($"{vEntry.Placeholder}: {vEntry.Text}");
                break;
            case Editor vEditor:
                Print(vEditor.Text);
                break;
            case Switch vSwitch:
                Print(vSwitch.IsToggled ? "(on)" : "(off)");
                break;
            case TextCell vTextCell:
                Print($"{vTextCell.Text} {vTextCell.Detail}");
                break;
            case EntryCell vEntryCell:
                Print($"{vEntryCell.Label}: {vEntryCell.Text}");
                break;
            case SwitchCell vSwitchCell:
                Print($"{vSwitchCell.Text} ({(vSwitchCell.On ? "on" : "off")})");
                break;
            case ViewCell vViewCell:
                Walk(vViewCell.View);
                return;
            case TableView vTable:
                foreach (TableSection vSection in vTable.Root)
                {
                    Print(vSection.Title);
                    foreach (Cell vCell in vSection)
                    {
                        Walk(vCell);
                    }
                }
                return;
            case ListView vList:
                foreach (object vRow in (IEnumerable)vList.TemplatedItems)
                {
                    if (vRow is Cell vCell)
                    {
                        Walk(vCell);
                    }
                    else
                    {
                        foreach (Cell vGroupCell in (IEnumerable)vRow)
                        {
                            Walk(vGroupCell);
                        }
                    }
                }
                return;
        }
        foreach (Element vChild in ((IElementController)pElement).LogicalChildren)
        {
            Walk(vChild);
        }
    }
}
