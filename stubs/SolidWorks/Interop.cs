// Stand-in for the SOLIDWORKS interop assemblies (sldworks, swconst, swpublished), which no registry serves:
// only the members the add-in calls, with their real names and signatures. StandInPart does the work.
using System;

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swInConfigurationOpts_e
    {
        swConfigPropertySuppressFeatures = 0,
        swThisConfiguration = 1,
        swAllConfiguration = 2,
        swSpecifyConfiguration = 3,
        swLinkToParent = 4
    }

    public enum swCustomInfoType_e
    {
        swCustomInfoUnknown = 0,
        swCustomInfoNumber = 3,
        swCustomInfoDouble = 5,
        swCustomInfoYesOrNo = 11,
        swCustomInfoText = 30,
        swCustomInfoDate = 64
    }

    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyOnlyIfNew = 0,
        swCustomPropertyDeleteAndAdd = 1,
        swCustomPropertyReplaceValue = 2
    }
}

namespace SolidWorks.Interop.sldworks
{
    public interface IModelDoc2
    {
        EquationMgr GetEquationMgr();
        ConfigurationManager ConfigurationManager { get; }
        object GetConfigurationNames();
        object GetConfigurationByName(string Name);
        bool ShowConfiguration2(string ConfigurationName);
        SketchManager SketchManager { get; }
        ModelDocExtension Extension { get; }
        bool EditRebuild3();
        object FirstFeature();
        void ClearSelection2(bool All);
        object AddHorizontalDimension2(double X, double Y, double Z);
        object AddVerticalDimension2(double X, double Y, double Z);
    }

    public interface ModelDoc2 : IModelDoc2 { }

    public interface ModelDocExtension
    {
        int NeedsRebuild2 { get; }
        bool EditRebuildAll();
        CustomPropertyManager get_CustomPropertyManager(string ConfigName);
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, Callout Callout, int SelectOption);
    }

    public interface CustomPropertyManager
    {
        string Get(string FieldName);
        int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting);
        int Delete2(string FieldName);
    }

    public interface EquationMgr
    {
        int GetCount();
        string get_Equation(int Index);
        void set_Equation(int Index, string Equation);
        int Add2(int Index, string Equation, bool Solve);
        int Add3(int Index, string Equation, bool Solve, int Config_opt, object Config_names);
        int SetEquationAndConfigurationOption(int Index, string Equation, int Config_opt, object Config_names);
        int GetConfigurationOption(int Index);
        int EvaluateAll();
    }

    public interface ConfigurationManager
    {
        Configuration ActiveConfiguration { get; }
        Configuration AddConfiguration2(string Name, string Comment, string AlternateName, int Options, string ParentConfigName, string Description, bool Rebuild);
    }

    public interface Configuration
    {
        string Name { get; set; }
    }

    public interface IFeature
    {
        string Name { get; set; }
        string GetTypeName2();
        object GetNextFeature();
        bool Select2(bool Append, int Mark);
    }

    public interface Feature : IFeature { }

    public interface SketchManager
    {
        Sketch ActiveSketch { get; }
        bool AddToDB { get; set; }
        void InsertSketch(bool UpdateEditRebuild);
        SketchPoint CreatePoint(double X, double Y, double Z);
    }

    public interface Sketch { }

    public interface SketchPoint
    {
        double X { get; set; }
        double Y { get; set; }
        bool Select4(bool Append, SelectData Data);
        object GetID();
    }

    public interface DisplayDimension
    {
        Dimension GetDimension2(int Index);
    }

    public interface Dimension
    {
        string FullName { get; }
    }

    public interface Callout { }

    public interface SelectData { }
}
