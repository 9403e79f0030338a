/*
 * Caches resources, optionally into a named folder, opens a cached resource by id as a file
 * stream, and gives the default image's path.
 */
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.DigitalSignage.Services.Contracts;

namespace Brarovo.Front.Api.DigitalSignage.Services.Interfaces
{
    public interface IResourcesService
    {
        Task CacheResources(string[] resourceUris);
        Task CacheResources(string[] data, string folderName);
        /// <summary>
        /// ResourcesController treats a null stream as "not found".
        /// </summary>
        Task<FileStream> GetResourceById(GetResourceByIdRequest request);
        string GetDefaultImagePath();
    }
}
