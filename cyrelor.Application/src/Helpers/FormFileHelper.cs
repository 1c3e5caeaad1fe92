/*
 * Turns a base64 string, plain or in data-URL form, into an in-memory IFormFile, so code that
 * expects an upload can take it.
 */
using Microsoft.AspNetCore.Http;

namespace cyrelor.Application.Helpers;
    
    public static class FormFileHelper
    {
        public static IFormFile ConvertBase64ToIFormFile(string base64String, string fileName, string contentType)
        {
            // Everything up to and including the first comma is dropped, so "data:x;base64,AAAA"
            // becomes "AAAA"; a string with no comma is used whole.
            var base64Data = base64String.Contains(",")
                ? base64String.Substring(base64String.IndexOf(",") + 1)
                : base64String;

            // This throws FormatException when the remaining text is not valid base64.
            byte[] fileBytes = Convert.FromBase64String(base64Data);
            var stream = new MemoryStream(fileBytes);

            return new FormFile(stream, 0, stream.Length, "file", fileName)
            {
                Headers = new HeaderDictionary(), // Important to avoid null reference
                ContentType = contentType
            };
        }
    }
