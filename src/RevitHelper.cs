using Autodesk.Revit.DB;
using Finch.Geometry;
using Line = Autodesk.Revit.DB.Line;
using Mesh = Autodesk.Revit.DB.Mesh;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Utils;

namespace Finch
{
    /// <summary>
    /// Static methods for converting Finch objects to Revit objects and manipulating Revit elements.
    /// </summary>
    internal static class RevitHelper
    {
        private static BuiltInCategory[] _furnitureCategories;

        private static string _cachedRevitFamilyDirectory;
        private const int MAX_LOAD_RETRIES = 10;
        private const int LOAD_RETRY_DELAY_MS = 50;
        private const int MAX_DELETE_RETRIES = 3;
        private const int DELETE_RETRY_DELAY_MS = 100;

        public static BuiltInCategory[] FurnitureCategories
        {
            get
            {
                if (_furnitureCategories == null)
                {
                    _furnitureCategories = CreateFurnitureCategories();
                }
                return _furnitureCategories;
            }
        }

        private static BuiltInCategory[] CreateFurnitureCategories()
        {
            return new List<BuiltInCategory>
            {
                BuiltInCategory.OST_Furniture,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_Planting,
                BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_GenericModel,
                BuiltInCategory.OST_SpecialityEquipment,
                BuiltInCategory.OST_Casework,
                BuiltInCategory.OST_ElectricalEquipment,
            }.ToArray();
        }

        /// <summary>
        /// Gets the Revit family directory path based on the current Revit version.
        /// Assumes all generated Revit family files are located in the ~/Finch/RevitFamilies/[Version] directory,
        /// and that they are named [id].rfa where id is the corresponding objects id in the scene graph.
        /// Falls back to finding any Revit version directory if exact version match is not found.
        /// </summary>
        public static string RevitFamilyDirectory
        {
            get
            {
                // Check if we already have a cached path
                if (_cachedRevitFamilyDirectory != null)
                {
                    // The cache is filled once per process and never cleared, so a document from
                    // another Revit version opened later still gets the first result.
                    return _cachedRevitFamilyDirectory;
                }

                // First, try the exact version number as before
                string revitVersion = FinchWindow.document.Application.VersionNumber;
                string assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Check if the exact version directory exists
                string exactVersionPath = Path.Combine(assemblyLocation, "Finch", "RevitFamilies", revitVersion);
                if (Directory.Exists(exactVersionPath))
                {
                    // Stores a path relative to the add-in assembly folder, with leading and
                    // trailing backslashes, so callers must prepend that folder themselves.
                    // Directory.Exists above tested the absolute path, but only this relative form
                    // is cached.
                    _cachedRevitFamilyDirectory = "\\Finch\\RevitFamilies\\" + revitVersion + "\\";
                    return _cachedRevitFamilyDirectory;
                }

                // If exact match not found, find the most recent version directory
                string rootRevitFamiliesPath = Path.Combine(assemblyLocation, "Finch", "RevitFamilies");
                if (Directory.Exists(rootRevitFamiliesPath))
                {
                    string[] versionDirectories = Directory.GetDirectories(rootRevitFamiliesPath);
                    int highestVersion = 0;
                    string bestVersionPath = null;

                    // Find the highest numeric version
                    foreach (string versionPath in versionDirectories)
                    {
                        string versionName = Path.GetFileName(versionPath);
                        if (int.TryParse(versionName, out int version))
                        {
                            if (version > highestVersion)
                            {
                                highestVersion = version;
                                // Keeps the folder name, not the full path, so the cached value
                                // stays relative like the exact-match case. Folders whose names
                                // are not integers are ignored, and a highest version of 0 or less
                                // is never picked because the comparison starts at 0.
                                bestVersionPath = versionName;
                            }
                        }
                    }

                    // Use the highest version found, or if none found, default to original behavior
                    if (bestVersionPath != null)
                    {
                        _cachedRevitFamilyDirectory = "\\Finch\\RevitFamilies\\" + bestVersionPath + "\\";
                        return _cachedRevitFamilyDirectory;
                    }
                }

                // Ultimate fallback - return the original path
                _cachedRevitFamilyDirectory = "\\Finch\\RevitFamilies\\" + revitVersion + "\\";
                return _cachedRevitFamilyDirectory;
            }
        }

