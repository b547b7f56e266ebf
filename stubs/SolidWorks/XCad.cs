// Stand-in for the xCAD.NET framework (Xarial.XCad, Xarial.XCad.SolidWorks), which no registry here serves: the
// members the add-in calls, with their real names and namespaces, over StandInApp and StandInPart.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;
using SolidWorks.StandIn;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.Extensions;
using Xarial.XCad.Features;
using Xarial.XCad.SolidWorks.Documents;
using Xarial.XCad.SolidWorks.Features;
using Xarial.XCad.SolidWorks.UI.PropertyPage;
using Xarial.XCad.UI;
using Xarial.XCad.UI.Commands;
using Xarial.XCad.UI.Commands.Delegates;
using Xarial.XCad.UI.Commands.Structures;
using Xarial.XCad.UI.PropertyPage;
using Xarial.XCad.UI.PropertyPage.Attributes;
using Xarial.XCad.UI.PropertyPage.Base;
using Xarial.XCad.UI.PropertyPage.Delegates;
using Xarial.XCad.UI.PropertyPage.Enums;
using Xarial.XCad.UI.PropertyPage.Services;
using Xarial.XCad.UI.PropertyPage.Structures;

namespace Xarial.XCad
{
    /// <summary>
    /// Covers only the xCAD.NET members the add-in uses and routes them to StandInApp and
    /// StandInPart instead of a running SOLIDWORKS: commands go into the host's command list,
    /// message boxes, progress and pages go to its handler delegates, and each page holds a single
    /// selection box.
    /// </summary>
    public interface IXObject { }

    public interface IXSelObject : IXObject
    {
        void Select(bool append);
    }

    public interface IXProgress : IDisposable, IProgress<double>
    {
        void SetStatus(string status);
    }
}

namespace Xarial.XCad.Base.Enums
{
    public enum MessageBoxIcon_e { Info, Question, Error, Warning }

    public enum MessageBoxButtons_e { Ok, YesNo, OkCancel, YesNoCancel }

    public enum MessageBoxResult_e { None, Ok, Cancel, Yes, No }

    public enum SelectType_e { Everything = -3, Nothing = 0, Edges = 1, Faces = 2, Vertices = 3, Planes = 4 }
}

namespace Xarial.XCad.Base.Attributes
{
    public class TitleAttribute : Attribute
    {
        public TitleAttribute(string title) { Title = title; }
        public string Title { get; }
    }

    public class IconAttribute : Attribute
    {
        /// <param name="resType">The static class holding the icon</param>
        /// <param name="masterResName">Its static property: the image's bytes</param>
        public IconAttribute(Type resType, string masterResName)
        {
            var property = resType.GetProperty(masterResName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            Icon = new XImage((byte[])property.GetValue(null));
        }

        public virtual IXImage Icon { get; }

        private sealed class XImage : IXImage
        {
            public XImage(byte[] buffer) { Buffer = buffer; }
            public byte[] Buffer { get; }
        }
    }
}

namespace Xarial.XCad.UI
{
    public interface IXImage
    {
        byte[] Buffer { get; }
    }
}

namespace Xarial.XCad.Extensions
{
    public interface IXExtension
    {
        IXCommandManager CommandManager { get; }
    }
}

namespace Xarial.XCad.Features
{
    public interface IXFeature : IXSelObject { }

    public interface IXPlane : IXFeature { }
}

namespace Xarial.XCad.Geometry
{
    public interface IXFace : IXSelObject { }

    public interface IXPlanarFace : IXFace { }
}

namespace Xarial.XCad.UI.Commands
{
    public interface IXCommandManager { }

    public static class IXCommandManagerExtension
    {
        /// Adds the enumeration's fields as commands, each with its Title and Icon.
        public static IEnumCommandGroup<TCmdEnum> AddCommandGroup<TCmdEnum>(this IXCommandManager cmdMgr)
            where TCmdEnum : Enum
        {
            // No toolbar or menu is made: each enum field becomes one entry in the host's command
            // list, and only TitleAttribute and IconAttribute are read.
            var group = new EnumCommandGroup<TCmdEnum>();
            foreach (TCmdEnum value in Enum.GetValues(typeof(TCmdEnum)))
            {
                var field = typeof(TCmdEnum).GetField(value.ToString());
                ((Xarial.XCad.SolidWorks.SwCommandManager)cmdMgr).Host.Commands.Add(new StandInCommand(
                    field.GetCustomAttribute<TitleAttribute>()?.Title ?? value.ToString(),
                    field.GetCustomAttribute<IconAttribute>()?.Icon.Buffer,
                    () => group.Click(value)));
            }
            return group;
        }

