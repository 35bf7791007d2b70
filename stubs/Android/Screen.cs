// Stand-in for the phone's display and touch screen: shows the app's page on top as text and takes commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.Testing
{
    /// <summary>
    /// The screen as text, and the commands a user gives it (the Phone program's input, the tests' API).
    /// </summary>
    public static class Screen
    {
        public const string Commands = "tap TEXT | answer TEXT | back | menu [TEXT] | touch | wait SECONDS | screen off|on | network off|on | night on|off | bluetooth off|on | open | show | quit";

        /// <summary>Everything the phone said (browser opened, sounds, vibrations, app starts...), in order.</summary>
        public static readonly List<string> Notices = new List<string>();
        public static event Action<string> Noticed;

        private static readonly List<Dialog> s_dialogs = new List<Dialog>();
        private static int s_mark;
        private static List<Page> s_shown = new List<Page>();
        private static Page s_laidOut;

        sealed class Dialog
        {
            public string Text;
            public string[] Choices;
            public Action<string> Answer;
        }

        sealed class Target
        {
            public string Text;
            public Action Tap;
            public bool Enabled;
        }

        public static void Notice(string text)
        {
            lock (Notices)
            {
                Notices.Add(text);
            }
            Noticed?.Invoke(text);
        }

        /// <summary>
        /// The screen now: status bar, then the app's page on top and any open dialog.
        /// </summary>
        public static string Text()
        {
            try
            {
                return Phone.OnUi(() => Render(new List<Target>())) ?? StatusBar() + "\n(Apiary is not running)\n";
            }
            catch (TimeoutException e)
            {
                return StatusBar() + "\n(" + e.Message + ")\n";
            }
        }

        /// <summary>
        /// Carries out one command (see Commands) and returns what the screen shows afterwards.
        /// </summary>
        public static string Run(string command)
        {
            lock (Notices)
            {
                s_mark = Notices.Count;
            }
            string[] words = command.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToLowerInvariant() : "show";
            string arg = words.Length > 1 ? words[1].Trim() : "";
            string message = null;
            bool toggle = verb == "screen" || verb == "network" || verb == "night" || verb == "bluetooth";
            try
            {
                switch (toggle ? verb + " " + arg : verb)
                {
                    case "show": break;
                    case "tap": message = Tap(arg, false); break;
                    case "menu": message = Tap(arg, true); break;
                    case "answer": message = Answer(arg); break;
                    case "back": message = Phone.OnUi(Back); break;
                    case "touch": message = Phone.OnUi(Touch); break;
                    case "wait":
                        double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds);
                        Thread.Sleep(TimeSpan.FromSeconds(seconds));
                        break;
                    case "screen on": case "screen off": Phone.SetScreen(arg == "on"); break;
                    case "network on": case "network off": Phone.SetNetwork(arg == "on"); break;
                    case "night on": case "night off": Phone.SetNight(arg == "on"); break;
                    case "bluetooth on": case "bluetooth off": Phone.SetBluetooth(arg == "on"); break;
                    case "open": Phone.Open(); break;
                    case "quit": Phone.EndProcess("quit"); break;
                    default: message = "unknown command; commands: " + Commands; break;
                }
            }
            catch (TimeoutException e)
            {
                message = e.Message;
            }
            Phone.Settle();
            return (message == null ? "" : message + "\n") + Text();
        }

        /// <summary>
        /// Waits until the screen, or what the phone said since the last Run, contains text.
        /// </summary>
        public static bool WaitFor(string text, double timeoutSeconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                lock (Notices)
                {
                    if (Notices.Skip(s_mark).Any(n => n.Contains(text, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
                if (Text().Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
        }

        internal static void Reset()
        {
            lock (Notices)
            {
                Notices.Clear();
                s_mark = 0;
            }
            lock (s_dialogs)
            {
                s_dialogs.Clear();
            }
        }

        // Alerts and action sheets of the app's pages open as dialogs on the screen.
        internal static void Attach(object process)
        {
            // An alert's result is true only when Accept is chosen, so Cancel or Back (a null
            // choice) gives false. Null buttons are filtered out in Open, so a one-button alert
            // shows one choice.
            MessagingCenter.Subscribe<Page, AlertArguments>(process, "Xamarin.SendAlert", (page, args) =>
                Open(args.Title + "\n" + args.Message, new[] { args.Cancel, args.Accept }, choice => args.SetResult(choice != null && choice == args.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(process, "Xamarin.ShowActionSheet", (page, args) =>
                Open(args.Title, new[] { args.Destruction }.Concat(args.Buttons ?? new string[0]).Concat(new[] { args.Cancel }).ToArray(), choice => args.SetResult(choice)));
        }

        internal static void Detach(object process)
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(process, "Xamarin.SendAlert");
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(process, "Xamarin.ShowActionSheet");
            lock (s_dialogs)
            {
                s_dialogs.Clear();
            }
            s_shown = new List<Page>();
            s_laidOut = null;
        }

        internal static void AskPermissions(string[] permissions, Action<bool> allowed)
        {
            string label = Phone.LauncherActivity.GetCustomAttribute<ActivityAttribute>()?.Label;
            string names = string.Join(", ", permissions.Select(p => p.Substring(p.LastIndexOf('.') + 1)));
            Open("Permission request\nAllow " + label + " to use " + names + "?", new[] { "Deny", "Allow" }, choice => allowed(choice == "Allow"));
        }

        private static void Open(string text, string[] choices, Action<string> answer)
        {
            lock (s_dialogs)
            {
                s_dialogs.Add(new Dialog { Text = text, Choices = choices.Where(c => c != null).ToArray(), Answer = answer });
            }
            Notice("dialog: " + text.Replace("\n", " - "));
        }

        private static Dialog TopDialog
        {
            get
            {
                lock (s_dialogs)
                {
                    return s_dialogs.LastOrDefault();
                }
            }
        }

        private static string Answer(string text)
        {
            Dialog dialog = TopDialog;
            string choice = dialog?.Choices.FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase))
                ?? dialog?.Choices.FirstOrDefault(c => c.Contains(text, StringComparison.OrdinalIgnoreCase));
            if (choice == null)
            {
                return dialog == null ? "no dialog is open" : "the dialog has no choice " + text;
            }
            Close(dialog, choice);
            return null;
        }

        private static void Close(Dialog dialog, string choice)
        {
            lock (s_dialogs)
            {
                s_dialogs.Remove(dialog);
            }
            // The answer runs later on the UI thread, so the awaiting page continues only after
            // the queued work is processed, which Run's Settle waits for.
            Phone.Post(() => dialog.Answer(choice));
        }

        // The finger first reaches the activity, then the view under it.
        private static string Touch()
        {
            Activity activity = Phone.Activity;
            // These events carry no position, so no view is hit-tested. A tap reaches its target
            // only through the direct Tap call in Tap.
            activity?.DispatchTouchEvent(new MotionEvent(MotionEventActions.Down));
            activity?.DispatchTouchEvent(new MotionEvent(MotionEventActions.Up));
            return null;
        }

        private static string Tap(string text, bool menu)
        {
            return Phone.OnUi(() =>
            {
                FlyoutPage flyout = Phone.App?.MainPage as FlyoutPage;
                if (!Phone.ScreenOn || !Phone.InFront || Phone.App == null)
                {
                    return "the app is not on the screen";
                }
                if (TopDialog != null)
                {
                    return "a dialog is open: answer it first";
                }
                List<Target> targets = new List<Target>();
                if (menu)
                {
                    if (flyout == null || flyout.Navigation.ModalStack.Count > 0)
                    {
                        return "no menu on this screen";
                    }
                    flyout.IsPresented = true;
                    if (text == "")
                    {
                        return null;
                    }
                    RenderPage(flyout.Flyout, new StringBuilder(), targets);
                }
                else
                {
                    Render(targets);
                }
                Target target = targets.FirstOrDefault(t => string.Equals(t.Text.Trim(), text, StringComparison.OrdinalIgnoreCase))
                    ?? targets.FirstOrDefault(t => t.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    return "nothing to tap: " + text;
                }
                if (!target.Enabled)
                {
                    return "disabled: " + target.Text;
                }
                Touch();
                target.Tap();
                return null;
            });
        }

        // Hardware back: closes a dialog, else goes to the page on top; unhandled, the app goes to the background.
        private static string Back()
        {
            Dialog dialog = TopDialog;
            if (dialog != null)
            {
                // Back answers with null: an alert then gets false, and an action sheet gets null
                // as its chosen button.
                Close(dialog, null);
                return null;
            }
            Xamarin.Forms.Application app = Phone.App;
            if (app == null || !Phone.InFront)
            {
                return "the app is not on the screen";
            }
            IReadOnlyList<Page> modals = app.MainPage.Navigation.ModalStack;
            if (modals.Count == 0 && app.MainPage is FlyoutPage flyout && flyout.IsPresented)
            {
                // The open drawer closes first.
                flyout.IsPresented = false;
                return null;
            }
            if (!(modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage).SendBackButtonPressed())
            {
                Phone.MoveToBack();
            }
            return null;
        }

        private static string StatusBar()
        {
            WindowManagerLayoutParams window = Phone.Activity?.Window.Attributes;
            return "[network " + (Phone.Online ? "on" : "off") + " | bluetooth " + (Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled ? "on" : "off")
                + " | night " + (Phone.NightMode ? "on" : "off")
                + (window != null && window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn) ? " | keep-screen-on" : "")
                + (window != null && window.ScreenBrightness >= 0 ? " | brightness " + window.ScreenBrightness.ToString(CultureInfo.InvariantCulture) : "") + "]";
        }

        /// <summary>
        /// What the platform does for the pages with no renderers: marks the elements as having a
        /// platform, sends Appearing / Disappearing when the page on top changes, and lays it out at
        /// the screen's size. Runs on the UI thread after each piece of work.
        /// </summary>
        internal static void Sync()
        {
            Xamarin.Forms.Application app = Phone.App;
            if (app?.MainPage == null)
            {
                return;
            }
            IReadOnlyList<Page> modals = app.MainPage.Navigation.ModalStack;
            Enable(app.MainPage);
            foreach (Page modal in modals)
            {
                Enable(modal);
            }
            List<Page> shown = new List<Page>();
            for (Page page = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage; page != null;
                page = (page as FlyoutPage)?.Detail ?? (page as IPageContainer<Page>)?.CurrentPage)
            {
                shown.Add(page);
            }
            List<Page> gone = s_shown.Where(p => !shown.Contains(p)).Reverse().ToList();
            List<Page> newPages = shown.Where(p => !s_shown.Contains(p)).ToList();
            s_shown = shown;
            foreach (Page page in gone)
            {
                page.SendDisappearing();
            }
            foreach (Page page in newPages)
            {
                page.SendAppearing();
            }
            if (shown[0] != s_laidOut)
            {
                s_laidOut = shown[0];
                // The status and navigation bars are always subtracted, even when the window would
                // draw full screen on a device.
                Rectangle screen = new Rectangle(0, 0, Phone.WidthPixels / Phone.Density, (Phone.HeightPixels - Phone.StatusBarPixels - Phone.NavigationBarPixels) / Phone.Density);
                if (shown[0] is IFlyoutPageController flyout)
                {
                    // The drawer is 56 units narrower than the screen. For example, 411.4 − 56 ≈
                    // 355.4 wide, while the detail keeps the full screen.
                    flyout.FlyoutBounds = new Rectangle(0, 0, screen.Width - 56, screen.Height);
                    flyout.DetailBounds = screen;
                }
                if (shown[0].Bounds == screen)
                {
                    shown[0].ForceLayout();
                }
                else
                {
                    shown[0].Layout(screen);
                }
            }
            // A page new in its container (pushed, or a new flyout detail) is laid out by the container.
            for (int i = 1; i < shown.Count; i++)
            {
                if (shown[i].Width <= 0)
                {
                    shown[i - 1].ForceLayout();
                }
            }
        }

        private static void Enable(Element element)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
            {
                visual.IsPlatformEnabled = true;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                Enable(child);
            }
        }

        private static string Render(List<Target> targets)
        {
            Sync();
            StringBuilder text = new StringBuilder(StatusBar() + "\n");
            Xamarin.Forms.Application app = Phone.App;
            if (!Phone.ScreenOn)
            {
                return text + "(screen off)\n";
            }
            if (!Phone.InFront || app?.MainPage == null)
            {
                return text + "(home screen: Apiary is in the background)\n";
            }
            IReadOnlyList<Page> modals = app.MainPage.Navigation.ModalStack;
            Page page = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
            while (page is FlyoutPage || page is IPageContainer<Page>)
            {
                // An open drawer replaces the detail in the text, whereas on a phone it covers
                // only part of the detail.
                page = page is FlyoutPage flyout ? (flyout.IsPresented ? flyout.Flyout : flyout.Detail) : ((IPageContainer<Page>)page).CurrentPage;
            }
            RenderPage(page, text, targets);
            Dialog dialog = TopDialog;
            if (dialog != null)
            {
                text.Append("+--------------------\n| " + dialog.Text.Replace("\n", "\n| ") + "\n| " + string.Join("  ", dialog.Choices.Select(c => "[ " + c + " ]")) + "\n+--------------------\n");
            }
            return text.ToString();
        }

        private static void RenderPage(Page page, StringBuilder text, List<Target> targets)
        {
            text.Append("== " + page.Title + " ==\n");
            if (page is ContentPage content && content.Content != null)
            {
                RenderView(content.Content, text, targets);
            }
        }

        private static void RenderView(Element element, StringBuilder text, List<Target> targets)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            Grid grid = element.Parent as Grid;
            string at = grid != null && grid.RowDefinitions.Count > 2 && grid.ColumnDefinitions.Count > 2
                ? " @ row " + Grid.GetRow(element) + ", col " + Grid.GetColumn(element) : "";
            switch (element)
            {
                case Label label:
                    string words = label.Text ?? label.FormattedText?.ToString();
                    if (!string.IsNullOrEmpty(words))
                    {
                        text.Append(words + at + "\n");
                    }
                    break;
                case Button button:
                    text.Append("[ " + button.Text + " ]" + (button.IsEnabled ? "" : " (disabled)") + at + "\n");
                    // Tapping calls SendClicked directly, so Clicked and the Command run, but
                    // Pressed and Released are not raised as a real touch would raise them.
                    targets.Add(new Target { Text = button.Text ?? "", Tap = button.SendClicked, Enabled = button.IsEnabled });
                    break;
                case Switch toggle:
                    text.Append("(switch " + (toggle.IsToggled ? "on" : "off") + ")" + at + "\n");
                    break;
                case ListView list:
                    RenderList(list, text, targets);
                    break;
                default:
                    foreach (Element child in ((IElementController)element).LogicalChildren)
                    {
                        RenderView(child, text, targets);
                    }
                    break;
            }
        }

        // Each row is the cell its ItemTemplate makes for the item, as the platform's list would create it.
        private static void RenderList(ListView list, StringBuilder text, List<Target> targets)
        {
            ITemplatedItemsList<Cell> rows = list.TemplatedItems;
            if (rows.Count == 0)
            {
                text.Append("  (empty list)\n");
            }
            for (int i = 0; i < rows.Count; i++)
            {
                Cell cell = rows[i];
                int index = i;
                string row;
                switch (cell)
                {
                    case TextCell textCell:
                        row = textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail);
                        break;
                    case ViewCell viewCell:
                        StringBuilder inner = new StringBuilder();
                        RenderView(viewCell.View, inner, targets);
                        row = string.Join(" | ", inner.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
                        break;
                    default:
                        row = cell.BindingContext?.ToString();
                        break;
                }
                text.Append("  " + (list.SelectedItem != null && list.SelectedItem == cell.BindingContext ? "* " : "- ") + row + "\n");
                // The tap goes through NotifyRowTapped with this row's index, so ItemTapped and
                // SelectedItem change as a row tap does. A disabled cell is refused in Tap before
                // this runs.
                targets.Add(new Target { Text = row ?? "", Tap = () => list.NotifyRowTapped(index, cell), Enabled = cell.IsEnabled });
            }
        }
    }
}
