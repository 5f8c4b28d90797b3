/*
 * A toggle button shows and hides a popup list, and the control offers a summary text of the
 * chosen entries for binding. Selection changes and changes to Prefix or DefaultText all raise
 * PropertyChanged for SelectionText, so bound views re-read it. Closing the popup unchecks the
 * toggle, which keeps the two in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Finch
{
    /// <summary>
    /// Interaction logic for PopUpListView.xaml
    /// </summary>
    public partial class PopUpListView : UserControl, INotifyPropertyChanged
    {
        private string _defaultText = "Select an option";
        private string _prefix = "";

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(PopUpListView));

        /// <summary>
        /// Only selected entries that are ListViewItem objects contribute their Content. Example:
        /// selected items A and B with prefix "Rooms: " give "Rooms: A, B". With nothing selected,
        /// or before LvPopup exists, the result is DefaultText.
        /// </summary>
        public string SelectionText
        {
            get
            {
                if (LvPopup?.SelectedItems?.Count > 0)
                {
                    var selectedItems = LvPopup.SelectedItems
                        .OfType<ListViewItem>()
                        .Select(x => x.Content);
                    
                    return _prefix + string.Join(", ", selectedItems);
                }

                return DefaultText;
            }
        }

        /// <summary>
        /// This setter and the one for DefaultText raise the change for SelectionText, the derived
        /// value views show, not for their own name.
        /// </summary>
        public string Prefix
        {
            get { return _prefix; }
            set
            {
                _prefix = value;
                OnPropertyChanged("SelectionText");
            }
        }

        public string DefaultText
        {
            get { return _defaultText; }
            set
            {
                _defaultText = value;
                OnPropertyChanged("SelectionText");
            }
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public PopUpListView()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Public, so outside code can also make bindings re-read a property.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void TbFilter_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the popup's state, so one button both opens and closes it.
            DropdownPopup.IsOpen = !DropdownPopup.IsOpen;
        }

        private void DropdownPopup_Closed(object sender, EventArgs e)
        {
            // Runs however the popup closed, not only through the toggle, so the toggle never
            // stays checked over a closed popup.
            TbFilter.IsChecked = false;
        }

        private void LvPopup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged("SelectionText");
        }
    }

}
