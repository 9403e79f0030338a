/*
 * A ContentControl subclass whose only addition is pointing WPF's default-style lookup at its own
 * type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.Front.Api.CourierTimeReturn.Common.CommonControls
{
    /// <summary>
    /// Старый конроллер вью.
    /// </summary>
    public class ViewContentControl : ContentControl
    {
        static ViewContentControl()
        {
            // Without this override, the inherited ContentControl default style would apply
            // instead.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ViewContentControl),
                new FrameworkPropertyMetadata(typeof(ViewContentControl)));
        }
    }
}
