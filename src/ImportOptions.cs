/*
 * View models and a WPF control for the import options. ImportStep backs a checklist row, and its
 * Status setter raises change events for the icon, colour and weight derived from it.
 * BimImportItem holds one building/story pair with its mesh and an import flag. BimImportOption
 * adds type-to-filter to the editable combo box cbRevitType by swapping its ItemsSource between a
 * full snapshot and filtered copies; ItemsSource must be set before SetupFiltering is called. The
 * remaining classes pair a display name with a Revit ElementId and a size or type detail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Finch.Geometry;
using Color = System.Windows.Media.Color;

namespace Finch
{
    class BaseLevelItem
    {
        // Display name shown in the dropdown
        public string DisplayName { get; set; }
        // Absolute Revit project elevation in millimetres
        public double ElevationMm { get; set; }
        // True only for the "None" sentinel entry
        public bool IsNone { get; set; }
    }

    // Model for checkboxes inside each BIM item
    public class ImportStep : INotifyPropertyChanged
    {
    // For nested lists (checkboxes inside of a bim item)
    public ObservableCollection<ImportStep> Children { get; set; } = new ObservableCollection<ImportStep>();

    /// <summary>
    /// Backing field for Status; Icon, TextColor and TextWeight are computed from it, so only the
    /// Status setter notifies them.
    /// </summary>
    private ImportStepStatus _status;
    private string _duration;

    public string Name { get; set; }

    public string Duration
    {
        get => _duration;
        set
        {
        _duration = value;
        // Raised on every set, even when the value is unchanged.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Duration)));
        }
    }

    public ImportStepStatus Status
    {
        get => _status;
        set
        {
        _status = value;
        // update UI when status changes
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
        // Icon, TextColor and TextWeight have no setters and no events of their own, so without
        // these notifications bound text would keep the old glyph and styling.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextColor)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TextWeight)));
        }
    }

    public string Icon
    {
        get
        {
        switch (Status)
        {
            case ImportStepStatus.Completed: return "✓";
            case ImportStepStatus.InProgress: return "▶";
            default: return "•"; // Not started
        }
        }
    }

    public Brush TextColor
    {
        get
        {
        switch (Status)
        {
            // Each read parses the hex string and creates a new brush.
            case ImportStepStatus.Completed: return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#303030"));
            case ImportStepStatus.InProgress: return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3f5af8"));
            default: return Brushes.Gray; // Not started
        }
        }
    }

    public FontWeight TextWeight
    {
        get
        {
        switch (Status)
        {
            // Only InProgress is semibold; Completed and not-started rows stay normal.
            case ImportStepStatus.InProgress: return FontWeights.SemiBold;
            default: return FontWeights.Normal;
        }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    }



    // ViewModel for each BIM section
    public class BimImportItem
    {
        /// <summary>
        /// Wraps the private ShouldImport flag, which the constructor sets to true, so every item
        /// starts selected for import.
        /// </summary>
        public bool Import
        {
            get => ShouldImport;
            set
            {
                if (ShouldImport != value)
                {
                    ShouldImport = value;
                }
            }
        }
        public string BuildingName { get; private set; }
        /// <summary>
        /// Null when no story number could be read from the story id, because the constructor maps
        /// 0 to null.
        /// </summary>
        public int? Story { get; private set; }

        private string StoryId { get; set; }
        private string BuildingId { get; set; }
        private GeometryBase storyMesh { get; set; }
        private bool ShouldImport { get; set; }

        public BimImportItem(string buildingId, string storyId, string buildingName, GeometryBase exteriorMesh)
        {
            StoryId = storyId;
            BuildingId = buildingId;
            BuildingName = buildingName;
            Story = GetStoryFromStoryId(storyId);
            // GetStoryFromStoryId returns 0 only when no number was found, since a parsed value
            // gets +1 and so starts at 1.
            if (Story == 0)
            {
                Story = null;
            }
            storyMesh = exteriorMesh;
            ShouldImport = true;
        }

        public override string ToString()
        {
            // With a null Story the concatenation adds nothing, so the text ends in "Story ".
            return BuildingName + " - Story " + Story;
        }

        /// <summary>
        /// The story number comes from the digits of the second '-' part, plus one. "B1-03" gives 3
        /// + 1 = 4. Null, empty or single-part ids, and a second part with no digits, give 0.
        /// </summary>
        private int GetStoryFromStoryId(string storyId)
        {
            if (storyId == null || storyId == "")
            {
                return 0;
            }

            // RemoveEmptyEntries makes "B1--03" split into "B1" and "03", so a doubled dash does
            // not move the story part out of index 1.
            string[] parts = storyId.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                // Only digits are kept, so "S2a" gives "2" and then 3; a part with no digits gives
                // an empty string, TryParse fails, and the result is 0.
                return int.TryParse(new string(parts[1].Where(c => Char.IsDigit(c)).ToArray()), out int story) ? story + 1 : 0;
            }
            return 0;
        }

        public string GetBuildingId()
        {
            return BuildingId;
        }

        public string GetStoryId()
        {
            return StoryId;
        }

        public GeometryBase GetStoryMesh()
        {
            return storyMesh;
        }
    }

    // View for a BIM import option with a filterable wall type dropdown
    public partial class BimImportOption : UserControl
    {
        /// <summary>
        /// Snapshot of the full list, of the same concrete type as the bound source; every filter
        /// pass reads from it and the dropdown closing restores it.
        /// </summary>
        private IList _allItems;
        /// <summary>
        /// Looked up on the first item's type and then read by reflection from every item to get
        /// the text used for matching and sorting.
        /// </summary>
        private PropertyInfo _displayProperty;
        /// <summary>
        /// Guards against re-entry, because setting ItemsSource or the text box Text inside the
        /// handlers raises TextChanged again.
        /// </summary>
        private bool _isFiltering;
        /// <summary>
        /// Number of leading items that stay at the top of every filtered list whether or not they
        /// match.
        /// </summary>
        private int _pinnedCount;

        public BimImportOption()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call this after setting your ItemsSource to enable filtering.
        /// </summary>
        public void SetupFiltering(string displayMemberPath, int pinnedCount = 1)
        {
            _pinnedCount = pinnedCount;

            // With no list or an empty list nothing is hooked up, so the combo box behaves as a
            // plain dropdown.
            if (!(cbRevitType.ItemsSource is IList list) || list.Count == 0)
                return;

            // A separate list instance, so later ItemsSource swaps leave the snapshot untouched.
            _allItems = CloneList(list);

            // Get the display property for filtering
            if (list.Count > 0)
            {
                _displayProperty = list[0].GetType().GetProperty(displayMemberPath, BindingFlags.Public | BindingFlags.Instance);
                // If the named property is missing, no handlers are attached and filtering stays
                // off.
                if (_displayProperty == null)
                    return;
            }

            // Force template to apply so we can find the textbox
            cbRevitType.ApplyTemplate();

            if (cbRevitType.Template.FindName("PART_EditableTextBox", cbRevitType) is TextBox editableTextBox)
            {
                // Removing before adding keeps a repeated SetupFiltering call from attaching the
                // handler twice.
                editableTextBox.TextChanged -= OnFilterTextChanged;
                editableTextBox.TextChanged += OnFilterTextChanged;
            }

            cbRevitType.DropDownClosed -= OnDropDownClosed;
            cbRevitType.DropDownClosed += OnDropDownClosed;
        }

        private void OnFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isFiltering || _allItems == null)
                return;

            var textBox = sender as TextBox;
            string filterText = textBox?.Text ?? "";

            // When the text equals the selected item's display text, the change came from a
            // selection rather than typing, so the list is left as it is.
            if (cbRevitType.SelectedItem != null)
            {
                string currentDisplay = GetDisplayValue(cbRevitType.SelectedItem);
                if (currentDisplay == filterText)
                    return;
            }

            _isFiltering = true;
            try
            {
                if (string.IsNullOrEmpty(filterText))
                {
                    // Clearing the text restores a full copy instead of filtering for an empty
                    // string.
                    cbRevitType.ItemsSource = CloneList(_allItems);
                }
                else
                {
                    cbRevitType.ItemsSource = CreateFilteredList(_allItems, filterText);
                }

                // Opens the dropdown so the matches show while the user types.
                cbRevitType.IsDropDownOpen = true;

                if (textBox != null)
                {
                    // Writes back the typed text and moves the caret to its end, so typing
                    // continues after the source has been replaced.
                    textBox.Text = filterText;
                    textBox.CaretIndex = filterText.Length;
                }
            }
            finally
            {
                _isFiltering = false;
            }
        }

        private void OnDropDownClosed(object sender, EventArgs e)
        {
            if (_allItems == null)
                return;

            // Kept before the swap because replacing ItemsSource can drop the current selection.
            var previousSelection = cbRevitType.SelectedItem;

            _isFiltering = true;
            try
            {
                cbRevitType.ItemsSource = CloneList(_allItems);

                if (previousSelection != null)
                {
                    string selectedDisplay = GetDisplayValue(previousSelection);
                    // Selection is restored by display text, so when two items share a name the
                    // first one in the full list wins.
                    foreach (var item in (IList)cbRevitType.ItemsSource)
                    {
                        if (GetDisplayValue(item) == selectedDisplay)
                        {
                            cbRevitType.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
            finally
            {
                _isFiltering = false;
            }
        }

        private IList CreateFilteredList(IList source, string filterText)
        {
            // Creates an empty list of the source's concrete type, which therefore needs a public
            // parameterless constructor.
            var filtered = (IList)Activator.CreateInstance(source.GetType());
            string filter = filterText.ToLowerInvariant();

            // Keep pinned items at top
            for (int i = 0; i < source.Count && i < _pinnedCount; i++)
            {
                filtered.Add(source[i]);
            }

            // Filter and sort the rest
            var rest = new List<(object item, string display, bool matchesNameOnly)>();

            for (int i = _pinnedCount; i < source.Count; i++)
            {
                string display = GetDisplayValue(source[i]);
                if (display == null) continue;

                string lower = display.ToLowerInvariant();
                // Lower-casing both sides makes this a case-insensitive substring test.
                if (!lower.Contains(filter)) continue;

                // Check if filter appears in the name part (before " : ")
                int separatorIndex = lower.IndexOf(" : ");
                // For "Basic Wall : Generic 200mm" the name part is "basic wall", so the filter
                // "200" matches but gives matchesNameOnly false, while "wall" gives true.
                string namePart = separatorIndex >= 0 ? lower.Substring(0, separatorIndex) : lower;
                bool matchesNameOnly = namePart.Contains(filter);

                rest.Add((source[i], display, matchesNameOnly));
            }

            // Sort: name matches first, then by display name
            rest.Sort((a, b) =>
            {
                if (a.matchesNameOnly != b.matchesNameOnly)
                    return b.matchesNameOnly.CompareTo(a.matchesNameOnly);
                // Within each group, items are ordered by their full display text, ignoring case.
                return string.Compare(a.display, b.display, StringComparison.OrdinalIgnoreCase);
            });

            foreach (var entry in rest)
            {
                filtered.Add(entry.item);
            }

            return filtered;
        }

        private string GetDisplayValue(object item)
        {
            // Gives null when no display property was found or the value is not a string;
            // CreateFilteredList skips such items.
            return _displayProperty?.GetValue(item) as string;
        }

        private IList CloneList(IList source)
        {
            // Shallow copy: the new list holds the same item objects, which lets a selection from
            // the snapshot match items in the copy.
            var clone = (IList)Activator.CreateInstance(source.GetType());
            foreach (var item in source)
                clone.Add(item);
            return clone;
        }
    }

    // ViewModel for wall options
    public class WallItemOption
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        /// <summary>
        /// Width of the Revit wall type, kept with its ElementId.
        /// </summary>
        public double RevitWidth { get; set; }

        public WallItemOption(string name, ElementId id, double revitWidth)
        {
            Name = name;
            Id = id;
            RevitWidth = revitWidth;
        }
    }

    // ViewModel for door options
    public class DoorItemOption
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        /// <summary>
        /// Definition id string stored next to the Revit ElementId and the door width.
        /// </summary>
        public string DefinitionId { get; set; }
        public double DoorWidth { get; set; }

        public DoorItemOption(string name, ElementId id, string definitionId, double doorWidth)
        {
            Name = name;
            Id = id;
            DefinitionId = definitionId;
            DoorWidth = doorWidth;
        }
    }

    // ViewModel for window options
    public class WindowItemOption
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        /// <summary>
        /// Definition id string stored next to the Revit ElementId and the window width.
        /// </summary>
        public string DefinitionId { get; set; }
        public double WindowWidth { get; set; }

        public WindowItemOption(string name, ElementId id, string definitionId, double windowWidth)
        {
            Name = name;
            Id = id;
            DefinitionId = definitionId;
            WindowWidth = windowWidth;
        }
    }
    /// <summary>
    /// Furniture choice pairing a display name and ElementId with a furniture name, an object type
    /// and optional tags.
    /// </summary>
    public class FurnitureItemOption
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public string FurnitureName { get; set; }
        public string ObjectType { get; set; }
        public List<string> Tags { get; set; }

        public FurnitureItemOption(string name, ElementId id, string furnitureName, string objectType, List<string> tags = null)
        {
            Name = name;
            Id = id;
            FurnitureName = furnitureName;
            ObjectType = objectType;
            // Tags stays null when the caller passes none, so readers must check for null before
            // iterating.
            Tags = tags;
        }
    }

    // ViewModel for room tags
    public class RoomTagItemOption
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }

        public RoomTagItemOption(string name, ElementId id)
        {
            Name = name;
            Id = id;
        }
    }

    /// <summary>
    /// Floor type choice; Thickness is kept next to its ElementId.
    /// </summary>
    public class FloorTypeItemOption
    {
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public double Thickness { get; set; }

        public FloorTypeItemOption(string name, ElementId id, double thickness)
        {
            Name = name;
            Id = id;
            Thickness = thickness;
        }
    }
}
