/*
 * Caches the resources the terminal settings name (media, fonts, product images) in the plugin's
 * data-storage folder, under the file-safe name of each url's path, and serves them back by id.
 * A file already cached is not downloaded again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Brarovo.Front.Api.DigitalSignage.Helpers;
using Brarovo.Front.Api.DigitalSignage.Log;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;
using Brarovo.Front.Api.DigitalSignage.Services.Interfaces;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class ResourcesService : IResourcesService
    {
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly string directory;
        private readonly PluginLogger log;
        private readonly bool logPerformance;

        public ResourcesService(string directory, PluginLogger log, bool logPerformance)
        {
            this.directory = directory ?? throw new ArgumentNullException(nameof(directory));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.logPerformance = logPerformance;
        }

        public Task CacheResources(string[] resourceUris) => CacheResources(resourceUris, string.Empty);

        public async Task CacheResources(string[] data, string folderName)
        {
            var folder = Directory.CreateDirectory(directory + folderName).FullName;
            var watch = Stopwatch.StartNew();
            foreach (var url in data)
            {
                try
                {
                    var path = Path.Combine(folder, GetFileName(url));
                    if (File.Exists(path))
                        continue;

                    var bytes = await httpClient.GetByteArrayAsync(url);
                    File.WriteAllBytes(path, bytes);
                    log.Info($"ResourcesService: cached {url} as {path}");
                }
                catch (Exception ex)
                {
                    log.Error($"ResourcesService: failed to cache {url}: {ex.Message}", ex);
                }
            }

            if (logPerformance)
                log.Info($"ResourcesService: {data.Length} resources checked in {watch.ElapsedMilliseconds} ms");
        }

        public Task<FileStream> GetResourceById(GetResourceByIdRequest request)
        {
            var fileName = GetFileName(request.ResourceId);
            var path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
                path = Path.Combine(directory + "/images", fileName);

            return Task.FromResult(File.Exists(path)
                ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)
                : null);
        }

        public string GetDefaultImagePath()
        {
            return Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location) + "\\Images\\noimage.jpg";
        }

        /// <summary>
        /// The name NotifiersService reads cached images back under: the url's decoded path made
        /// file-safe. An id that is not an absolute url is taken as that path or name itself.
        /// </summary>
        private static string GetFileName(string resourceId)
        {
            var path = Uri.TryCreate(resourceId, UriKind.Absolute, out var uri) ? uri.AbsolutePath : resourceId;
            return ResourceHelper.FormatResourceName(WebUtility.UrlDecode(path));
        }
    }
}
