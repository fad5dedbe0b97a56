// Stand-in for Xamarin.Forms' Android platform: Forms.Init sets Xamarin.Forms' platform services
// for this host (the main looper as main thread, timers, resources, the device's screen), and
// registers the renderers and dependencies the app's assemblies export.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public enum AndroidTitleBarVisibility
    {
        Default = 0,
        Never = 1
    }

    public static class Forms
    {
        [Obsolete("Context is obsolete as of version 2.5. Please use a local context instead.")]
        public static Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static AndroidTitleBarVisibility TitleBarVisibility { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
#pragma warning disable CS0618
            Context = activity;
#pragma warning restore CS0618
            if (IsInitialized)
                return;
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
            Device.Info = new Platform.Android.AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.ResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(Platform.Android.ExportRendererAttribute) });
            IsInitialized = true;
        }

        /// <summary>
        /// The activity is ignored and only the property is set. Xamarin.Forms also adds or clears
        /// the full-screen flag on the activity's window.
        /// </summary>
        public static void SetTitleBarVisibility(Android.App.Activity activity, AndroidTitleBarVisibility visibility)
        {
            TitleBarVisibility = visibility;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using global::Android.App;

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    internal sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        static Handler MainHandler => new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => Looper.MainLooper.Thread != Java.Lang.Thread.CurrentThread();

        /// <summary>
        /// This is always Light here, while Xamarin.Forms reads the night mode from the context's
        /// UI mode configuration.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action)
        {
            MainHandler.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new AndroidTicker();
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        /// <summary>Android's text sizes in scaled pixels.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Medium:
                case NamedSize.Body:
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Title:
                    return 24;
                case NamedSize.Header:
                    return 96;
                default:
                    return 14;
            }
        }

        public Color GetNamedColor(string name)
        {
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new IsolatedStorageFile(ActivityThread.Folder("files"));
        }

        public void OpenUriAction(Uri uri)
        {
            global::Android.App.Application.Context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())));
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var handler = MainHandler;
            void Tick()
            {
                if (callback())
                    handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
            }
            handler.PostDelayed(Tick, (long)interval.TotalMilliseconds);
        }

        public void QuitApplication()
        {
            ActivityThread.Current?.Finish();
        }

        /// <summary>Nothing is drawn: text takes 8 by 20 pixels a character, other views their requests.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text ?? (view as Editor)?.Text;
            var size = text == null ? new Size(Math.Max(view.WidthRequest, 0), Math.Max(view.HeightRequest, 0)) : new Size(8 * text.Length, 20);
            return new SizeRequest(new Size(Math.Min(size.Width, widthConstraint), Math.Min(size.Height, heightConstraint)));
        }

        sealed class AndroidTicker : Ticker
        {
            Timer timer;

            protected override void EnableTimer()
            {
                // Signals come from a fixed 16 ms thread-pool timer, and each one is posted to the
                // main looper, so a busy main thread can have several queued at once.
                // Xamarin.Forms ticks from Android's animation framework on display frames
                // instead.
                timer = new Timer(_ => MainHandler.Post(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        sealed class IsolatedStorageFile : IIsolatedStorageFile
        {
            readonly string root;

            public IsolatedStorageFile(string root)
            {
                this.root = root;
            }

            string PathOf(string path) => Path.Combine(root, path);

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(PathOf(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(PathOf(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(PathOf(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(PathOf(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(PathOf(path), mode, access));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(PathOf(path), mode, access, share));
        }
    }

    internal sealed class AndroidDeviceInfo : DeviceInfo
    {
        static global::Android.Util.DisplayMetrics Metrics => global::Android.Content.Res.Resources.System.DisplayMetrics;

        public override Size PixelScreenSize => new Size(Metrics.WidthPixels, Metrics.HeightPixels);

        public override Size ScaledScreenSize => new Size(Metrics.WidthPixels / Metrics.Density, Metrics.HeightPixels / Metrics.Density);

        public override double ScalingFactor => Metrics.Density;
    }

    public sealed class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            // This gives an empty dictionary, so keys such as Device.Styles.BodyStyleKey find
            // nothing here. Xamarin.Forms fills the dictionary with the platform's text styles.
            return new ResourceDictionary();
        }
    }

    /// <summary>
    /// Alerts, action sheets and prompts that pages ask the platform to show; the host shows
    /// them and sets their results, as Android's dialogs do.
    /// </summary>
    public static class PopupManager
    {
        static readonly List<object> pending = new List<object>();

        public static event EventHandler<object> Shown;

        public static IReadOnlyList<object> Pending
        {
            get { lock (pending) return pending.ToList(); }
        }

        internal static void Subscribe(object subscriber)
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) => Show(args, args.Result.Task));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) => Show(args, args.Result.Task));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, args) => Show(args, args.Result.Task));
        }

        static void Show(object args, Task result)
        {
            lock (pending)
                pending.Add(args);
            result.ContinueWith(t => { lock (pending) pending.Remove(args); }, TaskContinuationOptions.ExecuteSynchronously);
            Shown?.Invoke(null, args);
        }
    }

    /// <summary>
    /// Shows the application's pages as Android's platform does: the page on top of the main
    /// page's navigation and of the modal stack is enabled and told it appears; the one it
    /// covers is told it disappears.
    /// </summary>
    internal sealed class PagePresenter
    {
        readonly Xamarin.Forms.Application application;
        readonly HashSet<Page> enabled = new HashSet<Page>();
        Page shown;

        public PagePresenter(Xamarin.Forms.Application application)
        {
            this.application = application;
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Xamarin.Forms.Application.MainPage))
                    Watch(application.MainPage);
            };
            application.ModalPushed += (s, e) => { Watch(e.Modal); Update(); };
            application.ModalPopped += (s, e) => Update();
            Watch(application.MainPage);
        }

        void Watch(Page page)
        {
            if (page is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) => Update();
                navigation.Popped += (s, e) => Update();
                navigation.PoppedToRoot += (s, e) => Update();
            }
            Update();
        }

        public Page Top
        {
            get
            {
                var page = TopModal(application);
                return page is NavigationPage navigation ? navigation.CurrentPage : page;
            }
        }

        /// <summary>The modal page on top, else the main page.</summary>
        internal static Page TopModal(Xamarin.Forms.Application application)
        {
            var modals = application?.MainPage?.Navigation.ModalStack;
            return modals != null && modals.Count > 0 ? modals[modals.Count - 1] : application?.MainPage;
        }

        void Update()
        {
            var top = Top;
            if (top == shown)
                return;
            shown?.SendDisappearing();
            shown = top;
            if (top == null)
                return;
            Enable(top);
            top.SendAppearing();
            var screen = Device.Info.ScaledScreenSize;
            top.Layout(new Rectangle(0, 0, screen.Width, screen.Height));
        }

        /// <summary>Every element a shown page holds, and each one added later, is on the platform, as a renderer puts it there.</summary>
        void Enable(Page page)
        {
            if (enabled.Add(page))
                page.DescendantAdded += (s, e) => EnableElement(e.Element);
            EnableElement(page);
            foreach (var element in page.Descendants())
                EnableElement(element);
        }

        static void EnableElement(Element element)
        {
            if (element is VisualElement visual)
                ((IVisualElementController)visual).IsPlatformEnabled = true;
        }
    }

    public class FormsApplicationActivity : Activity
    {
        Xamarin.Forms.Application application;

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.SetCurrentApplication(application);
            PopupManager.Subscribe(this);
            new PagePresenter(application);
            application.SendStart();
        }

        protected override void OnResume()
        {
            base.OnResume();
            application?.SendResume();
        }

        /// <summary>Back goes to the modal page on top, else to the main page (a navigation page hands it to its page on top).</summary>
        public override void OnBackPressed()
        {
            if (PagePresenter.TopModal(application)?.SendBackButtonPressed() == true)
                return;
            base.OnBackPressed();
        }
    }
}
