/*
 * Exercises the outside services the program uses: outgoing email, file storage (upload, replace,
 * duplicate, delete, signed URLs), filling and merging PDFs, and card payment. Each test checks
 * results at the far end. It finds the sent mail as a .eml file in the mail folder, downloads
 * stored files through the URLs the storage service signs, reads PDF text with PdfPig, and catches
 * the StripeException a payment throws. Unique gives each stored object its own random folder, so
 * runs and tests never overwrite each other's files. The PDF helpers build one-page source
 * documents and turn stored PDFs back into words.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using StripeException = Stripe.StripeException;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Domain.Interfaces;
using cyrelor.Infrastructure.CloudStorage;
using cyrelor.Infrastructure.PaymentService;
using cyrelor.Infrastructure.Settings.StripeSettings;
using cyrelor.Shared.Enums;

namespace cyrelor.Tests;

/// <summary>E-mail, file storage with PDF filling and payments, against the stand-ins.</summary>
[Collection("program")]
public class OutsideServicesTests(ProgramFixture program)
{
    /// <summary>
    /// One shared HttpClient serves every download in these tests.
    /// </summary>
    internal static readonly HttpClient Http = new();
    /// <summary>
    /// Example: Unique("note.txt") gives tests/&lt;32 hex digits&gt;/note.txt, a fresh path on
    /// every call.
    /// </summary>
    private static string Unique(string name) => $"tests/{Guid.NewGuid():N}/{name}";

    [Fact]
    public async Task An_email_arrives_at_the_smtp_stand_in_with_its_subject_and_html_body()
    {
        // A random recipient lets the mail search below pick out this test's message among all the
        // saved ones.
        var to = $"to-{Guid.NewGuid():N}@cyrelor.test";
        await using var scope = program.Scope();
        dynamic sent = await scope.ServiceProvider.GetRequiredService<IEmailSender>()
            .SendEmailAsync(to, "Claims waiting", "<p>You have <b>3</b> claims.</p>");
        Assert.Equal(200, sent.Status);

        // The mail folder sits under STANDINS_DATA when that is set, and under a fixed temporary
        // path otherwise.
        var mailDir = Path.Combine(Environment.GetEnvironmentVariable("STANDINS_DATA") ?? "/tmp/cyrelor-standins", "mail");
        string? file = null;
        // Polls up to 50 times, 100 ms apart, about five seconds in total; the delay in the
        // increment runs only after a search finds nothing.
        for (var i = 0; i < 50 && file == null; i++, await Task.Delay(100))
            file = Directory.GetFiles(mailDir, "*.eml").FirstOrDefault(f => File.ReadAllText(f).Contains(to));
        // If no file arrived in time, file is null and loading it throws, which fails the test.
        var message = MimeMessage.Load(file!);
        Assert.Equal("Claims waiting", message.Subject);
        Assert.Equal("no-reply@cyrelor.local", message.From.Mailboxes.Single().Address);
        Assert.Equal("<p>You have <b>3</b> claims.</p>", message.HtmlBody.Trim());
    }

    [Fact]
    public async Task A_file_is_uploaded_signed_replaced_duplicated_and_deleted()
    {
        await using var scope = program.Scope();
        var storage = scope.ServiceProvider.GetRequiredService<IFileStorageService>();
        var (name, copy, other) = (Unique("note.txt"), Unique("copy.txt"), Unique("b64.pdf"));

        Assert.Equal(200, ((dynamic)await storage.UploadFileAsync(FormFile("first"), name)).Status);
        Assert.Equal("first", await Fetch(storage, name));
        // The base64 upload stores the decoded bytes, so the download reads back the original
        // text.
        Assert.Equal(200, ((dynamic)await storage.UploadBase64FileAsync(Convert.ToBase64String("%PDF-b64"u8.ToArray()), other)).Status);
        Assert.Equal("%PDF-b64", await Fetch(storage, other));
        // Replacing under the same name makes the next download return "second".
        Assert.Equal(200, ((dynamic)await storage.ReplaceFileAsync(FormFile("second"), name)).Status);
        Assert.Equal("second", await Fetch(storage, name));
        // The copy is taken after the replacement, so it holds "second" as well.
        Assert.Equal(200, ((dynamic)await storage.DuplicateFileAsync(name, copy)).Status);
        Assert.Equal("second", await Fetch(storage, copy));

        Assert.Equal(200, ((dynamic)await storage.DeleteFileAsync(name)).Status);
        // After the delete, a freshly signed URL for the name returns HTTP 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Http.GetAsync(Location(await storage.GetFileUrlAsync(name)))).StatusCode);
        // Duplicating a deleted object reports status 500 with the storage error text, instead of
        // throwing.
        dynamic missing = await storage.DuplicateFileAsync(name, Unique("none.txt"));
        Assert.Equal(500, missing.Status);
        Assert.Contains("No such object", (string)missing.Message);
        // A second delete of the same name also reports 500.
        Assert.Equal(500, ((dynamic)await storage.DeleteFileAsync(name)).Status);
    }

    [Fact]
    public async Task An_appeal_template_is_filled_redrawn_and_merged_into_stored_pdfs()
    {
        await using var scope = program.Scope();
        var storage = scope.ServiceProvider.GetRequiredService<IFileStorageService>();
        var (template, cover) = (Unique("template.pdf"), Unique("cover.pdf"));
        await storage.UploadBase64FileAsync(Convert.ToBase64String(Pdf("Appeal letter")), template);
        await storage.UploadBase64FileAsync(Convert.ToBase64String(Pdf("Cover sheet")), cover);

        // One placeholder on page 1 at (72, 200) resolves its value from the claim's PatientName
        // property.
        var appeal = new AppealTemplate { TemplatePlaceholders =
        [
            new TemplatePlaceholder { PageNumber = 1, x = 72, y = 200, Placeholder = new Placeholder { ResolutionProperty = nameof(Claim.PatientName) } }
        ] };
        // Returns the stored file's name and a signed URL; the name is reused for the redraw
        // below.
        dynamic filled = await storage.ModifyPdfAndReturnAsync(template, appeal, new Claim { PatientName = "JaneRoe" });
        Assert.Equal(200, filled.Status);
        Assert.Contains("JaneRoe", await PdfText((string)filled.SignedUrl));

        // Draws four field types onto the already filled file.
        dynamic redrawn = await storage.UpdateExistingFileWithNewData(new AppealTemplateDto
        {
            FilePath = filled.FileName,
            NewPlaceholders =
            [
                new AppealFilledTemplateDto { PageNumber = 1, x = 72, y = 300, FieldType = FieldType.Text, FieldValue = "Denied" },
                new AppealFilledTemplateDto { PageNumber = 1, x = 72, y = 400, FieldType = FieldType.Multiline, FieldValue = "Medically necessary" },
                new AppealFilledTemplateDto { PageNumber = 1, x = 72, y = 500, FieldType = FieldType.Date, FieldValue = "2024-03-05" },
                new AppealFilledTemplateDto { PageNumber = 1, x = 72, y = 600, FieldType = FieldType.Checkbox, FieldValue = "true" }
            ]
        });
        // The redraw keeps the same file name, so it updates that file rather than creating a new
        // one.
        Assert.Equal((string)filled.FileName, (string)redrawn.FileName);
        var text = await PdfText((string)redrawn.SignedUrl);
        // The date field is written as MM/dd/yyyy: "2024-03-05" appears as "03/05/2024". The
        // checkbox value is not checked as text.
        foreach (var value in new[] { "Appeal letter", "JaneRoe", "Denied", "Medically necessary", "03/05/2024" })
            Assert.Contains(value, text);

        // The merge keeps the given order: the redrawn appeal becomes page 1 and the cover sheet
        // page 2.
        dynamic merged = await storage.MergeAndUploadPdfsAsync([(string)redrawn.FileName, cover]);
        var pages = await PdfPages((string)merged.SignedUrl);
        Assert.Equal(2, pages.Count);
        Assert.Contains("Denied", pages[0]);
        Assert.Contains("Cover sheet", pages[1]);
    }

    [Fact]
    public async Task A_payment_the_stand_in_declines_is_rethrown_as_a_stripe_card_error()
    {
        await using var scope = program.Scope();
        var payments = scope.ServiceProvider.GetRequiredService<IPaymentService>();
        var customer = new StripeAddCustomer("Jane Roe", "jane@cyrelor.test", new StripeCreditCard("4242424242424242", "2030", "12", "123"));

        // The payment service lets the StripeException through, and the test catches it to read
        // its error.
        var error = await Assert.ThrowsAsync<StripeException>(() => payments.Payment(customer, CancellationToken.None));
        Assert.Equal("card_declined", error.StripeError.Code);
        Assert.StartsWith("ch_", error.StripeError.Charge); // token and customer were made; the charge failed
    }

    /// <summary>
    /// The length is the string's character count, which equals the byte count only for ASCII text
    /// like that used here; Headers is set before ContentType for the same reason as in Workbook.
    /// </summary>
    private static IFormFile FormFile(string content) =>
        new FormFile(new MemoryStream(Encoding.UTF8.GetBytes(content)), 0, content.Length, "file", "note.txt")
            { Headers = new HeaderDictionary(), ContentType = "text/plain" };

    /// <summary>
    /// Storage results are read dynamically, so the signed URL is taken from their Location
    /// property.
    /// </summary>
    private static string Location(dynamic result) => result.Location;

    private static async Task<string> Fetch(IFileStorageService storage, string name) =>
        await Http.GetStringAsync(Location(await storage.GetFileUrlAsync(name)));

    /// <summary>
    /// One Letter-size page with the text in 12-point Helvetica, 72 points from the left and 720 up
    /// from the bottom.
    /// </summary>
    internal static byte[] Pdf(string text)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.Letter).AddText(text, 12, new PdfPoint(72, 720), font);
        return builder.Build();
    }

    internal static async Task<List<string>> PdfPages(string url)
    {
        using var document = PdfDocument.Open(await Http.GetByteArrayAsync(url));
        // Each page's words are joined with single spaces, so a phrase such as "Medically
        // necessary" is found as long as its words are laid out apart.
        return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
    }

    /// <summary>
    /// Joins the pages with spaces, so a value can be searched for without knowing its page.
    /// </summary>
    internal static async Task<string> PdfText(string url) => string.Join(" ", await PdfPages(url));
}
