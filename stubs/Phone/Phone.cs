// Stand-in for the phone: the Android head. It initialises Xamarin.Forms without a renderer, runs
// the app on one main thread, sends the lifecycle events a platform sends, implements the device
// services the app asks for and takes touches (the commands of Command, or the methods below).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ObmeDor.Services;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace ObmeDor.Handset;

/// <summary>A command's target is not on screen; the message ends with the screen.</summary>
public sealed class PhoneException(string message) : Exception(message);

public sealed partial class Phone : IDisposable, IPlatformServices, IMessage, ICloseApplication, IDeserializer, ISystemResourcesProvider
{
    static Phone current;
    static int inflight; // HTTP requests in flight, process-wide
    static IDisposable httpWatch;

    readonly BlockingCollection<(SendOrPostCallback cb, object state)> queue = new();
    readonly Thread thread;
    readonly List<(Timer timer, TimeSpan every, Func<bool> tick)> timers = new();
    readonly List<object> dialogs = new(); // open AlertArguments and ActionSheetArguments, newest last
    readonly List<string> news = new();    // toasts, device requests and errors since the last command
    List<Page> shown = new();
    int pending, running;
    bool disposed;

    public List<string> Toasts { get; } = new();
    public List<string> DeviceRequests { get; } = new();
    /// <summary>Each alert's message (an action sheet's title), in the order shown.</summary>
    public List<string> Alerts { get; } = new();
    public List<Exception> Errors { get; } = new();
    /// <summary>The app's saved Properties; hand it to the next Start to restart the same phone.</summary>
    public IDictionary<string, object> Properties { get; }
    public bool Closed { get; private set; }
    public App App { get; private set; }
    /// <summary>The page on screen (the innermost of MainPage, modals, Shell and navigation).</summary>
    public Page Current => Invoke(() => Chain().LastOrDefault());
    public string Screen => queue.IsAddingCompleted ? "(the app is closed)\n" + News() : Invoke(Render);

    Phone(IDictionary<string, object> properties)
    {
        Properties = properties ?? new Dictionary<string, object>();
        thread = new Thread(Loop) { IsBackground = true, Name = "phone main thread" };
        thread.Start();
    }

    /// <summary>Switches the phone on: a new App on its main thread, MainPage shown, settled.</summary>
    public static Phone Start(string server, string deviceId, IDictionary<string, object> properties = null, bool online = true)
    {
        current?.Dispose();
        httpWatch ??= DiagnosticListener.AllListeners.Subscribe(new Watch<DiagnosticListener>(l =>
        {
            if (l.Name == "HttpHandlerDiagnosticListener")
                l.Subscribe(new Watch<KeyValuePair<string, object>>(e =>
                {
                    if (e.Key.EndsWith("HttpRequestOut.Start")) Interlocked.Increment(ref inflight);
                    else if (e.Key.EndsWith("HttpRequestOut.Stop")) Interlocked.Decrement(ref inflight);
                }));
        }));
        var phone = current = new Phone(properties);
        phone.Invoke(() => phone.Boot(server, deviceId, online));
        phone.Settle();
        return phone;
    }

