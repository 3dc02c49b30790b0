/*
 * Runs a career-path browser page. Most handlers show a progress bar, do their work in a one-shot
 * dispatcher timer, send a pipe-separated command through APICall, deserialize the JSON reply into
 * Prof, Pathw or Cl objects, and rebuild labels and buttons in the page layouts. hideall switches
 * panels before a view is drawn. pcache holds the paths behind the visible path buttons, so svp
 * and AddPath can find a path from a button's text. clcache holds the programs of the shown path
 * so goinst can find a program's link, and clspager is the page size that the path and network
 * views send and apply.
 */
using System.Net.Http.Json;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;

namespace mellario;

public partial class MainPage : ContentPage
{
	/// <summary>
	/// Starts from pager (10); each More press adds pager, so two presses give 30 until
	/// hideall(true) restores it.
	/// </summary>
	int clspager = pager;
	internal static int pager = 10;
	/// <summary>
	/// Becomes true the first time the "H" command returns a reply, and from then on gates the
	/// network view and the Add Path button.
	/// </summary>
	private bool signinsucc = false;
	private bool pending = false;
 /// <summary>
 /// Paths whose buttons are on screen; it is replaced by home and findp and appended to by netw.
 /// </summary>
 private List<Pathw> pcache = new List<Pathw>();
 /// <summary>
 /// Programs of the path last shown by svp, searched by goinst.
 /// </summary>
 private List<Cl> clcache = new List<Cl>();
 /// <summary>
 /// One program row: name, credential text with its background color, institution name and
 /// institution URL.
 /// </summary>
 public class Cl
 {
		public string? pwdgcred { get; set; }
		public string? pwdgnm { get; set; }
		public string? credclr { get; set; }
		public string? pwist { get; set; }
		public string? pwinm { get; set; }
		public string? pwiurl { get; set; }
 }
 /// <summary>
 /// A path: its id is sent in the "P" and "AP" commands, and its description is both the button
 /// text and the lookup key in Findpathw.
 /// </summary>
 public class Pathw
 {
		public long pathwid { get; set; }
		public string? pathwdesc { get; set; }
		public string? pathwdetail { get; set; }
		public long pathwmedian { get; set; }
		public List<Cl>? cls { get; set; }
 }
 /// <summary>
 /// A profile; home deserializes one and netw deserializes a list.
 /// </summary>
 public class Prof
	{
		public string aid { get; set; }
		public string name { get; set; }
		public string desc { get; set; }
		public string web { get; set; }
		public List<Pathw> pathws { get; set; }
	}
	/// <summary>
	/// The picker defaults are set before the handlers are attached, so setting them does not
	/// trigger a reload; both pickers then reload the current path when changed.
	/// </summary>
	public MainPage()
	{
		InitializeComponent();

  if (spick.SelectedItem == null)
  {
   spick.SelectedItem = "NY";
  }

  spick.SelectedIndexChanged += spick_SelectedIndexChanged;

  if (dpick.SelectedItem == null)
  {
   dpick.SelectedItem = "Bachelor's Degree";
  }

  dpick.SelectedIndexChanged += spick_SelectedIndexChanged;

 }
	protected override bool OnBackButtonPressed()
	{
		return base.OnBackButtonPressed();
	}
	private void signin(object sender, EventArgs e)
	{
		home(sender, e);
	}
	private async void signup(object sender, EventArgs e)
	{
		await Browser.OpenAsync("https://quavodex.example/login.aspx", BrowserLaunchMode.SystemPreferred);
	}
	/// <summary>
	/// Hides every panel, and shows bAddPath only once sign-in has succeeded.
	/// </summary>
	private void hideall(bool svpreset = false)
	{
		lmain.IsVisible = false;
		lhome.IsVisible = false;
		lNoNet.IsVisible = false;
		vslogin.IsVisible = false;
		lnetw.IsVisible = false;
		svpdet.IsVisible = false;
  // A reset (Home, Find Path) puts the page size back to its starting value of 10 and clears the
  // program list, so it forgets how many More presses were made.
  if (svpreset){ clspager = pager; vslcls.Clear(); lnm.Focus(); }
		if (signinsucc == false)
		{
			bAddPath.IsVisible = false;
		}
		else
		{
			bAddPath.IsVisible = true;
		}
	}
	private void home(object sender, EventArgs e)
	{
		pbar.IsVisible = true;
		// FromTicks(500) is 50 microseconds, and returning false makes the timer fire only once.
		Dispatcher.StartTimer(TimeSpan.FromTicks(500), () =>
		{
			lNoNet.IsVisible = false;
			// Returns null if the name or phone entry is null or the request fails.
			var result = APICall("H");
			if (result != null)
			{
				signinsucc = true;
			}
			if (signinsucc)
			{
				// An earlier sign-in with a failed call now leaves the current view in place and
				// only hides the progress bar.
				if (result == null) { pbar.IsVisible = false; return false; }
				hideall(true);
				lhome.IsVisible = true;
    Prof? tp = JsonSerializer.Deserialize<Prof>(result);

    lnm.Text = tp!.name;
				ldesc.Text = tp!.desc;

				vslhmpths.Clear();
				FlexLayout fl = new FlexLayout();
				fl.Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap;
				foreach (Pathw i in tp.pathws)
				{
					Button b = new Button();
					b.Text = i.pathwdesc;
					b.Clicked += pathwbutton;
					b.BackgroundColor = Colors.Transparent;
					b.BorderColor = Colors.DimGray;
					b.BorderWidth = 1; b.CornerRadius = 0;
					b.TextColor = Colors.White;
					b.Margin = 1;
					fl.Add(b);
				}
				vslhmpths.Add(fl);
    pcache.Clear();
    pcache = tp.pathws;
			}
			// A refused sign-in keeps the Network Unavailable view that APICall put up.
			else if (!lNoNet.IsVisible)
			{
				hideall(false); vslogin.IsVisible = true;
			}
			pbar.IsVisible = false;
			return false;
		});
	}
	private void find(object sender, EventArgs e)
	{
		hideall(true);
		lmain.IsVisible = true;
  fpaths.Clear();
	}

