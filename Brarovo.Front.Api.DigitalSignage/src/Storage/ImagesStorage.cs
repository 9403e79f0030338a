/*
 * Keeps one ImageDto in a JSON file through a generic Storage and looks up image keys by product
 * number. The constructor opens the storage on images.json. SetData replaces the stored data and
 * writes it at once. GetData searches the key/value entries of whatever was last loaded or set.
 */
using System.Linq;
using Brarovo.Front.Api.DigitalSignage.Services;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class ImagesStorage
    {
        public const string FileName = "images.json";

        private string filename = FileName;

        private Storage<ImageDto> storage;

        public ImagesStorage()
        {
            storage = new Storage<ImageDto>(this.filename);
        }

        public void SetData(ImageDto items)
        {
            if (this.storage == null)
                Initialize();
            storage.SetData(items);
            storage.Save();
        }

        /// <summary>
        /// Returns the key of the last entry whose value contains the product number, or failing
        /// that the product number joined to name with a hyphen; blank numbers and misses give
        /// null. On no match, LastOrDefault yields a default pair whose Key is null, which is what
        /// the null check tests.
        /// </summary>
        public string GetData(string productNumber, string name = null)
        {
            if (string.IsNullOrWhiteSpace(productNumber))
                return null;

            var productImageKey = storage
                .GetData()
                ?.images
                ?.LastOrDefault(x => x.Value.Contains(productNumber))
                .Key;

            if (productImageKey == null)
                productImageKey = storage.GetData()?.images?.LastOrDefault(x => x.Value.Contains(productNumber + "-" + name))
                .Key;

            return productImageKey;
        }

        public void Save()
        {
            storage.Save();
        }

        public void RemoveAllData()
        {
            storage.RemoveAllData();
        }

        public void Initialize()
        {
            this.storage = new Storage<ImageDto>(this.filename);
        }

        public void Dispose()
        {
        }
    }
}
