// Stand-in for the app's web API (bluapi/blupathwstrm.aspx), which can't be had here. It answers the
// app's GET, with headers unm (email), uph (password) and func, from data.json beside it, in the JSON
// shape of MainPage's Pathw, Cl and Prof; added pathways and new projects are kept in memory.
using System.Text.Json;

namespace BluApi;

public record Pathw(long pathwid, string pathwdesc, string pathwdetail, long pathwmedian, List<Cl>? cls = null);
public record Cl(string pwdgcred, string pwdgnm, string credclr, string pwist, string pwinm, string pwiurl);
public record Prof(string aid, string name, string desc, string? web, List<Pathw> pathws);
public record Credential(string name, string color);
public record Course(long path, int cred, string state, string name, string inst, string url);
public record Member(string aid, string email, string password, string name, string desc, string? web, List<long> pathws);
public record Project(string by, string with);
public record Data(Dictionary<int, Credential> credentials, List<Pathw> pathways, List<Course> courses, List<Member> members);

public sealed class Api
{
	public readonly Data Data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
	public readonly List<Project> Projects = new();
	public readonly WebApplication Web;

	/// <summary>The address the app's BLUAPI_URL names.</summary>
	public string Url => Web.Urls.First() + "/bluapi/blupathwstrm.aspx";

	public static void Main(string[] args) => new Api(args.FirstOrDefault() ?? "http://127.0.0.1:5080").Web.WaitForShutdown();

	/// <summary>Starts on that address; port 0 takes a free one.</summary>
	public Api(string address)
	{
		var builder = WebApplication.CreateBuilder();
		builder.Logging.SetMinimumLevel(LogLevel.Warning);
		Web = builder.Build();
		Web.Urls.Add(address);
		Web.MapGet("/bluapi/blupathwstrm.aspx", (HttpRequest r) => Answer(r.Headers["unm"].ToString(), r.Headers["uph"].ToString(), r.Headers["func"].ToString()));
		Web.Start();
		Console.WriteLine($"bluapi: {Url}");
	}

	IResult Answer(string unm, string uph, string func)
	{
		var f = func.Split('|');
		switch (f[0])
		{
			case "F":
				var words = f[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
				return Results.Json(Data.pathways.Where(p => words.Any(w =>
					p.pathwdesc.Contains(w, StringComparison.OrdinalIgnoreCase) || p.pathwdetail.Contains(w, StringComparison.OrdinalIgnoreCase))));
			case "P":
				var path = Find(long.Parse(f[1]));
				if (path == null)
					return Results.NotFound();
				var code = int.Parse(f[2]);
				var cred = Data.credentials[code];
				return Results.Json(path with
				{
					cls = Data.courses.Where(c => c.path == path.pathwid && c.cred == code && c.state == f[3]).Take(int.Parse(f[4]))
						.Select(c => new Cl(cred.name, c.name, cred.color, c.state, c.inst, c.url)).ToList()
				});
			case not ("H" or "N" or "SP" or "AP"):
				return Results.BadRequest();
		}
		var me = Data.members.FirstOrDefault(m => m.email == unm && m.password == uph);
		if (me == null)
			return Results.Unauthorized();
		switch (f[0])
		{
			case "H":
				return Results.Json(Profile(me));
			case "N":
				return Results.Json(Data.members.Where(m => m != me && m.pathws.Intersect(me.pathws).Any()).Take(int.Parse(f[1])).Select(Profile));
			case "SP":
				if (!Data.members.Any(m => m.aid == f[1]))
					return Results.NotFound();
				Projects.Add(new Project(me.aid, f[1]));
				return Results.Ok();
			default:
				var added = Find(long.Parse(f[1]));
				if (added == null)
					return Results.NotFound();
				if (!me.pathws.Contains(added.pathwid))
					me.pathws.Add(added.pathwid);
				return Results.Ok();
		}
	}

	Pathw? Find(long id) => Data.pathways.FirstOrDefault(p => p.pathwid == id);

	Prof Profile(Member m) => new(m.aid, m.name, m.desc, m.web, m.pathws.Select(id => Find(id)!).ToList());
}