        public static SetComparisonResult IntersectCurves(Curve curve1, Curve curve2)
        {
            return curve1.Intersect(curve2);
        }

        private static List<Curve> PolylineToCurves(Polyline polyline)
        {
            List<Curve> result = new List<Curve>();
            // Throws on an empty point list. With a single point the loop never runs and the
            // polyline yields no curves.
            XYZ curvePointA = PointToXYZ(polyline.points[0]);
            for (int j = 1; j < polyline.points.Count(); j++)
            {
                XYZ curvePointB = PointToXYZ(polyline.points[j]);
                // Skip zero-length curves (due to duplicate points or rounding to nearest mm, etc)
                if (curvePointA.DistanceTo(curvePointB) < 1e-06) continue;
                try
                {
                    result.Add(Line.CreateBound(curvePointA, curvePointB));
                }
                catch (Autodesk.Revit.Exceptions.ArgumentsInconsistentException e)
                {
                    LogHelper.WriteError($"Failed creating line between {curvePointA.X}, {curvePointA.Y} to {curvePointB.X}, {curvePointB.Y} {e.Message}");
                    // curvePointA is deliberately not advanced, so the next segment starts from
                    // the last point that produced a valid line and the chain stays connected
                    // across a skipped point.
                    continue;
                }
                // Skipped zero-length steps also leave curvePointA unchanged, which is harmless
                // because the two points coincide.
                curvePointA = curvePointB;
            }
            return result;
        }

        /// <summary>
        /// Converts a list of Finch polylines to a list of Revit curves.
        /// </summary>
        public static List<Curve> FinchPolylinesToCurves(IList<Polyline> polylines)
        {
            // Flattens every polyline into one list, losing the boundary each curve came from. Use
            // FinchPolygonToListRevitCurves when loops must stay separate.
            return polylines.SelectMany(PolylineToCurves).ToList();
        }

        /// <summary>
        /// Convert a Finch polygon to a flat list of Revit curves.
        /// </summary>
        public static List<Curve> FinchPolygonToRevitCurves(Polygon polygon)
        {
            return FinchPolylinesToCurves(polygon.Polylines);
        }

        /// <summary>
        /// Convert a Finch polygon to a list of lists of Revit curves.
        /// </summary>
        public static List<List<Curve>> FinchPolygonToListRevitCurves(Polygon polygon)
        {
            // One inner list per polyline, in the same order as polygon.Polylines, so each loop
            // can be handed to Revit separately.
            return polygon.Polylines.Select(PolylineToCurves).ToList();
        }

        /// <summary>
        /// Find id of first Gross Floor Area scheme in the document.
        /// </summary>
        public static ElementId FindAreaSchemeId(Document document, bool gfa = true)
        {
            // With gfa false this returns the first scheme that is not a gross-building scheme,
            // whichever the collector yields first.
            AreaScheme areaScheme = new FilteredElementCollector(document)
                .OfClass(typeof(AreaScheme))
                .Cast<AreaScheme>()
                .Where(areaSc => areaSc.IsGrossBuildingArea == gfa)
                .FirstOrDefault();
            // Throws NullReferenceException when no scheme matches, because FirstOrDefault gives
            // null.
            return areaScheme.Id;
        }

        /// <summary>
        /// Loads a FamilySymbol from an .rfa file with a specific type name.
        /// </summary>
        public static FamilySymbol LoadFamilySymbolFromFullPath(Document document, string fullPath, string typeName)
        {
            // Whitespace-only names are rejected too, although the exception type says null.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                throw new System.ArgumentNullException(nameof(typeName));
            }

            return LoadFamilyWithTempCopy(document, fullPath, (doc, tempPath) =>
            {
                FamilySymbol tmpsymb = null;
                int retryCount = 0;
                do
                {
                    // LoadFamilySymbol can yield no symbol right after the temporary copy was
                    // written and closed, so it is retried up to MAX_LOAD_RETRIES (10) times, 50
                    // ms apart, for at most about 450 ms of waiting.
                    doc.LoadFamilySymbol(tempPath, typeName, new FamilyLoadOptionsAllwaysOverwrite(), out tmpsymb);
                    retryCount++;
                    if (tmpsymb == null && retryCount < MAX_LOAD_RETRIES)
                    {
                        // No sleep after the final attempt, so a failure returns without an extra
                        // delay.
                        System.Threading.Thread.Sleep(LOAD_RETRY_DELAY_MS);
                    }
                } while (tmpsymb == null && retryCount < MAX_LOAD_RETRIES);

                if (retryCount > 1)
                {
                    LogHelper.Debug($"Loading {fullPath} took {retryCount} attempts");
                }
                // Null after all retries, for example when the family has no type with this name.
                // The caller must handle that.
                return tmpsymb;
            });
        }

