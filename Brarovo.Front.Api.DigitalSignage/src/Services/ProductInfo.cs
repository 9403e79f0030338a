/*
 * Flattens an assortment product into a snapshot made mostly of strings. The constructor formats
 * numbers with the current culture and turns flags, enums and optional references into text. It
 * joins barcode containers and allergen names into comma-separated lists and keeps the amount as
 * an int. Only Id, Name and FullName have setters; all other values are fixed once construction
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.DigitalSignage.Properties;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public class ProductInfo
    {
        /// <summary>
        /// Leaves every property at its default (null strings, null Id, zero amount); only Id, Name
        /// and FullName can be filled in later.
        /// </summary>
        public ProductInfo()
        {
        }
        public ProductInfo(IProduct product, int productAmount, IReadOnlyList<IAllergenGroup> allergens, string sizeName)
        {
            // A null product yields the same empty object as the parameterless constructor, and
            // allergens and sizeName are ignored.
            if (product == null)
            {
                return;
            }
            // Numbers follow the current thread culture, so a value of 12.5 shows as "12.5" under
            // en-US but "12,5" under de-DE.
            var fmt = CultureInfo.CurrentCulture ?? CultureInfo.InvariantCulture;

            Id = product?.Id;
            Name = product?.Name;
            FullName = product?.FullName;
            Description = product.Description;
            ForeignName = product.ForeignName;
            DescriptionForeign = product.DescriptionForeign;
            KitchenName = product.KitchenName;
            FoodValueFat = product.FoodValueFat.ToString(fmt);
            FoodValueProtein = product.FoodValueProtein.ToString(fmt);
            FoodValueCarbohydrate = product.FoodValueCarbohydrate.ToString(fmt);
            // The localized template receives calories, protein, fat and carbohydrate as {0} to
            // {3}, in that order, so its placeholders must match this argument order.
            FoodValueCaloricity = LocalizedStrings.Format(LocalizedStrings.ProductNutritionTemplate,
                product.FoodValueCaloricity.ToString(fmt), // 0
                product.FoodValueProtein.ToString(fmt),    // 1
                product.FoodValueFat.ToString(fmt),        // 2
                product.FoodValueCarbohydrate.ToString(fmt)// 3
            );
            Price = product.Price.ToString(fmt);
            // Booleans use their default ToString, giving "True" or "False" regardless of culture.
            CanSetOpenPrice = product.CanSetOpenPrice.ToString();
            // DefaultCourse is stored as the numeric enum value, while Type keeps the enum member
            // name.
            DefaultCourse = ((int)product.DefaultCourse).ToString();
            Type = product.Type.ToString();
            Category = product.Category?.Name;
            ItemCategory = product.ItemCategory?.Code;
            IsActive = product.IsActive.ToString();
            MenuIndex = product.MenuIndex.ToString(fmt);
            Number = product.Number;
            // ExpirationTime, Template, RateSchedule and the colours use parameterless ToString,
            // and they become null rather than empty when unset.
            ExpirationTime = product.ExpirationTime?.ToString();
            // Scale takes the size name passed in by the caller, not a value read from the
            // product.
            Scale = sizeName;
            Template = product.Template?.ToString();
            MeasuringUnitName = product.MeasuringUnitName;
            RateSchedule = product.RateSchedule?.ToString();
            BackgroundColor = product.BackgroundColor?.ToString();
            FastCode = product.FastCode;
            FontColor = product.FontColor?.ToString();
            HasMenuImage = product.HasMenuImage.ToString();
            ImmediateCookingStart = product.ImmediateCookingStart.ToString();
            // Barcode containers are joined as "a, b, c"; a null collection gives null, while an
            // empty one gives an empty string.
            BarcodeContainers = product.BarcodeContainers != null ? string.Join(", ", product.BarcodeContainers.Select(b => b.ToString())) : null;
            TaxCategory = product.TaxCategory?.Name;
            OuterEconomicActivityNomenclatureCode = product.OuterEconomicActivityNomenclatureCode?.OuterEanCode?.ToString();
            UseBalanceForSell = product.UseBalanceForSell.ToString();
            // ProductTags comes from the allergen groups, not the product. Null, empty or
            // whitespace names are dropped, so "Milk", " ", "Nuts" become "Milk, Nuts".
            ProductTags = allergens != null ? string.Join(", ", allergens.Select(t => t.Name).Where(x => !string.IsNullOrWhiteSpace(x))) : null;
            CookingPlaceType = product.CookingPlaceType?.Name;
            ProductAmount = productAmount;
        }

        public Guid? Id { get; set; }

        public string Name { get; set; }

        public string FullName { get; set; }

        public string Description { get; }

        public string ForeignName { get; }

        public string DescriptionForeign { get; }

        public string KitchenName { get; }

        public string FoodValueFat { get; }

        public string FoodValueProtein { get; }

        public string FoodValueCarbohydrate { get; }

        public string FoodValueCaloricity { get; }

        public string Price { get; }

        public string CanSetOpenPrice { get; }

        public string DefaultCourse { get; }

        public string Type { get; }

        public string Category { get; }

        public string ItemCategory { get; }

        public string IsActive { get; }

        public string MenuIndex { get; }

        public string Number { get; }

        public string ExpirationTime { get; }

        public string Scale { get; }

        public string Template { get; }
        public string MeasuringUnitName { get; }

        public string RateSchedule { get; }

        public string BackgroundColor { get; }

        public string FastCode { get; }

        public string FontColor { get; }

        public string HasMenuImage { get; }

        public string ImmediateCookingStart { get; }

        public string BarcodeContainers { get; }

        public string TaxCategory { get; }

        public string OuterEconomicActivityNomenclatureCode { get; }

        public string UseBalanceForSell { get; }

        public string ProductTags { get; }

        public string CookingPlaceType { get; }

        public int ProductAmount { get; }
    }
}
