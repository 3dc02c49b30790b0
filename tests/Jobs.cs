/*
 * Runs the app end to end against a local copy of its web API. Each Jobs instance starts that
 * server on a free loopback port, points BLUAPI_URL at it and starts the device harness; Dispose
 * stops the server. Tests drive the app through Do and then check the screen text, the Said log of
 * alerts and browser launches, or the server's recorded projects. Parallel runs are off because
 * the environment variable and Phone's static work queue and current instance are shared by the
 * whole process.
 */
using BluApi;
using DeviceStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mellario.Tests;

/// <summary>Each test starts the API stand-in on a free loopback port and the app on the device stand-in.</summary>
public sealed class Jobs : IDisposable
{
	/// <summary>
	/// Port 0 lets the system choose a free port; the server is already running when the
	/// constructor returns.
	/// </summary>
	readonly Api api = new("http://127.0.0.1:0");
	readonly Phone phone;

	public Jobs()
	{
		// Set before Phone.Start, so the app is never started while the variable still names an
		// earlier test's server.
		Environment.SetEnvironmentVariable("BLUAPI_URL", api.Url);
		phone = Phone.Start();
	}

	public void Dispose() => api.Web.StopAsync().Wait();

	/// <summary>
	/// Run returns text starting with '&gt;' only when the named control was visible and acted on,
	/// and 'not found: ...' otherwise. A missing button, entry or picker therefore fails the test
	/// at that step; the screen is read after the last command.
	/// </summary>
	string Do(params string[] commands)
	{
		foreach (var command in commands)
			Assert.StartsWith(">", phone.Run(command));
		return phone.Screen();
	}

	string Find(string wish) => Do("tap Find Path", $"type I want to help people with...={wish}", "tap Find Pathway");

	string SignIn(string password = "pathway1") => Do("tap Home", "type Email=ana@example.com", $"type Password={password}", "tap Sign In");

	/// <summary>
	/// Counts whole lines only: for Bachelor's Degree, each program's credential label counts, but
	/// the picker line 'Degree: Bachelor's Degree' does not.
	/// </summary>
	static int Count(string screen, string line) => screen.Split('\n').Count(l => l == line);

	[Fact]
	public void OpenShowsFindView()
	{
		var screen = phone.Screen();
		Assert.StartsWith("P^THW^YS\n[*]\nFind A Path", screen);
		Assert.EndsWith("[Find Pathway]\n[Home]\n[Find Path]\n[Network]", screen);
		Assert.DoesNotContain("Email", screen);
	}

	[Fact]
	public void FindShowsPathwaysForWish()
	{
		var screen = Find("nurse");
		// Results appear as buttons between Find Pathway and the Home tab, in the order the API
		// returns the pathways.
		Assert.Contains("[Find Pathway]\n[Registered Nurse]\n[Nurse Practitioner]\n[Home]", screen);
	}

	[Fact]
	public void PathwayDetailShowsProgramsFromFind()
	{
		Find("nurse");
		var screen = Do("tap Registered Nurse");
		Assert.Contains("Registered Nurse\nCare for patients and help people with their health in hospitals and clinics.\nMedian Income: $81220", screen);
		Assert.Contains("Location: NY\nDegree: Bachelor's Degree\nNursing BS\nBachelor's Degree\n[Hudson College]\nNursing BSN", screen);
		var credential = phone.Page.GetVisualTreeDescendants().OfType<Label>().First(l => l.Text == "Bachelor's Degree");
		Assert.Equal(Color.Parse("#87CEEB"), credential.BackgroundColor);
	}

	[Fact]
	public void PathwayDetailFromNetworkShowsThatPathway()
	{
		SignIn();
		Do("tap Network");
		var screen = Do("tap High School Teacher");
		Assert.Contains("High School Teacher\n[+]\nTeach students", screen);
		Assert.Contains("Teaching Certificate", Do("pick Degree=Post-baccalaureate Certificate"));
	}

	[Fact]
	public void LocationAndDegreeReloadDetail()
	{
		Find("nurse");
		Do("tap Registered Nurse");
		var screen = Do("pick Location=CA");
		Assert.Contains("Nursing BSN\nBachelor's Degree\n[Bay Area University]\n[More]", screen);
		Assert.DoesNotContain("Hudson College", screen);
		screen = Do("pick Location=NY", "pick Degree=Associate's Degree");
		Assert.Contains("Degree: Associate's Degree\nNursing AAS\nAssociate's Degree\n[Bronx Community College]\n[More]", screen);
	}

	[Fact]
	public void MoreGrowsProgramsByTenUntilLeft()
	{
		Find("nurse");
		// Ten programs show first. More raises the limit to twenty, but NY has only thirteen
		// bachelor's programs here. CA shows its one, and switching back to NY shows thirteen
		// again, so a location change keeps the grown limit. Opening the pathway anew from Find
		// starts over at ten.
		Assert.Equal(10, Count(Do("tap Registered Nurse"), "Bachelor's Degree"));
		Assert.Equal(13, Count(Do("tap More"), "Bachelor's Degree"));
		Assert.Equal(1, Count(Do("pick Location=CA"), "Bachelor's Degree"));
		Assert.Equal(13, Count(Do("pick Location=NY"), "Bachelor's Degree"));
		Find("nurse");
		Assert.Equal(10, Count(Do("tap Registered Nurse"), "Bachelor's Degree"));
	}