	private void netw(object sender, EventArgs e)
	{
		pbar.IsVisible = true;
		Dispatcher.StartTimer(TimeSpan.FromTicks(500), () =>
		{
			if (signinsucc)
			{
				// Sends the page size, e.g. "N|20" after one More press.
				var result = APICall("N|"+clspager.ToString());
				if (result == null) { pbar.IsVisible = false; return false; }
    hideall(false);
				
    lnetw.IsVisible = true;
    List<Prof>? tp = JsonSerializer.Deserialize<List<Prof>>(result);
    gh.Clear();
    int cntr = 0;
    foreach(Prof i in tp)
    {
     // Renders at most clspager profiles, whatever the reply holds.
     if (cntr < clspager)
     {
      FlexLayout fl = new FlexLayout();

      Label ln = new Label();
      Label ld = new Label();
      ln.Text = i.name;
      ln.FontSize = 16d;
      ln.TextColor = Colors.White;
      ln.Margin = 4;
      ld.Text = i.desc;
      ld.TextColor = Colors.DimGray;
      ld.FontSize = 14;
      ld.Margin = 4;

      Button b = new Button();
      b.Text = "Website";
      b.Clicked += netw_web;
      b.BackgroundColor = Colors.Transparent;
      b.BorderColor = Colors.Green;
      b.BorderWidth = 1;
      b.CornerRadius = 4;
      b.TextColor = Colors.Green;
      b.Margin = 4;

      Label lw = new Label();
      lw.Text = i.web;
      lw.IsVisible = false;
      // The Website button is hidden when there is no web address.
      if (i.web == null || i.web.Length < 1)
      {
       b.IsVisible = false;
      }

      Button b1 = new Button();
      b1.Text = "Project";
      b1.Clicked += netw_prj;
      b1.BackgroundColor = Colors.Transparent;
      b1.BorderColor = Color.FromArgb("#5f8dd3");
      b1.BorderWidth = 1;
      b1.CornerRadius = 4;
      b1.TextColor = Color.FromArgb("#5f8dd3");
      b1.Margin = 4;

      Label lid = new Label();
      lid.Text = i.aid;
      lid.IsVisible = false;

      // The row's child order (Project, hidden web label, Website, hidden id label) matters:
      // netw_web reads index 1 and netw_prj reads index 3.
      gh.Add(ln);
      fl.Add(b1);
      fl.Add(lw);
      fl.Add(b);
      fl.Add(lid);
      gh.Add(fl);
      gh.Add(ld);

      FlexLayout fl2 = new FlexLayout();
      fl2.Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap;
      foreach (Pathw k in i.pathws)
      {
       Button b2 = new Button();
       b2.Text = k.pathwdesc;
       b2.Clicked += pathwbutton;
       b2.BackgroundColor = Colors.Transparent;
       b2.BorderColor = Colors.DimGray;
       b2.BorderWidth = 1; b2.CornerRadius = 0;
       b2.TextColor = Colors.White;
       b2.Margin = 1;
       fl2.Add(b2);
       // Appends each shown path so that pathwbutton can resolve it, and the cache keeps growing
       // across reloads.
       pcache.Add(k);
      }
      gh.Add(fl2);

      Label l4 = new Label();l4.Margin = 5;
      gh.Add(l4);

      cntr++;
     }
    }
			}
			else
			{
				hideall(false); vslogin.IsVisible = true;
			}
			pbar.IsVisible = false;
			return false;
		});
	}
	private async void netw_web(object sender, EventArgs e)
	{
		FlexLayout f = (FlexLayout)((Button)sender).Parent;
		Label i = (Label)f.Children[1];
		await Browser.OpenAsync(i.Text, BrowserLaunchMode.SystemPreferred);
	}
	/// <summary>
	/// Sends "SP|" plus the hidden profile id, calling APICall directly on the UI thread rather
	/// than from a timer.
	/// </summary>
	private async void netw_prj(object sender, EventArgs e)
	{
		FlexLayout f = (FlexLayout)((Button)sender).Parent;
		Label i = (Label)f.Children[3];
		var updateresult = APICall("SP|" + i.Text);
		if (updateresult == null) { return; }
  await DisplayAlert("New Project!", "New Project created at quavodex.example. Sign In at quavodex.example to continue the project.", "OK");
  await Browser.OpenAsync("http://quavodex.example", BrowserLaunchMode.SystemPreferred);
 }
	/// <summary>
	/// Returns the first path whose description equals fnd, falling back to the first entry when
	/// none match; an empty list makes p[0] throw.
	/// </summary>
	internal Pathw Findpathw(List<Pathw>? p, string? fnd)
	{
		foreach (Pathw i in p)
		{
			if (i.pathwdesc == fnd)
			{
				return i;
			}
		}
		return p[0];
	}
	private void pathwbutton(object sender, EventArgs e)
	{
		pbar.IsVisible = true;
		Dispatcher.StartTimer(TimeSpan.FromTicks(500), () =>
		{
			svp(sender, e);
			return false;
		});
	}
	/// <summary>
	/// Resolves the clicked button's text to a path, maps the degree picker to a numeric code
	/// (Bachelor's, and any unlisted value, gives 3), and renders the path's programs.
	/// </summary>
	private void svp(object sender, EventArgs e)
	{

  Button btn = (Button)sender;
		var tp = Findpathw(pcache, btn.Text);
  int selcred = 3;
  switch(dpick.SelectedItem as string)
  {
   case "Bachelor's Degree":
    selcred = 3;
    break;
   case "Master's Degree":
    selcred = 5;
    break;
   case "Doctoral Degree":
    selcred = 6;
    break;
   case "Associate's Degree":
    selcred = 2;
    break;
   case "First Professional Degree":
    selcred = 7;
    break;
   case "Undergraduate Certificate or Diploma":
    selcred = 1;
    break;
   case "Post-baccalaureate Certificate":
    selcred = 4;
    break;
   case "Graduate/Professional Certificate":
    selcred = 8;
    break;
   default:
    selcred = 3;
    break;
  }
  // For example, path id 42 with "Master's Degree", "NY" and a page size of 10 sends
  // "P|42|5|NY|10".
  var result = APICall("P|"+tp.pathwid.ToString() + "|"+selcred.ToString() + "|"+spick.SelectedItem?.ToString()+"|"+clspager.ToString());
  if (result == null) { pbar.IsVisible = false; return; }
  hideall(false); vslcls.Clear();

		Pathw ppp = JsonSerializer.Deserialize<Pathw>(result);

		// Kept so goinst can look up the URL of an institution button later.
		clcache = ppp.cls;

		ljob.Text = ppp.pathwdesc;
		ljobdesc.Text = ppp.pathwdetail;
		ljobmed.Text = "Median Income: $" + ppp.pathwmedian.ToString();
		int cntr = 0;
		foreach (Cl j in ppp.cls)
		{
			// Only the first clspager programs are drawn.
			if (cntr < clspager)
			{
				Label l1 = new Label();
				Label l2 = new Label();

				l1.Text = j.pwdgnm;
				l1.FontSize = 16d;
				l1.TextColor = Colors.White;
				l1.Margin = 2;
				vslcls.Add(l1);

				l2.Text = j.pwdgcred;
				// credclr must be a color string that Color.Parse accepts.
				l2.BackgroundColor = Color.Parse(j.credclr);
				l2.TextColor = Colors.Black;
				l2.Margin = 2; l2.Padding = 2;
				l2.HorizontalOptions = LayoutOptions.Start;
				vslcls.Add(l2);

				Button b1 = new Button();
				b1.Text = j.pwinm;
				b1.Clicked += goinst;
				b1.BackgroundColor = Colors.Transparent;
				b1.BorderColor = Colors.LightBlue;
				b1.BorderWidth = 1;
				b1.HorizontalOptions = LayoutOptions.Start;
				b1.TextColor = Colors.LightBlue;
				vslcls.Add(b1);

				Label l3 = new Label();
				l3.Text = j.pwiurl;
				l3.IsVisible = false;
				vslcls.Add(l3);

				Label l4 = new Label();l4.Margin = 5;vslcls.Add(l4);
				cntr++;
			}
		}
		svpdet.IsVisible = true;
		pbar.IsVisible = false;
	}
	private async void acct(object sender, EventArgs e)
	{
		await Browser.OpenAsync("https://quavodex.example/acctv.aspx", BrowserLaunchMode.SystemPreferred);
	}
 /// <summary>
 /// Builds a throwaway button carrying the current job title, so svp finds the same path in pcache
 /// under the newly picked state or degree.
 /// </summary>
 private void spick_SelectedIndexChanged(object? sender, EventArgs e)
 {
  Button b = new Button();
  b.Text = ljob.Text;
  pathwbutton(b, e);
 }
 /// <summary>
 /// Returns the first program whose institution name matches, or null.
 /// </summary>
 internal Cl? Findcl(List<Cl>? cls, string fnd)
 {
		foreach (Cl i in cls)
		{
			if (i.pwinm == fnd)
			{
				return i;
			}
		}
		return null;
	}
	private async void goinst(object sender, EventArgs e)
	{
		Button b = (Button)sender;

		string twurl = Findcl(clcache, b.Text).pwiurl;
		if (!twurl.Contains("http"))
		{
			twurl = "http://" + twurl;
		}
		await Browser.OpenAsync(twurl, BrowserLaunchMode.SystemPreferred);
	}
	private void clmore(object sender, EventArgs e)
	{
		// The button exists only to carry the job title into svp, as in the picker handler.
		Button b = new Button();
		b.Text = ljob.Text;
		// Grows the page by 10 and clears the rendered list before reloading.
		clspager += pager;
		vslcls.Clear();
		pathwbutton(b, e);
	}
	private void findp(object sender, EventArgs e)
	{
		pbar.IsVisible = true;
		Dispatcher.StartTimer(TimeSpan.FromTicks(500), () =>
		{
			fpaths.Clear();
    // "F" commands skip APICall's credential check, so a search works before sign-in.
    var result = APICall("F|" + fent.Text);
   if (result == null) { pbar.IsVisible = false; return false; }

   List<Pathw>? tp = JsonSerializer.Deserialize<List<Pathw>>(result);

			FlexLayout fl = new FlexLayout();
			fl.Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap;
			foreach (Pathw i in tp)
			{
				Button b = new Button();
				b.Text = i.pathwdesc;
				b.Clicked += pathwbutton;
				b.BackgroundColor = Colors.Transparent;
				b.BorderColor = Colors.DimGray;
				b.BorderWidth = 1; b.CornerRadius = 0;
				b.TextColor = Colors.White;
				b.Margin = 1;
				fl.Add(b);
			}
			fpaths.Add(fl);
   // Search results replace the cache, so path buttons from earlier views no longer resolve by
   // name.
   pcache.Clear(); pcache = tp;
   lmain.IsVisible = true;
			pbar.IsVisible = false;
			return false;
		});

	}
	/// <summary>
	/// home is called right after the timer is started, not after the "AP" call has finished.
	/// </summary>
	private void AddPath(object sender, EventArgs e)
	{
		pbar.IsVisible = true;
		Dispatcher.StartTimer(TimeSpan.FromTicks(500), () =>
		{
			Pathw tp = Findpathw(pcache, ljob.Text);
			APICall("AP|"+tp.pathwid.ToString());
			pbar.IsVisible = false;
			return false;
		});
		home(sender, e);
	}
	internal string APICall(string func)
	{
		string result = null;
		// Because "SP|" and "AP|" also contain "P|", only commands such as "H" and "N" require the
		// name and phone entries.
		if (!func.Contains("F|") && !func.Contains("P|"))
		{
			if (enm.Text == null || eph.Text == null)
			{
				return null;
			}
		}
		using HttpClient client = new HttpClient();
		// The BLUAPI_URL environment variable overrides the default endpoint.
		using var request = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("BLUAPI_URL") ?? "https://quavodex.example/bluapi/blupathwstrm.aspx");
		// The name, phone and command travel as headers on a GET request with no body.
		request.Headers.Add("unm", enm.Text);
		request.Headers.Add("uph", eph.Text);
		request.Headers.Add("func", func);
  try
  {
   // Blocks the calling thread until the response arrives; every caller but netw_prj runs this
   // from a dispatcher timer callback, so the page stays frozen for the whole request. Any failure or
   // non-success status swaps the view to the network-unavailable panel and returns null.
   HttpResponseMessage resp = client.SendAsync(request).Result;
   if (resp.IsSuccessStatusCode)
   {
    result = resp.Content.ReadAsStringAsync().Result;
   }
   else { hideall(false); lNoNet.IsVisible = true; }
  }
  catch { hideall(false); lNoNet.IsVisible = true; }
  return result;
	}
	/// <summary>
	/// Grows the page by 10, clears the network list and reloads it with the larger size.
	/// </summary>
	private void nmore(object sender, EventArgs e)
	{
		clspager += pager;
		gh.Clear();
		netw(sender, e);
	}
}
