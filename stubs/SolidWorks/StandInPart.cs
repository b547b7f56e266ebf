// Stand-in for the SOLIDWORKS host's part document: real data in memory behind the interop interfaces.
// It opens with configuration "Default", the reference planes Front, Top and Right and the origin. Equations keep
// their order and hold one text for all configurations or a text of a configuration's own; writes mark the part
// as needing a rebuild, and a rebuild evaluates the equations (driving the dimensions they name) and clears it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.StandIn
{
    /// <summary>
    /// One object answers as the document, its extension, equation manager, configuration manager
    /// and sketch manager, which SOLIDWORKS hands out as separate objects.
    /// </summary>
    public sealed class StandInPart : ModelDoc2, ModelDocExtension, EquationMgr, ConfigurationManager, SketchManager
    {
        public readonly List<StandInConfiguration> Configurations = new List<StandInConfiguration>();
        public readonly List<StandInEquation> Equations = new List<StandInEquation>();
        public readonly List<StandInFeature> Features = new List<StandInFeature>();
        internal readonly List<object> Selection = new List<object>();
        internal readonly StandInPoint Origin = new StandInPoint(null, 0, 0);
        private StandInSketch activeSketch;
        private bool needsRebuild;

        public StandInPart(string title)
        {
            Title = title;
            Configurations.Add(new StandInConfiguration(this, "Default"));
            ActiveConfig = Configurations[0];
            foreach (string plane in new[] { "Front Plane", "Top Plane", "Right Plane" })
                Features.Add(new StandInFeature(this, plane, "RefPlane"));
            Features.Add(new StandInFeature(this, "Origin", "OriginProfileFeature"));
        }

        public string Title { get; }
        public StandInConfiguration ActiveConfig { get; private set; }
        public IEnumerable<StandInSketch> Sketches => Features.OfType<StandInSketch>();

        // ---- ModelDoc2
        public EquationMgr GetEquationMgr() => this;
        ConfigurationManager IModelDoc2.ConfigurationManager => this;
        SketchManager IModelDoc2.SketchManager => this;
        public ModelDocExtension Extension => this;
        public object GetConfigurationNames() => Configurations.Select(config => config.Name).ToArray();
        public object GetConfigurationByName(string Name) => Configurations.FirstOrDefault(config => config.Name == Name);
        public object FirstFeature() => Features.FirstOrDefault();
        public void ClearSelection2(bool All) => Selection.Clear();

        public bool ShowConfiguration2(string ConfigurationName)
        {
            var config = Configurations.FirstOrDefault(c => c.Name == ConfigurationName);
            if (config == null || activeSketch != null) return false;
            ActiveConfig = config;
            return EditRebuild3();
        }

        public bool EditRebuild3()
        {
            if (activeSketch != null) return false;
            EvaluateAll();
            needsRebuild = false;
            return true;
        }

        /// <summary>
        /// X, Y and Z, which place the dimension text in SOLIDWORKS, are ignored here.
        /// </summary>
        public object AddHorizontalDimension2(double X, double Y, double Z) => AddDimension(true);
        public object AddVerticalDimension2(double X, double Y, double Z) => AddDimension(false);

        // a dimension between the two selected points; the one that is not the origin is the one it drives
        private StandInDimension AddDimension(bool horizontal)
        {
            var points = Selection.OfType<StandInPoint>().ToList();
            if (activeSketch == null || points.Count != 2) return null;
            var driven = points[0] == Origin ? points[1] : points[0];
            var dimension = new StandInDimension(activeSketch, "D" + (activeSketch.Dimensions.Count + 1), driven, driven == points[0] ? points[1] : points[0], horizontal);
            activeSketch.Dimensions.Add(dimension);
            needsRebuild = true;
            return dimension;
        }

        // ---- ModelDocExtension
        public int NeedsRebuild2 => needsRebuild ? 1 : 0;
        public bool EditRebuildAll()
        {
            var active = ActiveConfig;
            foreach (var config in Configurations)
            {
                ActiveConfig = config;
                if (!EditRebuild3()) { ActiveConfig = active; return false; }
            }
            ActiveConfig = active;
            return EditRebuild3();
        }

        /// <summary>
        /// An empty name gives null here unless a configuration bears that name, whereas SOLIDWORKS
        /// returns the document's own custom properties for an empty name.
        /// </summary>
        public CustomPropertyManager get_CustomPropertyManager(string ConfigName) =>
            Configurations.FirstOrDefault(config => config.Name == ConfigName);

        /// <summary>
        /// Only a feature found by Name, or the origin point by this exact name and type, can be
        /// selected; X, Y, Z, Mark, Callout and SelectOption are ignored and Type is not checked
        /// for features, unlike SOLIDWORKS, which selects any named entity of the given type.
        /// </summary>
        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, Callout Callout, int SelectOption)
        {
            object found = Name == "Point1@Origin" && Type == "EXTSKETCHPOINT" ? Origin
                : (object)Features.FirstOrDefault(feature => feature.Name == Name);
            if (found == null) return false;
            Select(found, Append);
            return true;
        }

        internal bool Select(object entity, bool append)
        {
            if (!append) Selection.Clear();
            if (!Selection.Contains(entity)) Selection.Add(entity);
            return true;
        }

        // ---- EquationMgr (reads and writes the active configuration unless an option says otherwise)
        public int GetCount() => Equations.Count;
        public string get_Equation(int Index) => Index >= 0 && Index < Equations.Count ? Equations[Index].TextIn(ActiveConfig) : null;

        public void set_Equation(int Index, string Equation)
        {
            var equation = Equations[Index];
            if (equation.Own.Count == 0) equation.All = Equation;
            else equation.Own[ActiveConfig] = Equation;
            needsRebuild = true;
        }

        public int Add2(int Index, string Equation, bool Solve) =>
            Add3(Index, Equation, Solve, (int)swInConfigurationOpts_e.swThisConfiguration, null);

        public int Add3(int Index, string Equation, bool Solve, int Config_opt, object Config_names)
        {
            int at = Index < 0 || Index > Equations.Count ? Equations.Count : Index;
            Equations.Insert(at, new StandInEquation());
            if (SetEquationAndConfigurationOption(at, Equation, Config_opt, Config_names) < 0)
            {
                Equations.RemoveAt(at);
                return -1;
            }
            if (Solve) EvaluateAll();
            return at;
        }

        public int SetEquationAndConfigurationOption(int Index, string Equation, int Config_opt, object Config_names)
        {
            if (Index < 0 || Index >= Equations.Count || !Regex.IsMatch(Equation ?? "", "^\\s*\"[^\"]+\"\\s*=")) return -1;
            var equation = Equations[Index];
            switch ((swInConfigurationOpts_e)Config_opt)
            {
                case swInConfigurationOpts_e.swAllConfiguration:
                    equation.All = Equation;
                    equation.Own.Clear();
                    break;
                case swInConfigurationOpts_e.swThisConfiguration:
                    equation.Own[ActiveConfig] = Equation;
                    break;
                case swInConfigurationOpts_e.swSpecifyConfiguration:
                    var configs = ((Config_names as string[]) ?? new string[0])
                        .Select(name => Configurations.FirstOrDefault(config => config.Name == name)).ToList();
                    if (configs.Count == 0 || configs.Contains(null)) return -1;
                    foreach (var config in configs) equation.Own[config] = Equation;
                    break;
                default:
                    return -1;
            }
            needsRebuild = true;
            return Index;
        }

        public int GetConfigurationOption(int Index) => Equations[Index].Own.Count == 0
            ? (int)swInConfigurationOpts_e.swAllConfiguration
            : (int)swInConfigurationOpts_e.swSpecifyConfiguration;

        // the global variables of the active configuration, in equation order; an equation naming a dimension drives it
        public int EvaluateAll()
        {
            var values = Variables();
            foreach (var sketch in Sketches)
                foreach (var dimension in sketch.Dimensions)
                    if (values.TryGetValue(dimension.FullName, out double value)) dimension.Value = value;
            return 1;
        }

        /// <summary>
        /// SOLIDWORKS evaluates full expressions with operators, functions and units; here a right
        /// side counts only as a plain number in invariant culture or as one quoted name defined by
        /// an earlier equation, and any other right side leaves its variable out.
        /// </summary>
        public Dictionary<string, double> Variables()
        {
            var values = new Dictionary<string, double>();
            foreach (var equation in Equations)
            {
                var match = Regex.Match(equation.TextIn(ActiveConfig) ?? "", "^\\s*\"([^\"]+)\"\\s*=\\s*(.*?)\\s*$");
                if (!match.Success) continue;
                string right = match.Groups[2].Value;
                var reference = Regex.Match(right, "^\"([^\"]+)\"$");
                if (reference.Success && values.TryGetValue(reference.Groups[1].Value, out double referenced))
                    values[match.Groups[1].Value] = referenced;
                else if (double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    values[match.Groups[1].Value] = number;
            }
            return values;
        }

        // ---- ConfigurationManager
        public Configuration ActiveConfiguration => ActiveConfig;

        /// <summary>
        /// Comment, AlternateName, Options, ParentConfigName and Description are ignored here,
        /// unlike SOLIDWORKS.
        /// </summary>
        public Configuration AddConfiguration2(string Name, string Comment, string AlternateName, int Options, string ParentConfigName, string Description, bool Rebuild)
        {
            if (string.IsNullOrEmpty(Name) || activeSketch != null || Configurations.Any(config => config.Name == Name)) return null;
            var added = new StandInConfiguration(this, Name);
            Configurations.Add(added);
            ActiveConfig = added;
            if (Rebuild) EditRebuild3();
            return added;
        }

        // ---- SketchManager
        public Sketch ActiveSketch => activeSketch;
        /// <summary>
        /// Stored but never read here, so it has no effect; in SOLIDWORKS it makes new sketch
        /// entities skip snapping and inferencing.
        /// </summary>
        public bool AddToDB { get; set; }

        // opens a new sketch on the selected plane, or closes the open one
        public void InsertSketch(bool UpdateEditRebuild)
        {
            if (activeSketch != null)
            {
                activeSketch = null;
                Selection.Clear();
                if (UpdateEditRebuild) EditRebuild3();
                return;
            }
            var plane = Selection.OfType<StandInFeature>().FirstOrDefault(feature => feature.GetTypeName2() == "RefPlane");
            if (plane == null) return;
            int number = 1;
            while (Features.Any(feature => feature.Name == "Sketch" + number)) number++;
            activeSketch = new StandInSketch(this, "Sketch" + number, plane);
            Features.Add(activeSketch);
            Selection.Clear();
            needsRebuild = true;
        }

        /// <summary>
        /// Z is ignored here.
        /// </summary>
        public SketchPoint CreatePoint(double X, double Y, double Z)
        {
            if (activeSketch == null) return null;
            var point = new StandInPoint(activeSketch, X, Y);
            activeSketch.Points.Add(point);
            needsRebuild = true;
            return point;
        }
    }

    public sealed class StandInEquation
    {
        internal string All;
        internal readonly Dictionary<StandInConfiguration, string> Own = new Dictionary<StandInConfiguration, string>();

        public string TextIn(StandInConfiguration config) =>
            Own.TryGetValue(config, out string own) ? own : All ?? Own.Values.FirstOrDefault();
    }

    public sealed class StandInConfiguration : Configuration, CustomPropertyManager
    {
        private readonly StandInPart part;
        public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();

        internal StandInConfiguration(StandInPart part, string name)
        {
            this.part = part;
            Name = name;
        }

        public string Name { get; set; }

        public string Get(string FieldName) => Properties.TryGetValue(FieldName, out string value) ? value : null;

        /// <summary>
        /// FieldType is ignored and each value is kept as plain text, so no type mismatch is ever
        /// reported, as SOLIDWORKS can report.
        /// </summary>
        public int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting)
        {
            if (Properties.ContainsKey(FieldName) && OverwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew) return 1;
            Properties[FieldName] = FieldValue;
            return 0;
        }

        public int Delete2(string FieldName) => Properties.Remove(FieldName) ? 0 : 1;
    }

    public class StandInFeature : Feature
    {
        internal readonly StandInPart Part;
        private readonly string typeName;

        internal StandInFeature(StandInPart part, string name, string typeName)
        {
            Part = part;
            Name = name;
            this.typeName = typeName;
        }

        public string Name { get; set; }
        public string GetTypeName2() => typeName;
        public bool Select2(bool Append, int Mark) => Part.Select(this, Append);

        public object GetNextFeature()
        {
            int index = Part.Features.IndexOf(this);
            return index >= 0 && index + 1 < Part.Features.Count ? Part.Features[index + 1] : null;
        }
    }

    public sealed class StandInSketch : StandInFeature, Sketch
    {
        public readonly List<StandInPoint> Points = new List<StandInPoint>();
        public readonly List<StandInDimension> Dimensions = new List<StandInDimension>();

        internal StandInSketch(StandInPart part, string name, StandInFeature plane) : base(part, name, "ProfileFeature")
        {
            Plane = plane;
        }

        public StandInFeature Plane { get; }
    }

    public sealed class StandInPoint : SketchPoint
    {
        private readonly StandInSketch sketch;

        internal StandInPoint(StandInSketch sketch, double x, double y)
        {
            this.sketch = sketch;
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        /// <summary>
        /// Data is ignored, and the origin, which has no sketch, cannot be selected this way.
        /// </summary>
        public bool Select4(bool Append, SelectData Data) => sketch != null && sketch.Part.Select(this, Append);

        // the persistent id: the sketch's position in the tree and the point's in the sketch
        public object GetID() => sketch == null ? null
            : new object[] { sketch.Part.Features.IndexOf(sketch), sketch.Points.IndexOf(this) + 1 };
    }

    public sealed class StandInDimension : DisplayDimension, Dimension
    {
        private readonly StandInSketch sketch;
        private readonly string name;
        private readonly StandInPoint reference;

        internal StandInDimension(StandInSketch sketch, string name, StandInPoint driven, StandInPoint reference, bool horizontal)
        {
            this.sketch = sketch;
            this.name = name;
            Driven = driven;
            this.reference = reference;
            Horizontal = horizontal;
        }

        public StandInPoint Driven { get; }
        public bool Horizontal { get; }
        public string FullName => name + "@" + sketch.Name;
        public Dimension GetDimension2(int Index) => Index == 0 ? this : null;

        // millimetres between the points along the dimension's direction; setting it moves the driven point
        public double Value
        {
            get => Math.Round(((Horizontal ? Driven.X - reference.X : Driven.Y - reference.Y) * 1000), 6);
            set
            {
                if (Horizontal) Driven.X = reference.X + value / 1000;
                else Driven.Y = reference.Y + value / 1000;
            }
        }
    }
}
