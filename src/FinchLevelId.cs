/*
 * Defines the extensible storage schema, a single string field under a fixed GUID, that
 * DataStorageHelper uses to tag elements with a Finch level id.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using System;

namespace Finch
{
  public static class FinchLevelId
  {
    /// <summary>
    /// Stored data is tied to this GUID and field name. Changing either leaves existing entities
    /// unreadable by GetSchema's schema.
    /// </summary>
    public static readonly Guid SchemaGuid = new Guid("8EEC87EA-865F-486E-B032-1E63AF1D09F0");
    public static readonly string levelId = "FinchLevelId";

    public static Schema GetSchema()
    {
      // The lookup comes first so the schema is built only once per session; after that the
      // registered schema is returned.
      Schema schema = Schema.Lookup(SchemaGuid);
      if (schema == null)
      {
        SchemaBuilder schemaBuilder = new SchemaBuilder(SchemaGuid);
        schemaBuilder.SetSchemaName("FinchLevelId");
        schemaBuilder.AddSimpleField(levelId, typeof(string));
        schema = schemaBuilder.Finish();
      }
      return schema;
    }
  }
}
