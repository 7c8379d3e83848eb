// Stands in for the licence server the hub asks (LicenseOnline, through HUB_LICENSE_URL). It always
// refuses: every POST to .../check or .../activate gets {"status":"refused","reason":...}, so no
// licence is ever granted by it. It prints each request it gets and runs until killed.
// Usage: LicenseServer [port]   (default 8790; listens on http://127.0.0.1:<port>/, also reached as
// http://localhost:<port>/ so a setting can name this machine without an address)
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8790;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine($"servidor de licenças de teste em http://127.0.0.1:{port}/ (recusa tudo)");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    string body;
    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
    Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {body}");

    string path = request.Url.AbsolutePath.TrimEnd('/');
    bool known = request.HttpMethod == "POST" && (path.EndsWith("/check") || path.EndsWith("/activate"));
    var answer = new JsonObject
    {
        ["status"] = "refused",
        ["reason"] = known ? "código não reconhecido por este servidor de teste" : "caminho desconhecido neste servidor de teste",
    };
    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
    var response = context.Response;
    response.StatusCode = known ? 403 : 404;
    response.ContentType = "application/json; charset=utf-8";
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes, 0, bytes.Length);
    response.Close();
}
