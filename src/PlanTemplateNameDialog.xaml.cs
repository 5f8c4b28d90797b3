/*
 * Collects the settings for one plan-template upload: name, library destination, spaces, tags,
 * program, continent, which furniture objects go along and which subcategories give their inner
 * and outer bounds. The constructor fills the lists and preselects the bounds subcategories saved
 * by Export Furniture when they appear in the given set. The upload click checks that a name is
 * given, copies every control's value into the read-only properties and then closes the dialog
 * with a true result, so a cancelled dialog leaves them null or false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Finch
{
    /// <summary>
    /// Asks for the name and destination of an uploaded plan template, which objects go with it
    /// and how their bounds are taken. The values are read after ShowDialog returns true.
    /// </summary>
    public partial class PlanTemplateNameDialog : Window
    {
        public string TemplateName { get; private set; }
        public bool UseSpaces { get; private set; }
        public bool UploadToOrg { get; private set; }
        public bool IncludeObjects { get; private set; }
        public List<string> Tags { get; private set; }
        public string SelectedProgram { get; private set; }
        public string Continent { get; private set; }
        public List<FurnitureItemObject> SelectedFurnitureItems { get; private set; }
        public bool AutoGenerateBounds { get; private set; }
        public List<string> InnerBoundsSubcategories { get; private set; }
        public List<string> OuterBoundsSubcategories { get; private set; }

        /// <summary>
        /// One row per furniture item, in the same order; each row's Upload flag is read only when
        /// the upload button is clicked.
        /// </summary>
        private readonly List<FurnitureItem> objectRows;

        public PlanTemplateNameDialog(List<string> programs, string suggestedName, List<FurnitureItemObject> furnitureItems, SortedSet<string> presentSubcategories)
        {
            InitializeComponent();

            TbTemplateName.Text = suggestedName ?? "";
            CmbProgram.ItemsSource = programs;
            // With an empty program list the box is disabled, so SelectedProgram comes back null.
            CmbProgram.IsEnabled = programs.Count > 0;
            CmbContinent.ItemsSource = PlanTemplate.ContinentRegion;

            objectRows = furnitureItems.Select(item => new FurnitureItem(item)).ToList();
            LbObjects.ItemsSource = objectRows;

            // The subcategories saved by Export Furniture are chosen to begin with.
            LbInnerBounds.ItemsSource = presentSubcategories;
            LbOuterBounds.ItemsSource = presentSubcategories;
            string savedInner = FurnitureExport.GetSavedInnerBoundsName();
            string savedOuter = FurnitureExport.GetSavedOuterBoundsName();
            // A saved name is selected only when it is in the present set; both lists use that
            // same set as their source.
            if (savedInner != null && presentSubcategories.Contains(savedInner)) LbInnerBounds.SelectedItems.Add(savedInner);
            if (savedOuter != null && presentSubcategories.Contains(savedOuter)) LbOuterBounds.SelectedItems.Add(savedOuter);

            TbTemplateName.Focus();
            TbTemplateName.SelectAll();
        }

        private void BtnUpload_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TbTemplateName.Text))
            {
                MessageBox.Show("Please enter a template name.", "Upload Plan Template", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TemplateName = TbTemplateName.Text.Trim();
            UseSpaces = CbUseSpaces.IsChecked == true;
            UploadToOrg = CbUploadToOrg.IsChecked == true;
            IncludeObjects = CbIncludeObjects.IsChecked == true;
            // Split on commas, trimmed, with blanks and duplicates dropped: "a, b,,a " gives ["a",
            // "b"].
            Tags = TbTags.Text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList();
            SelectedProgram = CmbProgram.SelectedItem as string;
            Continent = CmbContinent.SelectedValue as string;
            // Only the ticked rows are turned back into FurnitureItemObject values.
            SelectedFurnitureItems = objectRows.Where(row => row.Upload).Select(row => row.GetFurnitureItemObject()).ToList();
            AutoGenerateBounds = CbAutoBounds.IsChecked == true;
            InnerBoundsSubcategories = LbInnerBounds.SelectedItems.Cast<string>().ToList();
            OuterBoundsSubcategories = LbOuterBounds.SelectedItems.Cast<string>().ToList();
            // Setting DialogResult to true closes the window and makes ShowDialog return true; the
            // early return above leaves the dialog open.
            DialogResult = true;
        }
    }
}
