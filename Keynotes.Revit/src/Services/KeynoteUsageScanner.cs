using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Keynotes.Revit.Services
{
    /// <summary>
    /// Scans a Revit document to count in-model usage of keynote IDs.
    /// </summary>
    internal static class KeynoteUsageScanner
    {
        /// <summary>
        /// Counts how many elements in the document use the specified keynote ID.
        /// Checks instance keynotes, type keynotes and material keynotes.
        /// </summary>
        public static int CountUsages(Document doc, string keynoteId)
        {
            // A null or empty ID returns 0 without scanning.
            if (string.IsNullOrEmpty(keynoteId)) return 0;
            // Each call scans the whole document. For many IDs, call CountAllUsages once instead.
            var counts = CountAllUsages(doc);
            return counts.TryGetValue(keynoteId, out int c) ? c : 0;
        }

        /// <summary>
        /// Returns a dictionary of keynote ID → usage count for ALL keynote IDs
        /// referenced in the document. More efficient than calling CountUsages
        /// per entry when you need counts for many keynotes at once.
        /// </summary>
        public static Dictionary<string, int> CountAllUsages(Document doc)
        {
            // Keys are case-insensitive, so "a1" and "A1" share one count and lookups match either
            // case.
            var counts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            void Tally(string? id)
            {
                if (string.IsNullOrEmpty(id)) return;
                // For example, three elements with "A1" and one with "a1" give a count of 4.
                counts[id!] = counts.TryGetValue(id!, out int c) ? c + 1 : 1;
            }

            // Instance-level: categories that support element keynotes
            var collector = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();
            // Elements without a keynote parameter, or with it empty, yield null and are skipped
            // by Tally. Materials are not types and are counted once, by the material pass below.
            foreach (var elem in collector)
                if (elem is not Material)
                    Tally(elem.get_Parameter(BuiltInParameter.KEYNOTE_PARAM)?.AsString());

            // Type-level: families (keynote is set on the type, not instances)
            var typeCollector = new FilteredElementCollector(doc)
                .WhereElementIsElementType();
            // A type keynote is counted once per type, not once per placed instance.
            foreach (var elem in typeCollector)
                Tally(elem.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE)?.AsString());

            // Materials use ALL_MODEL_KEYNOTE (BuiltInParameter -1140422), not ELEM_KEYNOTE_PARAM.
            var matCollector = new FilteredElementCollector(doc).OfClass(typeof(Material));
            foreach (var elem in matCollector)
                Tally(elem.get_Parameter(BuiltInParameter.ALL_MODEL_KEYNOTE)?.AsString());

            return counts;
        }
    }
}
