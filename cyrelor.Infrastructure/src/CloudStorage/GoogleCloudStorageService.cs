/*
 * Stores, copies, deletes and signs links to objects in one configured bucket through Google Cloud
 * Storage clients, and fills in or merges PDF files held there using iText. The constructor reads
 * the bucket name and optional base address from configuration and loads a credential file from a
 * Configuration folder beside the running assembly. Every operation then builds a fresh client
 * from that shared credential through CreateStorageClientAsync. The PDF methods download an object
 * into memory, draw on or merge its pages, upload the result and return a 30-minute signed URL.
 * The simple file operations catch errors and report Status 500 in an ExpandoObject, while the PDF
 * methods log and rethrow.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Storage.v1.Data;
using Google.Apis.Upload;
using Google.Cloud.Storage.V1;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MimeTypes.Core;
using cyrelor.Domain.Dto;
using cyrelor.Domain.Entities.AppealManagement;
using cyrelor.Domain.Entities.ClaimAggregate;
using cyrelor.Shared.Enums;
using System.Dynamic;
using System.Reflection;


namespace cyrelor.Infrastructure.CloudStorage;

/// <summary>
/// Every public method returns an ExpandoObject whose members differ by method: Status with
/// Message, Location, or SignedUrl and FileName. Callers must read them dynamically.
/// </summary>
public class GoogleCloudStorageService : IFileStorageService
{

    private readonly ILogger<GoogleCloudStorageService> _logger;
    /// <summary>
    /// Loaded once in the constructor and shared by every client built in CreateStorageClientAsync,
    /// so an unreadable key file fails construction rather than individual calls.
    /// </summary>
    private readonly GoogleCredential _googleCredential;
    private readonly string _bucketName;
    private readonly string? _baseUri;
    private const string ConfigurationFolderName = "Configuration";
    /// <summary>
    /// Resolved from the executing assembly's file location, not the working directory, so the key
    /// file must be deployed next to the built assembly.
    /// </summary>
    private static readonly string RootFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string FolderPath = Path.Combine(RootFolderPath, ConfigurationFolderName);

    public GoogleCloudStorageService(ILogger<GoogleCloudStorageService> logger, IConfiguration configuration)
    {
        _logger = logger;
        // Every operation in the class targets this single bucket; a missing key leaves it null
        // and the storage calls fail at run time.
        _bucketName = configuration["BucketSettings:BucketName"];
        // Empty for Google; a storage server's address otherwise.
        _baseUri = configuration["BucketSettings:BaseUri"];
        // For an assembly in a folder named bin, this resolves to
        // bin/Configuration/service-account-key.json.
        string configFileJsonPath = Path.Combine(FolderPath, "service-account-key.json");
        try
        {
            // Reads the JSON key from disk; a missing or malformed file throws here and reaches
            // the catch below.
            _googleCredential = GoogleCredential.FromFile(configFileJsonPath);
        }
        catch (Exception ex)
        {
            // Only the message is logged before the exception is rethrown, so creating this
            // service fails and no instance exists without a credential.
            _logger.LogError("Error while configuring google cloud storage: (Inside constructor): " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Callers get an obsolete warning at compile time, but the method still signs and returns a
    /// URL normally.
    /// </summary>
    [Obsolete("Obsolete")]
    public async Task<ExpandoObject> GetFileUrlAsync(string fileName, int timeOutInMinutes = 30)
    {
        // The members are added at run time, so the success shape (Status, Message, Location)
        // differs from the failure shape, which has no Location.
        dynamic response = new ExpandoObject();

        try
        {
            // Signing needs a service account credential; with a credential of another kind the
            // signer cannot sign and the call fails inside the try, returning Status 500.
            string signedUrl = await (await CreateStorageClientAsync()).CreateUrlSigner()
                .SignAsync(_bucketName, fileName, TimeSpan.FromMinutes(timeOutInMinutes));
            response.Status = 200;
            response.Message = "File url fetched successfully!";
            response.Location = signedUrl;
            return response;
        }
        catch (Exception e)
        {
            // Prefers the inner exception's message when one exists and falls back to the outer
            // one; the same text is returned to the caller in Message.
            _logger.LogError("Google Cloud Storage -> (File Read Error): " + (e.InnerException?.Message ?? e.Message));
            response.Status = 500;
            response.Message = (e.InnerException?.Message ?? e.Message);
            return response;
        }
    }

    /// <summary>
    /// Signs the same way as GetFileUrlAsync, then appends a response-content-disposition query
    /// parameter asking that the object be shown inline rather than downloaded.
    /// </summary>
    public async Task<ExpandoObject> GetFileUrlForPreviewAsync(string fileName, int timeOutInMinutes = 30)
    {
        dynamic response = new ExpandoObject();

        try
        {
            string signedUrl = await (await CreateStorageClientAsync()).CreateUrlSigner()
                .SignAsync(_bucketName, fileName, TimeSpan.FromMinutes(timeOutInMinutes));

            // Add query parameters to request PDF preview
            string separator = signedUrl.Contains('?') ? "&" : "?";
            // The separator keeps the URL well formed: signed URLs already carry a query string,
            // so "&" is used. For fileName "docs/a b.pdf" the suffix becomes
            // filename%3D"docs%2Fa%20b.pdf", because EscapeDataString also escapes the slash.
            string previewUrl = $"{signedUrl}{separator}response-content-disposition=inline%3B+filename%3D\"{Uri.EscapeDataString(fileName)}\"";

            response.Status = 200;
            response.Message = "File URL fetched successfully!";
            response.Location = previewUrl;
            return response;
        }
        catch (Exception e)
        {
            _logger.LogError("Google Cloud Storage -> (File Read Error): " + (e.InnerException?.Message ?? e.Message));
            response.Status = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    /// <summary>
    /// Fills a template PDF with values taken from a Claim and saves the result as a new object
    /// under modified/, leaving the source object untouched. Unlike the simple file methods, any
    /// failure is rethrown.
    /// </summary>
    public async Task<ExpandoObject> ModifyPdfAndReturnAsync(string fileName, AppealTemplate template, Claim claim)
    {
        try
        {
            // Initialize storage client
            var storageClient = await CreateStorageClientAsync();

            // Download existing file from bucket
            using (var inputStream = new MemoryStream())
            {
                await storageClient.DownloadObjectAsync(_bucketName, fileName, inputStream);
                // DownloadObjectAsync leaves the stream positioned at its end, so it is rewound
                // for PdfReader. The target name built next turns backslashes into slashes, so
                // claims\x.pdf becomes modified/<guid>_claims/x.pdf, a fresh object on every call.
                inputStream.Position = 0;

                // Generate new unique file name
                var modifiedFileName = $"modified/{Guid.NewGuid()}_{fileName.Replace('\\', '/')}";

                // Process PDF
                byte[] modifiedPdfBytes;
                using (var outputStream = new MemoryStream())
                {
                    // Opening with both a reader and a writer stamps onto a copy of the original.
                    // The output bytes are complete only after the document closes, which is why
                    // ToArray runs after this block.
                    using (var pdfReader = new PdfReader(inputStream))
                    using (var pdfWriter = new PdfWriter(outputStream))
                    using (var pdfDoc = new PdfDocument(pdfReader, pdfWriter))
                    {
                        // iText numbers pages from 1, hence the loop bounds. Placeholders whose
                        // PageNumber matches no page are never visited and so are silently
                        // ignored.
                        int numPages = pdfDoc.GetNumberOfPages();

                        for (int i = 1; i <= numPages; i++)
                        {
                            var page = pdfDoc.GetPage(i);
                            var pageSize = page.GetPageSize();
                            float pageWidth = pageSize.GetWidth();
                            float pageHeight = pageSize.GetHeight();

                            // One layout canvas covers the whole page and is shared by all
                            // placeholders on that page, then closed before the next page is
                            // drawn.
                            var canvas = new Canvas(new PdfCanvas(page), pageSize);

                            foreach (var placeholder in template.TemplatePlaceholders
                                                                .Where(tp => tp.PageNumber == i)
                                                                .ToList())
                            {
                                string value = string.Empty;
                                var adjustedX = placeholder.x;
                                // PDF space has its origin at the bottom-left while placeholder y
                                // is measured from the top; on a 792-point-high page, y=100
                                // becomes 692.
                                var adjustedY = pageHeight - placeholder.y;

                                var resolutionProperty = placeholder.Placeholder.ResolutionProperty;

                                if (resolutionProperty != null)
                                {
                                    // ResolutionProperty names a public property of the claim's
                                    // runtime type, read by reflection. An unknown name or a null
                                    // value yields an empty string, so the placeholder draws
                                    // nothing visible.
                                    value = claim.GetType()
                                        .GetProperty(resolutionProperty)?.GetValue(claim)?.ToString() ?? string.Empty;

                                    if (string.IsNullOrEmpty(value))
                                        value = string.Empty;
                                }

                                // Validate coordinates
                                if (adjustedX > pageWidth || adjustedY > pageHeight || adjustedY < 0)
                                {
                                    // The check runs per placeholder, and one bad coordinate
                                    // aborts the whole document before anything is uploaded. On a
                                    // 792-point page, y=-10 gives 802 and y=800 gives -8, and both
                                    // throw.
                                    _logger.LogError($"Adjusted coordinates (x={adjustedX}, adjustedY={adjustedY}) are out of bounds for actual page size ({pageWidth}x{pageHeight}).");
                                    throw new ArgumentException($"Adjusted coordinates (x={adjustedX}, y={adjustedY}) are outside actual page bounds.");
                                }

                                // Set font and draw text using transformed Y coordinate
                                canvas.SetFont(iText.Kernel.Font.PdfFontFactory.CreateFont("Helvetica"))
                                      .SetFontSize(12)
                                      .ShowTextAligned(value, adjustedX, adjustedY, TextAlignment.LEFT);
                            }

                            // Closing flushes this page's layout content before the loop moves on
                            // to the next page.
                            canvas.Close();
                        }

                        // Writes the finished PDF into outputStream; MemoryStream.ToArray still
                        // works on the closed stream.
                        pdfDoc.Close();
                    }

                    modifiedPdfBytes = outputStream.ToArray();
                }

                // Validate output before uploading
                if (modifiedPdfBytes.Length == 0)
                {
                    _logger.LogError("PDF output is empty after modification.");
                    // A zero-length result is treated as a failure, so an empty object is never
                    // uploaded.
                    throw new InvalidOperationException("Modified PDF is empty.");
                }

                // Upload modified PDF as NEW FILE
                using (var outputStream = new MemoryStream(modifiedPdfBytes))
                {
                    // The GUID-based name means this upload creates a new object and never
                    // overwrites the template.
                    var uploadedFile = await storageClient.UploadObjectAsync(
                        _bucketName,
                        modifiedFileName,
                        "application/pdf",
                        outputStream
                    );
                    _logger.LogInformation("Uploaded modified PDF to " + uploadedFile.Name);

                    // A second client is built just for signing; the link stays valid for 30
                    // minutes regardless of any caller setting.
                    var signedUrl = await (await CreateStorageClientAsync()).CreateUrlSigner()
                        .SignAsync(_bucketName, modifiedFileName, TimeSpan.FromMinutes(30));

                    _logger.LogInformation("Generated signed URL: " + signedUrl);

                    // This response carries SignedUrl, Status and FileName but no Message, unlike
                    // the simple file methods.
                    dynamic response = new ExpandoObject();
                    response.SignedUrl = signedUrl;
                    response.Status = 200;
                    response.FileName = modifiedFileName;
                    return response;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to modify, upload, and return URL for PDF.");
            // Rethrown after logging, so callers see the failure as an exception rather than as a
            // Status 500.
            throw;
        }
    }
    /// <summary>
    /// Draws typed field values from the request onto the PDF at request.FilePath and overwrites
    /// that same object. Each placeholder is validated as it is drawn, so any invalid one discards
    /// all drawing done so far.
    /// </summary>
    public async Task<ExpandoObject> UpdateExistingFileWithNewData(AppealTemplateDto request)
    {
        try
        {
            // Initialize storage client
            var storageClient = await CreateStorageClientAsync();

            // Download existing PDF from bucket
            using (var inputStream = new MemoryStream())
            {
                await storageClient.DownloadObjectAsync(_bucketName, request.FilePath, inputStream);
                inputStream.Position = 0;

                // Process PDF
                byte[] modifiedPdfBytes;
                using (var outputStream = new MemoryStream())
                {
                    using (var pdfReader = new PdfReader(inputStream))
                    using (var pdfWriter = new PdfWriter(outputStream))
                    using (var pdfDoc = new PdfDocument(pdfReader, pdfWriter))
                    {
                        int numPages = pdfDoc.GetNumberOfPages();

                        // Validate placeholders
                        foreach (var placeholder in request.NewPlaceholders)
                        {
                            // Pages must fall within 1..numPages; in a three-page file, page 4
                            // throws and nothing is uploaded.
                            int pageNumber = (int)placeholder.PageNumber;
                            if (pageNumber < 1 || pageNumber > numPages)
                            {
                                _logger.LogError($"Invalid page number {pageNumber} for placeholder. Total pages: {numPages}.");
                                throw new ArgumentException($"Page number {pageNumber} is out of bounds.");
                            }

                            var page = pdfDoc.GetPage(pageNumber);
                            var pageSize = page.GetPageSize();
                            float pageWidth = pageSize.GetWidth();
                            float pageHeight = pageSize.GetHeight();

                            // Validate coordinates
                            float x = placeholder.x;
                            float y = pageHeight - placeholder.y; // Transform Y to match client (top-left origin)
                            // Both axes are checked after the Y flip. On a 612x792 page,
                            // placeholder (100, 800) gives y=-8 and throws, and x=700 also throws.
                            if (x < 0 || x > pageWidth || y < 0 || y > pageHeight)
                            {
                                _logger.LogError($"Coordinates (x={x}, y={y}) are out of bounds for page size ({pageWidth}x{pageHeight}).");
                                throw new ArgumentException($"Coordinates (x={x}, y={y}) are outside page bounds.");
                            }

                            // Initialize canvas for drawing
                            var pdfCanvas = new PdfCanvas(page);
                            // A new layout canvas is made for each placeholder and closed at the
                            // end of its iteration. The raw pdfCanvas stays available for the
                            // vector checkbox drawing below.
                            var canvas = new Canvas(pdfCanvas, pageSize);

                            // Set font and size
                            canvas.SetFont(iText.Kernel.Font.PdfFontFactory.CreateFont("Helvetica"))
                                  .SetFontSize(12);

                            // Apply field-specific rendering
                            switch (placeholder.FieldType)
                            {
                                case FieldType.Text:
                                    // A null value draws an empty string, leaving the spot blank
                                    // rather than failing.
                                    canvas.ShowTextAligned(placeholder.FieldValue ?? string.Empty, x, y, TextAlignment.LEFT);
                                    break;

                                case FieldType.Multiline:
                                    // Use Paragraph for multiline text with word wrapping
                                    var paragraph = new Paragraph(placeholder.FieldValue ?? string.Empty)
                                        .SetFont(iText.Kernel.Font.PdfFontFactory.CreateFont("Helvetica"))
                                        .SetFontSize(12)
                                        .SetMaxWidth(pageWidth - x - 20); // Limit width to prevent overflow
                                    // Places the paragraph with its left edge at x and its bottom
                                    // at y - 12, one font size below the flipped point. It is 20
                                    // points narrower than the space to the page edge, so x=100 on
                                    // a 612-point page gives a width of 492.
                                    canvas.Add(paragraph.SetFixedPosition(x, y - 12, pageWidth - x - 20)); // Adjust Y for top-left origin
                                    break;

                                case FieldType.Date:
                                    // Format date (assuming FieldValue is ISO date string)
                                    string formattedDate = placeholder.FieldValue ?? string.Empty;
                                    // DateTime.TryParse uses the current culture. Text it cannot
                                    // parse is drawn unchanged; parsed values are printed as
                                    // two-digit month, two-digit day and four-digit year, with "/"
                                    // replaced by the culture's date separator.
                                    if (!string.IsNullOrEmpty(formattedDate) && DateTime.TryParse(formattedDate, out var date))
                                    {
                                        formattedDate = date.ToString("MM/dd/yyyy");
                                    }
                                    canvas.ShowTextAligned(formattedDate, x, y, TextAlignment.LEFT);
                                    break;

                                case FieldType.Checkbox:
                                    // Draw checkbox (rectangle or X based on boolean value)
                                    bool isChecked = string.Equals(placeholder.FieldValue, "true", StringComparison.OrdinalIgnoreCase);
                                    float boxSize = 12; // Checkbox size in points
                                    // The rectangle's top edge sits at y, so the 12-point box
                                    // hangs below the flipped point, just as text starts there.
                                    var rect = new iText.Kernel.Geom.Rectangle(x, y - boxSize, boxSize, boxSize);
                                    pdfCanvas.SetLineWidth(1f);
                                    pdfCanvas.Rectangle(rect);
                                    if (isChecked)
                                    {
                                        // Draw an X inside the checkbox
                                        pdfCanvas.MoveTo(x, y - boxSize)
                                                 .LineTo(x + boxSize, y)
                                                 .MoveTo(x + boxSize, y - boxSize)
                                                 .LineTo(x, y);
                                    }
                                    // A single stroke paints both the rectangle and, when ticked,
                                    // the two diagonals that form the X, drawn directly onto the
                                    // page content.
                                    pdfCanvas.Stroke();
                                    break;

                                default:
                                    // Unknown field types are logged and skipped, and the
                                    // remaining placeholders are still drawn.
                                    _logger.LogWarning($"Unsupported field type: {placeholder.FieldType}. Skipping placeholder at (x={x}, y={y}).");
                                    break;
                            }

                            canvas.Close();
                        }

                        pdfDoc.Close();
                    }

                    modifiedPdfBytes = outputStream.ToArray();
                }

                // Validate output before uploading
                if (modifiedPdfBytes.Length == 0)
                {
                    _logger.LogError("PDF output is empty after modification.");
                    throw new InvalidOperationException("Modified PDF is empty.");
                }

                // Upload modified PDF, replacing the existing file
                using (var outputStream = new MemoryStream(modifiedPdfBytes))
                {
                    // Writes over the object at the original path; IfGenerationMatch null sets no
                    // generation precondition, so the upload replaces whatever version is current.
                    var uploadedFile = await storageClient.UploadObjectAsync(
                        _bucketName,
                        request.FilePath,
                        "application/pdf",
                        outputStream,
                        new UploadObjectOptions { IfGenerationMatch = null }
                    );
                    _logger.LogInformation("Replaced PDF at " + uploadedFile.Name);

                    var signedUrl = await (await CreateStorageClientAsync()).CreateUrlSigner()
                        .SignAsync(_bucketName, request.FilePath, TimeSpan.FromMinutes(30));

                    _logger.LogInformation("Generated signed URL: " + signedUrl);

                    dynamic response = new ExpandoObject();
                    response.SignedUrl = signedUrl;
                    response.Status = 200;
                    response.FileName = request.FilePath; // Same file name since replaced
                    return response;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to modify, upload, and return URL for PDF.");
            throw;
        }
    }
    /// <summary>
    /// Merges the named PDFs, in list order, into a new object under merged/ and returns a signed
    /// link to it. Null or empty names are dropped, and downloads that lack a PDF header are
    /// skipped.
    /// </summary>
    public async Task<ExpandoObject> MergeAndUploadPdfsAsync(List<string> inputFileNames)
    {
        var pdfStreams = new List<MemoryStream>();
        // The client is created outside the try, so a failure here escapes without the error log
        // below.
        var _storageClient = await CreateStorageClientAsync();
        try
        {
            // Download and validate each PDF from bucket
            foreach (var fileName in inputFileNames.Where(x => !string.IsNullOrEmpty(x)).ToList())
            {
                // Each download gets its own buffer, disposed in the finally. A failed download
                // throws out of the loop and aborts the whole merge.
                var inputStream = new MemoryStream();
                try
                {
                    await _storageClient.DownloadObjectAsync(_bucketName, fileName, inputStream);
                    inputStream.Position = 0;

                    // A file that fails the header check is dropped without error, yet it is still
                    // logged as downloaded.
                    if (IsValidPdf(inputStream))
                    {
                        // Copies the bytes into a new stream kept for merging, because the
                        // download buffer is disposed in the finally block below.
                        pdfStreams.Add(new MemoryStream(inputStream.ToArray()));
                    }
                    _logger.LogInformation("Downloaded PDF: " + fileName);
                }
                finally
                {
                    inputStream.Dispose();
                }
            }

            var mergedFileName = $"merged/{Guid.NewGuid()}_merged.pdf";

            // Merge PDFs and capture output
            byte[] mergedPdfBytes;
            using (var outputStream = new MemoryStream())
            {
                // A write-only document receives the pages; its bytes are complete only once this
                // using block closes it.
                using (var pdfWriter = new PdfWriter(outputStream))
                using (var pdfDoc = new PdfDocument(pdfWriter))
                {
                    var merger = new iText.Kernel.Utils.PdfMerger(pdfDoc);
                    foreach (var pdfStream in pdfStreams)
                    {
                        pdfStream.Position = 0;
                        using (var sourcePdf = new PdfDocument(new PdfReader(pdfStream)))
                        {
                            // Every page from 1 to the last is copied from each source, so the
                            // output page count is the sum of the kept files' page counts.
                            merger.Merge(sourcePdf, 1, sourcePdf.GetNumberOfPages());
                        }
                    }
                }
                // Read after the document and writer have closed, when the stream holds the full
                // PDF.
                mergedPdfBytes = outputStream.ToArray();
            }

            // Validate merged PDF
            if (mergedPdfBytes.Length == 0)
            {
                _logger.LogError("Merged PDF output is empty.");
                throw new InvalidOperationException("Merged PDF is empty.");
            }

            // Upload merged PDF as a NEW FILE
            using (var inputStream = new MemoryStream(mergedPdfBytes))
            {
                var uploadedFile = await _storageClient.UploadObjectAsync(
                    _bucketName,
                    mergedFileName,
                    "application/pdf",
                    inputStream
                );
                _logger.LogInformation("Uploaded merged PDF to " + uploadedFile.Name);
            }

            // Generate signed URL
            var signedUrl = await (await CreateStorageClientAsync()).CreateUrlSigner()
                .SignAsync(_bucketName, mergedFileName, TimeSpan.FromMinutes(30));
            // The link lasts 30 minutes and points at the new merged object, not at any of the
            // inputs.
            _logger.LogInformation("Generated signed URL: " + signedUrl);

            dynamic response = new ExpandoObject();
            response.SignedUrl = signedUrl;
            response.Status = 200;
            response.FileName = mergedFileName;
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to merge, upload, and return URL for PDFs.");
            throw;
        }
        finally
        {
            // Runs on both success and failure, releasing every kept copy even when the merge or
            // upload throws.
            foreach (var stream in pdfStreams)
            {
                stream.Dispose();
            }
        }
    }
    /// <summary>
    /// Buffers the whole form file in memory before uploading. A non-null fileContentType overrides
    /// the content type the form reported.
    /// </summary>
    public async Task<ExpandoObject> UploadFileAsync(IFormFile fileContent, string fileName, string fileContentType = null)
    {
        dynamic response = new ExpandoObject();
        try
        {
            using var memoryStream = new MemoryStream();
            await fileContent.CopyToAsync(memoryStream);
            memoryStream.Position = 0;
            // The client is disposed when the method returns, whether it succeeds or fails.
            using var storageClient = await CreateStorageClientAsync();

            if (fileContentType != null)
            {
                // An upload to an existing name replaces that object, since no precondition is
                // set.
                await storageClient.UploadObjectAsync(_bucketName, fileName, fileContentType, memoryStream);
            }
            else
            {
                await storageClient.UploadObjectAsync(_bucketName, fileName, fileContent.ContentType, memoryStream);
            }

            response.Status = 200;
            response.Message = "File uploaded successfully!";
            return response;
        }
        catch (Exception e)
        {
            _logger.LogError("Google Cloud Storage -> (Upload File Error): " + (e.InnerException?.Message ?? e.Message));
            response.Status = 500;
            response.Message = (e.InnerException?.Message ?? e.Message);
            return response;
        }
    }

    /// <summary>
    /// Deletes first, then uploads, ignoring the delete result, so a missing original (Status 500
    /// from DeleteFileAsync) does not stop the upload. Only the upload result is returned, and the
    /// object is absent between the two calls.
    /// </summary>
    public async Task<ExpandoObject> ReplaceFileAsync(IFormFile fileContent, string fileName, string fileContentType = null)
    {
        await DeleteFileAsync(fileName);
        return await UploadFileAsync(fileContent, fileName, fileContentType);
    }

    public async Task<ExpandoObject> DuplicateFileAsync(string originalFileName, string newFileName)
    {
        dynamic response = new ExpandoObject();
        try
        {
            using var storageClient = await CreateStorageClientAsync();
            // The copy runs on the server within the same bucket; the bytes never pass through
            // this process.
            await storageClient.CopyObjectAsync(_bucketName, originalFileName, _bucketName, newFileName);

            response.Status = 200;
            response.Message = "File duplicated successfully!.";
            return response;
        }
        catch (Exception e)
        {
            _logger.LogError("Google Cloud Storage -> (Duplicate File Error): : " + (e.InnerException?.Message ?? e.Message));
            response.Status = 500;
            response.Message = (e.InnerException?.Message ?? e.Message);
            return response;
        }
    }

    public async Task<ExpandoObject> DeleteFileAsync(string fileName)
    {
        dynamic response = new ExpandoObject();
        try
        {
            using var storageClient = await CreateStorageClientAsync();
            // Deleting a name that does not exist throws, and the catch below reports it as Status
            // 500.
            await storageClient.DeleteObjectAsync(_bucketName, fileName);

            response.Status = 200;
            response.Message = "File deleted successfully!.";
            return response;
        }
        catch (Exception e)
        {
            _logger.LogError("Google Cloud Storage -> (Delete File Error): : " + (e.InnerException?.Message ?? e.Message));
            response.Status = 500;
            response.Message = (e.InnerException?.Message ?? e.Message);
            return response;
        }
    }

    public async Task<ExpandoObject> UploadBase64FileAsync(string base64File, string fileName)
    {
        dynamic response = new ExpandoObject();
        try
        {
            // Input that is not valid base64 throws a FormatException here, which becomes Status
            // 500 and is never uploaded.
            byte[] fileBytes = Convert.FromBase64String(base64File);
            using var memoryStream = new MemoryStream(fileBytes);
            // The MIME type comes from the extension alone, so "a.pdf" maps to application/pdf; an
            // unknown or missing extension falls back to application/octet-stream.
            var contentType = MimeTypeMap.GetMimeType(Path.GetExtension(fileName), "application/octet-stream");

            using var storageClient = await CreateStorageClientAsync();
            await storageClient.UploadObjectAsync(_bucketName, fileName, contentType, memoryStream);

            response.Status = 200;
            response.Message = "File uploaded successfully!";
            return response;
        }
        catch (Exception e)
        {
            _logger.LogError("Google Cloud Storage -> (Upload Base64 File Error): : " + (e.InnerException?.Message ?? e.Message));
            response.Status = 500;
            response.Message = (e.InnerException?.Message ?? e.Message);
            return response;
        }
    }

    #region Private Methods

    /// <summary>
    /// A client of the configured storage server; its URL signer signs links to that server.
    /// </summary>
    private Task<StorageClient> CreateStorageClientAsync()
        => new StorageClientBuilder { Credential = _googleCredential, BaseUri = string.IsNullOrEmpty(_baseUri) ? null : _baseUri }.BuildAsync();

    /// <summary>
    /// Accepts a stream only if its first five bytes are "%PDF-", so a stream shorter than five
    /// bytes fails. The position is reset to 0 afterwards so callers can reuse the stream, and any
    /// read error returns false.
    /// </summary>
    private static bool IsValidPdf(MemoryStream stream)
    {
        try
        {
            stream.Position = 0;
            var header = new byte[5];
            var bytesRead = stream.Read(header, 0, 5);
            stream.Position = 0;
            return bytesRead >= 5 &&
                   header[0] == 0x25 && // %
                   header[1] == 0x50 && // P
                   header[2] == 0x44 && // D
                   header[3] == 0x46 && // F
                   header[4] == 0x2D;   // -
        }
        catch
        {
            return false;
        }
    }

    #endregion Private Methods
}
