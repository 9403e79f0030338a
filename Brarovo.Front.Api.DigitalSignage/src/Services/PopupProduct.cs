/*
 * Bundles an id and image fields with a ProductInfo that the constructor builds from the given
 * product, amount, allergen groups and size name.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class PopupProduct
    {
        public PopupProduct(Guid id, IProduct product, string image, string imageName, int productAmount, IReadOnlyList<IAllergenGroup> allergens, string sizeName)
        {
            Id = id;
            // ProductInfo returns with every field unset when product is null, so Product is never
            // null here but may be empty.
            Product = new ProductInfo(product, productAmount, allergens, sizeName);
            Image = image;
            ImageName = imageName;
        }

        public Guid Id { get; set; }
        public ProductInfo Product { get; set; }
        public string Image { get; set; }
        public string ImageName { get; set; }
    }
}