    void Boot(string server, string deviceId, bool online)
    {
        Reset();
        Device.PlatformServices = this;
        Device.Info = new Display();
        Device.SetIdiom(TargetIdiom.Phone);
        DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
        DependencyService.RegisterSingleton<IDeserializer>(this);
        DependencyService.RegisterSingleton<IMessage>(this);
        DependencyService.RegisterSingleton<ICloseApplication>(this);
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (_, a) => { dialogs.Add(a); Alerts.Add(a.Message ?? a.Title); });
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (_, a) => { dialogs.Add(a); Alerts.Add(a.Title); });
        Xamarin.Essentials.DeviceRequests.Sent += Request;
        App.pUrl = server;
        Plugin.DeviceInfo.CrossDeviceInfo.Current.Id = deviceId;
        CrossConnectivity.Current.IsConnected = online;
        App = new App();
        // As on Android, only the main thread may change the page on screen.
        App.PropertyChanging += (_, e) => { if (e.PropertyName == nameof(Application.MainPage) && Thread.CurrentThread != thread) throw new InvalidOperationException("The page on screen was changed off the main thread."); };
        App.DescendantAdded += (_, e) => { if (e.Element is VisualElement v) v.IsPlatformEnabled = true; };
        App.SendStart();
    }

    /// <summary>Clears what Xamarin.Forms keeps in statics, so the next phone starts clean.</summary>
    static void Reset()
    {
        const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic;
        Application.Current = null;
        var ds = typeof(DependencyService);
        ((System.Collections.IList)ds.GetField("DependencyTypes", S).GetValue(null)).Clear();
        ((System.Collections.IDictionary)ds.GetField("DependencyImplementations", S).GetValue(null)).Clear();
        ds.GetField("s_initialized", S).SetValue(null, false);
        typeof(MessagingCenter).GetMethod("ClearSubscribers", S).Invoke(null, null);
        typeof(Routing).GetMethod("Clear", S).Invoke(null, null);
        typeof(Ticker).GetField("s_ticker", S).SetValue(null, null);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (!queue.IsAddingCompleted)
        {
            try { Invoke(() => App?.SendSleep()); } catch (Exception) { } // as Android pauses it: Properties saved
            queue.CompleteAdding();
        }
        thread.Join(5000);
        lock (timers) timers.ForEach(t => t.timer.Dispose());
        Xamarin.Essentials.DeviceRequests.Sent -= Request;
        Reset();
        if (current == this) current = null;
    }

    // ---- the main thread ----

    sealed class Context(Phone phone) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => phone.Post(d, state);
        // Each of the app's async void methods (its handlers) counts as running until it ends.
        public override void OperationStarted() => Interlocked.Increment(ref phone.running);
        public override void OperationCompleted() => Interlocked.Decrement(ref phone.running);
        public override void Send(SendOrPostCallback d, object state) => phone.Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    bool Post(SendOrPostCallback cb, object state)
    {
        Interlocked.Increment(ref pending);
        try { queue.Add((cb, state)); return true; }
        catch (InvalidOperationException) { Interlocked.Decrement(ref pending); return false; } // switched off
    }

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        foreach (var (cb, state) in queue.GetConsumingEnumerable())
        {
            Guard(() => cb(state));
            if (queue.Count == 0 && !Closed) Guard(Sync);
            Interlocked.Decrement(ref pending);
        }
    }

    /// <summary>Runs app code; what it throws is recorded and shown, as a crash report would be.</summary>
    void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { Errors.Add(e); Say("Error: " + e.GetBaseException().GetType().Name + ": " + e.GetBaseException().Message); }
    }

    T Invoke<T>(Func<T> f)
    {
        if (Thread.CurrentThread == thread) return f();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Post(_ => { try { done.SetResult(f()); } catch (Exception e) { done.SetException(e); } }, null))
            throw new PhoneException("The app is closed.\n" + News());
        if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
            throw new PhoneException("The phone's main thread is stuck.");
        return done.Task.GetAwaiter().GetResult();
    }

    void Invoke(Action a) => Invoke(() => { a(); return 0; });

    /// <summary>Waits until the app is idle for 80 ms in a row, at most timeoutMs: nothing queued on
    /// the main thread, no HTTP request in flight, and none of the app's async void handlers still
    /// running unless an alert is open (they wait for it). Running timers do not count.</summary>
    public void Settle(int timeoutMs = 10000)
    {
        var clock = Stopwatch.StartNew();
        long idleSince = -1;
        while (!queue.IsAddingCompleted && clock.ElapsedMilliseconds < timeoutMs)
        {
            if (Volatile.Read(ref pending) > 0 || Volatile.Read(ref inflight) > 0 || (Volatile.Read(ref running) > 0 && dialogs.Count == 0)) idleSince = -1;
            else if (idleSince < 0) idleSince = clock.ElapsedMilliseconds;
            else if (clock.ElapsedMilliseconds - idleSince >= 80) return;
            Thread.Sleep(5);
        }
        if (queue.IsAddingCompleted) thread.Join(2000);
    }

    /// <summary>Waits until the screen shows text; false after ms.</summary>
    public bool WaitFor(string text, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!Screen.Contains(text))
        {
            if (clock.ElapsedMilliseconds > ms) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    // ---- what the platform does for the pages ----

    /// <summary>The pages on screen, outermost first; a Shell's tab page is made when first shown.</summary>
    List<Page> Chain()
    {
        var chain = new List<Page>();
        var page = App?.MainPage;
        if (page?.Navigation.ModalStack is { Count: > 0 } modals) page = modals[modals.Count - 1];
        while (page != null)
        {
            chain.Add(page);
            if (page is Shell shell && shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content && content.Page == null)
                content.GetOrCreateContent();
            page = page is FlyoutPage flyout ? flyout.Detail : (page as IPageContainer<Page>)?.CurrentPage;
        }
        return chain;
    }

    /// <summary>After the main thread's work: the pages that left the screen get Disappearing, the
    /// ones that came on it Appearing (Page ignores a repeat, so Shell's own calls do no harm).</summary>
    void Sync()
    {
        for (int round = 0; round < 10; round++)
        {
            var chain = Chain();
            if (chain.SequenceEqual(shown)) return;
            chain.ForEach(p => p.IsPlatformEnabled = true);
            var was = shown;
            shown = chain;
            foreach (var p in Enumerable.Reverse(was).Where(p => !chain.Contains(p))) p.SendDisappearing();
            foreach (var p in chain.Where(p => !was.Contains(p))) p.SendAppearing();
        }
    }

    // ---- touches ----

    void Do(Action a)
    {
        Invoke(() => { lock (news) news.Clear(); a(); });
        Settle();
    }

    public void Tap(string text) => Do(() => { var hit = Find(text, i => i.Tap != null); Guard(hit.Tap); });

    public void Type(string name, string text) => Do(() =>
    {
        var input = Find(name, i => i.Input != null).Input;
        Guard(() =>
        {
            input.Text = text.Length > input.MaxLength ? text.Substring(0, input.MaxLength) : text;
            if (input is Entry entry) ((IEntryController)entry).SendCompleted();
            else if (input is SearchBar bar) ((ISearchBarController)bar).OnSearchButtonPressed();
            else if (input is Editor editor) ((IEditorController)editor).SendCompleted();
        });
    });

    /// <summary>A swipe on a carousel: the one named (x:Name), else the last on screen.</summary>
    public void Swipe(string direction, string name = null) => Do(() =>
    {
        if (direction != "left" && direction != "right") throw new PhoneException("swipe left|right [NAME]");
        var cards = name != null || dialogs.Count > 0 ? Find(name ?? "carousel", i => i.Cards != null).Cards
            : Items().LastOrDefault(i => i.Cards != null)?.Cards ?? throw new PhoneException("No carousel on screen.\n" + Render());
        Guard(() => cards.Swipe(direction == "left"));
    });

    /// <summary>The hardware back button: an open alert is cancelled, else the page on top decides.</summary>
    public void Back() => Do(() =>
    {
        if (dialogs.Count > 0) { Answer(dialogs[dialogs.Count - 1], null); return; }
        var main = App.MainPage;
        var top = main?.Navigation.ModalStack.LastOrDefault() ?? main;
        Guard(() => { if (top == null || !top.SendBackButtonPressed()) Close(); }); // nothing to go back to: Android finishes the app
    });

    public void Offline() => Do(() => CrossConnectivity.Current.IsConnected = false);

    public void Online() => Do(() => CrossConnectivity.Current.IsConnected = true);

    /// <summary>One typed command: tap TEXT (TEXT#n: the n-th match), type NAME [TEXT] (NAME may be
    /// "quoted"; no TEXT clears it), swipe left|right [NAME], back, offline, online, show.</summary>
    public void Command(string line)
    {
        line = line.Trim();
        int sp = line.IndexOf(' ');
        string verb = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        switch (verb)
        {
            case "tap": Tap(rest); break;
            case "type":
                int end = rest.StartsWith('"') ? rest.IndexOf('"', 1) : rest.IndexOf(' ');
                if (end < 0) end = rest.Length; // no TEXT: clears it
                Type(rest.Substring(0, end).Trim('"'), rest.Substring(Math.Min(end + 1, rest.Length)).Trim());
                break;
            case "swipe": var how = rest.Split(' ', 2); Swipe(how[0], how.Length > 1 ? how[1] : null); break;
            case "back": Back(); break;
            case "offline": Offline(); break;
            case "online": Online(); break;
            case "show": Settle(); break;
            default: throw new PhoneException($"Unknown command '{verb}': tap TEXT, type NAME TEXT, swipe left|right [NAME], back, offline, online, show, quit");
        }
    }

    void Answer(object dialog, string button)
    {
        dialogs.Remove(dialog);
        if (dialog is AlertArguments alert) alert.SetResult(button != null && button == alert.Accept);
        else if (dialog is ActionSheetArguments sheet) sheet.SetResult(button); // back: null, as Android's cancel
    }

    void Close()
    {
        Closed = true;
        queue.CompleteAdding();
        lock (timers) timers.ForEach(t => t.timer.Dispose());
    }

    void Say(string line) { lock (news) news.Add(Lines(line)); }

    string News() { lock (news) return string.Join("\n", news); }

    void Request(string line) { DeviceRequests.Add(line); Say(line); }

    // ---- the device services ----

    void IMessage.ShortAlert(string message) { Toasts.Add(message); Say("Toast: " + message); }

    void ICloseApplication.closeApplication() => Close();

    Task<IDictionary<string, object>> IDeserializer.DeserializePropertiesAsync()
    {
        lock (Properties) return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(Properties));
    }

    Task IDeserializer.SerializePropertiesAsync(IDictionary<string, object> properties)
    {
        lock (Properties) { Properties.Clear(); foreach (var p in properties) Properties[p.Key] = p.Value; }
        return Task.CompletedTask;
    }

    IResourceDictionary ISystemResourcesProvider.GetSystemResources() => new ResourceDictionary();

    bool IPlatformServices.IsInvokeRequired => Thread.CurrentThread != thread;
    OSAppTheme IPlatformServices.RequestedTheme => OSAppTheme.Light;
    string IPlatformServices.RuntimePlatform => Device.Android;
    void IPlatformServices.BeginInvokeOnMainThread(Action action) => Post(_ => action(), null);
    Ticker IPlatformServices.CreateTicker() => new Tick(this);
    Assembly[] IPlatformServices.GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    string IPlatformServices.GetHash(string input) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input)));
    string IPlatformServices.GetMD5Hash(string input) => ((IPlatformServices)this).GetHash(input);
    double IPlatformServices.GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) =>
        size switch { NamedSize.Micro => 10, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Title => 24, NamedSize.Caption => 12, NamedSize.Body => 16, _ => 14 };
    Color IPlatformServices.GetNamedColor(string name) => Color.Default;
    Task<Stream> IPlatformServices.GetStreamAsync(Uri uri, CancellationToken token) => new HttpClient().GetStreamAsync(uri, token);
    IIsolatedStorageFile IPlatformServices.GetUserStoreForApplication() => throw new NotSupportedException("This phone has no file store.");
    void IPlatformServices.OpenUriAction(Uri uri) => Request("Open: " + uri.OriginalString);
    void IPlatformServices.QuitApplication() => Close();
    SizeRequest IPlatformServices.GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new(new Size(100, 20));

    void IPlatformServices.StartTimer(TimeSpan interval, Func<bool> callback)
    {
        (Timer timer, TimeSpan every, Func<bool> tick) t = (null, interval, callback);
        t.timer = new Timer(_ => Post(__ => Fire(t), null));
        lock (timers) timers.Add(t);
        t.timer.Change(interval, Timeout.InfiniteTimeSpan);
    }

    void Fire((Timer timer, TimeSpan every, Func<bool> tick) t)
    {
        if (!Closed && t.tick()) t.timer.Change(t.every, Timeout.InfiniteTimeSpan);
        else lock (timers) { t.timer.Dispose(); timers.Remove(t); }
    }

    /// <summary>Lets time pass for the running timers (Device.StartTimer), one tick after another.</summary>
    public void Elapse(TimeSpan span)
    {
        List<(Timer timer, TimeSpan every, Func<bool> tick)> live;
        lock (timers) live = timers.ToList();
        foreach (var t in live)
            for (long n = span.Ticks / t.every.Ticks; n > 0; n--)
                Invoke(() => { lock (timers) if (timers.Contains(t)) { t.timer.Change(Timeout.Infinite, Timeout.Infinite); Fire(t); } });
        Settle();
    }

    sealed class Tick(Phone phone) : Ticker
    {
        Timer timer;
        protected override void EnableTimer() => timer = new Timer(_ => phone.Post(__ => SendSignals(), null), null, 16, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    sealed class Display : Xamarin.Forms.Internals.DeviceInfo
    {
        public override Size PixelScreenSize => new(1080, 2160);
        public override Size ScaledScreenSize => new(360, 720);
        public override double ScalingFactor => 3;
    }

    sealed class Watch<T>(Action<T> next) : IObserver<T>
    {
        public void OnNext(T value) => next(value);
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }
}
