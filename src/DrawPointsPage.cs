using SolidWorks.Interop.sldworks;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Xarial.XCad;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.Features;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.Geometry;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.SolidWorks.Documents;
using Xarial.XCad.SolidWorks.Features;
using Xarial.XCad.SolidWorks.UI.PropertyPage;
using Xarial.XCad.UI.PropertyPage.Attributes;
using Xarial.XCad.UI.PropertyPage.Base;
using Xarial.XCad.UI.PropertyPage.Enums;
using Xarial.XCad.UI.PropertyPage.Services;
using Xarial.XCad.UI.PropertyPage.Structures;

namespace WelteRa
{
    /// The property page that picks the sketch plane for the linkage points, with the Right Plane
    /// preselected. The picked plane or flat face is handed to the callback once the page has closed.
    public class DrawPointsPage
    {
        /// <summary>
        /// Selection box filter: only a plane or a flat face may be picked.
        /// </summary>
        internal sealed class PlaneOrPlanarFaceFilter : ISelectionCustomFilter
        {
            public void Filter(IControl selBox, IXSelObject selection, SelectionCustomFilterArguments args)
            {
                // Anything other than a plane or a planar face is refused, and the reason is shown
                // to the user.
                args.Filter = selection is IXPlane || selection is IXPlanarFace;
                if (!args.Filter) args.Reason = "Only a plane or a flat face can hold a sketch.";
            }
        }

        private const int RightPlanePosition = 3;

        private readonly ISwApplication app;
        private readonly ISwPropertyManagerPage<PageState> page;
        private readonly Action<Exception> reportUnexpected;
        private readonly PageState pageState = new PageState();
        private Action<IXSelObject> onClosed;

        public DrawPointsPage(SwAddInEx instance, Action<Exception> reportUnexpected)
        {
            app = instance.Application;
            this.reportUnexpected = reportUnexpected;
            page = instance.CreatePage<PageState>();
            page.Closing += OnPageClosing;
            page.Closed += OnPageClosed;
        }

        /// Null on success, otherwise a message to report. Target starts at the Right Plane, the
        /// third reference plane of the active document.
        public string ShowPropPage(Action<IXSelObject> onClosed)
        {
            var document = app.Documents.Active;
            if (document == null)
            {
                return "The document was closed before the sketch plane could be chosen. "
                    + "Open a part and run Draw Linkage Points again.";
            }
            // Overwrites whatever Target held before, because the same PageState instance is
            // reused for every showing of the page.
            pageState.Target = FindRightPlane(document);
            // Stored before Show, because the Closed event may fire before the callback could
            // otherwise be set.
            this.onClosed = onClosed;
            try { page.Show(pageState); }
            catch { this.onClosed = null; throw; }
            return null;
        }

        /// Keeps the page open when it is confirmed with no sketch plane selected.
        private void OnPageClosing(PageCloseReasons_e reason, PageClosingArg arg)
        {
            try
            {
                // Only Okay is checked. A cancel with nothing picked closes normally and passes
                // null to the callback.
                if (reason == PageCloseReasons_e.Okay && pageState.Target == null)
                {
                    arg.Cancel = true;
                    arg.ErrorTitle = "No sketch plane";
                    arg.ErrorMessage = "Select a plane or a planar face for the linkage points sketch.";
                }
            }
            catch (Exception ex) { reportUnexpected(ex); }
        }

        /// Hands the picked target to the callback, or null when the page was not confirmed.
        private void OnPageClosed(PageCloseReasons_e reason)
        {
            // Taken and cleared first, so each callback runs at most once even if the callback
            // itself shows the page again.
            var callback = onClosed;
            onClosed = null;
            IXSelObject picked = null;
            try
            {
                picked = reason == PageCloseReasons_e.Okay ? pageState.Target : null;
                // Cleared so the page state does not keep the picked object alive until the next
                // showing.
                pageState.Target = null;
            }
            catch (Exception ex) { picked = null; reportUnexpected(ex); }
            // Called with null on cancel. A throwing callback is reported instead of being let out
            // of the event handler.
            try { if (callback != null) callback(picked); }
            catch (Exception ex) { reportUnexpected(ex); }
        }

        /// <summary>
        /// Unhooks both handlers. Once detached, a closing page neither validates the selection nor
        /// calls the callback.
        /// </summary>
        public void Detach()
        {
            page.Closing -= OnPageClosing;
            page.Closed -= OnPageClosed;
        }

        private static IXSelObject FindRightPlane(ISwDocument document)
        {
            int index = 0;
            for (IFeature feature = document.Model.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
            {
                if (feature.GetTypeName2() != PlaneTypeName) continue;
                index++;
                // The third feature of type RefPlane in tree order, counting from one. With the
                // default Front, Top, Right order this is Right. A renamed plane still counts, but
                // a reordered one changes the result.
                if (index == RightPlanePosition) return document.CreateObjectFromDispatch<ISwPlane>(feature);
            }
            // Fewer than three reference planes leaves Target null, and then OnPageClosing blocks
            // Okay until the user picks one.
            return null;
        }

        /// Feature type name of a reference plane.
        private const string PlaneTypeName = "RefPlane";

        /// <summary>
        /// The page's data: the plane or planar face the sketch is created on.
        /// </summary>
        [ComVisible(true), Guid("4f5aa841-bcc6-41b5-9c6c-c3a21c8f8ddc")]
        [Title("Linkage points sketch")]
        [Message("A new sketch will be created on the selected plane or planar face, and every "
            + "synced linkage point will be drawn into it, tied to the syn variables. The Right "
            + "Plane is selected by default.", "Sketch Plane",
            PageMessageVisibility.Important, PageMessageExpanded.Expand)]
        [Help("https://help.example/docs", "")]
        public class PageState : SwPropertyManagerPageHandler
        {
            [Description("The plane or planar face the new sketch is created on")]
            [SelectionBoxOptions(typeof(PlaneOrPlanarFaceFilter),
                SelectType_e.Planes, SelectType_e.Faces, Focused = true)]
            public IXSelObject Target { get; set; }
        }
    }
}
