// Stand-in for the phone and its MAUI platform, which don't run on these machines. It gives the app
// what the platform would (a dispatcher whose timers fire, named font sizes, a browser, alerts and
// handlers for the window and page), starts it as the platform does, and lets a user tap, type and
// pick by commands on standard input, showing the screen as text after each.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using mellario;

namespace DeviceStub;

public sealed class Phone
{
	static readonly Queue<Action> work = new();
	static Phone? current;
	public readonly List<string> Said = new();
	public readonly Window Window;

	public static void Main()
	{
		var phone = Start();
		Console.WriteLine(phone.Screen());
		string? line;
		while ((line = Console.ReadLine()) != null)
		{
			Console.WriteLine(phone.Run(line));
			Console.WriteLine(phone.Screen());
		}
	}

	Phone()
	{
		current = this;
		DispatcherProvider.SetCurrent(new Dispatcher());
		DependencyService.Register<FontSizes>();
		typeof(Browser).GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [new Web()]);
		var app = MauiProgram.CreateMauiApp();
		var context = new MauiContext(new Services(app.Services, Alert));
		var application = app.Services.GetRequiredService<IApplication>();
		Window = (Window)application.CreateWindow(new ActivationState(context));
		Window.Handler = Shell(new WindowShell(), context);
		Window.Page!.Handler = Shell(new PageShell(), context);
		Pump();
	}

	public static Phone Start() => new();

	static T Shell<T>(T handler, IMauiContext context) where T : IElementHandler
	{
		handler.SetMauiContext(context);
		return handler;
	}

	public MainPage Page => (MainPage)Window.Page!;

	void Say(string line)
	{
		Said.Add(line);
		Console.WriteLine(line);
	}

	/// <summary>
	/// Answers false at once, as if cancelled, without waiting for a tap as a real MAUI alert does.
	/// </summary>
	Task<bool> Alert(Page page, AlertArguments alert)
	{
		Say($"alert: {alert.Title}: {alert.Message} [{alert.Cancel}]");
		return Task.FromResult(false);
	}

	/// <summary>Runs one command (tap TEXT, type PLACEHOLDER=TEXT, pick TITLE=ITEM) and all the work it starts.</summary>
	public string Run(string command)
	{
		var words = command.Split(' ', 2);
		var rest = words.ElementAtOrDefault(1) ?? "";
		var pair = rest.Split('=', 2);
		var (name, value) = (pair[0], pair.ElementAtOrDefault(1) ?? "");
		var shown = Visible(Page).ToList();
		switch (words[0])
		{
			case "tap" when shown.OfType<Button>().FirstOrDefault(b => b.Text == rest) is Button b:
				b.SendClicked();
				break;
			case "type" when shown.OfType<Entry>().FirstOrDefault(e => e.Placeholder == name) is Entry e:
				e.Text = value;
				break;
			case "pick" when shown.OfType<Picker>().FirstOrDefault(p => p.Title == name) is Picker p && p.Items.Contains(value):
				p.SelectedItem = value;
				break;
			default:
				return $"not found: {command}";
		}
		Pump();
		return $"> {command}";
	}

	/// <summary>The visible screen as text: labels, [buttons], entries and pickers, in page order.</summary>
	public string Screen() => string.Join("\n", Visible(Page).Select(v => v switch
	{
		Label l => l.Text,
		Button b => $"[{b.Text}]",
		Entry e => $"{e.Placeholder}: {e.Text}",
		Picker p => $"{p.Title}: {p.SelectedItem}",
		_ => null,
	}).Where(t => !string.IsNullOrEmpty(t)));

	static IEnumerable<IVisualTreeElement> Visible(IVisualTreeElement element)
	{
		if (element is VisualElement { IsVisible: false })
			yield break;
		yield return element;
		foreach (var child in element.GetVisualChildren())
			foreach (var v in Visible(child))
				yield return v;
	}

	static void Pump()
	{
		for (int i = 0; i < 10000 && work.TryDequeue(out var next); i++)
			next();
	}

	sealed class Dispatcher : IDispatcher, IDispatcherProvider
	{
		public bool IsDispatchRequired => false;
		/// <summary>
		/// Runs the action inline on the calling thread, where MAUI's dispatcher would queue it for
		/// the UI thread.
		/// </summary>
		public bool Dispatch(Action action) { action(); return true; }
		/// <summary>
		/// The delay is ignored: the action runs at the next Pump rather than after the given time.
		/// </summary>
		public bool DispatchDelayed(TimeSpan delay, Action action) { work.Enqueue(action); return true; }
		public IDispatcherTimer CreateTimer() => new Timer();
		public IDispatcher? GetForCurrentThread() => this;
	}

	/// <summary>
	/// Interval is ignored: a started timer ticks at the next Pump instead of after Interval, as
	/// MAUI's does.
	/// </summary>
	sealed class Timer : IDispatcherTimer
	{
		public TimeSpan Interval { get; set; }
		public bool IsRepeating { get; set; }
		public bool IsRunning { get; private set; }
		public event EventHandler? Tick;
		public void Start()
		{
			IsRunning = true;
			work.Enqueue(Fire);
		}
		public void Stop() => IsRunning = false;
		void Fire()
		{
			if (!IsRunning)
				return;
			Tick?.Invoke(this, EventArgs.Empty);
			if (IsRunning && IsRepeating)
				work.Enqueue(Fire);
			else
				IsRunning = false;
		}
	}

	public sealed class FontSizes : IFontNamedSizeService
	{
		/// <summary>
		/// Returns fixed sizes whatever the element type or useOldSizes, unlike the platform
		/// service, whose sizes depend on the platform.
		/// </summary>
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
		{
			NamedSize.Title => 24,
			NamedSize.Subtitle => 18,
			NamedSize.Small => 12,
			_ => 14,
		};
	}

	sealed class Web : IBrowser
	{
		/// <summary>
		/// Opens nothing: it only logs the address and reports success.
		/// </summary>
		public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
		{
			current!.Say($"browser: {uri.OriginalString}");
			return Task.FromResult(true);
		}
	}

	sealed class Services(IServiceProvider app, Func<Page, AlertArguments, Task<bool>> alert) : IKeyedServiceProvider
	{
		public object? GetService(Type type) => app.GetService(type);
		public object? GetKeyedService(Type type, object? key) =>
			key as string == "Microsoft.Maui.Controls.DisplayAlert" ? alert : ((IKeyedServiceProvider)app).GetKeyedService(type, key);
		public object GetRequiredKeyedService(Type type, object? key) =>
			GetKeyedService(type, key) ?? throw new InvalidOperationException($"no service {type} under {key}");
	}

	sealed class WindowShell : WindowHandler
	{
		protected override object CreatePlatformElement() => new();
	}

	sealed class PageShell : PageHandler
	{
		protected override object CreatePlatformView() => new();
	}
}
