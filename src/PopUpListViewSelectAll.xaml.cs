/*
 * A dropdown list with a select-all box over items that implement ISelectableItem. A new
 * ItemsSource is copied into InternalItems, its collection events are followed if it raises them,
 * and each item's PropertyChanged is hooked, so IsAllSelected is recomputed whenever an IsSelected
 * flips. Clicking select-all selects every item unless all are already selected, in which case it
 * clears them. Any collection change rebuilds the copy and the handlers from scratch. The summary
 * text comes from the list's own selection, and check box changes are passed on through
 * CheckBoxChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;

namespace Finch
{
    public partial class PopUpListViewSelectAll : UserControl, INotifyPropertyChanged
    {
        private string _defaultText = "Select an option";
        private string _prefix = "";

        /// <summary>
        /// Built from LvPopup's selection, not from the items' IsSelected flags, so it can differ
        /// from AllCheckedFilters.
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

        private void TbFilter_Click(object sender, RoutedEventArgs e)
        {
            DropdownPopup.IsOpen = !DropdownPopup.IsOpen;
        }

        private void DropdownPopup_Closed(object sender, EventArgs e)
        {
            TbFilter.IsChecked = false;
        }

        private void LvPopup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged("SelectionText");
        }

        public PopUpListViewSelectAll()
        {
            InitializeComponent();
            // UpdateInternalItems clears this collection, so it must exist before the first
            // ItemsSource change arrives.
            InternalItems = new ObservableCollection<object>();
        }

        /// <summary>
        /// Reads the list's items, not ItemsSource. Elements that are not SelectableFilterItem are
        /// skipped, a null source gives an empty list, and every read builds a new list.
        /// </summary>
        public List<SelectableFilterItem> AllCheckedFilters
        {
            get { return LvPopup?.ItemsSource == null ? new List<SelectableFilterItem>() : LvPopup?.ItemsSource?.OfType<SelectableFilterItem>().Where(x => x.IsSelected == true).ToList(); }
        }


        /// <summary>
        /// The change callback makes each new source refill InternalItems and move the event
        /// handlers.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(PopUpListViewSelectAll),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Binds two-way by default, so a binding without an explicit Mode writes changes back to
        /// its source.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(
                nameof(SelectedItem),
                typeof(object),
                typeof(PopUpListViewSelectAll),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));



        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }


        private ObservableCollection<object> _internalItems;
        /// <summary>
        /// Replacing the collection raises a change so bindings follow the new one. Adds and clears
        /// are reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<object> InternalItems
        {
            get { return _internalItems; }
            set
            {
                _internalItems = value;
                OnPropertyChanged("InternalItems");
            }
        }

        private bool _isAllSelected;
        /// <summary>
        /// Within this class only UpdateSelectAllState sets it. The setter raises the change even
        /// when the value is unchanged.
        /// </summary>
        public bool IsAllSelected
        {
            get { return _isAllSelected; }
            set
            {
                _isAllSelected = value;
                OnPropertyChanged("IsAllSelected");
            }
        }

        /// <summary>
        /// Remembers the last source that raised collection events so its handler can be removed
        /// when the source is replaced. A source without INotifyCollectionChanged leaves it as it
        /// was.
        /// </summary>
        private IEnumerable _previousCollection;

        private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
        {
            ExecuteSelectAll();
        }

        /// <summary>
        /// Example: three items with two selected make selectAll true, and all three become
        /// selected. If all three are already selected, all are cleared. An empty source makes All
        /// true, so nothing changes. Cast throws if an element does not implement ISelectableItem.
        /// </summary>
        private void ExecuteSelectAll()
        {
            if (ItemsSource == null)
                return;

            var items = ItemsSource.Cast<ISelectableItem>().ToList();
            bool selectAll = !items.All(x => x.IsSelected);

            foreach (var item in items)
            {
                item.IsSelected = selectAll;
            }

            // Each assignment above may already have updated the state through the item's event.
            // This call also covers items that raise no event.
            UpdateSelectAllState();
        }

        /// <summary>
        /// The refill runs before resubscribing: UpdateInternalItems unhooks the items it held,
        /// then SubscribeToItemChanges hooks the current ones. Items kept across the change
        /// therefore do not end up hooked twice.
        /// </summary>
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PopUpListViewSelectAll control)
            {
                control.UpdateInternalItems();
                control.SubscribeToItemChanges();
            }
        }

        /// <summary>
        /// The held items are unhooked before the clear, so items dropped from the source no longer
        /// update this control.
        /// </summary>
        private void UpdateInternalItems()
        {
            foreach (var item in InternalItems.OfType<INotifyPropertyChanged>())
            {
                item.PropertyChanged -= OnItemPropertyChanged;
            }
            InternalItems.Clear();
            if (ItemsSource != null)
            {
                var items = ItemsSource.Cast<ISelectableItem>().ToList();
                if (items.Any())
                {
                    foreach (var item in items)
                    {
                        InternalItems.Add(item);
                    }
                }
            }
            UpdateSelectAllState();
        }

        /// <summary>
        /// The old source's collection handler is removed first, so a replaced collection no longer
        /// triggers rebuilds.
        /// </summary>
        private void SubscribeToItemChanges()
        {
            if (_previousCollection is INotifyCollectionChanged oldNotify)
            {
                oldNotify.CollectionChanged -= OnSourceCollectionChanged;
            }

            if (ItemsSource is INotifyCollectionChanged notify)
            {
                notify.CollectionChanged += OnSourceCollectionChanged;
                _previousCollection = ItemsSource;
            }

            if (ItemsSource != null)
            {
                foreach (INotifyPropertyChanged item in ItemsSource.Cast<ISelectableItem>())
                {
                    if (item != null)
                    {
                        // UpdateInternalItems removes these handlers again before each refill.
                        item.PropertyChanged += OnItemPropertyChanged;
                    }
                }
            }
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset rebuilds the whole InternalItems list instead of applying
            // the change, and subscribes to the items now in the source.
            UpdateInternalItems();
            SubscribeToItemChanges();
        }

        /// <summary>
        /// Only IsSelected changes matter here; changes to other properties are ignored.
        /// </summary>
        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ISelectableItem.IsSelected))
            {
                UpdateSelectAllState();
            }
        }

        /// <summary>
        /// Example: two items both selected give true, and one unselected gives false. An empty or
        /// null source gives false, so the select-all box stays unchecked when there is nothing to
        /// select.
        /// </summary>
        private void UpdateSelectAllState()
        {
            if (ItemsSource == null)
            {
                IsAllSelected = false;
                return;
            }

            var items = ItemsSource.Cast<ISelectableItem>().ToList();
            IsAllSelected = items.Any() && items.All(x => x.IsSelected);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name when it is omitted, though every call in this class
        /// passes it explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event EventHandler CheckBoxChanged;
        /// <summary>
        /// Passes the routed event args of a check box change to this control's listeners, with the
        /// control itself as sender.
        /// </summary>
        private void CheckBox_Changed(object sender, RoutedEventArgs e)
        {
            CheckBoxChanged?.Invoke(this, e);
        }
    }
}
