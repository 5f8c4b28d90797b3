/*
 * Supports the selectable lists with two types. A template selector returns its single
 * NormalTemplate for every item. A filter item's IsSelected setter raises PropertyChanged, which
 * lets the select-all control track it.
 */
using Newtonsoft.Json;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Finch
{
    public class SelectableListViewTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NormalTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            // Item and container are ignored, and a NormalTemplate left null is returned as null.
            return NormalTemplate;
        }
    }

    public class SelectableFilterItem : ISelectableItem, INotifyPropertyChanged
    {
        public string FilterText { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Raises the change on every set, even when the value is the same, so any listener
            // such as UpdateSelectAllState runs again.
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string DisplayText { get; set; }
    }
}