	[Fact]
	public void InstitutionOpensItsAddressWithHttp()
	{
		Find("nurse");
		Do("tap Registered Nurse", "tap Hudson College", "tap Albany State University", "tap Brooklyn Health Institute");
		Assert.Equal(["browser: http://hudson.example.edu/nursing", "browser: http://albany.example.edu", "browser: https://bhi.example.org"], phone.Said);
	}

	[Fact]
	public void SignInShowsProfile()
	{
		var screen = SignIn();
		Assert.Contains("[*]\nAna Ruiz\nICU nurse on her way to nurse practitioner.\n[Registered Nurse]\n[Nurse Practitioner]\n[Home]", screen);
	}

	[Fact]
	public void SignInKeepsFormWhenEmptyAndShowsUnavailableWhenRefused()
	{
		// With the password left empty, the form stays and Sign In is still shown. A wrong
		// password is answered by the API with 401 and shows Network Unavailable instead.
		Assert.Contains("[Sign In]", Do("tap Home", "type Email=ana@example.com", "tap Sign In"));
		var screen = Do("type Password=wrong", "tap Sign In");
		Assert.Contains("Network Unavailable", screen);
		Assert.DoesNotContain("[Sign In]", screen);
	}

	[Fact]
	public void SignUpAndAccountOpenBrowser()
	{
		Do("tap Home", "tap Sign Up (web)", "tap *");
		Assert.Equal(["browser: https://quavodex.example/login.aspx", "browser: https://quavodex.example/acctv.aspx"], phone.Said);
	}

	[Fact]
	public void NetworkShowsMembersOnTheSamePath()
	{
		Assert.Contains("[Sign In]", Do("tap Network"));
		SignIn();
		var screen = Do("tap Network");
		// The N call lists only other members who share at least one pathway with the signed-in
		// member, in data order.
		Assert.Contains("Cara Lee\n[Project]\n[Website]\nNursing student in Queens.\n[Registered Nurse]\nDev Patel\n[Project]\nNurse practitioner", screen);
		Assert.DoesNotContain("Nia Ford", screen);
	}

	[Fact]
	public void MoreShowsMoreMembers()
	{
		SignIn();
		// Max Bell lies past the count the first Network page asks for, so only More brings him
		// in.
		Assert.DoesNotContain("Max Bell", Do("tap Network"));
		Assert.Contains("Max Bell", Do("tap More"));
	}

	[Fact]
	public void WebsiteOpensMemberAddress()
	{
		SignIn();
		Do("tap Network", "tap Website");
		Assert.Equal(["browser: https://cara.example.com"], phone.Said);
	}

	[Fact]
	public void ProjectIsRecordedThenAlertAndSite()
	{
		SignIn();
		Do("tap Network", "tap Project");
		// The server records the project as from A100, the signed-in member, to A102, the member
		// whose Project button was tapped.
		Assert.Equal([new Project("A100", "A102")], api.Projects);
		Assert.Equal(["alert: New Project!: New Project created at quavodex.example. Sign In at quavodex.example to continue the project. [OK]", "browser: http://quavodex.example"], phone.Said);
		// With the server stopped, Project shows Network Unavailable and adds no alert or browser
		// line, so Said keeps its two entries.
		api.Web.StopAsync().Wait();
		Assert.Contains("Network Unavailable", Do("tap Project"));
		Assert.Equal(2, phone.Said.Count);
	}

	[Fact]
	public void AddPathwayListsItAtHome()
	{
		Find("teacher");
		// When the user is not signed in, the pathway detail has no + button.
		Assert.DoesNotContain("[+]", Do("tap High School Teacher"));
		SignIn();
		Find("teacher");
		var screen = Do("tap High School Teacher", "tap +");
		Assert.Contains("Ana Ruiz\nICU nurse on her way to nurse practitioner.\n[Registered Nurse]\n[Nurse Practitioner]\n[High School Teacher]", screen);
	}

	[Fact]
	public void FindPathTabClearsResults()
	{
		Find("nurse");
		var screen = Do("tap Network", "tap Find Path");
		Assert.Contains("Find A Path", screen);
		Assert.DoesNotContain("Registered Nurse", screen);
	}

	[Fact]
	public void FailedCallShowsNetworkUnavailable()
	{
		api.Web.StopAsync().Wait();
		Assert.Contains("Network Unavailable. Please try again later.", Find("nurse"));
	}

	[Fact]
	public void FindpathwFallsBackToFirstAndFindclAnswersNullForUnknown()
	{
		var paths = new List<MainPage.Pathw> { new() { pathwdesc = "A" }, new() { pathwdesc = "B" } };
		// Findpathw falls back to the first pathway when no pathwdesc matches; Findcl gives null
		// when no pwinm matches.
		Assert.Same(paths[0], phone.Page.Findpathw(paths, "C"));
		Assert.Null(phone.Page.Findcl([new MainPage.Cl { pwinm = "X" }], "Y"));
	}
}
