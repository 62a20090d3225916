// Stand-in for the Revit API (Autodesk.Revit.Attributes, .DB, .DB.Mechanical, .DB.Plumbing and
// .ApplicationServices). Revit is a CAD host that can't be had here; this is not a rebuild of it but an
// in-memory model with only the members the add-in calls. Members marked "stand-in's own" are not
// Revit's: they let a host (the example, the tests) build a model. A template (.rvt) is read in the
// stand-in's own text form, one type a line: "<BuiltInCategory>|<type name>"; the shared parameter
// file in its tab-separated text form (GROUP and PARAM rows).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }
    public enum RegenerationOption { Manual }
    public enum JournalingMode { NoCommandData }

    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }

    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }

    public class JournalingAttribute : Attribute
    {
        public JournalingAttribute(JournalingMode mode) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { English_USA, German, Chinese_Simplified }

    public class Application
    {
        // Settable: stand-in's own.
        public string VersionNumber { get; set; } = "2024";
        public LanguageType Language { get; set; } = LanguageType.English_USA;
        public string SharedParametersFilename { get; set; } = "";

        public DefinitionFile OpenSharedParameterFile()
        {
            if (!File.Exists(SharedParametersFilename))
            {
                return null;
            }
            var rows = File.ReadAllLines(SharedParametersFilename).Select(l => l.Split('\t')).ToList();
            return new DefinitionFile(rows.Where(r => r[0] == "GROUP").Select(g => new DefinitionGroup(
                rows.Where(r => r[0] == "PARAM" && r[5] == g[1]).Select(r => new Definition(r[2])).ToList())).ToList());
        }

        public Document OpenDocumentFile(string fileName)
        {
            var document = new Document(fileName);
            foreach (var line in File.ReadAllLines(fileName).Where(l => l.Contains("|") && !l.StartsWith("#")))
            {
                var parts = line.Split(new[] { '|' }, 2);
                document.Add(new ElementType((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), parts[0]), parts[1]));
            }
            return document;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_Views, OST_GenericModel, OST_PipeCurves, OST_FlexPipeCurves, OST_DuctCurves, OST_PipeFitting,
        OST_PipeAccessory, OST_DuctFitting, OST_DuctAccessory, OST_PipeInsulations, OST_DuctInsulations, OST_DuctLinings
    }

    public enum BuiltInParameter
    {
        RBS_PIPE_INNER_DIAM_PARAM, FABRICATION_DUCT_OUTER_DIA_LABEL_VAR, RBS_PIPE_MATERIAL_PARAM,
        ALL_MODEL_MANUFACTURER, ALL_MODEL_URL
    }

    public enum ConnectorType { End, Curve, Physical }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }
        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ElementSet
    {
    }

    public class Reference
    {
        internal Reference(ElementId id)
        {
            ElementId = id;
        }

        public ElementId ElementId { get; }
    }

    public class Category
    {
        internal Category(BuiltInCategory category)
        {
            Id = new ElementId(-1 - (int)category);
            Name = category.ToString();
        }

        public ElementId Id { get; }
        public string Name { get; }
        /// <summary>
        /// Ignores the document and builds a new Category from the enum on every call in this stub;
        /// Revit returns the category object the given document holds.
        /// </summary>
        public static Category GetCategory(Document document, BuiltInCategory categoryId) => new Category(categoryId);
    }

    public class CategorySet
    {
        private readonly List<Category> categories = new List<Category>();

        public bool Insert(Category category)
        {
            categories.Add(category);
            return true;
        }

        public bool Contains(Category category) => categories.Any(c => c.Id == category.Id);
    }

    public class Parameter
    {
        internal object Value;

        internal Parameter(object value)
        {
            Value = value;
        }

        public bool Set(string value) => Store(value);
        public bool Set(int value) => Store(value);
        public bool Set(ElementId value) => Store(value);
        public double AsDouble() => Value is double d ? d : 0;
        public string AsString() => Value as string;
        public string AsValueString() => Value?.ToString();

        private bool Store(object value)
        {
            Value = value;
            return true;
        }
    }

    public class Element
    {
        private Dictionary<BuiltInParameter, Parameter> builtInParameters = new Dictionary<BuiltInParameter, Parameter>();
        private Dictionary<string, Parameter> namedParameters = new Dictionary<string, Parameter>();

        public Element(BuiltInCategory category)
        {
            Category = new Category(category);
        }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; private set; } = Guid.NewGuid().ToString();
        public Document Document { get; internal set; }
        public Category Category { get; }
        public string Name { get; set; } = "";
        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            builtInParameters.TryGetValue(parameterId, out var parameter);
            return parameter;
        }

        // A shared parameter bound to the element's category appears on it once it is looked up.
        public Parameter LookupParameter(string name)
        {
            if (!namedParameters.TryGetValue(name, out var parameter) && Document != null && Document.ParameterBindings.IsBound(name, Category))
            {
                namedParameters[name] = parameter = new Parameter(null);
            }
            return parameter;
        }

        // Stand-in's own.
        public Element AddParameter(BuiltInParameter parameterId, object value)
        {
            builtInParameters[parameterId] = new Parameter(value);
            return this;
        }

        internal Element Copy()
        {
            var copy = (Element)MemberwiseClone();
            copy.UniqueId = Guid.NewGuid().ToString();
            copy.builtInParameters = builtInParameters.ToDictionary(p => p.Key, p => new Parameter(p.Value.Value));
            copy.namedParameters = namedParameters.ToDictionary(p => p.Key, p => new Parameter(p.Value.Value));
            return copy;
        }
    }

    public class ElementType : Element
    {
        // Stand-in's own; like Revit's types it carries a manufacturer and a URL.
        public ElementType(BuiltInCategory category, string name, string familyName = "") : base(category)
        {
            Name = name;
            FamilyName = familyName;
            AddParameter(BuiltInParameter.ALL_MODEL_MANUFACTURER, "");
            AddParameter(BuiltInParameter.ALL_MODEL_URL, "");
        }

        public string FamilyName { get; }
    }

    public class View : Element
    {
        public View() : base(BuiltInCategory.OST_Views) { }
    }

    public class Family : Element
    {
        internal Family(BuiltInCategory category) : base(category)
        {
            FamilyCategory = Category;
        }

        public Category FamilyCategory { get; }
    }

    public class FamilySymbol : ElementType
    {
        internal FamilySymbol(BuiltInCategory category, string name) : base(category, name)
        {
            Family = new Family(category);
        }

        public Family Family { get; }
    }

    public class MEPModel
    {
        internal MEPModel(Element owner)
        {
            ConnectorManager = new ConnectorManager(owner);
        }

        public ConnectorManager ConnectorManager { get; }
    }

    public class FamilyInstance : Element
    {
        // Stand-in's own.
        public FamilyInstance(BuiltInCategory category, string name) : base(category)
        {
            Name = name;
            Symbol = new FamilySymbol(category, name);
            MEPModel = new MEPModel(this);
        }

        public FamilySymbol Symbol { get; }
        public MEPModel MEPModel { get; }
    }

    public class MEPCurve : Element
    {
        protected MEPCurve(BuiltInCategory category) : base(category)
        {
            ConnectorManager = new ConnectorManager(this);
        }

        public ConnectorManager ConnectorManager { get; }
        // Sizes in feet, as in Revit; settable: stand-in's own.
        public double Diameter { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
    }

    public class ConnectorManager
    {
        private readonly Element owner;

        internal ConnectorManager(Element owner)
        {
            this.owner = owner;
        }

        public ConnectorSet Connectors { get; } = new ConnectorSet();

        // Stand-in's own.
        public Connector Add(ConnectorType type)
        {
            var connector = new Connector(owner, type);
            Connectors.Insert(connector);
            return connector;
        }
    }

    public class Connector
    {
        internal Connector(Element owner, ConnectorType type)
        {
            Owner = owner;
            ConnectorType = type;
        }

        public Element Owner { get; }
        public ConnectorType ConnectorType { get; }
        public ConnectorSet AllRefs { get; } = new ConnectorSet();
        public bool IsConnected => !AllRefs.IsEmpty;

        public void ConnectTo(Connector connector)
        {
            AllRefs.Insert(connector);
            connector.AllRefs.Insert(this);
        }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> connectors = new List<Connector>();
        public bool IsEmpty => connectors.Count == 0;
        public bool Insert(Connector connector)
        {
            connectors.Add(connector);
            return true;
        }

        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(connectors.GetEnumerator());
        public IEnumerator GetEnumerator() => connectors.GetEnumerator();
    }

    public class ConnectorSetIterator
    {
        private IEnumerator<Connector> enumerator;

        internal ConnectorSetIterator(IEnumerator<Connector> enumerator)
        {
            this.enumerator = enumerator;
        }

        public object Current => enumerator.Current;
        public bool MoveNext() => enumerator.MoveNext();
    }

    public class InsulationLiningBase : Element
    {
        private readonly ElementId typeId;

        protected InsulationLiningBase(BuiltInCategory category, ElementId hostElementId, ElementId typeId, double thickness) : base(category)
        {
            HostElementId = hostElementId;
            this.typeId = typeId;
            Thickness = thickness;
        }

        public ElementId HostElementId { get; }
        public double Thickness { get; }
        public override ElementId GetTypeId() => typeId;

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId hostElementId) =>
            document.Hosted(hostElementId).Where(e => !(e is Mechanical.DuctLining)).Select(e => e.Id).ToList();

        public static ICollection<ElementId> GetLiningIds(Document document, ElementId hostElementId) =>
            document.Hosted(hostElementId).Where(e => e is Mechanical.DuctLining).Select(e => e.Id).ToList();
    }

    public class Document
    {
        private readonly List<Element> elements = new List<Element>();
        private int nextId = 1;

        // Stand-in's own: an empty model; an empty path is a project never saved.
        public Document(string pathName = "")
        {
            PathName = pathName;
        }

        public string PathName { get; }
        public BindingMap ParameterBindings { get; } = new BindingMap();

        // Stand-in's own.
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements.Add(element);
            return element;
        }

        public Element GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id == id);
        /// <summary>
        /// Does nothing but return true in this stub; Revit closes the document.
        /// </summary>
        public bool Close() => true;
        internal IEnumerable<Element> Elements => elements;
        internal IEnumerable<InsulationLiningBase> Hosted(ElementId hostId) => elements.OfType<InsulationLiningBase>().Where(e => e.HostElementId == hostId);

        internal void Restore(IEnumerable<Element> kept)
        {
            elements.Clear();
            elements.AddRange(kept);
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            // Removes only the listed elements and returns the list as given in this stub; Revit
            // also deletes the elements that depend on them, such as insulation and lining hosted
            // on a deleted pipe or duct, and returns every id it deleted.
            elements.RemoveAll(e => elementIds.Contains(e.Id));
            return elementIds;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            // Takes all elements and needs no filter in this stub; Revit throws when a collector
            // with no filter applied is iterated.
            elements = document.Elements.ToList();
        }

        public FilteredElementCollector OfClass(Type type)
        {
            elements = elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            var id = new Category(category).Id;
            elements = elements.Where(e => e.Category.Id == id);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Transaction
    {
        private readonly Document document;
        private List<Element> started;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            this.document = document;
        }

        public TransactionStatus Start()
        {
            started = document.Elements.ToList();
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// Commits without checking that Start was called in this stub, unlike Revit, which throws
        /// for a transaction that is not started. Add and Delete here also need no open
        /// transaction, while Revit throws when a document is changed outside one.
        /// </summary>
        public TransactionStatus Commit() => status = TransactionStatus.Committed;
        public TransactionStatus GetStatus() => status;

        // Stand-in's own: puts back the elements there were at Start; a changed parameter stays changed.
        public TransactionStatus RollBack()
        {
            document.Restore(started);
            return status = TransactionStatus.RolledBack;
        }
    }

    public class Transform
    {
    }

    public class CopyPasteOptions
    {
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Ignores the transform and the options in this stub and gives each copy a fresh id and
        /// UniqueId; Revit moves the copies by the transform.
        /// </summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options) =>
            elementsToCopy.Select(id => destinationDocument.Add(sourceDocument.GetElement(id).Copy()).Id).ToList();
    }

    public class Definition
    {
        internal Definition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(List<Definition> definitions)
        {
            Definitions = definitions;
        }

        public IEnumerable<Definition> Definitions { get; }
    }

    public class DefinitionFile
    {
        internal DefinitionFile(List<DefinitionGroup> groups)
        {
            Groups = groups;
        }

        public IEnumerable<DefinitionGroup> Groups { get; }
    }

    public abstract class Binding
    {
    }

    public class InstanceBinding : Binding
    {
        public InstanceBinding(CategorySet categories)
        {
            Categories = categories;
        }

        public CategorySet Categories { get; }
    }

    public class BindingMap
    {
        private readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();

        public bool Contains(Definition key) => bindings.ContainsKey(key.Name);

        public bool Insert(Definition key, Binding item)
        {
            if (Contains(key))
            {
                return false;
            }
            bindings[key.Name] = item;
            return true;
        }

        internal bool IsBound(string name, Category category) =>
            bindings.TryGetValue(name, out var binding) && binding is InstanceBinding instance && instance.Categories.Contains(category);
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        public Pipe() : base(BuiltInCategory.OST_PipeCurves) { }
    }

    public class FlexPipe : MEPCurve
    {
        public FlexPipe() : base(BuiltInCategory.OST_FlexPipeCurves) { }
    }

    public class PipeInsulation : InsulationLiningBase
    {
        private PipeInsulation(ElementId host, ElementId type, double thickness) : base(BuiltInCategory.OST_PipeInsulations, host, type, thickness) { }

        /// <summary>
        /// Accepts any host id in this stub, even one that names no element; Revit throws for an
        /// element that cannot carry insulation.
        /// </summary>
        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double thickness) =>
            document.Add(new PipeInsulation(pipeOrContentElementId, pipeInsulationTypeId, thickness));
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : ElementType
    {
        // Stand-in's own; the family name tells the shape ("Round Duct", "Rectangular Duct", "Oval Duct").
        public DuctType(string name, string familyName) : base(BuiltInCategory.OST_DuctCurves, name, familyName) { }
    }

    public class Duct : MEPCurve
    {
        public Duct(DuctType ductType) : base(BuiltInCategory.OST_DuctCurves)
        {
            DuctType = ductType;
        }

        public DuctType DuctType { get; }
    }

    public class DuctInsulation : InsulationLiningBase
    {
        private DuctInsulation(ElementId host, ElementId type, double thickness) : base(BuiltInCategory.OST_DuctInsulations, host, type, thickness) { }

        public static DuctInsulation Create(Document document, ElementId ductOrContentElementId, ElementId ductInsulationTypeId, double thickness) =>
            document.Add(new DuctInsulation(ductOrContentElementId, ductInsulationTypeId, thickness));
    }

    public class DuctLining : InsulationLiningBase
    {
        private DuctLining(ElementId host, ElementId type, double thickness) : base(BuiltInCategory.OST_DuctLinings, host, type, thickness) { }

        public static DuctLining Create(Document document, ElementId ductOrContentElementId, ElementId ductLiningTypeId, double thickness) =>
            document.Add(new DuctLining(ductOrContentElementId, ductLiningTypeId, thickness));
    }
}