        /// <summary>
        /// Loads the family and gets the first FamilySymbol from it (one family can have multiple symbols).
        /// </summary>
        public static FamilySymbol LoadFirstFamilySymbolFromFullPath(Document document, string fullPath)
        {
            return LoadFamilyWithTempCopy(document, fullPath, (doc, tempPath) =>
            {
                Family tmpfam = null;
                int retryCount = 0;
                do
                {
                    // Same retry rule as the single-type loader: up to 10 attempts with a 50 ms
                    // pause between them.
                    doc.LoadFamily(tempPath, new FamilyLoadOptionsAllwaysOverwrite(), out tmpfam);
                    retryCount++;
                    if (tmpfam == null && retryCount < MAX_LOAD_RETRIES)
                    {
                        System.Threading.Thread.Sleep(LOAD_RETRY_DELAY_MS);
                    }
                } while (tmpfam == null && retryCount < MAX_LOAD_RETRIES);

                if (retryCount > 1)
                {
                    LogHelper.Debug($"Loading {fullPath} took {retryCount} attempts");
                }

                if (tmpfam == null)
                {
                    return null;
                }

                // Only the first id in the family's symbol set is used. Families with several
                // types give no control over which one is returned.
                ElementId tmpsymbId = tmpfam.GetFamilySymbolIds().FirstOrDefault();
                if (tmpsymbId == null || tmpsymbId == ElementId.InvalidElementId)
                {
                    return null;
                }

                return doc.GetElement(tmpsymbId) as FamilySymbol;
            });
        }

