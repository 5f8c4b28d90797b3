/*
 * Checks that GeneratePlanPayload.Build turns a room outline, its surrounding walls and the choice
 * of outer and entrance walls into a payload of type "generateUnitPlan" that carries the org id,
 * the bounds as a closed ring in millimetres and one adjacent segment per side. The walls come
 * from PlanTemplateTests.OuterWalls inside a committed transaction. The room curves are given out
 * of ring order and partly reversed, so the ring has to be assembled from them. The payload is
 * serialized and parsed back into a JObject, so the assertions read the JSON names the receiver
 * sees.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Finch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using RevitWall = Autodesk.Revit.DB.Wall;

namespace Finch.Tests
{
    public class GeneratePlanPayloadTests
    {
        /// <summary>
        /// A unit inside a 6000 x 3600 mm rectangle of 200 mm walls, its room outline given as
        /// unordered, partly reversed curves; the south wall is outer, the east wall the entrance.
        /// </summary>
        [Fact]
        public void PayloadHasItsTypeTheBoundsInMmAndTheSegmentClasses()
        {
            Document doc = new Document();
            // Takes the first Level of the new document; First() throws if the document holds
            // none.
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            List<RevitWall> walls;
            using (Transaction tx = new Transaction(doc, "walls"))
            {
                tx.Start();
                walls = PlanTemplateTests.OuterWalls(doc, level);
                tx.Commit();
            }
            // In mm these are south and north (both drawn west to east), then east and west (both
            // drawn south to north), so they neither follow one another nor share one winding;
            // each lies 100 mm, half the wall width, inside the wall centerlines.
            List<Curve> roomCurves = new List<Curve>
            {
                Line.CreateBound(PlanTemplateTests.Mm(100, 100), PlanTemplateTests.Mm(5900, 100)),
                Line.CreateBound(PlanTemplateTests.Mm(100, 3500), PlanTemplateTests.Mm(5900, 3500)),
                Line.CreateBound(PlanTemplateTests.Mm(5900, 100), PlanTemplateTests.Mm(5900, 3500)),
                Line.CreateBound(PlanTemplateTests.Mm(100, 100), PlanTemplateTests.Mm(100, 3500))
            };

            // OuterWalls returns south, east, north, west in that order, so walls[0] (south) is
            // the outer wall and walls[1] (east) the entrance; all four ids are passed as
            // surrounding walls.
            GeneratePlan payload = GeneratePlanPayload.Build(doc, roomCurves, walls.Select(w => w.Id).ToList(),
                new List<ElementId> { walls[0].Id }, new List<ElementId> { walls[1].Id }, "org-1");
            JObject json = JObject.Parse(JsonConvert.SerializeObject(payload));

            Assert.Equal("generateUnitPlan", (string)json["type"]);
            Assert.Equal("org-1", (string)json["orgId"]);
            JArray ring = (JArray)json["params"]["bounds"]["polylines"][0]["points"];
            // Four corners plus the first repeated to close the ring.
            Assert.Equal(5, ring.Count);
            Assert.Equal(new HashSet<string> { "100,100", "5900,100", "5900,3500", "100,3500" }, PlanTemplateTests.Corners(json["params"]["bounds"]));

            // Each segment's class, keyed by the side of the rectangle it runs along.
            Dictionary<string, string> classes = json["params"]["adjacentSegments"].ToDictionary(
                s => Side(s["lineSegment"]["start"].ToObject<double[]>(), s["lineSegment"]["end"].ToObject<double[]>()),
                s => s["spaceType"].Type == JTokenType.Null ? null : (string)s["spaceType"]["class"]);
            // North and west were in neither list, so their spaceType is JSON null.
            Assert.Equal(new Dictionary<string, string>
            {
                { "south", GeneratePlanPayload.OuterClass },
                { "east", GeneratePlanPayload.EntranceClass },
                { "north", null },
                { "west", null }
            }, classes);
        }

        /// <summary>
        /// Both ends of an axis-aligned segment share a coordinate, so the side is found whichever
        /// way it runs: equal Y at 100 is south, other equal Y is north, X at 5900 is east, else
        /// west.
        /// </summary>
        private static string Side(double[] a, double[] b)
        {
            if (a[1] == b[1]) return a[1] == 100 ? "south" : "north";
            return a[0] == 5900 ? "east" : "west";
        }
    }
}
