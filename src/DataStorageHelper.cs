/*
 * Reads and writes one string field, the Finch level id, on a Revit element through extensible
 * storage, using the schema supplied by FinchLevelId.
 */
using Autodesk.Revit.DB;

namespace Finch
{
  public static class DataStorageHelper
  {
    public static string ReadFinchLevelId(Element element)
    {
      // An empty string means "no id": a null element, a deleted element, or one without this
      // schema's entity all return "" rather than throwing.
      if (element is null) return "";
      if (!element.IsValidObject) return "";

      Autodesk.Revit.DB.ExtensibleStorage.Entity entity = element.GetEntity(FinchLevelId.GetSchema());
      if (entity == null) return "";
      if (!entity.IsValid()) return "";

      return entity.Get<string>(FinchLevelId.levelId);
    }

    public static void WriteFinchLevelId(Element element, string levelId)
    {
      // Create entity to store data of type schema
      Autodesk.Revit.DB.ExtensibleStorage.Entity entity = new Autodesk.Revit.DB.ExtensibleStorage.Entity(FinchLevelId.GetSchema());

      // Set the value.
      entity.Set<string>(FinchLevelId.levelId, levelId);

      // SetEntity replaces any earlier entity of this schema on the element. Like any element
      // change, it needs an open transaction.
      element.SetEntity(entity);
    }
  }
}