        /// <summary>
        /// Loads a family to a temporary location and passes it to a load action, then cleans up the temporary file.
        /// This avoids conflicts when multiple .rfa files have internal structures with the same names.
        /// </summary>
        private static FamilySymbol LoadFamilyWithTempCopy(
            Document document,
            string fullPath,
            System.Func<Document, string, FamilySymbol> loadAction)
        {
            // These argument checks run before the try block, so their exceptions reach the caller
            // instead of being logged and turned into null.
            if (document == null)
            {
                throw new System.ArgumentNullException(nameof(document));
            }

            if (string.IsNullOrWhiteSpace(fullPath))
            {
                throw new System.ArgumentNullException(nameof(fullPath));
            }

            if (!File.Exists(fullPath))
            {
                throw new System.IO.FileNotFoundException($"Family file not found: {fullPath}", fullPath);
            }

            string tempFilePath = null;
            string tempDirectory = null;
            try
            {
                // Get the current document's units to ensure family loads with correct units
                DisplayUnit currentDocumentUnits = document.DisplayUnitSystem;

                // Create a temporary directory for this family
                tempDirectory = Path.Combine(Path.GetTempPath(), $"FinchRevit_{System.Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDirectory);

                // Copy the family file to the temporary directory
                tempFilePath = Path.Combine(tempDirectory, Path.GetFileName(fullPath));
                // overwrite is false, which cannot collide because the folder was just created
                // empty.
                File.Copy(fullPath, tempFilePath, false);

                var familyDocument = document.Application.OpenDocumentFile(tempFilePath);
                if (familyDocument == null)
                {
                    LogHelper.Debug($"Failed to open family document: {fullPath}");
                    throw new System.InvalidOperationException($"Could not open family file: {fullPath}");
                }

                try
                {
                    // If family's document has different units than the host document,
                    // reload the settings from the host document
                    if (familyDocument.DisplayUnitSystem != currentDocumentUnits)
                    {
                        LogHelper.Debug($"Changing family units from {familyDocument.DisplayUnitSystem} to {currentDocumentUnits}");
                        using (Transaction unitChange = new Transaction(familyDocument, "Change Units"))
                        {
                            try
                            {
                                unitChange.Start();
                                Units docUnits = document.GetUnits();
                                familyDocument.SetUnits(docUnits);
                                unitChange.Commit();
                            }
                            catch (System.Exception ex)
                            {
                                if (unitChange.HasStarted() && !unitChange.HasEnded())
                                {
                                    unitChange.RollBack();
                                }
                                LogHelper.Debug($"Failed to change units for {fullPath}: {ex.Message}");
                                // Re-throw to prevent loading with incorrect units
                                throw;
                            }
                        }
                        // Save family with the new units
                        familyDocument.Save();
                    }
                }
                finally
                {
                    // Always close the temporary family document
                    if (familyDocument != null)
                    {
                        // Closed without saving before loading, since Revit cannot load a family
                        // from a file that is still open in this session. The save above already
                        // persisted any unit change.
                        familyDocument.Close(false);
                    }
                }

                // Now load the temporary family file into the main document
                return loadAction(document, tempFilePath);
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // Access-denied errors are the only ones rethrown. Every other failure returns
                // null.
                LogHelper.Debug($"Access denied loading family {fullPath}: {ex.Message}");
                LogHelper.CaptureException(ex);
                // Rethrow to preserve stack trace
                throw;
            }
            catch (System.IO.IOException ex)
            {
                LogHelper.Debug($"IO error loading family {fullPath}: {ex.Message}");
                LogHelper.CaptureException(ex);
                return null;
            }
            catch (System.Exception ex)
            {
                LogHelper.Debug($"Unexpected error loading family {fullPath}: {ex}");
                LogHelper.CaptureException(ex);
                return null;
            }
            finally
            {
                // Clean up the temporary file
                if (tempFilePath != null && File.Exists(tempFilePath))
                {
                    // Retry delete with small delay to handle file locks
                    for (int i = 0; i < MAX_DELETE_RETRIES; i++)
                    {
                        try
                        {
                            // The first try that succeeds exits the loop. The exception filter
                            // retries IOException, such as a file still locked by Revit, only
                            // before the last attempt, sleeping 100 ms between tries. On the last
                            // attempt it falls to the generic catch, which logs and stops.
                            File.Delete(tempFilePath);
                            break;
                        }
                        catch (IOException) when (i < MAX_DELETE_RETRIES - 1)
                        {
                            System.Threading.Thread.Sleep(DELETE_RETRY_DELAY_MS);
                        }
                        catch (System.Exception ex)
                        {
                            LogHelper.Debug($"Failed to delete temp file {tempFilePath}: {ex.Message}");
                            break;
                        }
                    }
                }

                // Clean up the temporary directory
                if (tempDirectory != null)
                {
                    try
                    {
                        // Recursive delete also removes the file if the loop above gave up.
                        // Failures are only logged so cleanup never hides the load result.
                        Directory.Delete(tempDirectory, true);
                    }
                    catch (System.Exception ex)
                    {
                        LogHelper.Debug($"Failed to delete temp directory {tempDirectory}: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Find a loaded Revit family.
        /// </summary>
        public static FamilySymbol FindFamilySymbol(Document document, string familyName, string name, BuiltInCategory targetCategory)
        {
            IEnumerable<FamilySymbol> symbols = from symbol in new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
                    .OfCategory(targetCategory)
                    .Cast<FamilySymbol>()
                                               where symbol.FamilyName == familyName && symbol.Name == name
                                               select symbol;
            // Count() runs the collector query, and First() runs it again. Both matches are exact
            // and case-sensitive on family and type name.
            if (symbols.Count() != 0)
            {
                return symbols.First();
            }
            return null;
        }

        public static FamilySymbol FindAnyFamilySymbol(
            Document document, string familyName, BuiltInCategory targetCategory)
        {
            // Returns whichever matching type the collector yields first, or null when none match.
            return new FilteredElementCollector(document)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(targetCategory)
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(s => s.FamilyName == familyName);
        }

        /// <summary>
        /// Returns a copy of the point with its Z coordinate offset (in millimetres).
        /// </summary>
        internal static double[] OffsetPointZ(double[] point, double offsetMm)
        {
            // Returns the same array, not a copy, when the offset is zero or the point has no Z.
            // Callers must not mutate the result in that case.
            if (offsetMm == 0 || point.Length < 3) return point;
            // Cloned so the caller's array is never changed when an offset is applied.
            var result = (double[])point.Clone();
            result[2] += offsetMm;
            return result;
        }

        public static XYZ PointToXYZ(double[] point, bool convertToFeet = true)
        {
            if (convertToFeet)
            {
                // Needs at least three entries. MmToFeet rounds each coordinate to 1e-6 ft, about
                // 0.0003 mm.
                return new XYZ(MmToFeet(point[0]), MmToFeet(point[1]), MmToFeet(point[2]));
            }
            return new XYZ(point[0], point[1], point[2]);
        }

        public static UV PointToUV(double[] point, bool convertToFeet = true)
        {
            if (convertToFeet)
            {
                return new UV(MmToFeet(point[0]), MmToFeet(point[1]));
            }
            return new UV(point[0], point[1]);
        }

        /// <summary>
        /// Find type of element filtered by category and element name.
        /// </summary>
        public static Element FindElement(Document rvtDoc, System.Type targetType, string targetName = null, System.Nullable<BuiltInCategory> targetCategory = null)
        {
            IList<Element> elements = FindElements(rvtDoc, targetType, targetName, targetCategory);
            if (elements.Count > 0)
            {
                return elements[0];
            }
            return null;
        }

        /// <summary>
        /// Find all elements of a certain type filtered by category and element name.
        /// </summary>
        public static IList<Element> FindElements(Document rvtDoc, System.Type targetType, string targetName, System.Nullable<BuiltInCategory> targetCategory)
        {
            FilteredElementCollector collector = new FilteredElementCollector(rvtDoc).OfClass(targetType);

            if (targetCategory.HasValue)
            {
                collector.OfCategory(targetCategory.Value);
            }

            if (targetName != null)
            {
                // Exact ordinal, case-sensitive match on Name. A null targetName skips name
                // filtering.
                return (from element in collector
                        where element.Name.Equals(targetName)
                        select element).ToList();
            }
            else
            {
                return collector.ToList<Element>();
            }
        }

        /// <summary>
        /// Find all elements of a certain type filtered by category.
        /// </summary>
        public static IList<Element> FindElements(Document doc, System.Type type, System.Nullable<BuiltInCategory> category = null)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc).OfClass(type);

            if (category.HasValue)
            {
                collector.OfCategory(category.Value);
            }

            return (from element in collector select element).ToList<Element>();
        }

        /// <summary>
        /// Convert millimetres to feet.
        /// </summary>
        public static double MmToFeet(double mm)
        {
            const double mmToFeet = 0.0032808399;
            // Rounding to 6 decimals keeps sub-micro-foot noise out of geometry. For example, 1000
            // mm × 0.0032808399 = 3.2808399, which becomes 3.28084 ft.
            return System.Math.Round(mm * mmToFeet, 6);
        }

        /// <summary>
        /// Convert feet to millimetres.
        /// </summary>
        public static double FeetToMm(double feet)
        {
            // 30.48 × 10 = 304.8 mm per foot.
            const double feetToMM = 30.48 * 10;
            // Rounds to whole millimetres, so a round trip can drift by up to 0.5 mm. For example,
            // 3.28084 ft becomes 1000.0000 mm, which rounds to 1000.
            return System.Math.Round(feet * feetToMM, 0);
        }

        public static Curve FinchToRevitCurve(double[] startPoint, double[] endPoint)
        {
            return Line.CreateBound(
                PointToXYZ(startPoint),
                PointToXYZ(endPoint)
            );
        }

        public static Curve FinchToRevitNurbsCurve(BezierCurve bezierCurve)
        {
            List<XYZ> controlPoints = new List<XYZ>();
            List<double> weights = new List<double>();

            // fill in the control points
            foreach (double[] point in bezierCurve.points)
            {
                controlPoints.Add(PointToXYZ(point));
                // All weights are 1, which makes the spline non-rational. The points are used as
                // NURBS control points, not as Bezier interpolation points.
                weights.Add(1.0);
            }
            return NurbSpline.CreateCurve(controlPoints, weights);
        }

        /// <summary>
        /// Convert from Finch coordinates in mm to Revit UV coordinates in feet.
        /// </summary>
        /// <param name="point"> Finch point in mm</param>
        /// <returns> Revit UV point in feet</returns>
        public static UV FinchToUV(double[] point)
        {
            return PointToUV(point);
        }

        /// <summary>
        /// Convert from Finch coordinates in mm to Revit XYZ coordinates in feet.
        /// </summary>
        /// <param name="point"> Finch point in mm</param>
        /// <returns> Revit XYZ point in feet</returns>
        public static XYZ FinchToXYZ(double[] point)
        {
            return PointToXYZ(point);
        }

        /// <summary>
        /// Convert a Finch mesh (with vertices in mm) to a Revit mesh.
        /// </summary>
        public static Mesh FinchToRevitMesh(Finch.Geometry.Mesh mesh, ElementId materialId)
        {
            TessellatedShapeBuilder builder = new TessellatedShapeBuilder();
            // Passing true marks the face set as a closed solid.
            builder.OpenConnectedFaceSet(true);
            for (int i = 0; i < mesh.faces.Length; i++)
            {
                // create 3D triangle face
                List<XYZ> points = new List<XYZ>();
                foreach (int indx in mesh.faces[i])
                {
                    // Each face lists indices into mesh.vertices. An index out of range throws.
                    double[] vertex = mesh.vertices[indx];
                    points.Add(FinchToXYZ(vertex));
                }
                TessellatedFace face = new TessellatedFace(points, materialId);
                builder.AddFace(face);
            }
            builder.CloseConnectedFaceSet();

            builder.Target = TessellatedShapeBuilderTarget.Mesh;
            // Targeting and falling back to Mesh means a solid is never produced, and the loop
            // below only accepts a Mesh.
            builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
            builder.Build();
            TessellatedShapeBuilderResult result = builder.GetBuildResult();
            if (result.IsValidObject && result.AreObjectsAvailable)
            {
                foreach (GeometryObject go in result.GetGeometricalObjects())
                {
                    if (go is Mesh)
                    {
                        return go as Mesh;
                    }
                }
            }
            // Null when the builder produced no mesh. FinchToRevitMeshes silently drops these.
            return null;
        }

        /// <summary>
        /// Convert a list of Finch Meshes (with vertices in mm) to a list of Revit Meshes.
        /// </summary>
        public static List<Mesh> FinchToRevitMeshes(IList<Finch.Geometry.Mesh> meshes, ElementId materialId)
        {
            List<Mesh> revitMeshes = new List<Mesh>();
            foreach (Finch.Geometry.Mesh finchMesh in meshes)
            {
                Mesh revitMesh = FinchToRevitMesh(finchMesh, materialId);
                if (revitMesh != null)
                {
                    revitMeshes.Add(revitMesh);
                }
            }
            return revitMeshes;
        }

        /// <summary>
        /// Reads a row-major 4×4 matrix. Elements 3, 7 and 11 are the translation in millimetres,
        /// and the columns of the top-left 3×3 block become the basis vectors.
        /// </summary>
        public static Transform FinchToTransform(double[] finchTransform)
        {
            // Extract origin
            double[] finchPoint =
            {
                finchTransform[3],
                finchTransform[7],
                finchTransform[11]
            };

            // Create and return the Revit Transform
            Transform revitTransform = Transform.Identity;
            // The basis vectors are not converted to feet because they are unitless directions.
            // Only the origin passes through the mm-to-feet conversion.
            revitTransform.BasisX = new XYZ(finchTransform[0], finchTransform[4], finchTransform[8]);
            revitTransform.BasisY = new XYZ(finchTransform[1], finchTransform[5], finchTransform[9]);
            revitTransform.BasisZ = new XYZ(finchTransform[2], finchTransform[6], finchTransform[10]);
            revitTransform.Origin = RevitHelper.FinchToXYZ(finchPoint);
            return revitTransform;
        }

        /// <summary>
        /// Converts a value in feet to the document's current display unit system.
        /// If the document uses millimeters, converts from feet to mm.
        /// If the document uses feet, returns the value as-is.
        /// </summary>
        /// <param name="doc">The Revit document.</param>
        /// <param name="valueInFeet">The value in feet to convert.</param>
        /// <returns>The value converted to the document's display units.</returns>
        internal static double GetFeetValueInDocumentUnits(Document doc, double valueInFeet)
        {
            // Returns whole millimetres in metric documents and unrounded feet otherwise, so the
            // two branches differ in precision.
            if (doc.DisplayUnitSystem == DisplayUnit.METRIC)
            {
                return FeetToMm(valueInFeet);
            }
            return valueInFeet;
        }

        /// <summary>
        /// Converts a value in square feet to the document's current display unit system.
        /// If the document uses millimeters/square meters, converts from square feet to m².
        /// If the document uses feet/square feet, returns the value as-is.
        /// </summary>
        /// <param name="doc">The Revit document.</param>
        /// <param name="valueInSquareFeet">The value in square feet to convert.</param>
        /// <returns>The value converted to the document's display units.</returns>
        internal static double GetSquareFeetValueInDocumentUnits(Document doc, double valueInSquareFeet)
        {
            if (doc.DisplayUnitSystem == DisplayUnit.METRIC)
            {
                // Convert from square feet to square meters (1 m² = 10.764 ft²)
                return System.Math.Round(valueInSquareFeet / 10.764, 0);
            }
            return System.Math.Round(valueInSquareFeet, 0);
        }

        /// <summary>
        /// Returns a value in the document's display units.
        /// If the document uses metric, returns the input as-is (mm). If it uses imperial, converts from mm to feet and inches.
        /// </summary>
        /// <param name="doc">The Revit document.</param>
        /// <param name="valueInMm">The value in millimeters to convert.</param>
        /// <returns>The value converted to the document's display units.</returns>
        internal static string GetMmValueInDocumentUnits(Document doc, double valueInMm)
        {
            if (doc.DisplayUnitSystem == DisplayUnit.IMPERIAL)
            {
                return FormatFeetAndInches(MmToFeet(valueInMm));
            }
            // Every non-imperial system falls into this branch and prints as whole millimetres
            // with an "mm" suffix.
            return System.Math.Round(valueInMm, 0).ToString() + "mm";
        }

        /// <summary>
        /// Formats a value in feet to a Revit-style string in feet and inches.
        /// </summary>
        /// <param name="valueInFeet">The value in feet to format.</param>
        /// <returns>A Revit-style string like "8' 3 9/16"".</returns>
        internal static string FormatFeetAndInches(double valueInFeet)
        {
            // Floor assumes a non-negative value. A negative input gives negative feet and
            // positive inches, for example -0.5 ft becomes "-1' 6\"".
            int feet = (int)System.Math.Floor(valueInFeet);
            // Rounding to 3 decimals first absorbs float error, so 0.9999999 in becomes 1.000
            // before the floor.
            double remainingInches = System.Math.Round((valueInFeet - feet) * 12.0, 3);
            int wholeInches = (int)System.Math.Floor(remainingInches);
            // For example, 8.2979 ft gives 8 ft and 3.575 in. Then 0.575 × 16 = 9.2, which rounds
            // to 9 sixteenths, printed as 8' 3 9/16".
            int sixteenths = (int)System.Math.Round((remainingInches - wholeInches) * 16, System.MidpointRounding.AwayFromZero);

            // If sixteenths rounds to 16, increment wholeInches and set sixteenths to 0
            if (sixteenths == 16)
            {
                sixteenths = 0;
                wholeInches += 1;
            }
            if (wholeInches == 12)
            {
                wholeInches = 0;
                feet += 1;
            }

            bool hasSixteenths = sixteenths != 0;
            string fractionString = "";
            if (hasSixteenths)
            {
                // Reduces the fraction, for example 8/16 becomes 1/2. Sixteenths lie in 1 to 15
                // here, so the GCD is never zero.
                int gcd = Gcd(sixteenths, 16);
                fractionString = $"{sixteenths / gcd}/{16 / gcd}";
            }

            string inchesString;
            if (wholeInches == 0)
            {
                inchesString = $"{fractionString}\"";
            }
            else if (!hasSixteenths)
            {
                inchesString = $"{wholeInches}\"";
            }
            else
            {
                inchesString = $"{wholeInches} {fractionString}\"";
            }

            // Only show inches if nonzero, only show feet if nonzero
            if (wholeInches == 0 && !hasSixteenths)
            {
                return $"{feet}'";
            }
            if (feet == 0)
            {
                return $"{inchesString}";
            }
            return $"{feet}' {inchesString}";
        }
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }

        /// <summary>
        /// Gets the display unit string based on the document's unit system.
        /// </summary>
        /// <param name="doc">The Revit document.</param>
        /// <returns>The appropriate unit string (ft for Imperial, mm for Metric).</returns>
        internal static string GetDisplayUnitString(Document doc)
        {
            if (doc.DisplayUnitSystem == DisplayUnit.IMPERIAL)
            {
                return "ft";
            }
            return "mm";
        }

        /// <summary>
        /// Gets the square display unit string based on the document's unit system.
        /// </summary>
        /// <param name="doc">The Revit document.</param>
        /// <returns>The appropriate square unit string (ft² for Imperial, m² for Metric).</returns>
        internal static string GetSquareDisplayUnitString(Document doc)
        {
            if (doc.DisplayUnitSystem == DisplayUnit.IMPERIAL)
            {
                return "ft²";
            }
            return "m²";
        }

        /// <summary>
        /// These characters are stripped from names before they are given to Revit.
        /// </summary>
        static char[] illegalRevitCharacters = new char[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '~', '/', '`', '\"', '*' };

        internal static string RemoveIllegalCharacters(string name)
        {
            if (name == null)
            {
                return name;
            }

            return new string(name.Where(c => !illegalRevitCharacters.Contains(c)).ToArray());
        }

        internal static string GetStableSuffix(string id)
        {
            // An empty or null id maps to a fixed eight-character suffix, matching the length of a
            // real hash.
            if (string.IsNullOrEmpty(id))
                return "00000000";

            // Use safe SHA256 (guaranteed available in .NET Framework)
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(id);
                var hash = sha256.ComputeHash(bytes);
                // The first 4 bytes of the hash give 8 lowercase hex characters. The value is
                // deterministic across runs and machines because the input is encoded as UTF-8.
                return System.BitConverter.ToString(hash, 0, 4).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Merges two bounding boxes by computing the minimum bounding box that encompasses both.
        /// </summary>
        /// <param name="bboxA">First bounding box to merge.</param>
        /// <param name="bboxB">Second bounding box to merge.</param>
        /// <returns>A bounding box that encompasses both input bounding boxes.</returns>
        internal static BoundingBoxXYZ MergeRevitBoundingBoxes(BoundingBoxXYZ bboxA, BoundingBoxXYZ bboxB)
        {
            if (bboxA == null)
            {
                return bboxB;
            }
            if (bboxB == null)
            {
                return bboxA;
            }

            // Find the maximum coordinates
            double maxX = bboxA.Max.X > bboxB.Max.X ? bboxA.Max.X : bboxB.Max.X;
            double maxY = bboxA.Max.Y > bboxB.Max.Y ? bboxA.Max.Y : bboxB.Max.Y;
            double maxZ = bboxA.Max.Z > bboxB.Max.Z ? bboxA.Max.Z : bboxB.Max.Z;

            // Find the minimum coordinates
            double minX = bboxA.Min.X < bboxB.Min.X ? bboxA.Min.X : bboxB.Min.X;
            double minY = bboxA.Min.Y < bboxB.Min.Y ? bboxA.Min.Y : bboxB.Min.Y;
            double minZ = bboxA.Min.Z < bboxB.Min.Z ? bboxA.Min.Z : bboxB.Min.Z;

            // Create and return the merged bounding box
            return new BoundingBoxXYZ
            {
                Max = new XYZ(maxX, maxY, maxZ),
                Min = new XYZ(minX, minY, minZ)
            };
        }

        /// <summary>
        /// Determines whether a point is inside a solid using a ray-casting approach.
        /// </summary>
        /// <param name="solid">The solid geometry to check against.</param>
        /// <param name="point">The point to test.</param>
        /// <returns>True if the point is inside the solid, false otherwise.</returns>
        public static bool IsPointInsideSolid(Solid solid, XYZ point)
        {
            // Create a ray from the point in an arbitrary direction
            XYZ rayDir = XYZ.BasisX;

            // Create a Line that extends far beyond the point in the ray direction
            // Use a large but finite distance (10000 feet should be sufficient for most cases)
            Line rayLine = Line.CreateBound(point, point + rayDir * 10000);

            // The pieces of the ray inside the solid
            SolidCurveIntersectionOptions options = new SolidCurveIntersectionOptions();

            SolidCurveIntersection intersection = solid.IntersectWithCurve(rayLine, options);
            // From an interior point one piece starts at the point itself; a ray from outside
            // only has pieces that start further along.
            return intersection != null && Enumerable.Range(0, intersection.SegmentCount)
                .Any(i => intersection.GetCurveSegment(i).GetEndPoint(0).IsAlmostEqualTo(point));
        }
    }
}
