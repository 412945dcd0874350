// Заглушка (stand-in) GFI-сервера подписи, который недоступен здесь.
// Отвечает на пять вызовов RestHelper (см. ../shared/DESIGN.md) и подписывает PDF по-настоящему:
// один самоподписанный сертификат RSA на каждый профиль из appsettings.json, подпись PDFsharp.
// Задания и результаты хранятся в памяти.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var certificates = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
foreach (string profile in app.Configuration.GetSection("Profiles").Get<string[]>() ?? [])
{
    var request = new CertificateRequest("CN=" + profile, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    certificates[profile] = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
}

var jobs = new ConcurrentDictionary<string, GfiJob>();

app.MapGet("/version", () => "GfiServer stand-in 1.0");

app.MapPost("/jobs", async (HttpRequest request) =>
{
    string profile = request.Query["settings"].ToString();
    var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    body.Position = 0;

    var job = new GfiJob { JobGuid = Guid.NewGuid().ToString() };
    int pageCount = 0;
    try
    {
        using var document = PdfReader.Open(body, PdfDocumentOpenMode.Modify);
        pageCount = document.PageCount;
        if (!certificates.TryGetValue(profile, out var certificate))
            throw new InvalidOperationException("Unknown profile: " + profile);
        DigitalSignatureHandler.ForDocument(document, new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256),
            new DigitalSignatureOptions { Reason = profile, Rectangle = new XRect(0, 0, 0, 0) });
        var signed = new MemoryStream();
        document.Save(signed);
        job.Result = signed.ToArray();
        job.Status = 4;
    }
    catch (Exception error)
    {
        job.Status = 6;
        job.Errors = error.Message;
    }
    jobs[job.JobGuid] = job;
    return Results.Json(new { job.JobGuid, PageCount = pageCount });
});

app.MapGet("/jobs/{guid}", (string guid) =>
    jobs.TryGetValue(guid, out var job) ? Results.Json(new { job.JobGuid, job.Status, job.Errors }) : Results.NotFound());

app.MapGet("/jobs/{guid}/results/{index:int}", (string guid, int index) =>
    jobs.TryGetValue(guid, out var job) && job.Result != null && index == 0
        ? Results.Bytes(job.Result, "application/pdf") : Results.NotFound());

app.Run();

class GfiJob
{
    public string JobGuid { get; set; } = "";
    public int Status { get; set; }
    public string Errors { get; set; } = "";
    public byte[]? Result { get; set; }
}
