/*
 * Holds one furniture item's data: the Revit family instance or group it comes from, its curves
 * and geometry, inner and outer bound polygons, the geometry types seen and instance counts. One
 * constructor starts from a family instance and takes its name; the other starts from a group name
 * and an optional group type id, with no instance. Both give every list and set a new empty value,
 * give both polygons new values, and set every flag and count to false or zero. BuildDisplayName
 * combines a family name and an instance name into one label.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Interop;
using Autodesk.Revit.DB.Structure;

namespace Finch
{
    /// <summary>
    /// Being a struct, a copy shares the same lists, set and polygons as the original, so filling
    /// one copy's collections shows in the other.
    /// </summary>
    public struct FurnitureItemObject
    {
        public FamilyInstance revitElement;
        public Document doc;
        public string name;
        public string familyName;
        public string categoryName;
        public List<Curve> curves;
        public List<Geometry.GeometryBase> finchGeometry;
        public Geometry.Polygon innerBounds;
        public Geometry.Polygon outerBounds;
        public int aproximateByteCount;
        public bool hasCustomInnerBounds;
        public bool hasCustomOuterBounds;
        public HashSet<GeometryTypes> geometryTypes;
        public int totalInstanceCount;
        public int inconsistentInstanceCount;
        public ElementId groupTypeId;

        /// <summary>
        /// familyName and categoryName start null here and are never set from the instance.
        /// </summary>
        public FurnitureItemObject(Document document, FamilyInstance instance)
        {
            name = instance.Name;
            familyName = null;
            categoryName = null;
            doc = document;
            curves = new List<Curve>();
            finchGeometry = new List<Geometry.GeometryBase>();
            revitElement = instance;
            innerBounds = new Geometry.Polygon();
            outerBounds = new Geometry.Polygon();
            aproximateByteCount = 0;
            hasCustomInnerBounds = false;
            hasCustomOuterBounds = false;
            geometryTypes = new HashSet<GeometryTypes>();
            totalInstanceCount = 0;
            inconsistentInstanceCount = 0;
            groupTypeId = null;
        }

        /// <summary>
        /// revitElement stays null for items built this way, so code reading it must expect null.
        /// </summary>
        public FurnitureItemObject(Document document, string groupName, ElementId groupTypeId = null)
        {
            name = groupName;
            familyName = null;
            categoryName = null;
            doc = document;
            curves = new List<Curve>();
            finchGeometry = new List<Geometry.GeometryBase>();
            revitElement = null;
            innerBounds = new Geometry.Polygon();
            outerBounds = new Geometry.Polygon();
            aproximateByteCount = 0;
            hasCustomInnerBounds = false;
            hasCustomOuterBounds = false;
            geometryTypes = new HashSet<GeometryTypes>();
            totalInstanceCount = 0;
            inconsistentInstanceCount = 0;
            this.groupTypeId = groupTypeId;
        }

        public static string BuildDisplayName(string familyName, string name)
        {
            var fam = (familyName ?? "").Trim();
            var inst = (name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(fam) && string.IsNullOrWhiteSpace(inst)) return "Unnamed";
            if (string.IsNullOrWhiteSpace(fam)) return inst;
            if (string.IsNullOrWhiteSpace(inst)) return fam;
            // The family name is left out when the instance name already contains it, ignoring
            // case. For example, ("Chair", "chair 600") gives "chair 600" and ("Table", "Round")
            // gives "Table - Round"; both blank gives "Unnamed".
            if (inst.IndexOf(fam, StringComparison.OrdinalIgnoreCase) >= 0) return inst;
            return $"{fam} - {inst}";
        }
    }
}