        private sealed class EnumCommandGroup<TCmdEnum> : IEnumCommandGroup<TCmdEnum> where TCmdEnum : Enum
        {
            public event CommandEnumClickDelegate<TCmdEnum> CommandClick;
            public void Click(TCmdEnum value) => CommandClick?.Invoke(value);
        }
    }
}

namespace Xarial.XCad.UI.Commands.Delegates
{
    public delegate void CommandEnumClickDelegate<TCmdEnum>(TCmdEnum spec) where TCmdEnum : Enum;
}

namespace Xarial.XCad.UI.Commands.Structures
{
    public interface IEnumCommandGroup<TCmdEnum> where TCmdEnum : Enum
    {
        event CommandEnumClickDelegate<TCmdEnum> CommandClick;
    }
}

namespace Xarial.XCad.UI.PropertyPage
{
    public interface IXPropertyPage<TDataModel>
    {
        event PageClosingDelegate Closing;
        event PageClosedDelegate Closed;
        void Show(TDataModel model);
    }
}

namespace Xarial.XCad.UI.PropertyPage.Delegates
{
    public delegate void PageClosingDelegate(PageCloseReasons_e reason, PageClosingArg arg);

    public delegate void PageClosedDelegate(PageCloseReasons_e reason);
}

namespace Xarial.XCad.UI.PropertyPage.Enums
{
    public enum PageCloseReasons_e { Okay, Cancel, Unknown, Apply }

    public enum PageMessageVisibility { None = 1, Hidden, Visible, Important }

    public enum PageMessageExpanded { Expand = 1, Collapse }
}

namespace Xarial.XCad.UI.PropertyPage.Structures
{
    public class PageClosingArg
    {
        public bool Cancel { get; set; }
        public string ErrorTitle { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class SelectionCustomFilterArguments
    {
        public string ItemText { get; set; }
        public bool Filter { get; set; }
        public string Reason { get; set; }
    }
}

namespace Xarial.XCad.UI.PropertyPage.Base
{
    public interface IControl { }
}

namespace Xarial.XCad.UI.PropertyPage.Services
{
    public interface ISelectionCustomFilter
    {
        void Filter(IControl selBox, IXSelObject selection, SelectionCustomFilterArguments args);
    }
}

namespace Xarial.XCad.UI.PropertyPage.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MessageAttribute : Attribute
    {
        /// <summary>
        /// Only the text is kept; the caption, visibility and expanded state that xCAD shows on the
        /// page are dropped.
        /// </summary>
        public MessageAttribute(string text, string caption,
            PageMessageVisibility visibility = PageMessageVisibility.Visible,
            PageMessageExpanded expanded = PageMessageExpanded.Expand)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class HelpAttribute : Attribute
    {
        /// <summary>
        /// Both links are ignored, so no help buttons appear, unlike in xCAD.
        /// </summary>
        public HelpAttribute(string helpLink, string whatsNewLink = "") { }
    }

    public class SelectionBoxOptionsAttribute : Attribute
    {
        /// <summary>
        /// The selection types in filters are dropped, so the page offers every feature and only
        /// the custom filter can refuse one; Focused is stored but never read.
        /// </summary>
        public SelectionBoxOptionsAttribute(Type customFilter, params SelectType_e[] filters)
        {
            CustomFilter = customFilter;
        }

        public Type CustomFilter { get; }
        public bool Focused { get; set; }
    }
}

namespace Xarial.XCad.SolidWorks
{
    public interface ISwObject : IXObject
    {
        object Dispatch { get; }
    }

    public interface ISwApplication
    {
        IntPtr WindowHandle { get; }
        ISwDocumentCollection Documents { get; }
        MessageBoxResult_e ShowMessageBox(string msg, MessageBoxIcon_e icon = MessageBoxIcon_e.Info, MessageBoxButtons_e buttons = MessageBoxButtons_e.Ok);
        IXProgress CreateProgress();
    }

    public interface ISwCommandManager : IXCommandManager { }

