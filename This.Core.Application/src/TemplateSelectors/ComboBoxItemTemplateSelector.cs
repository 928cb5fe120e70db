/*
 * Picks a ComboBox item template from the container. DropDownTemplate is used when GetParent finds
 * an enclosing ComboBoxItem. Otherwise, as for content shown in the closed box, SelectedTemplate
 * is used.
 */
using This.Internal;
using System.Windows;
using System.Windows.Controls;

namespace This.TemplateSelectors
{
    public class ComboBoxItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SelectedTemplate { get; set; }
        public DataTemplate DropDownTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            ComboBoxItem itemContainer = container.GetParent<ComboBoxItem>();
            if (itemContainer == null)
            {
                return this.SelectedTemplate;
            }
            else
            {
                return this.DropDownTemplate;
            }
        }
    }
}
