// Stand-in for the SOLIDWORKS application that hosts the add-in: the open part and the hooks through which a host
// program (stubs/Host) or a test shows message boxes, progress and property pages and lists the add-in's commands.
using System;
using System.Collections.Generic;
using Xarial.XCad.Base.Enums;

namespace SolidWorks.StandIn
{
    public sealed class StandInApp
    {
        private int parts;

        public IntPtr WindowHandle { get; set; }
        public StandInPart ActivePart { get; set; }
        public readonly List<StandInCommand> Commands = new List<StandInCommand>();

        /// Shows a message box and returns the button the user pressed.
        public Func<string, MessageBoxIcon_e, MessageBoxButtons_e, MessageBoxResult_e> MessageBox { get; set; }

        /// Shows a progress status; null when the operation is over.
        public Action<string> Progress { get; set; }

        /// Shows a property page; the page stays open until Close is called on it.
        public Action<IStandInPage> ShowPage { get; set; }

        public StandInPart NewPart() => ActivePart = new StandInPart("Part" + ++parts);
    }

    public sealed class StandInCommand
    {
        public StandInCommand(string title, byte[] icon, Action click)
        {
            Title = title;
            Icon = icon;
            Click = click;
        }

        public string Title { get; }
        public byte[] Icon { get; }
        public Action Click { get; }
    }
}
