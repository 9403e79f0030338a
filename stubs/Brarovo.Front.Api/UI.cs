// Stand-in for the host SDK's UI calls; FrontHost prints them and reads the answers from its input.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
        /// <summary>Shows the items and returns the index chosen, or -1.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
        string ShowKeyboard(string title, string initialText);
        void ShowErrorPopup(string message);
    }
}

namespace Brarovo.Front.Api
{
    public interface IReceiptPrinter
    {
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        public static T ShowChooserPopup<T>(this IViewManager viewManager, string title, IList<T> items, Func<T, string> textSelector)
        {
            var index = viewManager.ShowChooserPopup(title, items.Select(textSelector).ToList());
            return index >= 0 && index < items.Count ? items[index] : default;
        }
    }
}
