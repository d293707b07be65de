// Stand-in for the maker's servers, on 127.0.0.1 only: the shop's licence service (activate, check), the site's
// version.json and the crash-report server. It sells nothing: every key is refused and no licence is ever issued.
// Usage: dotnet Services.dll <port> [--version-file <path>] [--reports <folder>]
using System.Net;
using System.Text;

string? Option(string flag) => args.SkipWhile(a => a != flag).Skip(1).FirstOrDefault();
var versionFile = Option("--version-file");
var reports = Option("--reports") ?? "reports";
Directory.CreateDirectory(reports);
int reported = Directory.GetFiles(reports, "*.json").Length;

var listener = new HttpListener();
var prefix = $"http://127.0.0.1:{int.Parse(args[0])}/";
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"listening on {prefix}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (request, response) = (context.Request, context.Response);
    var path = request.Url!.AbsolutePath;
    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
    (int status, string reply) = (request.HttpMethod, path) switch
    {
        ("POST", _) when path.EndsWith("/activate") =>
            (200, """{"ok":false,"message":"That key isn't one the shop sold. Check it against your email."}"""),
        ("POST", _) when path.EndsWith("/check") =>
            (200, """{"ok":true,"active":false,"message":"This key is not active on this PC."}"""),
        ("GET", _) when path.EndsWith("/version.json") && File.Exists(versionFile) => (200, File.ReadAllText(versionFile)),
        ("POST", _) when path.EndsWith("/reports") => (200, Report(body)),
        _ => (404, """{"ok":false,"message":"not found"}"""),
    };
    response.StatusCode = status;
    response.ContentType = "application/json; charset=utf-8";
    var bytes = Encoding.UTF8.GetBytes(reply);
    response.OutputStream.Write(bytes);
    response.Close();
}

string Report(string json)
{
    int n = ++reported;
    File.WriteAllText(Path.Combine(reports, $"{n}.json"), json);
    Console.WriteLine($"report #{n}");
    return $$"""{"number":{{n}}}""";
}
