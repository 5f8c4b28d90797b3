/*
 * Builds a small unit in a new Document, serializes it with PlanTemplateBuilder.BuildUploadJson
 * through Upload, then checks the JSON and reads it back as a PlanTemplate. Coordinates are
 * written in millimetres through Mm and compared against the same millimetre numbers in the JSON.
 * Upload returns a Plan holding the document, the partitions, the separator and the JSON, so the
 * assertions can match what was written to the elements it came from. Mm, OuterWalls and Corners
 * are internal so GeneratePlanPayloadTests can reuse them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Finch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using RevitWall = Autodesk.Revit.DB.Wall;

namespace Finch.Tests
{
    /// <summary>
    /// The plan-template upload on a stand-in document: a 6000 x 3600 mm rectangle of 200 mm
    /// walls, two partitions (100 and 200 mm), a separator line, a door on the south wall and a
    /// room west of the partition. The bounds are the rectangle inset by the half wall width.
    /// </summary>
    public class PlanTemplateTests
    {
        /// <summary>
        /// Converts millimetres to a Revit point at z 0 through FinchToXYZ, the same conversion the
        /// JSON is checked against.
        /// </summary>
        internal static XYZ Mm(double x, double y) => RevitHelper.FinchToXYZ(new[] { x, y, 0 });

        /// <summary>
        /// The 6000 x 3600 mm rectangle of walls of the default type, south, east, north, west;
        /// the caller holds the transaction open.
        /// </summary>
        internal static List<RevitWall> OuterWalls(Document doc, Level level)
        {
            // Corners run counter-clockwise, and (i + 1) % 4 closes the last wall back to the
            // first corner.
            XYZ[] corners = { Mm(0, 0), Mm(6000, 0), Mm(6000, 3600), Mm(0, 3600) };
            return Enumerable.Range(0, 4).Select(i => RevitWall.Create(doc, Line.CreateBound(corners[i], corners[(i + 1) % 4]), level.Id, false)).ToList();
        }

        /// <summary>
        /// Carries what the assertions need after the transaction has been committed.
        /// </summary>
        internal class Plan
        {
            public Document Doc;
            public List<RevitWall> Partitions;
            public CurveElement Separator;
            public string Json;
        }

        internal static Plan Upload(string name = "Unit A")
        {
            Document doc = new Document();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            Plan plan = new Plan { Doc = doc };
            FamilyInstance door;
            Autodesk.Revit.DB.Architecture.Room room;
            using (Transaction tx = new Transaction(doc, "plan"))
            {
                tx.Start();
                List<RevitWall> outer = OuterWalls(doc, level);
                // A duplicate of the outer wall type, given one structural layer of 100 mm with
                // the material of layer 0, so the first partition is 100 mm wide.
                WallType thin = (WallType)outer[0].WallType.Duplicate("Partition 100");
                thin.SetCompoundStructure(CompoundStructure.CreateSingleLayerCompoundStructure(MaterialFunctionAssignment.Structure, RevitHelper.MmToFeet(100), thin.GetCompoundStructure().GetMaterialId(0)));
                // The first partition runs at x 2400 from 0 to 3600 on the thin type; the second
                // runs at y 1800 from x 2400 to 6000 on the default 200 mm type.
                plan.Partitions = new List<RevitWall>
                {
                    RevitWall.Create(doc, Line.CreateBound(Mm(2400, 0), Mm(2400, 3600)), thin.Id, level.Id, 10, 0, false, false),
                    RevitWall.Create(doc, Line.CreateBound(Mm(2400, 1800), Mm(6000, 1800)), level.Id, false)
                };
                // A model line at x 4000 from y 100 to 1800, read back later as the one guide of
                // type "none".
                plan.Separator = doc.Create.NewModelCurve(Line.CreateBound(Mm(4000, 100), Mm(4000, 1800)), SketchPlane.Create(doc, level.Id));
                // A unique file name in the temp folder, deleted in finally whether loading
                // succeeds or throws.
                string doorFile = Path.Combine(Path.GetTempPath(), "PlanTemplateTests Door " + Guid.NewGuid().ToString("N") + ".rfa");
                File.WriteAllText(doorFile, "OST_Doors\n");
                FamilySymbol doorType;
                try
                {
                    // The symbol name "900" reappears in the JSON as definitionId "door900" and as
                    // a 900 mm width.
                    doc.LoadFamilySymbol(doorFile, "900", out doorType);
                }
                finally
                {
                    File.Delete(doorFile);
                }
                // A family symbol must be activated before an instance of it can be placed.
                doorType.Activate();
                // Placed on the south wall's centerline at x 4000 and hosted by that wall.
                door = doc.Create.NewFamilyInstance(Mm(4000, 0), doorType, outer[0], level, StructuralType.NonStructural);
                // Seeded at (1200, 1800), west of the partition at x 2400.
                room = doc.Create.NewRoom(level, RevitHelper.FinchToUV(new double[] { 1200, 1800 }));
                room.Name = "Bedroom 1";
                tx.Commit();
            }

            // The rectangle inset by 100 mm, half the 200 mm wall width.
            List<XYZ> bounds = new List<XYZ> { Mm(100, 100), Mm(5900, 100), Mm(5900, 3500), Mm(100, 3500) };
            // The door is mapped to (4000, 100), on the bounds edge; the JSON location asserted
            // below is this point, not the placement at y 0.
            plan.Json = PlanTemplateBuilder.BuildUploadJson(bounds, plan.Partitions, new List<FamilyInstance> { door }, new List<FamilyInstance>(),
                new List<SpatialElement> { room }, new List<CurveElement> { plan.Separator }, name, doc,
                new Dictionary<ElementId, XYZ> { { door.Id, Mm(4000, 100) } }, new Dictionary<ElementId, XYZ>(), null,
                new List<FurnitureItemObject>(), new List<FamilyInstance>(), new List<Group>(), new List<string> { "test" }, null, "EU",
                new List<ImportInstance>(), false);
            return plan;
        }

        /// <summary>
        /// The closing point repeats the first, so the set holds just the four corners.
        /// </summary>
        internal static HashSet<string> Corners(JToken polygon) =>
            new HashSet<string>(polygon["polylines"][0]["points"].Select(p => $"{(double)p[0]},{(double)p[1]}"));

        [Fact]
        public void UploadHoldsBoundsInMmAGuidePerWallTheDoorAndTheRoom()
        {
            JObject json = JObject.Parse(Upload().Json);

            JArray ring = (JArray)json["bounds"]["polylines"][0]["points"];
            Assert.Equal(5, ring.Count);
            Assert.Equal(new HashSet<string> { "100,100", "5900,100", "5900,3500", "100,3500" }, Corners(json["bounds"]));

            List<JToken> guides = ((JObject)json["wallGuides"]["guides"]).Properties().Select(p => p.Value["geometry"]).ToList();
            // Only the partitions are passed as walls, so exactly two simple guides appear, 100
            // and 200 mm wide.
            Assert.Equal(new[] { 100.0, 200.0 }, guides.Where(g => (string)g["type"] == "simple").Select(g => (double)g["width"]).OrderBy(w => w));
            Assert.Single(guides, g => (string)g["type"] == "none");

            JToken door = Assert.Single((JArray)json["transitions"]);
            Assert.Equal("door", (string)door["type"]);
            Assert.Equal(new[] { 4000.0, 100.0 }, door["location"].Take(2).Select(v => (double)v));
            // The definition id joins "door" and the symbol name.
            Assert.Equal("door900", (string)door["definitionId"]);
            Assert.Equal(900, DoorHelper.GetEffectiveWidth(door.ToObject<Transition>()));

            JToken room = Assert.Single((JArray)json["subContainers"]);
            Assert.Equal(new[] { 1200.0, 1800.0 }, room["referencePoint"].Take(2).Select(v => (double)v));
            // The room stops at the partition face: 2400 less half of 100 mm gives 2350; the other
            // sides are the bounds.
            Assert.Equal(new HashSet<string> { "100,100", "2350,100", "2350,3500", "100,3500" }, Corners(room["bounds"]));
            JToken spaceType = Assert.Single((JArray)json["spaceTypes"]);
            // The room refers to its space type by id.
            Assert.Equal((string)room["spaceTypeId"], (string)spaceType["id"]);
            Assert.Equal("Bedroom 1", (string)spaceType["displayName"]);
        }

        /// <summary>
        /// Reads the guides back as GeneratePlanEventHandler.CreateUnitWalls does (edge vertices,
        /// "simple" with the width in mm, "none" for separation lines): each lies on the element it
        /// was written from, inside the bounds. Written out again, as Export Story Windows uploads
        /// it, the template keeps its space type whole.
        /// </summary>
        [Fact]
        public void GuidesReadBackOntoTheirWallsAndSeparatorAndTheSpaceTypeWritesBackWhole()
        {
            Plan plan = Upload();
            // Read back with GeometryBaseConverter so that the geometry in the template
            // deserializes.
            PlanTemplate template = JsonConvert.DeserializeObject<PlanTemplate>(plan.Json, new GeometryBaseConverter());

            var read = template.WallGuides.Guides.Select(guide =>
            {
                // Each guide key names an edge whose two vertex indices give the endpoints the
                // curve is rebuilt from.
                int[] vertexIds = template.WallGuides.EdgeGraph.Edges[guide.Key];
                Curve curve = RevitHelper.FinchToRevitCurve(template.WallGuides.EdgeGraph.Vertices[vertexIds[0]], template.WallGuides.EdgeGraph.Vertices[vertexIds[1]]);
                // The width goes back to feet so it can be compared with Wall.Width.
                return (type: guide.Value.Type.Type, width: RevitHelper.MmToFeet(guide.Value.Type.Width), curve);
            }).ToList();

            // Two partitions plus the separator.
            Assert.Equal(3, read.Count);
            foreach (RevitWall wall in plan.Partitions)
            {
                Curve centerline = ((LocationCurve)wall.Location).Curve;
                // Single requires exactly one guide on each partition's centerline.
                var guide = Assert.Single(read, g => OnLine(g.curve, centerline));
                Assert.Equal("simple", guide.type);
                // Compared in feet to three decimal places.
                Assert.Equal(wall.Width, guide.width, 3);
            }
            Assert.Equal("none", Assert.Single(read, g => OnLine(g.curve, plan.Separator.GeometryCurve)).type);
            // Clipped to the bounds: the partition from 0 to 3600 mm keeps 100 to 3500.
            Assert.All(read, g => Assert.All(new[] { g.curve.GetEndPoint(0), g.curve.GetEndPoint(1) }, p => Assert.InRange(p.Y, RevitHelper.MmToFeet(99), RevitHelper.MmToFeet(3501))));
            // Serializing the read-back template again must give the same spaceTypes JSON.
            Assert.True(JToken.DeepEquals(JObject.Parse(plan.Json)["spaceTypes"], JObject.FromObject(template)["spaceTypes"]));
        }

        /// <summary>
        /// Both endpoints within 0.01 ft of the segment, so a clipped piece still counts as lying
        /// on the full line.
        /// </summary>
        private static bool OnLine(Curve piece, Curve line) =>
            GeometryHelper.DistanceToSegment2D(piece.GetEndPoint(0), line.GetEndPoint(0), line.GetEndPoint(1)) < 0.01 &&
            GeometryHelper.DistanceToSegment2D(piece.GetEndPoint(1), line.GetEndPoint(0), line.GetEndPoint(1)) < 0.01;
    }
}
