// Stands in for the device's screen: prints the page shown (with the navigation and modal stacks
// behind it) as indented lines of its visible elements with their names and texts, prints alerts,
// carries out the commands a user gives by touch, and plays the device's camera, gallery and file
// picker, which hand back the file the user names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Android.App;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Android.Launcher
{
    public static class Screen
    {
        public const int SettleMilliseconds = 1500;

        /// <summary>The intents of the camera, the gallery and the file picker, which ask for a file.</summary>
        static readonly string[] fileActions = { "android.media.action.IMAGE_CAPTURE", "android.intent.action.PICK", "android.intent.action.GET_CONTENT" };

        /// <summary>The renderer each touched view has, as the platform keeps one for a shown view.</summary>
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        /// <summary>The file the user named for the next camera, gallery or file-picker intent.</summary>
        static string file;

        public static TextWriter Output { get; set; }

        public static void Attach()
        {
            PopupManager.Shown += (s, popup) => Output.WriteLine(Describe(popup));
            ActivityThread.IntentSent += (s, intent) => Reply(intent);
        }

        /// <summary>
        /// The device's other apps: the camera, gallery or file picker hands back the file named
        /// with the file command, once, and is cancelled when none is named; no app takes the rest.
        /// </summary>
        static void Reply(Intent intent)
        {
            if (!fileActions.Contains(intent.Action))
            {
                Output.WriteLine("(no app on this device takes " + intent + ")");
                return;
            }
            string chosen = Interlocked.Exchange(ref file, null);
            if (chosen != null)
                intent.SetDataAndType(Android.Net.Uri.Parse(new Uri(chosen).AbsoluteUri), intent.Type);
            Output.WriteLine("(" + intent.Action + (chosen == null ? " cancelled" : " answered with " + chosen) + ")");
        }

        static Page TopPage
        {
            get
            {
                var main = Xamarin.Forms.Application.Current?.MainPage;
                if (main == null)
                    return null;
                var modals = main.Navigation.ModalStack;
                var page = modals.Count > 0 ? modals[modals.Count - 1] : main;
                return page is NavigationPage navigation ? navigation.CurrentPage : page;
            }
        }

        public static void Print()
        {
            var main = Xamarin.Forms.Application.Current?.MainPage;
            Output.WriteLine("== " + (ActivityThread.Current?.GetType().Name ?? "no activity"));
            if (main == null)
                return;
            foreach (var page in main.Navigation.NavigationStack.Concat(main.Navigation.ModalStack))
                Output.WriteLine("page " + Describe(page));
            Print(TopPage, 1);
            foreach (var popup in PopupManager.Pending)
                Output.WriteLine(Describe(popup));
        }

        static void Print(Element element, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            Output.WriteLine(new string(' ', 2 * depth) + Describe(element) + (Enabled(element, false) ? "" : " disabled") + (Selected(element) ? " selected" : ""));
            foreach (var child in Children(element))
                Print(child, depth + 1);
        }

        /// <summary>An element's children, a list's cells and a collection view's items among them.</summary>
        static IEnumerable<Element> Children(Element element)
        {
            if (element is ListView list)
            {
                var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                for (int i = 0; i < cells.Count; i++)
                    yield return cells[i];
            }
            else if (element is ItemsView items)
            {
                foreach (var item in Items(items))
                    yield return item;
            }
            else if (element is ViewCell cell)
            {
                if (cell.View != null)
                    yield return cell.View;
            }
            else
            {
                foreach (var child in element.LogicalChildren)
                    yield return child;
            }
        }

        /// <summary>
        /// A collection view's items as views of its item template, made as its renderer makes
        /// them: an item keeps its view while it stays in the source.
        /// </summary>
        static List<Element> Items(ItemsView items)
        {
            var source = items.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
            var shown = items.LogicalChildren.ToList();
            foreach (var gone in shown.Where(view => !source.Contains(view.BindingContext)))
                items.RemoveLogicalChild(gone);
            return source.Select(item => shown.FirstOrDefault(view => Equals(view.BindingContext, item)) ?? Realize(items, item)).ToList();
        }

        /// <summary>
        /// Whether the element takes touches: it is enabled (a tool button also by its ToolEnabled),
        /// and with its ancestors, as a disabled layout's views take none either.
        /// </summary>
        static bool Enabled(Element element, bool ancestors)
        {
            for (var current = element; current != null; current = ancestors ? current.Parent : null)
            {
                if (current is VisualElement visual && (!visual.IsEnabled || current.GetType().GetProperty("ToolEnabled")?.GetValue(current) is false))
                    return false;
            }
            return true;
        }

        /// <summary>Whether the element is a list's selected row or a collection view's selected item.</summary>
        static bool Selected(Element element)
        {
            switch (element.Parent)
            {
                case ListView list:
                    return element is Cell && list.SelectedItem != null && Equals(list.SelectedItem, element.BindingContext);
                case SelectableItemsView items:
                    return element.BindingContext != null && (Equals(items.SelectedItem, element.BindingContext) || items.SelectedItems?.Contains(element.BindingContext) == true);
                default:
                    return false;
            }
        }

        static Element Realize(ItemsView items, object item)
        {
            var view = (View)items.ItemTemplate.CreateContent(item, items);
            view.BindingContext = item;
            items.AddLogicalChild(view);
            return view;
        }

        static string Text(object element)
        {
            switch (element)
            {
                case Entry entry:
                    return entry.Text ?? "(" + entry.Placeholder + ")";
                case Picker picker:
                    return picker.SelectedItem != null ? picker.ItemDisplayBinding == null ? picker.SelectedItem.ToString() : picker.Items[picker.SelectedIndex] : "(" + picker.Title + ": " + string.Join(" | ", picker.Items) + ")";
                case DatePicker date:
                    return date.Date.ToString(date.Format, CultureInfo.InvariantCulture);
                case TimePicker time:
                    return DateTime.Today.Add(time.Time).ToString(time.Format, CultureInfo.InvariantCulture);
                case Switch toggle:
                    return toggle.IsToggled ? "on" : "off";
                case CheckBox box:
                    return box.IsChecked ? "checked" : "unchecked";
                case TextCell textCell:
                    return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " / " + textCell.Detail);
                case Page page:
                    return page.Title;
                case BoxView box:
                    return box.Color.IsDefault ? null : box.Color.ToHex();
                case Esri.ArcGISRuntime.Xamarin.Forms.MapView map:
                    return FormattableString.Invariant($"{map.Width:0} x {map.Height:0}");
                default:
                    var property = element.GetType().GetProperty("Text") ?? element.GetType().GetProperty("ToolText");
                    return property?.PropertyType == typeof(string) ? (string)property.GetValue(element) : null;
            }
        }

        static string Describe(Element element)
        {
            string text = Text(element);
            return element.GetType().Name + (string.IsNullOrEmpty(element.StyleId) ? "" : " [" + element.StyleId + "]") + (string.IsNullOrEmpty(text) ? "" : " \"" + text + "\"");
        }

        static string Describe(object popup)
        {
            switch (popup)
            {
                case AlertArguments alert:
                    return "alert \"" + alert.Title + "\": \"" + alert.Message + "\" [" + alert.Accept + "]" + (alert.Cancel == null ? "" : " [" + alert.Cancel + "]");
                case ActionSheetArguments sheet:
                    return "choose \"" + sheet.Title + "\": " + string.Join(" ", sheet.Buttons.Select(b => "[" + b + "]")) + (sheet.Cancel == null ? "" : " [" + sheet.Cancel + "]");
                case PromptArguments prompt:
                    return "prompt \"" + prompt.Title + "\": \"" + prompt.Message + "\" [" + prompt.Accept + "] [" + prompt.Cancel + "]";
                default:
                    return popup.ToString();
            }
        }

        /// <summary>
        /// The visible element a name or a text picks out on the page shown; "A > B" picks the B
        /// nearest to A other than A (in the smallest part of the page that holds both), such as a
        /// button of the list row that reads A; B may also be a kind of view, such as Entry.
        /// </summary>
        static Element Find(string key)
        {
            Element Search(Element element, string wanted, Element skip = null)
            {
                if (element is VisualElement visual && !visual.IsVisible)
                    return null;
                if (element != skip && (element.StyleId == wanted || !(element is Page) && Text(element) == wanted || skip != null && element.GetType().Name == wanted))
                    return element;
                return Children(element).Select(child => Search(child, wanted, skip)).FirstOrDefault(found => found != null);
            }
            int split = key.IndexOf(" > ", StringComparison.Ordinal);
            if (TopPage == null || split < 0)
                return TopPage == null ? null : Search(TopPage, key);
            var near = Search(TopPage, key.Substring(0, split));
            for (var scope = near; scope != null; scope = scope.Parent)
            {
                var found = Search(scope, key.Substring(split + 3), near);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// A command's target and its value: "NAME VALUE", or "A > B VALUE" for the B nearest to A,
        /// where B is one word.
        /// </summary>
        static (string Key, string Value) Field(string target)
        {
            int split = target.IndexOf(" > ", StringComparison.Ordinal);
            string[] words = target.Substring(split < 0 ? 0 : split + 3).Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            return ((split < 0 ? "" : target.Substring(0, split + 3)) + words[0], words.Length > 1 ? words[1] : null);
        }

        /// <summary>The visible element that a command's key picks out, if it takes touches.</summary>
        static Element FindEnabled(string key)
        {
            var element = Find(key) ?? throw new ArgumentException("Nothing on the screen is named or reads " + key);
            return Enabled(element, true) ? element : throw new ArgumentException(Describe(element) + " is disabled and takes no touches");
        }

        public static void Run(string command)
        {
            string[] words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0], first = words.Length > 1 ? words[1] : null, rest = words.Length > 2 ? words[2] : null;
            string target = words.Length > 1 ? command.Substring(verb.Length).Trim() : null;
            switch (verb)
            {
                case "tap":
                    Tap(FindEnabled(target));
                    break;
                case "type":
                    var (name, text) = Field(target);
                    var field = FindEnabled(name) as InputView ?? throw new ArgumentException("No field named " + name);
                    field.Text = text ?? string.Empty;
                    break;
                case "pick":
                    var (pickerName, item) = Field(target);
                    switch (FindEnabled(pickerName))
                    {
                        case Picker picker:
                            picker.SelectedIndex = int.TryParse(item, out int index) ? index : picker.Items.IndexOf(item);
                            break;
                        case DatePicker date:
                            date.Date = DateTime.Parse(item, CultureInfo.InvariantCulture);
                            break;
                        case TimePicker time:
                            time.Time = DateTime.Parse(item, CultureInfo.InvariantCulture).TimeOfDay;
                            break;
                        default:
                            throw new ArgumentException("No picker named " + pickerName);
                    }
                    break;
                case "maptap":
                    MapTap(double.Parse(first), double.Parse(rest));
                    break;
                case "drag":
                    var view = Find(first) ?? throw new ArgumentException("Nothing on the screen is named or reads " + first);
                    Touch(TouchTarget(view), rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray());
                    break;
                case "file":
                    file = target == null ? null : Path.GetFullPath(target);
                    break;
                case "answer":
                    Answer(target);
                    break;
                case "back":
                    ActivityThread.Current?.OnBackPressed();
                    break;
                case "show":
                    break;
                default:
                    Output.WriteLine("commands: tap NAME|TEXT, type NAME TEXT, pick NAME INDEX|TEXT (NAME also A > B: the B nearest to A), maptap X Y, drag NAME X Y X Y ..., file [PATH], answer BUTTON, back, show, quit");
                    break;
            }
        }

        static void Tap(Element element)
        {
            switch (element)
            {
                case Button button:
                    ((IButtonController)button).SendClicked();
                    return;
                case Cell cell when cell.Parent is ListView list:
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    list.NotifyRowTapped(cells.IndexOf(cell), cell);
                    return;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return;
                case CheckBox box:
                    box.IsChecked = !box.IsChecked;
                    return;
                case InputView field:
                    // A finger on an entry or editor gives it the focus, which its renderer reports.
                    var focused = (BindablePropertyKey)typeof(VisualElement).GetField("IsFocusedPropertyKey", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
                    ((IElementController)field).SetValueFromRenderer(focused, false);
                    ((IElementController)field).SetValueFromRenderer(focused, true);
                    return;
            }
            for (var current = element; current != null; current = current.Parent)
            {
                if (current is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                {
                    foreach (var recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                        recognizer.SendTapped(view);
                    return;
                }
                if (current is Cell cell && cell.Parent is ListView list)
                {
                    list.NotifyRowTapped(((ITemplatedItemsView<Cell>)list).TemplatedItems.IndexOf(cell), cell);
                    return;
                }
                if (current is View item && current.Parent is ItemsView items)
                {
                    TapItem(items, item);
                    return;
                }
            }
            throw new ArgumentException(Describe(element) + " takes no taps");
        }

        /// <summary>A collection view's item: a view that selects one selects it; in others the item's own button takes the tap.</summary>
        static void TapItem(ItemsView items, View item)
        {
            if (items is SelectableItemsView selectable && selectable.SelectionMode == SelectionMode.Single)
            {
                selectable.SelectedItem = item.BindingContext;
                return;
            }
            Tap(item.Descendants().OfType<Button>().FirstOrDefault(button => button.IsVisible) ?? throw new ArgumentException(Describe(item) + " takes no taps"));
        }

        /// <summary>A finger down and up at a point of the first map view, in device-independent units.</summary>
        static void MapTap(double x, double y)
        {
            var map = TopPage?.Descendants().OfType<Esri.ArcGISRuntime.Xamarin.Forms.MapView>().FirstOrDefault(m => m.IsVisible)
                ?? throw new ArgumentException("No map view on the screen");
            Touch(TouchTarget(map), x, y);
        }

        /// <summary>The Android view that takes a view's touches: the map's surface, or the renderer the app exports for the view.</summary>
        static Android.Views.View TouchTarget(Element element)
        {
            if (element is Esri.ArcGISRuntime.Xamarin.Forms.MapView map)
            {
                var surface = map.NativeView;
                for (int i = 0; i < surface.ChildCount; i++)
                {
                    if (surface.GetChildAt(i) is Android.Opengl.GLSurfaceView glSurface)
                        return glSurface;
                }
                throw new InvalidOperationException("The map view has no surface yet");
            }
            var renderer = renderers.GetValue((VisualElement)element, visual =>
            {
                var created = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(visual, ActivityThread.Current);
                created?.SetElement(visual);
                return created;
            });
            return renderer?.View ?? throw new ArgumentException(Describe(element) + " takes no touches");
        }

        /// <summary>
        /// A finger down at the first point (X Y, in device-independent units of the view), moved
        /// through the others a tenth of a second apart, and lifted at the last.
        /// </summary>
        static void Touch(Android.Views.View view, params double[] points)
        {
            float density = Android.Content.Res.Resources.System.DisplayMetrics.Density;
            long now = Environment.TickCount64;
            int last = points.Length / 2 - 1;
            Android.Views.MotionEvent At(Android.Views.MotionEventActions action, int i, long time) =>
                Android.Views.MotionEvent.Obtain(now, time, action, (float)(points[2 * i] * density), (float)(points[2 * i + 1] * density), 0);
            view.OnTouchEvent(At(Android.Views.MotionEventActions.Down, 0, now));
            for (int i = 1; i <= last; i++)
                view.OnTouchEvent(At(Android.Views.MotionEventActions.Move, i, now + 100 * i));
            view.OnTouchEvent(At(Android.Views.MotionEventActions.Up, last, now + 100 * last + 50));
        }

        /// <summary>Answers the first alert shown that has the button, else the first alert shown.</summary>
        static void Answer(string button)
        {
            bool Has(object shown) => shown is AlertArguments a ? a.Accept == button || a.Cancel == button : shown is ActionSheetArguments s && (s.Cancel == button || s.Buttons.Contains(button));
            var popup = PopupManager.Pending.FirstOrDefault(Has) ?? PopupManager.Pending.FirstOrDefault() ?? throw new ArgumentException("No alert is shown");
            switch (popup)
            {
                case AlertArguments alert:
                    alert.SetResult(button == alert.Accept);
                    break;
                case ActionSheetArguments sheet:
                    sheet.SetResult(button);
                    break;
                case PromptArguments prompt:
                    prompt.SetResult(button == prompt.Cancel ? null : button);
                    break;
            }
        }
    }
}
