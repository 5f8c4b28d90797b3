// Stand-in for Revit's API (RevitAPI): families, their types (symbols) and placed instances.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public class Family : Element
    {
        internal Family(Document document, BuiltInCategory familyCategory) : base(document)
        {
            category = familyCategory;
        }

        /// <summary>
        /// Revit reads the placement type from the family's template; this stub infers it from the
        /// category alone. So a furniture family is always OneLevelBased here, and work-plane-based
        /// or curve-based placement cannot occur.
        /// </summary>
        public FamilyPlacementType FamilyPlacementType
        {
            get
            {
                switch (category)
                {
                    case BuiltInCategory.OST_Doors:
                    case BuiltInCategory.OST_Windows: return FamilyPlacementType.OneLevelBasedHosted;
                    case BuiltInCategory.OST_TitleBlocks:
                    case BuiltInCategory.OST_RoomTags:
                    case BuiltInCategory.OST_DetailComponents: return FamilyPlacementType.ViewBased;
                    default: return FamilyPlacementType.OneLevelBased;
                }
            }
        }

        internal override bool NameClashesWith(Element other) => other is Family;

        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(Document.All<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        private bool active;

        /// <summary>The geometry the type draws in its own frame (none for a family loaded from a blank file).</summary>
        internal readonly List<GeometryObject> geometry = new List<GeometryObject>();

        internal FamilySymbol(Document document, Family family) : base(document)
        {
            FamilyId = family.Id;
            category = family.category;
            if (category == BuiltInCategory.OST_Doors)
            {
                // Revit takes these sizes from the loaded family; here every new door or window
                // type starts at zero width and height until they are set.
                AddParameter(BuiltInParameter.DOOR_WIDTH, 0.0);
                AddParameter(BuiltInParameter.DOOR_HEIGHT, 0.0);
            }
            else if (category == BuiltInCategory.OST_Windows)
            {
                AddParameter(BuiltInParameter.WINDOW_WIDTH, 0.0);
                AddParameter(BuiltInParameter.WINDOW_HEIGHT, 0.0);
            }
            AddParameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, null, true, () => FamilyName);
        }

        internal ElementId FamilyId { get; }

        public Family Family => Document.GetElement(FamilyId) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => active;

        public void Activate()
        {
            if (active) return;
            Changed(() => active = false);
            active = true;
        }

        internal override IEnumerable<ElementId> Owners()
        {
            yield return FamilyId;
        }

        internal override ElementType CreateBlank(Document target) => new FamilySymbol(target, Family);

        internal override void CopyTypeStateTo(ElementType copy) => ((FamilySymbol)copy).active = false;
    }

    /// <summary>An instance of a type placed in the model: a family instance or an import.</summary>
    public class Instance : Element
    {
        internal Instance(Document document) : base(document) { }

        /// <summary>The frame of the instance: origin at its point, X along its hand, Y along its facing.</summary>
        public virtual Transform GetTransform() => Transform.Identity;
    }

    public class FamilyInstance : Instance
    {
        private bool facingFlipped;
        private bool handFlipped;
        private ElementId hostId = ElementId.InvalidElementId;
        private ElementId superComponentId = ElementId.InvalidElementId;

        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ point, Element host, Level level, StructuralType structuralType) : base(document)
        {
            category = symbol.category;
            SetTypeId(symbol.Id);
            StructuralType = structuralType;
            if (host != null) hostId = host.Id;
            LevelId = level?.Id ?? ElementId.InvalidElementId;
            double rotation = 0;
            if (host is Wall wall && (wall.Location as LocationCurve)?.Curve is Curve wallCurve)
            {
                var onWall = wallCurve.Project(point);
                var projected = onWall?.XYZPoint ?? point;
                point = new XYZ(projected.X, projected.Y, point.Z);
                var d = wallCurve.ComputeDerivatives(onWall?.Parameter ?? 0, false).BasisX;
                rotation = Math.Atan2(d.Y, d.X);
                if (LevelId == ElementId.InvalidElementId) LevelId = wall.LevelId;
            }
            Location = new LocationPoint(point, rotation);
            AddParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, null, true, () => LevelId);
            AddParameter(BuiltInParameter.HOST_ID_PARAM, null, true, () => hostId);
            AddParameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM, 0.0);
            if (category == BuiltInCategory.OST_Doors || category == BuiltInCategory.OST_Windows)
            {
                // Revit takes the default sill height from the family; here a window starts at 900
                // mm, given in feet as 900 / 304.8, and a door starts at zero.
                AddParameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, category == BuiltInCategory.OST_Windows ? 900 / 304.8 : 0.0);
                // Head height here is read-only and computed as the sill height plus the type's
                // door or window height, whereas in Revit it can be set and setting it moves the
                // sill.
                AddParameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, null, true, () =>
                    ParamDouble(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM) + (Symbol?.ParamDouble(category == BuiltInCategory.OST_Doors ? BuiltInParameter.DOOR_HEIGHT : BuiltInParameter.WINDOW_HEIGHT) ?? 0));
            }
        }

        public FamilySymbol Symbol => Document.GetElement(GetTypeId()) as FamilySymbol;

        public override string Name
        {
            get => Symbol?.Name ?? base.Name;
            set => base.Name = value;
        }

        public Element Host => Document.GetElement(hostId);
        public Element SuperComponent => Document.GetElement(superComponentId);
        public ICollection<ElementId> GetSubComponentIds() => Document.All<FamilyInstance>().Where(i => i.superComponentId == Id).Select(i => i.Id).ToList();
        public StructuralType StructuralType { get; }
        public bool Mirrored => facingFlipped ^ handFlipped;
        public bool FacingFlipped => facingFlipped;
        public bool HandFlipped => handFlipped;
        /// <summary>
        /// Revit decides these by the family's flip controls; here an instance can flip exactly
        /// when its host is a wall.
        /// </summary>
        public bool CanFlipFacing => Host is Wall;
        public bool CanFlipHand => Host is Wall;

        private double Rotation => (Location as LocationPoint)?.Rotation ?? 0;

        /// <summary>Along the host wall (or the instance's rotation), reversed when the hand is flipped.</summary>
        public XYZ HandOrientation
        {
            get
            {
                var hand = new XYZ(Math.Cos(Rotation), Math.Sin(Rotation), 0);
                return handFlipped ? hand.Negate() : hand;
            }
        }

        /// <summary>Square to the hand, toward the host wall's exterior, reversed when the facing is flipped.</summary>
        public XYZ FacingOrientation
        {
            get
            {
                var facing = Host is Wall wall ? wall.Orientation : new XYZ(-Math.Sin(Rotation), Math.Cos(Rotation), 0);
                return facingFlipped ? facing.Negate() : facing;
            }
        }

        public bool flipFacing()
        {
            if (!CanFlipFacing) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This instance cannot flip its facing.");
            Changed(() => facingFlipped = !facingFlipped);
            facingFlipped = !facingFlipped;
            return true;
        }

        public bool flipHand()
        {
            if (!CanFlipHand) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This instance cannot flip its hand.");
            Changed(() => handFlipped = !handFlipped);
            handFlipped = !handFlipped;
            return true;
        }

        public override Transform GetTransform()
        {
            var t = Transform.Identity;
            t.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            t.BasisX = HandOrientation;
            t.BasisY = FacingOrientation;
            t.BasisZ = t.BasisX.CrossProduct(t.BasisY);
            return t;
        }

        internal override IEnumerable<ElementId> Owners()
        {
            foreach (var o in base.Owners()) yield return o;
            yield return GetTypeId();
            if (hostId != ElementId.InvalidElementId) yield return hostId;
            if (superComponentId != ElementId.InvalidElementId) yield return superComponentId;
        }

        /// <summary>The type's geometry placed by the instance's frame.</summary>
        internal override GeometryElement BuildGeometry(Options options)
        {
            var symbol = Symbol;
            if (symbol == null || symbol.geometry.Count == 0) return StandInGeometry.Empty();
            return StandInGeometry.OfInstance(symbol.geometry, GetTransform());
        }

        internal override BoundingBoxXYZ FallbackBoundingBox()
        {
            var p = (Location as LocationPoint)?.Point;
            return p == null ? null : new BoundingBoxXYZ { Min = p, Max = p };
        }

        internal override Element CopyInto(Document target, Transform transform)
        {
            var lp = (LocationPoint)Location;
            var copy = new FamilyInstance(target, Symbol, transform == null ? lp.Point : transform.OfPoint(lp.Point), null, null, StructuralType)
            {
                facingFlipped = facingFlipped,
                handFlipped = handFlipped,
                hostId = hostId,
                superComponentId = superComponentId,
            };
            CopyCommonTo(copy);
            var dir = new XYZ(Math.Cos(lp.Rotation), Math.Sin(lp.Rotation), 0);
            if (transform != null) dir = transform.OfVector(dir);
            copy.Location = new LocationPoint(copy.Location is LocationPoint cp ? cp.Point : lp.Point, Math.Atan2(dir.Y, dir.X));
            return copy;
        }

        internal override void Remap(IDictionary<ElementId, ElementId> copied)
        {
            if (copied.TryGetValue(hostId, out var h)) hostId = h;
            if (copied.TryGetValue(superComponentId, out var s)) superComponentId = s;
        }
    }
}
