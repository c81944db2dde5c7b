// Stand-in for the monitoring server that LinuxService reports to. It answers
// identification with the workstation id (the stored one the service sends, else
// a new one), ERROR to any post whose token is not the one given with --token,
// OK otherwise, and prints one line a post: the event, then the other fields as
// name=value. Given an https address, it serves it with a self-signed certificate
// that it makes at start. Given --fail EVENT, it answers the first post of that
// event with status 500 and prints it as failed EVENT.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

class MonitoringServer
{
    static int lastWsid = 0;
    static string failOnce;

    static void Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        string token = builder.Configuration["token"];
        failOnce = builder.Configuration["fail"];

        if ((builder.Configuration["urls"] ?? "").Contains("https:"))
        {
            using RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            builder.WebHost.ConfigureKestrel(options => options.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        }

        WebApplication app = builder.Build();
        app.MapPost("/", async (HttpRequest request) => Answer(await request.ReadFormAsync(), token, request.HttpContext.Response));
        app.Run();
    }

    static string Answer(IFormCollection form, string token, HttpResponse response)
    {
        string eventName = form["event"];
        bool fail = eventName == failOnce;
        if (fail)
            failOnce = null;
        Console.WriteLine((fail ? "failed " : "") + eventName + " " + string.Join(" ", form.Where(field => field.Key != "event").Select(field => field.Key + "=" + field.Value)));

        if (fail)
        {
            response.StatusCode = 500;
            return "";
        }
        if (!string.IsNullOrEmpty(token) && form["token"] != token)
            return "ERROR";
        if (eventName != "identification")
            return "OK";
        string storedWsid = form["stored_wsid"];
        return string.IsNullOrEmpty(storedWsid) ? "WS" + Interlocked.Increment(ref lastWsid) : storedWsid;
    }
}
