// Stands in for the Revit API (Autodesk.Revit.DB): a plain in-memory replacement for the host
// program, written from the add-in's calls. A Document holds elements with the parameters they
// were given; transactions start, commit and roll back. No geometry, rendering or file format.
using System.Collections;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The add-in reads and writes an element's one Keynote parameter under both KEYNOTE_PARAM and
    /// ALL_MODEL_KEYNOTE (-1140422), so here they are the same parameter.
    /// </summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        KEYNOTE_PARAM = -1140422,
        ALL_MODEL_KEYNOTE = KEYNOTE_PARAM,
        KEY_VALUE = -1140421,
        ELEM_TYPE_PARAM = -1002051,
        PLAN_VIEW_LEVEL = -1007110,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public enum PathType { Absolute, Relative }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, Section, ThreeD, Schedule, DraftingView, Legend }

    public sealed class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new(-1L);
        public ElementId(long value) => Value = value;
        public ElementId(BuiltInParameter parameter) => Value = (long)parameter;
        public long Value { get; }
        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public sealed class ElementSet { }

    public sealed class Category
    {
        public Category(string name) => Name = name;
        public string Name { get; }
    }

    /// <summary>A named value on an element. Set writes it (inside an open transaction it can be rolled back).</summary>
    public sealed class Parameter
    {
        private string? _value;

        public Parameter(string name, string? value, bool isReadOnly = false, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        {
            Name = name;
            _value = value;
            IsReadOnly = isReadOnly;
            BuiltIn = builtIn;
        }

        public string Name { get; }
        public BuiltInParameter BuiltIn { get; }
        public bool IsReadOnly { get; }
        /// <summary>
        /// Every parameter reports String here and keeps its value as text, whereas in Revit the
        /// storage type follows the parameter's definition, such as Integer, Double or ElementId.
        /// </summary>
        public StorageType StorageType => StorageType.String;
        internal Element? Owner { get; set; }

        public string? AsString() => _value;
        public string? AsValueString() => _value;

        public bool Set(string value)
        {
            if (IsReadOnly) return false;
            var old = _value;
            // This works with no transaction open, only then there is nothing to roll back; Revit
            // throws when a document is modified outside a transaction.
            Owner?.Document?.RecordUndo(() => _value = old);
            _value = value;
            return true;
        }
    }

    public class Element
    {
        private readonly List<Parameter> _parameters = new();
        private readonly Dictionary<Guid, Entity> _entities = new();

        public Element(string name = "", string? category = null)
        {
            Name = name;
            if (category != null) Category = new Category(category);
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; } = null!;
        public virtual string Name { get; set; }
        public Category? Category { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public List<ElementId> MaterialIds { get; } = new();
        public IEnumerable<Parameter> Parameters => _parameters;

        /// <summary>Gives the element a parameter (stand-in setup, as the model would have it).</summary>
        public Element WithParameter(Parameter parameter)
        {
            parameter.Owner = this;
            _parameters.Add(parameter);
            return this;
        }

        public Element WithParameter(BuiltInParameter builtIn, string? value, bool isReadOnly = false) =>
            WithParameter(new Parameter(builtIn.ToString(), value, isReadOnly, builtIn));

        public Parameter? get_Parameter(BuiltInParameter parameter) => _parameters.FirstOrDefault(p => p.BuiltIn == parameter);
        public Parameter? LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Name == name);
        public ElementId GetTypeId() => TypeId;
        /// <summary>
        /// The flag is ignored and the ids set up on the element are returned, whereas in Revit it
        /// chooses between painted materials and the others.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds.ToList();

        public Entity GetEntity(Schema schema) => _entities.TryGetValue(schema.GUID, out var e) ? e : new Entity();

        public void SetEntity(Entity entity)
        {
            var guid = entity.Schema!.GUID;
            var had = _entities.TryGetValue(guid, out var old);
            Document?.RecordUndo(() => { if (had) _entities[guid] = old!; else _entities.Remove(guid); });
            _entities[guid] = entity;
        }
    }

    public class ElementType : Element
    {
        public ElementType(string name = "", string? category = null) : base(name, category) { }
    }

    public sealed class Family : Element
    {
        public Family(string name) : base(name) { }
    }

    public sealed class FamilySymbol : ElementType
    {
        public FamilySymbol(string name, Family family, string? category = null) : base(name, category) => Family = family;
        public Family Family { get; }
    }

    public sealed class FamilyInstance : Element
    {
        public FamilyInstance(FamilySymbol symbol, string? category = null) : base(symbol.Name, category ?? symbol.Category?.Name)
        {
            Symbol = symbol;
        }

        public FamilySymbol Symbol { get; }
    }

    public sealed class CompoundStructure
    {
        private readonly double _width;
        public CompoundStructure(double width) => _width = width;
        public double GetWidth() => _width;
    }

    public sealed class WallType : ElementType
    {
        public WallType(string name, double widthFeet) : base(name, "Walls") => Structure = new CompoundStructure(widthFeet);
        public CompoundStructure? Structure { get; }
        public CompoundStructure? GetCompoundStructure() => Structure;
    }

    public sealed class Material : Element
    {
        public Material(string name) : base(name, "Materials") { }
    }

    public sealed class Level : Element
    {
        public Level(string name) : base(name, "Levels") { }
    }

    public class View : Element
    {
        public View(string name, ViewType viewType) : base(name, "Views") => ViewType = viewType;
        public ViewType ViewType { get; }
    }

    public sealed class IndependentTag : Element
    {
        public IndependentTag(string keyValue) : base("Keynote Tag", "Keynote Tags") =>
            WithParameter(BuiltInParameter.KEY_VALUE, keyValue, isReadOnly: true);
    }

    public sealed class ProjectInfo : Element
    {
        public ProjectInfo() : base("Project Information", "Project Information") { }
        public string? Address { get; set; }
    }

    public sealed class DataStorage : Element
    {
        private DataStorage() : base("Data Storage") { }
        public static DataStorage Create(Document doc) => doc.Add(new DataStorage());
    }

    public sealed class Document
    {
        private readonly List<Element> _elements = new();
        private long _nextId = 1000;
        private List<Action>? _undo;

        public Document(string title, string pathName = "")
        {
            Title = title;
            PathName = pathName;
            ProjectInformation = Add(new ProjectInfo());
        }

        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsModelInCloud { get; set; }
        public string? CentralModelPath { get; set; }
        public ProjectInfo ProjectInformation { get; }

        /// <summary>Elements checked out by other users, with the owner's name; all others are not owned.</summary>
        public Dictionary<ElementId, string> OwnedByOtherUsers { get; } = new();

        internal IEnumerable<Element> Elements => _elements;

        /// <summary>Adds an element and gives it a new id (stand-in setup; rolled back with an open transaction).</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements.Add(element);
            RecordUndo(() => _elements.Remove(element));
            return element;
        }

        public Element? GetElement(ElementId id) => _elements.FirstOrDefault(e => e.Id == id);

        /// <summary>
        /// Removes only this element and returns only its id, or an empty list when no element has
        /// that id; Revit also deletes the elements that depend on it and returns their ids too.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            var element = GetElement(id);
            if (element == null) return new List<ElementId>();
            var index = _elements.IndexOf(element);
            _elements.RemoveAt(index);
            RecordUndo(() => _elements.Insert(index, element));
            return new List<ElementId> { id };
        }

        /// <summary>Nothing here is derived from other elements, so there is nothing to recompute.</summary>
        public void Regenerate() { }

        /// <summary>
        /// Length is always in feet here, whereas Revit returns the units set in the project.
        /// </summary>
        public Units GetUnits() => new(UnitTypeId.Feet);

        public ModelPath? GetWorksharingCentralModelPath() => CentralModelPath == null ? null : new ModelPath(CentralModelPath);

        internal void BeginTransaction()
        {
            if (_undo != null) throw new Exceptions.InvalidOperationException("A transaction is already open in this document.");
            _undo = new List<Action>();
        }

        internal void EndTransaction(bool commit)
        {
            var undo = _undo;
            _undo = null;
            if (!commit && undo != null)
                for (var i = undo.Count - 1; i >= 0; i--) undo[i]();
        }

        internal void RecordUndo(Action undo) => _undo?.Add(undo);
    }

    public sealed class Transaction : IDisposable
    {
        private readonly Document _doc;

        public Transaction(Document doc, string name)
        {
            _doc = doc;
            Name = name;
        }

        public string Name { get; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

        public TransactionStatus Start()
        {
            _doc.BeginTransaction();
            return Status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        public void Dispose()
        {
            if (Status == TransactionStatus.Started) RollBack();
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            _doc.EndTransaction(status == TransactionStatus.Committed);
            return Status = status;
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public sealed class FilterRule
    {
        private readonly Func<string?, bool> _test;

        internal FilterRule(ElementId parameterId, Func<string?, bool> test)
        {
            ParameterId = parameterId;
            _test = test;
        }

        internal ElementId ParameterId { get; }

        /// <summary>Null when the element has no such parameter.</summary>
        internal bool? Evaluate(Element element)
        {
            var parameter = element.get_Parameter((BuiltInParameter)ParameterId.Value);
            return parameter == null ? null : _test(parameter.AsString());
        }
    }

    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameterId, string value) => new(parameterId, v => v == value);
        public static FilterRule CreateHasNoValueParameterRule(ElementId parameterId) => new(parameterId, string.IsNullOrEmpty);
    }

    /// <summary>Passes elements that have the rule's parameter and meet it (or, inverted, do not).</summary>
    public sealed class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule _rule;
        private readonly bool _inverted;

        public ElementParameterFilter(FilterRule rule, bool inverted = false)
        {
            _rule = rule;
            _inverted = inverted;
        }

        internal override bool Passes(Element element) => _rule.Evaluate(element) is { } result && result != _inverted;
    }

    public sealed class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document doc) => _elements = doc.Elements.ToList();

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        /// <summary>
        /// Enumerates whether or not a filter was applied, whereas Revit throws when a collector
        /// with no filter is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate).ToList();
            return this;
        }
    }

    public sealed class WorksharingTooltipInfo
    {
        internal WorksharingTooltipInfo(string owner) => Owner = owner;
        public string Owner { get; }
    }

    public static class WorksharingUtils
    {
        /// <summary>
        /// Never reports OwnedByCurrentUser, which Revit gives for elements the current user has
        /// checked out.
        /// </summary>
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id) =>
            doc.OwnedByOtherUsers.ContainsKey(id) ? CheckoutStatus.OwnedByOtherUser : CheckoutStatus.NotOwned;

        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document doc, ElementId id) =>
            new(doc.OwnedByOtherUsers.TryGetValue(id, out var owner) ? owner : "");
    }

    public sealed class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) => TypeId = typeId;
        public string TypeId { get; }
        public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("spec:length");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("unit:feet");
        public static ForgeTypeId Millimeters { get; } = new("unit:millimeters");
        public static ForgeTypeId Centimeters { get; } = new("unit:centimeters");
        public static ForgeTypeId Meters { get; } = new("unit:meters");
    }

    public sealed class FormatOptions
    {
        private readonly ForgeTypeId _unit;
        internal FormatOptions(ForgeTypeId unit) => _unit = unit;
        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    public sealed class Units
    {
        private readonly ForgeTypeId _length;
        internal Units(ForgeTypeId length) => _length = length;

        /// <summary>Only lengths are kept.</summary>
        public FormatOptions GetFormatOptions(ForgeTypeId spec) =>
            spec == SpecTypeId.Length ? new FormatOptions(_length) : throw new ArgumentException("Only length units are kept.");
    }

    public class ModelPath
    {
        internal ModelPath(string path) => Path = path;
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new(path);
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public sealed class ExternalResourceType { }

    public static class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType KeynoteTable { get; } = new();
        }
    }

    public sealed class ExternalResourceReference
    {
        private ExternalResourceReference(ModelPath path) => Path = path;

        internal ModelPath Path { get; }

        /// <summary>
        /// Only the path is kept, and the document, resource type and path type have no effect,
        /// whereas a Revit reference carries its resource type.
        /// </summary>
        public static ExternalResourceReference CreateLocalResource(Document doc, ExternalResourceType type, ModelPath path, PathType pathType) =>
            new(path);
    }

    public sealed class ExternalFileReference
    {
        private readonly ModelPath _path;
        internal ExternalFileReference(ModelPath path) => _path = path;
        public ModelPath GetAbsolutePath() => _path;
        public static bool IsValidExternalFileReference(ExternalFileReference reference) => reference != null;
    }

    public sealed class KeyBasedTreeEntriesLoadResults { }

    /// <summary>
    /// The document's keynote table: it keeps the file it was loaded from, as its external file
    /// reference and as the string parameter "Keynote File".
    /// </summary>
    public sealed class KeynoteTable : Element
    {
        private const string PathParameter = "Keynote File";

        private KeynoteTable() : base("Keynote Table") => WithParameter(new Parameter(PathParameter, null));

        public static KeynoteTable GetKeynoteTable(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(KeynoteTable)).Cast<KeynoteTable>().FirstOrDefault()
            ?? doc.Add(new KeynoteTable());

        public ExternalFileReference? GetExternalFileReference()
        {
            var path = LookupParameter(PathParameter)!.AsString();
            return string.IsNullOrEmpty(path) ? null : new ExternalFileReference(new ModelPath(path));
        }

        /// <summary>Loads the keynote file; a missing local file is refused.</summary>
        public void LoadFrom(ExternalResourceReference reference, KeyBasedTreeEntriesLoadResults results)
        {
            var path = reference.Path.Path;
            if (!File.Exists(path)) throw new Exceptions.InvalidOperationException($"Keynote file not found: {path}");
            // The file is only checked for existence and its path stored. No entries are read and
            // the results object is left untouched, whereas Revit parses the file and reports load
            // problems through that object.
            LookupParameter(PathParameter)!.Set(path);
        }

        /// <summary>Reads the file it was loaded from again; the stand-in keeps no entries, so nothing changes.</summary>
        public void Reload(KeyBasedTreeEntriesLoadResults results) { }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public sealed class DocumentOpenedEventArgs : EventArgs
    {
        public DocumentOpenedEventArgs(Document document) => Document = document;
        public Document Document { get; }
    }

    public sealed class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(Document document) => Document = document;
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Events;

    /// <summary>The application-level document events.</summary>
    public sealed class ControlledApplication
    {
        public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
        /// <summary>
        /// Nothing here raises DocumentClosing, whereas Revit raises it before each document
        /// closes.
        /// </summary>
        public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;

        /// <summary>Raised by the host when it opens a document.</summary>
        public void RaiseDocumentOpened(Document doc) => DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(doc));
    }
}
