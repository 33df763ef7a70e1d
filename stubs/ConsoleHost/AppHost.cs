// Stand-in for the app's platform head (Android/iOS, not in the repo): it sets up the
// Xamarin.Forms platform services, creates the real App, sends it start and sleep, shows the
// current page (and the popup on top) as text, runs the user's commands on it, answers the app's
// alerts, action sheets and prompts, plays the device's gallery, and routes the `thesydara:`
// link that the browser ends on to the Apple sign-in service. An exception that the app lets
// escape, which would end it on a phone, is printed and the screen says that the app has stopped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using DrabeFen;
using Plugin.Media;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ConsoleHost
{
    public class AppHost
    {
        private class Dialog
        {
            public string Text;
            public Action<string> Answer;
        }

        private static readonly PropertyInfo IsPlatformEnabled =
            typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        public MainLoop Loop { get; } = new MainLoop();
        public App App { get; private set; }

        private readonly ConcurrentQueue<Dialog> dialogs = new ConcurrentQueue<Dialog>();
        private readonly ConditionalWeakTable<ListView, HashSet<object>> shownItems = new ConditionalWeakTable<ListView, HashSet<object>>();
        private List<(Element Element, string Name, int Row)> elements = new List<(Element, string, int)>();
        private Page shownPage;
        private Dictionary<Element, string> fieldNames = new Dictionary<Element, string>();

        public AppHost()
        {
            // An invariant UI culture is replaced by en-US for formatting and UI text, so the
            // device's own language setting plays no part here.
            if (System.Globalization.CultureInfo.CurrentUICulture.Name == "")
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("en-US");
            Loop.Invoke(() =>
            {
                Device.PlatformServices = new PlatformServices(Loop);
                Device.Info = new ScreenInfo();
                DependencyService.Register<ISystemResourcesProvider, SystemResources>();
                // Alerts, action sheets and prompts open no native dialog: each is queued as text
                // and answered by the next typed line. An alert counts as accepted only when that
                // line equals its accept button, ignoring case and outer spaces.
                MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) =>
                    Ask(a.Title + ": " + a.Message + Choices(a.Accept, a.Cancel), answer => a.SetResult(a.Accept != null && Is(answer, a.Accept))));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, a) =>
                    Ask(a.Title + Choices(new[] { a.Destruction }.Concat(a.Buttons).Append(a.Cancel).ToArray()), answer => a.SetResult(answer)));
                MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, a) =>
                    Ask(a.Title + ": " + a.Message + " (type the answer; an empty line is " + a.Cancel + ")", answer => a.SetResult(answer == "" ? null : answer)));
                // The photo picker opens no library. It asks for a file path on the console,
                // answered like any other dialog.
                CrossMedia.Current.Gallery = () =>
                {
                    var picked = new TaskCompletionSource<string>();
                    Ask("Gallery: type the path of a picture file (an empty line picks none)", picked.SetResult);
                    return picked.Task;
                };
                Xamarin.Essentials.Browser.Closed += OnBrowserClosed;
                App = new App();
                Loop.AfterWork += ShowPages;
                ShowPages();
                App.SendStart();
            }).Wait();
        }

        private static string Choices(params string[] buttons) =>
            " [" + string.Join(" | ", buttons.Where(b => b != null)) + "]";

        private static bool Is(string text, string query) =>
            text != null && string.Equals(text.Trim(), query.Trim(), StringComparison.OrdinalIgnoreCase);

        private void Ask(string text, Action<string> answer) => dialogs.Enqueue(new Dialog { Text = text, Answer = answer });

        /// <summary>The phone's app-link routing: the sign-in reply goes to the app, any other end of the browser fails the sign-in.</summary>
        private void OnBrowserClosed(Uri link)
        {
            const string scheme = DrabeFen.Services.WebAppleSignInService.CallbackUriScheme + ":";
            Loop.Post(_ =>
            {
                string reply = link?.OriginalString;
                if (reply != null && reply.StartsWith(scheme))
                    App.appleSignInService.Callback(Uri.UnescapeDataString(reply.Substring(scheme.Length)));
                else
                    App.appleSignInService.Fail();
                returnedFromBrowser = true;
            }, null);
        }

        private IEnumerable<Page> Pages()
        {
            var pages = new List<Page> { App.MainPage };
            pages.AddRange(App.MainPage.Navigation.NavigationStack);
            pages.AddRange(App.MainPage.Navigation.ModalStack);
            pages.AddRange(PopupNavigation.Instance.PopupStack);
            return pages;
        }

        private Page TopPage => App.MainPage.Navigation.ModalStack.LastOrDefault()
            ?? (App.MainPage as NavigationPage)?.CurrentPage ?? App.MainPage;

        /// <summary>What the platform does after each piece of work: shows new pages and tells the pages they appear or disappear.</summary>
        private void ShowPages()
        {
            // Every page, popups included, is marked platform-enabled through the internal
            // IsPlatformEnabled property, which a real renderer sets when it makes the page's
            // native view. Appearing and Disappearing go only to the top page, once each time it
            // changes.
            foreach (Page page in Pages())
                IsPlatformEnabled.SetValue(page, true);
            Page top = TopPage;
            if (top != shownPage)
            {
                shownPage?.SendDisappearing();
                shownPage = top;
                top.SendAppearing();
            }
        }

        public void Sleep() => Loop.Invoke(() => App.SendSleep()).Wait();

        public void Stop()
        {
            Xamarin.Essentials.Browser.Closed -= OnBrowserClosed;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
        }

        /// <summary>Runs one typed line (the answer to the open dialog, or a command) and returns the screen after it.</summary>
        public string Execute(string line)
        {
            Settle();
            if (dialogs.TryDequeue(out Dialog dialog))
                Loop.Invoke(() => dialog.Answer(line)).Wait();
            else
                Loop.Invoke(() => Run(line.TrimStart())).Wait();
            return Screen();
        }

        /// <summary>
        /// Waits for the app; when the browser has closed meanwhile, the app comes back to the
        /// front once the reply is handled, and its page appears again.
        /// </summary>
        private void Settle()
        {
            Loop.WaitUntilSettled(() => !dialogs.IsEmpty);
            if (returnedFromBrowser)
            {
                returnedFromBrowser = false;
                Loop.Invoke(() =>
                {
                    App.SendResume();
                    shownPage.SendDisappearing();
                    shownPage.SendAppearing();
                }).Wait();
                Loop.WaitUntilSettled(() => !dialogs.IsEmpty);
            }
        }

        private volatile bool returnedFromBrowser;

        private void Run(string line)
        {
            string verb = line.Split(' ')[0].ToLowerInvariant();
            string query = line.Substring(verb.Length).Trim();
            switch (verb)
            {
                case "tap":
                    var row = FindItem(query, e => e is Button || e is Span || e is ListView || HasTap(e));
                    if (row.Element is ListView list)
                        list.NotifyRowTapped(row.Row, null);
                    else
                        Tap(row.Element);
                    break;
                case "type":
                    int equals = query.IndexOf('=');
                    if (equals < 0)
                        throw new ArgumentException("type <entry> = <text>");
                    string text = query.Substring(equals + 1);
                    ((Entry)Find(query.Substring(0, equals), e => e is Entry)).Text = text.StartsWith(" ") ? text.Substring(1) : text;
                    break;
                case "toggle":
                    var checkBox = (CheckBox)Find(query, e => e is CheckBox);
                    checkBox.IsChecked = !checkBox.IsChecked;
                    break;
                case "back":
                    Back();
                    break;
                case "sleep":
                    App.SendSleep();
                    break;
                case "resume":
                    App.SendResume();
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine("Commands: tap <text>, type <entry> = <text>, toggle <checkbox>, back, sleep, resume, quit");
                    break;
            }
        }

        private static bool HasTap(Element e) => e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        private Element Find(string query, Func<Element, bool> kind) => FindItem(query, kind).Element;

        /// <summary>The shown element of that kind whose name is the query, else the first whose name holds it.</summary>
        private (Element Element, string Name, int Row) FindItem(string query, Func<Element, bool> kind)
        {
            var matches = elements.Where(e => kind(e.Element)).ToList();
            var found = matches.FirstOrDefault(e => Is(e.Name, query));
            if (found.Element == null)
                found = matches.FirstOrDefault(e => e.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase));
            return found.Element != null ? found : throw new ArgumentException("Nothing on the screen is called " + query);
        }

        private void Tap(Element element)
        {
            switch (element)
            {
                case Button button:
                    if (!button.IsEnabled)
                        return;
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    break;
                case Span span:
                    foreach (var tap in span.GestureRecognizers.OfType<TapGestureRecognizer>())
                        tap.SendTapped((View)span.Parent.Parent);
                    break;
                case View view:
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                        tap.SendTapped(view);
                    break;
            }
        }

        private void Back()
        {
            Page popup = PopupNavigation.Instance.PopupStack.LastOrDefault();
            Page modal = App.MainPage.Navigation.ModalStack.LastOrDefault();
            if (popup != null)
            {
                if (!popup.SendBackButtonPressed())
                    PopupNavigation.Instance.PopAsync();
            }
            else if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    App.MainPage.Navigation.PopModalAsync();
            }
            else if (!App.MainPage.SendBackButtonPressed())
            {
                App.SendSleep();
                Console.WriteLine("(the app went to the background: type resume)");
            }
        }

        /// <summary>
        /// The screen as text: the current page, the popup on top and the open dialog. List rows
        /// that show for the first time are told they appear, as when they scroll into view.
        /// </summary>
        public string Screen()
        {
            string text = null;
            for (int pass = 0; pass < 20; pass++)
            {
                Settle();
                bool appeared = false;
                Loop.Invoke(() => text = Render(ref appeared)).Wait();
                if (!appeared)
                    break;
            }
            return text;
        }

        private string Render(ref bool appeared)
        {
            var lines = new List<string>();
            elements = new List<(Element, string, int)>();
            Page page = TopPage;
            fieldNames = new Dictionary<Element, string>();
            foreach (Page shown in Enumerable.Prepend(PopupNavigation.Instance.PopupStack, page))
                foreach (FieldInfo field in shown.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (field.GetValue(shown) is Element named)
                        fieldNames.TryAdd(named, field.Name);
            lines.Add("== " + page.Title + " ==");
            bool rowsAppeared = false;
            Walk(page, lines, ref rowsAppeared);
            foreach (Page popup in PopupNavigation.Instance.PopupStack)
            {
                lines.Add("-- popup --");
                elements.Clear();
                Walk(popup, lines, ref rowsAppeared);
            }
            if (dialogs.TryPeek(out Dialog dialog))
                lines.Add("** " + dialog.Text);
            if (Loop.Crash != null)
                lines.Add("!! The app has stopped: " + Loop.Crash.Message);
            appeared = rowsAppeared;
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>The element's x:Name, which XAML gives its field.</summary>
        private string NameOf(Element element) => fieldNames.TryGetValue(element, out string name) ? name : element.StyleId;

        private void Walk(Element element, List<string> lines, ref bool appeared)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            string name = null;
            switch (element)
            {
                case Label label when label.FormattedText != null:
                    lines.Add(string.Concat(label.FormattedText.Spans.Select(s => s.GestureRecognizers.Count > 0 ? "<" + s.Text + ">" : s.Text)));
                    foreach (Span span in label.FormattedText.Spans.Where(s => s.GestureRecognizers.Count > 0))
                        elements.Add((span, span.Text, -1));
                    return;
                case Label label:
                    name = label.Text;
                    if (!string.IsNullOrEmpty(name))
                        lines.Add(HasTap(label) ? "<" + name + ">" : name);
                    break;
                case Button button:
                    name = string.IsNullOrEmpty(button.Text) ? NameOf(button) : button.Text;
                    lines.Add("[" + name + "]" + (button.IsEnabled ? "" : " (disabled)") + (name == NameOf(button) ? "" : " " + NameOf(button)));
                    break;
                case Entry entry:
                    name = string.IsNullOrEmpty(entry.Placeholder) ? NameOf(entry) : entry.Placeholder;
                    lines.Add("Entry " + name + ": " + entry.Text);
                    break;
                case CheckBox checkBox:
                    name = NameOf(checkBox);
                    lines.Add("CheckBox " + name + ": " + (checkBox.IsChecked ? "[x]" : "[ ]"));
                    break;
                case Image image:
                    name = NameOf(image);
                    string source = image.Source is UriImageSource uri ? uri.Uri.ToString() : image.Source is FileImageSource file ? file.File : image.Source?.GetType().Name;
                    lines.Add((HasTap(image) ? "<Image " : "Image ") + name + ": " + source + (HasTap(image) ? ">" : ""));
                    break;
                case ListView list:
                    var shown = shownItems.GetOrCreateValue(list);
                    var cells = (ITemplatedItemsList<Cell>)list.TemplatedItems;
                    for (int row = 0; row < cells.Count; row++)
                    {
                        Cell cell = cells[row];
                        var texts = new List<string>();
                        bool ignored = false;
                        // Only ViewCell rows show their content. A TextCell or other built-in cell
                        // is listed with empty text, though a real ListView would display it.
                        if (cell is ViewCell viewCell)
                            Walk(viewCell.View, texts, ref ignored);
                        string rowText = "#" + (row + 1) + ": " + string.Join(" | ", texts);
                        lines.Add(rowText);
                        elements.Add((list, rowText, row));
                        // Every row is rendered and counted as appearing on the first pass, not
                        // only the rows that fit on screen. A row's ItemAppearing fires once per
                        // bound item, while a scrolling list raises it again each time a row comes
                        // back into view.
                        if (shown.Add(cell.BindingContext))
                        {
                            list.SendCellAppearing(cell);
                            appeared = true;
                        }
                    }
                    if (list.Footer is View footer)
                        Walk(footer, lines, ref appeared);
                    return;
            }
            if (name != null)
                elements.Add((element, name, -1));
            if (name != null && NameOf(element) is string field && field != name)
                elements.Add((element, field, -1));
            if (element is Page || element is Layout)
                foreach (Element child in ((IElementController)element).LogicalChildren)
                    Walk(child, lines, ref appeared);
        }
    }
}