    /// The add-in base class: the host creates it and calls ConnectToSW, then DisconnectFromSW on unload.
    [ComVisible(true)]
    public abstract class SwAddInEx : ISwAddin, IXExtension
    {
        public ISwApplication Application { get; private set; }
        public ISwCommandManager CommandManager { get; private set; }
        IXCommandManager IXExtension.CommandManager => CommandManager;

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            // ThisSW must be the StandInApp; any other object throws InvalidCastException here,
            // where xCAD expects the SOLIDWORKS application object.
            var host = (StandInApp)ThisSW;
            Application = new SwApplication(host);
            CommandManager = new SwCommandManager(host);
            OnConnect();
            return true;
        }

        public bool DisconnectFromSW()
        {
            OnDisconnect();
            ((SwCommandManager)CommandManager).Host.Commands.Clear();
            return true;
        }

        public virtual void OnConnect() { }
        public virtual void OnDisconnect() { }

        public ISwPropertyManagerPage<TData> CreatePage<TData>() => new SwPropertyManagerPage<TData>((SwApplication)Application);
    }

    internal sealed class SwCommandManager : ISwCommandManager
    {
        public SwCommandManager(StandInApp host) { Host = host; }
        public StandInApp Host { get; }
    }

    internal sealed class SwApplication : ISwApplication
    {
        public SwApplication(StandInApp host)
        {
            Host = host;
            Documents = new SwDocumentCollection(host);
        }

        public StandInApp Host { get; }
        public IntPtr WindowHandle => Host.WindowHandle;
        public ISwDocumentCollection Documents { get; }

        public MessageBoxResult_e ShowMessageBox(string msg, MessageBoxIcon_e icon = MessageBoxIcon_e.Info, MessageBoxButtons_e buttons = MessageBoxButtons_e.Ok)
        {
            // Throws when the host set no MessageBox handler, whereas xCAD shows the dialog in
            // SOLIDWORKS.
            if (Host.MessageBox == null) throw new InvalidOperationException("The host shows no message boxes");
            return Host.MessageBox(msg, icon, buttons);
        }

        public IXProgress CreateProgress() => new Progress(Host);

        private sealed class Progress : IXProgress
        {
            private readonly StandInApp host;
            private string status = "";

            public Progress(StandInApp host) { this.host = host; }
            public void SetStatus(string status) { this.status = status; host.Progress?.Invoke(status); }
            public void Report(double value) => host.Progress?.Invoke(status + " " + Math.Round(value * 100) + "%");
            public void Dispose() => host.Progress?.Invoke(null);
        }
    }
}

namespace Xarial.XCad.SolidWorks.Documents
{
    public interface ISwDocumentCollection
    {
        ISwDocument Active { get; }
    }

    public interface ISwDocument : ISwObject
    {
        IModelDoc2 Model { get; }
        TObj CreateObjectFromDispatch<TObj>(object disp) where TObj : ISwObject;
    }

    internal sealed class SwDocumentCollection : ISwDocumentCollection
    {
        private readonly StandInApp host;
        public SwDocumentCollection(StandInApp host) { this.host = host; }
        public ISwDocument Active => host.ActivePart == null ? null : new SwDocument(host.ActivePart);
    }

    internal sealed class SwDocument : ISwDocument
    {
        public SwDocument(StandInPart part) { Model = part; }
        public IModelDoc2 Model { get; }
        public object Dispatch => Model;

        public TObj CreateObjectFromDispatch<TObj>(object disp) where TObj : ISwObject
        {
            // Only features are wrapped, with planes told apart by the type name RefPlane; any
            // other dispatch throws InvalidCastException, where xCAD also wraps faces, edges and
            // other entities.
            var feature = (IFeature)disp;
            return (TObj)(feature.GetTypeName2() == "RefPlane" ? new SwPlane(feature) : (ISwObject)new SwFeature(feature));
        }
    }
}

namespace Xarial.XCad.SolidWorks.Features
{
    public interface ISwFeature : ISwObject, IXFeature
    {
        IFeature Feature { get; }
    }

    public interface ISwPlane : IXPlane, ISwFeature { }

    internal class SwFeature : ISwFeature
    {
        public SwFeature(IFeature feature) { Feature = feature; }
        public IFeature Feature { get; }
        public object Dispatch => Feature;
        public void Select(bool append) => Feature.Select2(append, 0);
        public override string ToString() => Feature.Name;
    }

