// Stand-in for the Xamarin.Forms platform on a phone, which cannot run here: it gives Xamarin.Forms
// its platform services, runs the real CarrotGame.App, shows the page as text, taps the real buttons,
// runs the timers on one main thread, answers alerts and keeps Application.Properties in a file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CarrotGame;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace CarrotHost
{
    public class TextHost : IPlatformServices, IDeserializer, ISystemResourcesProvider
    {
        private readonly string saveFile;
        private readonly TextWriter output;
        private readonly Thread mainThread = Thread.CurrentThread;
        private readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();
        private readonly List<(TimeSpan Due, TimeSpan Interval, Func<bool> Callback)> timers = new List<(TimeSpan, TimeSpan, Func<bool>)>();
        private AlertArguments alert;

        public TextHost(string saveFile, TextWriter output)
        {
            this.saveFile = saveFile;
            this.output = output;
        }

        public App App { get; private set; }

        /// <summary>The host's clock: how far it has run since the start.</summary>
        public TimeSpan Now { get; private set; }

        //Set up Xamarin.Forms and start the app as a platform does
        public void Start()
        {
            Device.PlatformServices = this;
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(this);
            DependencyService.RegisterSingleton<IDeserializer>(this);
            App = new App();
            App.MainPage.IsPlatformEnabled = true;
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, arguments) => alert = arguments, App.MainPage);
            App.SendStart();
            Draw();
        }

        //Quit: the app goes to sleep, which saves
        public void Sleep()
        {
            App.SendSleep();
            RunMainThreadActions();
        }

        /// <summary>A typed line: answers an open alert, or taps the button with that ClassId.</summary>
        public void Type(string line)
        {
            if (alert != null)
            {
                AlertArguments answered = alert;
                alert = null;
                // A phone shows the alert until a button is tapped; here the next typed line
                // answers it, true only for the exact accept text, so an empty or mistyped line
                // cancels.
                answered.SetResult(line == answered.Accept);
            }
            else if (line != "")
            {
                ImageButton button = Button(line);
                if (button == null)
                {
                    output.WriteLine("\"" + line + "\" is no button: type field1 to field9, sell, chest or upgrade1 to upgrade3.");
                }
                else
                {
                    button.SendClicked();
                }
            }
            RunMainThreadActions();
            Draw();
        }

        public ImageButton Button(string classId)
        {
            return Grid.Children.OfType<ImageButton>().FirstOrDefault(button => button.ClassId == classId);
        }

        /// <summary>Moves the clock forward, running each timer that falls due on the way.</summary>
        public void Advance(TimeSpan time)
        {
            TimeSpan end = Now + time;
            RunMainThreadActions();
            while (timers.Count > 0)
            {
                var timer = timers.OrderBy(t => t.Due).First();
                if (timer.Due > end)
                {
                    break;
                }
                timers.Remove(timer);
                Now = timer.Due;
                if (timer.Callback())
                {
                    timers.Add((Now + timer.Interval, timer.Interval, timer.Callback));
                }
                RunMainThreadActions();
            }
            Now = end;
        }

        private Grid Grid => (Grid)((ContentPage)App.MainPage).Content;

        //Print the page row by row, and the open alert under it
        private void Draw()
        {
            foreach (var row in Grid.Children.OrderBy(Grid.GetColumn).GroupBy(Grid.GetRow).OrderBy(row => row.Key))
            {
                output.WriteLine(string.Join("  ", row.Select(Describe)));
            }
            if (alert != null)
            {
                output.WriteLine("Alert: " + alert.Title + " " + alert.Message + " [" + alert.Accept + " / " + alert.Cancel + "]");
            }
            output.WriteLine();
        }

        private static string Describe(View view)
        {
            switch (view)
            {
                case Label label:
                    return label.Text;
                case Image image:
                    return (image.Source as FileImageSource).File;
                case ImageButton button:
                    return "[" + button.ClassId + " " + (button.Source as FileImageSource).File + (button.IsEnabled ? "" : " disabled") + "]";
                case Layout<View> layout:
                    return string.Join(" ", layout.Children.Select(Describe));
            }
            return view.GetType().Name;
        }

        private void RunMainThreadActions()
        {
            while (mainThreadActions.TryDequeue(out Action action))
            {
                action();
            }
        }

        //IDeserializer: the saved game file, strings and ints as the game stores them
        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(saveFile))
            {
                foreach (var property in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(saveFile)))
                {
                    // Unlike a phone's store, numbers come back only as int, and GetInt32 throws
                    // on a fraction or a value beyond int range.
                    properties[property.Key] = property.Value.ValueKind == JsonValueKind.Number ? property.Value.GetInt32() : (object)property.Value.GetString();
                }
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            File.WriteAllText(saveFile, JsonSerializer.Serialize(properties));
            return Task.CompletedTask;
        }

        //ISystemResourcesProvider
        public IResourceDictionary GetSystemResources()
        {
            return new ResourceDictionary();
        }

        //IPlatformServices
        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;

        public string RuntimePlatform => "TextHost";

        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action)
        {
            // Queued actions run only when Type, Advance or Sleep drains the queue, not soon after
            // as in a phone's main loop.
            mainThreadActions.Enqueue(action);
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            // Timers fire only inside Advance, by the host's clock, where a phone fires them by
            // wall time.
            timers.Add((Now + interval, interval, callback));
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        //A text screen has one font size
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            // Every named size gives 14, where a phone platform gives each NamedSize its own font
            // size.
            return 14;
        }


        /// <summary>
        /// A phone platform returns a ticker that drives animations; this stub throws instead.
        /// </summary>
        public Ticker CreateTicker() => throw new NotSupportedException();

        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public Color GetNamedColor(string name) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void QuitApplication() => throw new NotSupportedException();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }
}
