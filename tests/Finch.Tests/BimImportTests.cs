using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Finch;
using Finch.Geometry;
using Newtonsoft.Json;
using Xunit;
using RevitBuilding = Finch.Revit.Building;
using RevitStory = Finch.Revit.Story;
using RevitWall = Autodesk.Revit.DB.Wall;

namespace Finch.Tests
{
    public class BimImportTests
    {
        private static readonly double[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        private static Polygon Rectangle(double width, double depth) => new Polygon
        {
            Polylines = new[]
            {
                new Polyline { points = new[] { new double[] { 0, 0, 0 }, new double[] { width, 0, 0 }, new double[] { width, depth, 0 }, new double[] { 0, depth, 0 }, new double[] { 0, 0, 0 } } }
            }
        };

        /// <summary>
        /// Two units share a 5000 x 4000 plan; only the unit whose polygon is 4000 x 5000 is named.
        /// </summary>
        [Fact]
        public void FindUnfittedUnitsNamesOnlyTheUnitThePlanDoesNotFit()
        {
            var building = new RevitBuilding(null, "1", null) { BuildingName = "House" };
            building.finchStories["1-0"] = new Story { SubId = "b1-0", GlobalTransform = Identity };
            building.planTemplates["t"] = new PlanTemplate { Id = "t", Name = "Plan", Bounds = Rectangle(5000, 4000) };
            building.planAttachments["a"] = new PlanAttachment { Id = "a", PlanTemplateId = "t", Transform = Identity };
            building.units["1-0-1"] = new Unit { Id = "1-0-1", StoryId = "1-0", PlanTemplateId = "t", PlanAttachmentId = "a", Polygon = Rectangle(4000, 5000) };
            building.units["1-0-2"] = new Unit { Id = "1-0-2", StoryId = "1-0", PlanTemplateId = "t", PlanAttachmentId = "a", Polygon = Rectangle(5000, 4000) };

            var unfitted = building.FindUnfittedUnits();

            Assert.Equal("1-0-1", Assert.Single(unfitted).UnitId);
            Assert.Equal("b1-0", unfitted[0].StoryId);
        }

        /// <summary>
        /// Stories at 0, 3000 and 6000 mm: the document's level at 0 is reused, two levels are
        /// made, and each level carries its story id.
        /// </summary>
        [Fact]
        public void CreateLevelsMakesOneLevelPerStoryAndReusesALevelAtTheSameHeight()
        {
            var doc = new Document();
            Level existing = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Single();
            var building = new RevitBuilding(doc, "1", null) { BuildingName = "House" };
            foreach (var (id, elevation) in new[] { ("1-0", 0.0), ("1-1", 3000.0), ("1-2", 6000.0) })
                building.stories.Add(new RevitStory { Id = id, Elevation = elevation });

            List<Level> levels;
            using (var t = new Transaction(doc, "levels"))
            {
                t.Start();
                levels = building.CreateLevels();
                t.Commit();
            }

            Assert.Equal(3, levels.Count);
            Assert.Equal(existing.Id, levels[0].Id);
            Assert.Equal(new[] { 0.0, 3000.0, 6000.0 }, levels.Select(l => Math.Round(RevitHelper.FeetToMm(l.Elevation))));
            Assert.Equal(new[] { "1-0", "1-1", "1-2" }, levels.Select(DataStorageHelper.ReadFinchLevelId));
            Assert.Equal(3, new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements().Count);
        }

        /// <summary>
        /// The shipped definitions give the width times the scale (0 read as 1); an unknown
        /// definition falls back to 800.
        /// </summary>
        [Fact]
        public void DoorWidthComesFromTheShippedDefinitions()
        {
            Assert.Equal(990, DoorHelper.GetEffectiveWidth(new Transition { DefinitionId = "door900", Scale = 1.1 }));
            Assert.Equal(700, DoorHelper.GetEffectiveWidth(new Transition { DefinitionId = "door700", Scale = 0 }));
            Assert.Equal(800, DoorHelper.GetEffectiveWidth(new Transition { DefinitionId = "no-such-door", Scale = 2 }));
        }

        /// <summary>
        /// Walls at y = 0 (deleted), 20 and 5 ft: the wall nearest a point at y = 4 is the third,
        /// the deleted one being passed over.
        /// </summary>
        [Fact]
        public void FindWallPassesOverADeletedWallAndReturnsTheNearest()
        {
            var doc = new Document();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Single();
            List<RevitWall> walls;
            using (var t = new Transaction(doc, "walls"))
            {
                t.Start();
                walls = new[] { 0.0, 20.0, 5.0 }.Select(y => RevitWall.Create(doc, Autodesk.Revit.DB.Line.CreateBound(new XYZ(0, y, 0), new XYZ(10, y, 0)), level.Id, false)).ToList();
                doc.Delete(walls[0].Id);
                t.Commit();
            }

            Assert.Same(walls[2], DoorHelper.FindWall(new XYZ(5, 4, 0), walls));
        }

        /// <summary>
        /// A door on a half-circle wall is placed on that wall. The mirror check that follows the
        /// flips reads the import options, a WPF window's static member, which Mono cannot load.
        /// </summary>
        [Fact]
        public void PlaceDoorHostsADoorOnACurvedWall()
        {
            var doc = new Document();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Single();
            string familyFile = Path.Combine(Path.GetTempPath(), "FinchTestDoor" + Guid.NewGuid().ToString("N") + ".rfa");
            File.WriteAllText(familyFile, "OST_Doors\n");
            RevitWall wall;
            FamilySymbol symbol;
            using (var t = new Transaction(doc, "wall and door"))
            {
                t.Start();
                Assert.True(doc.LoadFamily(familyFile, out Family family));
                File.Delete(familyFile);
                symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().Single());
                wall = RevitWall.Create(doc, Arc.Create(new XYZ(10, 0, 0), new XYZ(-10, 0, 0), new XYZ(0, 10, 0)), level.Id, false);
                var transition = new Transition { DefinitionId = "door", Direction = new double[] { 0, 1, 0 } };
                var thrown = Record.Exception(() => DoorHelper.PlaceDoor(doc, transition, 800, symbol, wall, level, new XYZ(7.0710678, 7.0710678, 0)));
                Assert.True(thrown == null || thrown is FileNotFoundException, thrown?.ToString());
                t.Commit();
            }

            var door = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
            Assert.Equal(wall.Id, door.Host.Id);
        }