    internal sealed class SwPlane : SwFeature, ISwPlane
    {
        public SwPlane(IFeature feature) : base(feature) { }
    }
}

namespace Xarial.XCad.SolidWorks.UI.PropertyPage
{
    public interface ISwPropertyManagerPage<TModel> : IXPropertyPage<TModel> { }

    /// Base class of a page's data model.
    public class SwPropertyManagerPageHandler { }

    internal sealed class SwPropertyManagerPage<TModel> : ISwPropertyManagerPage<TModel>, IStandInPage
    {
        private readonly SwApplication app;
        private readonly PropertyInfo selectionBox;
        private readonly ISelectionCustomFilter filter;
        private TModel model;

        public SwPropertyManagerPage(SwApplication app)
        {
            this.app = app;
            // Unlike xCAD, which builds a control for each property of the data model, this page
            // handles one selection box, the first property carrying SelectionBoxOptions; a model
            // without one makes First throw InvalidOperationException.
            selectionBox = typeof(TModel).GetProperties().First(property => property.GetCustomAttribute<SelectionBoxOptionsAttribute>() != null);
            Type filterType = selectionBox.GetCustomAttribute<SelectionBoxOptionsAttribute>().CustomFilter;
            filter = filterType == null ? null : (ISelectionCustomFilter)Activator.CreateInstance(filterType);
            Title = typeof(TModel).GetCustomAttribute<TitleAttribute>()?.Title;
            Message = typeof(TModel).GetCustomAttribute<MessageAttribute>()?.Text;
            SelectionLabel = selectionBox.GetCustomAttribute<DescriptionAttribute>()?.Description ?? selectionBox.Name;
        }

        public event PageClosingDelegate Closing;
        public event PageClosedDelegate Closed;

        public string Title { get; }
        public string Message { get; }
        public string SelectionLabel { get; }
        public IXSelObject Selection => (IXSelObject)selectionBox.GetValue(model);

        public void Show(TModel model)
        {
            this.model = model;
            if (app.Host.ShowPage == null) throw new InvalidOperationException("The host shows no property pages");
            app.Host.ShowPage(this);
        }

        // every feature of the open part, run through the selection box's filter
        public IReadOnlyList<StandInChoice> Choices()
        {
            var part = app.Host.ActivePart;
            var document = app.Documents.Active;
            if (part == null) return new StandInChoice[0];
            return part.Features.Select(feature =>
            {
                var item = document.CreateObjectFromDispatch<ISwFeature>(feature);
                var args = new SelectionCustomFilterArguments { Filter = true, ItemText = feature.Name };
                // The control argument is null here, whereas xCAD passes the selection box
                // control.
                filter?.Filter(null, item, args);
                return new StandInChoice(feature.Name, item, args.Filter, args.Reason);
            }).ToList();
        }

        public string Pick(StandInChoice choice)
        {
            if (choice != null && !choice.Allowed) return choice.Reason;
            selectionBox.SetValue(model, choice?.Item);
            return null;
        }

        public PageClosingArg Close(PageCloseReasons_e reason)
        {
            var arg = new PageClosingArg();
            Closing?.Invoke(reason, arg);
            if (!arg.Cancel) Closed?.Invoke(reason);
            return arg;
        }
    }
}

namespace SolidWorks.StandIn
{
    /// A property page as the host shows it.
    public interface IStandInPage
    {
        string Title { get; }
        string Message { get; }
        string SelectionLabel { get; }
        Xarial.XCad.IXSelObject Selection { get; }
        IReadOnlyList<StandInChoice> Choices();
        /// Puts the choice into the selection box; the filter's reason when it refuses it.
        string Pick(StandInChoice choice);
        /// Closing, then Closed unless Closing cancelled; the Closing argument, with any error to show.
        PageClosingArg Close(PageCloseReasons_e reason);
    }

    public sealed class StandInChoice
    {
        public StandInChoice(string name, Xarial.XCad.IXSelObject item, bool allowed, string reason)
        {
            Name = name;
            Item = item;
            Allowed = allowed;
            Reason = reason;
        }

        public string Name { get; }
        public Xarial.XCad.IXSelObject Item { get; }
        public bool Allowed { get; }
        public string Reason { get; }
    }
}
