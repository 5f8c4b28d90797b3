/*
 * Places Revit door instances in walls from Finch transition data. Door definitions are read once
 * from an embedded JSON resource and cached. A transition's width is its definition width times
 * its scale, snapped. PlaceDoor takes a wall, usually found beforehand by FindWall or
 * FindClosestWall, creates the instance and regenerates the document. It then flips facing and
 * hand to match the transition's direction and flip flag. Last, it mirrors the hand when the
 * import options mark that definition, width and symbol.
 */
using Autodesk.Revit.DB;
using Finch.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Finch
{
  public static class DoorHelper
  {
    /// <summary>
    /// Plain "door" has the same 800 as "door800", which is also the fallback GetEffectiveWidth
    /// returns for unknown ids.
    /// </summary>
    public static Dictionary<string, double> OldDoorDefinitionWidths = new Dictionary<string, double>
    {
      { "door", 800 },
      { "door600", 600 },
      { "door700", 700 },
      { "door800", 800 },
      { "door900", 900 },
      { "door1000", 1000 }
    };

    private static Dictionary<string, DoorDefinition> _doorDefinitions = null;
    public static Dictionary<string, DoorDefinition> DoorDefinitions
    {
      get
      {
        // Loaded on first access and kept for the life of the process, so later resource changes
        // are not seen until a restart.
        if (_doorDefinitions == null) {
          _doorDefinitions = GetDoorDefinitions();
        }
        return _doorDefinitions;
      }
    }

    static Dictionary<string, DoorDefinition> GetDoorDefinitions()
    {
      var assembly = Assembly.GetExecutingAssembly();
      // The name of an embedded resource is the default namespace plus its folder path and file
      // name, joined with dots. Moving or renaming the JSON file changes this string.
      var resourceName = "Finch.Finch.doorDefinitions.json";
      using (Stream stream = assembly.GetManifestResourceStream(resourceName))
      using (StreamReader reader = new StreamReader(stream))
      {
        // The converter is passed to Json.NET so that it reads the types it claims while the
        // definitions are deserialized.
        return JsonConvert.DeserializeObject<Dictionary<string, DoorDefinition>>(reader.ReadToEnd(), new GeometryBaseConverter());
      }
    }

    public static double GetEffectiveWidth(Transition transition)
    {
      if (DoorDefinitions.TryGetValue(transition.DefinitionId, out DoorDefinition definition))
      {
        // A scale of 0 counts as 1. For a 900 definition, scale 0 gives 900 and scale 1.1 gives
        // 990, both before snapping. Unknown ids return 800 without snapping.
        return FinchHelper.SnapWidth((transition.Scale == 0 ? 1 : transition.Scale) * definition.Width);
      }
      return 800;
    }

    public static Autodesk.Revit.DB.Wall FindWall(Autodesk.Revit.DB.XYZ location, IEnumerable<Autodesk.Revit.DB.Wall> levelWalls)
    {
      var projectionsByIndex = new Dictionary<int, IntersectionResult>();
      // The index advances for invalid walls and walls without a location curve too, so the keys
      // stay aligned with positions in levelWalls.
      var index = 0;
      foreach (var wall in levelWalls)
      {
        if (wall.IsValidObject && wall.Location is LocationCurve)
        {
          LocationCurve curve = wall.Location as LocationCurve;
          // Project gives the nearest point on the bounded wall curve in 3D, together with its
          // distance.
          projectionsByIndex.Add(index, curve.Curve.Project(location));
        }
        index++;
      }
      // When no wall qualifies there is no wall to return.
      if (projectionsByIndex.Count == 0) return null;
      // OrderBy is stable, so when distances are equal the earlier wall wins.
      var nearest = projectionsByIndex.OrderBy(r => r.Value.Distance).FirstOrDefault();
      // ToArray enumerates levelWalls a second time, so the sequence must yield the same walls in
      // the same order both times.
      return levelWalls.ToArray()[nearest.Key];
    }

    public static Autodesk.Revit.DB.Wall FindClosestWall(XYZ xyz, List<Autodesk.Revit.DB.Wall> walls)
    {
      double minDist = double.MaxValue;
      Autodesk.Revit.DB.Wall nearestWall = null;

      // Distance is taken to the straight segment between the curve's endpoints in 2D. Curved
      // walls are therefore measured by their chord, and height is ignored. Walls without a
      // location curve are skipped; if none qualify the result is null. The strict < keeps the
      // first wall on ties.
      foreach (Autodesk.Revit.DB.Wall wall in walls)
      {
        LocationCurve lc = wall.Location as LocationCurve;
        if (lc != null)
        {
          double dist = GeometryHelper.DistanceToSegment2D(
              xyz, lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1)
          );

          if (dist < minDist)
          {
            minDist = dist;
            nearestWall = wall;
          }
        }
      }

      return nearestWall;
    }

    public static FamilyInstance PlaceDoor(Document document, Transition transition, double doorWidth, FamilySymbol doorSymbol, Autodesk.Revit.DB.Wall wall, Level wallLevel, XYZ location, ImportTimer timer = null)
    {
      // A symbol must be active before NewFamilyInstance can use it. The activation happens inside
      // the caller's transaction.
      if (!doorSymbol.IsActive)
      {
        doorSymbol.Activate();
      }

      var wallLocationCurve = wall.Location as LocationCurve;
      // The wall's direction at the door point, so a curved wall gives its tangent there.
      var wallCurve = wallLocationCurve.Curve;
      // BasisX is the first derivative, the tangent, and is not normalized. Only its angle is
      // used, so its length does not matter.
      var wallDirection = wallCurve.ComputeDerivatives(wallCurve.Project(location).Parameter, false).BasisX;

      var angleDiff = ComputeDoorWallAngleDiff(transition, wallDirection);

      var newInstanceTimer = new Stopwatch();
      newInstanceTimer.Start();
      FamilyInstance familyInstance = document.Create.NewFamilyInstance(location, doorSymbol, wall, wallLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
      newInstanceTimer.Stop();
      // The timer is optional. Durations are recorded under fixed labels so repeated placements
      // add up under the same key.
      timer?.AddDuration("Doors > NewInstance", newInstanceTimer.ElapsedMilliseconds);

      var regenerationTimer = new Stopwatch();
      regenerationTimer.Start();
      // Regeneration comes before the flips below and before CanFlipHand is read.
      document.Regenerate();
      regenerationTimer.Stop();
      timer?.AddDuration("Doors > Regenerate", regenerationTimer.ElapsedMilliseconds);

      ApplyFinchHandFlip(familyInstance, transition, angleDiff);

      // This toggles the hand once more after ApplyFinchHandFlip. A door already hand-flipped
      // there and then mirrored ends with its original hand.
      if (ShouldMirrorHand(transition.DefinitionId, doorWidth, doorSymbol) && familyInstance.CanFlipHand)
      {
        familyInstance.flipHand();
      }

      return familyInstance;
    }

    // Finch logic to figure out if door has been flipped. This could be Finch-specific. Like, Revit also has a include/exclude facing flip concept, which is different than Finch flipping.
    private static double ComputeDoorWallAngleDiff(Transition transition, XYZ wallDir)
    {
      var transitionDirection = RevitHelper.PointToXYZ(transition.Direction, false);
      var transitionAngle = Math.Atan2(transitionDirection.Y, transitionDirection.X);
      var wallAngle = Math.Atan2(wallDir.Y, wallDir.X);

      // Normalized into [-π, π]. For example, a wall at 170° and a transition at -170° give 340°,
      // which becomes -20°.
      var angleDiff = wallAngle - transitionAngle;
      if (angleDiff < -Math.PI) angleDiff += (2 * Math.PI);
      if (angleDiff > Math.PI) angleDiff -= (2 * Math.PI);

      return angleDiff;
    }

    // Finch logic to figure out if door has been flipped, then call Revit API to get the door to appear right in Revit
    private static void ApplyFinchHandFlip(FamilyInstance door, Transition transition, double angleDiff)
    {
      // Four cases. Positive and not flipped gives facing plus hand. Positive and flipped gives
      // facing only. Zero or negative and flipped gives hand only. Zero or negative and not
      // flipped changes nothing. A difference of exactly 0 counts as aligned.
      if (angleDiff > 0)
      {
        door.flipFacing();
        if (!transition.IsFlipped)
        {
          door.flipHand();
        }
      }
      else if (transition.IsFlipped)
      {
        door.flipHand();
      }
    }

    private static bool ShouldMirrorHand(string definitionId, double doorWidth, FamilySymbol placedSymbol)
    {
      // Mirroring needs all of the following: a true entry for this definition and width, a door
      // setting for the same pair that is a valid FamilySymbol, and that symbol being the placed
      // one. Width keys match by exact double equality, so 900 and 900.0001 differ.
      var mirrorSettings = BimImportOptionsConfig.doorMirrorHandSettings;
      if (mirrorSettings == null) return false;

      if (!mirrorSettings.TryGetValue(definitionId, out var widthMap) || widthMap == null)
        return false;
      if (!widthMap.TryGetValue(doorWidth, out var shouldMirror) || !shouldMirror)
        return false;

      var doorSettings = BimImportOptionsConfig.doorSettings;
      if (doorSettings == null) return false;
      if (!doorSettings.TryGetValue(definitionId, out var settingsWidthMap) || settingsWidthMap == null)
        return false;
      if (!settingsWidthMap.TryGetValue(doorWidth, out var currentElement))
        return false;
      if (!(currentElement is FamilySymbol currentSymbol) || !currentSymbol.IsValidObject)
        return false;

      // Symbols are compared by ElementId, not by reference.
      return currentSymbol.Id.Equals(placedSymbol.Id);
    }
  }
}