        /// <summary>
        /// A unit's two plan objects of a template tagged with a furniture family in the document
        /// become instances of that family on the level, at their locations raised by the base
        /// level offset, turned to their directions. Create is entered below its public overload,
        /// which only adds the import options' types and base level offset (static members of WPF
        /// windows).
        /// </summary>
        [Fact]
        public void FurnitureCreatePlacesTheUnitsInstancesOnTheLevel()
        {
            var doc = new Document();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Single();
            string family = "FinchTestChair" + Guid.NewGuid().ToString("N");
            string familyFile = Path.Combine(Path.GetTempPath(), family + ".rfa");
            File.WriteAllText(familyFile, "OST_Furniture\n");
            try
            {
                using (var t = new Transaction(doc, "family"))
                {
                    t.Start();
                    Assert.True(doc.LoadFamily(familyFile, out Family _));
                    t.Commit();
                }
            }
            finally
            {
                File.Delete(familyFile);
            }
            var templates = new List<FurnitureObject> { new FurnitureObject("Chair", "tpl") { Tags = new List<string> { "RevitFamily:" + family } } };
            var instances = new List<PlanObjectInstance>
            {
                new PlanObjectInstance { Id = "p1", UnitId = "u", PlanObjectTemplateId = "tpl", Location = new double[] { 1000, 2000, 0 }, Direction = new double[] { 1, 0, 0 } },
                new PlanObjectInstance { Id = "p2", UnitId = "u", PlanObjectTemplateId = "tpl", Location = new double[] { 3000, 500, 0 }, Direction = new double[] { 0, 1, 0 } },
            };

            var prepared = Furniture.PrepareSymbols(doc, instances, templates, null, null);
            var placed = Furniture.Create(doc, instances, level, null, prepared, 3000).AllIds
                .Select(id => (FamilyInstance)doc.GetElement(id)).ToList();

            Assert.Equal(2, placed.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(family, placed[i].Symbol.FamilyName);
                Assert.Equal(level.Id, placed[i].LevelId);
                var location = (LocationPoint)placed[i].Location;
                Assert.True(location.Point.IsAlmostEqualTo(RevitHelper.FinchToXYZ(new[] { instances[i].Location[0], instances[i].Location[1], 3000 })));
                Assert.Equal(Math.Atan2(instances[i].Direction[1], instances[i].Direction[0]), location.Rotation, 6);
            }
        }

        /// <summary>
        /// A story wall type chosen for 200 mm, saved as the import options store it (keyed in mm)
        /// and read back as settings and as an imported settings file, is the type the import takes
        /// for a 200 mm story wall. The lookup is entered below its public overload, which only
        /// picks the import options' settings (static members of a WPF window).
        /// </summary>
        [Fact]
        public void AWallChoiceSavedAndReadBackIsFoundAgain()
        {
            var doc = new Document();
            WallType chosen = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Single(w => w.Name == "Generic - 200mm");
            string json = JsonConvert.SerializeObject(new BimImportConfigData { StoryWalls = { [200] = new ElementIdentifier(chosen.Name) } });
            var saved = JsonConvert.DeserializeObject<BimImportConfigData>(json).StoryWalls;

            foreach (var settings in new[] { BimImportConfigPersistence.RestoreWallDictionary(doc, saved), BimImportConfigFileIO.RestoreWallDictionary(doc, saved, out _, out _) })
            {
                using (var t = new Transaction(doc, "wall type"))
                {
                    t.Start();
                    Assert.Equal(chosen.Id, RevitTypeHelper.GetOrCreateWallType(doc, RevitTypeHelper.FinchStoryWallTypeName + " 200", RevitHelper.MmToFeet(200), WallFunction.Interior, settings).Id);
                    t.Commit();
                }
            }
        }

        [Fact]
        public void ValidateConfigFileRefusesAFileThatIsNotJson()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".finchbim");
            File.WriteAllText(path, "{ \"outerWalls\": ");
            try
            {
                Assert.False(BimImportConfigFileIO.ValidateConfigFile(path, out string error));
                Assert.StartsWith("Invalid JSON", error);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
