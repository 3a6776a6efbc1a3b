#nullable enable
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Keynotes.Revit.Services;

/// <summary>
/// Revit ExtensibleStorage for the cloud project binding.
/// Stores the linked CloudProjectId inside the .rvt file so that
/// opening the same model on another machine auto-loads the cloud keynote file.
/// </summary>
internal static class CloudSettingsStorage
{
    /// <summary>
    /// Schema identity in every saved model. Changing this GUID makes existing bindings unreadable,
    /// because Lookup then returns null and the model reads as unlinked.
    /// </summary>
    private static readonly Guid SchemaGuid = new("A7F3B2C1-9D4E-4F5A-8E6B-1C2D3E4F5A6B");
    private const string SchemaName = "KeynotesCloudSettings";
    private const string FieldProjectId = "CloudProjectId";
    private const string FieldProjectName = "CloudProjectName";

    /// <summary>
    /// Reads the linked cloud project ID from Revit document storage.
    /// Returns null if no cloud project is linked.
    /// </summary>
    public static int? GetCloudProjectId(Document doc)
    {
        // Any failure reads as "no link" rather than an exception, so a document can always open
        // without a cloud binding.
        try
        {
            Schema? schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return null;

            DataStorage? storage = GetStorageElement(doc, schema);
            if (storage == null) return null;

            Entity entity = storage.GetEntity(schema);
            if (!entity.IsValid()) return null;

            int id = entity.Get<int>(FieldProjectId);
            // Zero or negative IDs count as unlinked.
            return id > 0 ? id : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the linked cloud project name from Revit document storage.
    /// </summary>
    public static string? GetCloudProjectName(Document doc)
    {
        try
        {
            Schema? schema = Schema.Lookup(SchemaGuid);
            if (schema == null) return null;

            DataStorage? storage = GetStorageElement(doc, schema);
            if (storage == null) return null;

            Entity entity = storage.GetEntity(schema);
            if (!entity.IsValid()) return null;

            string name = entity.Get<string>(FieldProjectName);
            // SetCloudProject stores "" for a null name, so an empty string maps back to null
            // here.
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the cloud project ID and name into Revit document storage.
    /// Must be called within an active Revit transaction.
    /// </summary>
    public static void SetCloudProject(Document doc, int projectId, string projectName)
    {
        // The schema is registered on first write only. Readers just return null until it exists.
        Schema schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();

        DataStorage? storage = GetStorageElement(doc, schema);
        // Reuse the storage element that already carries this schema, so a model holds one
        // binding. Create a new one only when none is found.
        Element storageElement = storage ?? DataStorage.Create(doc);

        Entity entity = new(schema);
        entity.Set(FieldProjectId, projectId);
        entity.Set(FieldProjectName, projectName ?? "");

        // This replaces any earlier entity of this schema on the element.
        storageElement.SetEntity(entity);
    }

    /// <summary>
    /// Removes the cloud project binding from document storage.
    /// </summary>
    public static void ClearCloudProject(Document doc)
    {
        Schema? schema = Schema.Lookup(SchemaGuid);
        if (schema == null) return;

        DataStorage? storage = GetStorageElement(doc, schema);
        // Like SetCloudProject, deleting needs an open transaction.
        if (storage != null)
            doc.Delete(storage.Id);
    }

    private static Schema CreateSchema()
    {
        SchemaBuilder builder = new(SchemaGuid);
        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        // Field names and types must match the Get<int> and Get<string> calls in the readers. A
        // schema's fields can't change once it is registered under a GUID.
        builder.AddSimpleField(FieldProjectId, typeof(int));
        builder.AddSimpleField(FieldProjectName, typeof(string));
        return builder.Finish();
    }

    private static DataStorage? GetStorageElement(Document doc, Schema schema)
    {
        try
        {
            foreach (Element? elem in new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .WhereElementIsNotElementType())
            {
                // The first DataStorage holding a valid entity of this schema wins.
                if (elem is DataStorage ds && ds.GetEntity(schema).IsValid())
                    return ds;
            }
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // Document is not ready (platform shutting down) — skip silently.
            return null;
        }
        return null;
    }
}
