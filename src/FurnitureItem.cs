/*
 * Wraps one FurnitureItemObject as a grid row. Upload, Name and Tags are editable and raise
 * PropertyChanged only on real changes. Category, a geometry-type label, a size in KiB and
 * instance text with an optional warning are computed once in the constructor. The wrapped value
 * is kept privately and handed back by GetFurnitureItemObject.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Finch
{
    public class FurnitureItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start selected for upload.
        /// </summary>
        private bool _upload = true;
        public bool Upload {
            get { return _upload; }
            set
            {
                if (_upload != value)
                {
                    _upload = value;
                    OnPropertyChanged(nameof(Upload));
                }
            }
        }
        
        public string Geometry { get; set; }
        public int Size
        {
            get
            {
                if (FurnitureObject.HasValue)
                {
                    // Integer division truncates: 2047 bytes gives 1, and 1023 gives 0.
                    return FurnitureObject.Value.aproximateByteCount / 1024;
                }
                return 0;
            }
        }

        private string _editableName;
        
        public string Name {
            get { return _editableName; }
            set
            {
                if (_editableName != value)
                {
                    // Assigning the backing field in the constructor sets the initial name without
                    // raising PropertyChanged.
                    _editableName = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        private string _tags = "";

        public string Tags {
            get { return _tags; }
            set
            {
                if (_tags != value)
                {
                    _tags = value;
                    OnPropertyChanged(nameof(Tags));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public string Category { get; set; }
        public string BoundsInfo { get; set; }
        public bool HasGeometryWarning { get; set; }
        public string GeometryWarningMessage { get; set; }
        public string InstanceInfo { get; set; }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        private FurnitureItemObject? FurnitureObject { get; set; }

        public FurnitureItemObject GetFurnitureItemObject()
        {
            // Value throws if nothing was stored; the constructor always stores one.
            return FurnitureObject.Value;
        }

        public FurnitureItem(FurnitureItemObject furnitureObject)
        {
            FurnitureObject = furnitureObject;

            // A null category is shown as "Uncategorized".
            Category = furnitureObject.categoryName ?? "Uncategorized";
            _editableName = FurnitureItemObject.BuildDisplayName(
                furnitureObject.familyName,
                furnitureObject.name);

            // A null set becomes empty, which GeometryTypesToString turns into "unknown".
            var geomTypes = furnitureObject.geometryTypes ?? new HashSet<GeometryTypes>();
            Geometry = GeometryTypesToString(geomTypes);

            int total = furnitureObject.totalInstanceCount;
            int inconsistent = furnitureObject.inconsistentInstanceCount;
            // Example: 2 of 5 inconsistent gives "⚠ 2/5 differ"; 0 of 3 gives "3 instances"; a
            // single instance gives an empty string.
            if (inconsistent > 0)
            {
                HasGeometryWarning = true;
                GeometryWarningMessage =
                    $"{inconsistent} of {total} instances have different geometry. " +
                    $"The first instance found will be used for upload.";
                InstanceInfo = $"⚠ {inconsistent}/{total} differ";
            }
            else if (total > 1)
            {
                HasGeometryWarning = false;
                GeometryWarningMessage = null;
                InstanceInfo = $"{total} instances";
            }
            else
            {
                HasGeometryWarning = false;
                GeometryWarningMessage = null;
                InstanceInfo = "";
            }
        }

        private static string GeometryTypesToString(HashSet<GeometryTypes> geometryTypes)
        {
            // Unknown is removed from the passed set itself before counting. Example: {Unknown}
            // gives "unknown", and {Unknown, TwoD} gives "2d".
            if (geometryTypes.Contains(GeometryTypes.Unknown))
            {
                geometryTypes.Remove(GeometryTypes.Unknown);
            }

            if (geometryTypes.Count == 0)
            {
                return "unknown";
            }
            if (geometryTypes.Count == 1)
            {
                // Any other single value falls through to "2d/3d".
                switch (geometryTypes.First())
                {
                    case GeometryTypes.TwoD:
                        return "2d";
                    case GeometryTypes.ThreeD:
                        return "3d";
                }
            }
            return "2d/3d";
        }
    }
}
