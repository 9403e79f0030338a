// Stand-in for the file servers of 005 (customer screen): the cloud's resource and product-image files that the
// terminal settings name, and the image service (csimages) that takes screenshot uploads. GET <base>/files/<path>
// answers a file uploaded with PUT <base>/upload/<path>, or else one of the files under DigitalSignage/files beside
// this program (copied from stubs/data/DigitalSignage/files); anything else is 404.
using System;
using System.Collections.Concurrent;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace Servers
{
    public sealed class DigitalSignageFiles
    {
        private readonly ConcurrentDictionary<string, (byte[] Data, string ContentType)> uploads = new ConcurrentDictionary<string, (byte[], string)>();
        private readonly string folder = Path.Combine(AppContext.BaseDirectory, "DigitalSignage", "files");
        private readonly FileExtensionContentTypeProvider contentTypes = new FileExtensionContentTypeProvider();

        public void Map(WebApplication app, string prefix)
        {
            app.MapPut(prefix + "/upload/{**path}", async (string path, HttpRequest request) =>
            {
                using var stream = new MemoryStream();
                await request.Body.CopyToAsync(stream);
                if (stream.Length == 0)
                    return Results.BadRequest("Empty upload");
                uploads[path] = (stream.ToArray(), request.ContentType ?? "application/octet-stream");
                Console.WriteLine($"DigitalSignage: uploaded {path} ({stream.Length} bytes)");
                return Results.Ok();
            });
            app.MapGet(prefix + "/files/{**path}", (string path) =>
            {
                if (uploads.TryGetValue(path, out var upload))
                    return Results.Bytes(upload.Data, upload.ContentType);
                var file = Path.GetFullPath(Path.Combine(folder, path));
                if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
                    return Results.NotFound();
                return Results.File(file, contentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream");
            });
        }
    }
}
