/*
 * Picks a DataTemplate for a view model by mapping the item's runtime type to an interface, then
 * looking up a template keyed by that interface through the window resource helper. Both helpers
 * are resolved from the container on first use rather than at construction.
 */
using Brarovo.Front.Api.CourierTimeReturn.Core.SimpleIoC;
using Brarovo.Front.Api.CourierTimeReturn.Interfaces;
using Brarovo.Front.Api.CourierTimeReturn.Interfaces.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.CourierTimeReturn.Common
{
    /// <summary>
    /// Селектор контента для селекции вью по viewmodel.
    /// </summary>
    public sealed class ViewModelToViewContentTemplateSelector : DataTemplateSelector
    {
        private readonly Lazy<IWindowResourceHelper> windowResourceHelper = new Lazy<IWindowResourceHelper>(() =>
           ContainerService.Instance.Resolve<IWindowResourceHelper>());

        private readonly Lazy<IViewModelInterfaceResolver> viewModelInterfaceResolver = new Lazy<IViewModelInterfaceResolver>(() =>
           ContainerService.Instance.Resolve<IViewModelInterfaceResolver>());

        /// <inheritdoc />
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item != null)
            {
                // Шаблон ищется по интейфейсу модели, который реализован моделью
                var key = new DataTemplateKey(viewModelInterfaceResolver.Value.GetInterface(item.GetType()));
                // The as cast yields null when the found resource is not a DataTemplate.
                return windowResourceHelper.Value.FindResource(key) as DataTemplate;
            }
            // A null item falls back to the base selector's behaviour.
            return base.SelectTemplate(item, container);
        }
    }
}
