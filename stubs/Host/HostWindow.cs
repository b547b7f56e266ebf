// Stand-in for the SOLIDWORKS program: a window that loads the built add-in as SOLIDWORKS does (creates its
// ComVisible SwAddInEx class and connects it), shows a button per command, shows the add-in's message boxes,
// progress and property pages, and shows the open part. Closing the window disconnects the add-in.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SolidWorks.Interop.swpublished;
using SolidWorks.StandIn;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.UI.PropertyPage.Enums;

namespace SolidWorks.StandIn.Host
{
    public sealed class HostWindow : Form
    {
        private readonly StandInApp app = new StandInApp();
        private readonly FlowLayoutPanel commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        private readonly ComboBox configurations = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly TextBox partView = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 22 };
        private readonly Timer refresh = new Timer { Interval = 400 };
        private ISwAddin addIn;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new HostWindow(args.Length > 0 ? args[0] : Path.Combine("src", "bin", "Debug", "net48", "WelteRa.dll")));
        }

        public HostWindow(string addInPath)
        {
            Text = "SOLIDWORKS (stand-in)";
            Size = new Size(900, 640);
            var partBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            partBar.Controls.Add(Button("New Part", () => { app.NewPart(); ShowPart(); }));
            partBar.Controls.Add(Button("Close Part", () => { app.ActivePart = null; ShowPart(); }));
            partBar.Controls.Add(new Label { Text = "Configuration:", AutoSize = true, Margin = new Padding(12, 8, 0, 0) });
            partBar.Controls.Add(configurations);
            configurations.SelectedIndexChanged += (s, e) =>
            {
                if (configurations.SelectedItem is string name && name != app.ActivePart?.ActiveConfig.Name) app.ActivePart?.ShowConfiguration2(name);
            };
            Controls.Add(partView);
            Controls.Add(partBar);
            Controls.Add(commands);
            Controls.Add(status);

            app.MessageBox = ShowMessage;
            app.Progress = text => { status.Text = text ?? ""; status.Refresh(); };
            app.ShowPage = page => new PageWindow(page).Show(this);
            app.NewPart();
            refresh.Tick += (s, e) => ShowPart();

            Load += (s, e) =>
            {
                app.WindowHandle = Handle;
                Connect(addInPath);
                refresh.Start();
            };
            FormClosed += (s, e) => addIn?.DisconnectFromSW();
        }

        // as SOLIDWORKS does: the ComVisible add-in class is created and handed the application
        private void Connect(string addInPath)
        {
            // SOLIDWORKS creates an add-in from its COM registration, whereas this stub loads the
            // DLL from a path and takes the first non-abstract ComVisible SwAddInEx type in it.
            Type type = Assembly.LoadFrom(Path.GetFullPath(addInPath)).GetTypes().First(candidate =>
                typeof(SwAddInEx).IsAssignableFrom(candidate) && !candidate.IsAbstract
                && candidate.GetCustomAttribute<ComVisibleAttribute>()?.Value == true);
            addIn = (ISwAddin)Activator.CreateInstance(type);
            // SOLIDWORKS passes each add-in a cookie of its own choosing, whereas this stub always
            // passes 1.
            addIn.ConnectToSW(app, 1);
            foreach (StandInCommand command in app.Commands)
            {
                var button = Button(command.Title, () => { command.Click(); ShowPart(); });
                if (command.Icon != null)
                {
                    button.Image = Image.FromStream(new MemoryStream(command.Icon));
                    button.TextImageRelation = TextImageRelation.ImageBeforeText;
                }
                commands.Controls.Add(button);
            }
        }

        private static Button Button(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => click();
            return button;
        }

        private MessageBoxResult_e ShowMessage(string message, MessageBoxIcon_e icon, MessageBoxButtons_e buttons)
        {
            DialogResult result = MessageBox.Show(this, message, "SOLIDWORKS",
                (MessageBoxButtons)Enum.Parse(typeof(MessageBoxButtons), buttons.ToString(), true),
                icon == MessageBoxIcon_e.Error ? MessageBoxIcon.Error : icon == MessageBoxIcon_e.Warning ? MessageBoxIcon.Warning
                    : icon == MessageBoxIcon_e.Question ? MessageBoxIcon.Question : MessageBoxIcon.Information);
            return (MessageBoxResult_e)Enum.Parse(typeof(MessageBoxResult_e), result.ToString(), true);
        }

        private void ShowPart()
        {
            StandInPart part = app.ActivePart;
            string[] names = part == null ? new string[0] : part.Configurations.Select(config => config.Name).ToArray();
            if (!names.SequenceEqual(configurations.Items.Cast<string>()))
            {
                configurations.Items.Clear();
                configurations.Items.AddRange(names);
            }
            configurations.SelectedItem = part?.ActiveConfig.Name;
            string text = Describe(part);
            if (partView.Text != text) partView.Text = text;
        }

        internal static string Describe(StandInPart part)
        {
            if (part == null) return "No part is open.";
            var text = new StringBuilder(part.Title + (part.NeedsRebuild2 != 0 ? " (needs a rebuild)" : "") + "\r\n\r\nConfigurations:\r\n");
            foreach (var config in part.Configurations)
            {
                text.Append("  " + config.Name + (config == part.ActiveConfig ? " (active)" : "") + "\r\n");
                foreach (var property in config.Properties) text.Append("    property " + property.Key + " = " + property.Value + "\r\n");
            }
            text.Append("\r\nEquations of " + part.ActiveConfig.Name + ":\r\n");
            foreach (var equation in part.Equations) text.Append("  " + equation.TextIn(part.ActiveConfig) + "\r\n");
            text.Append("\r\nFeatures:\r\n");
            foreach (var feature in part.Features)
            {
                text.Append("  " + feature.Name + " (" + feature.GetTypeName2() + ")\r\n");
                if (!(feature is StandInSketch sketch)) continue;
                text.Append("    on " + sketch.Plane.Name + "\r\n");
                foreach (var point in sketch.Points) text.AppendFormat("    point ({0:0.###}, {1:0.###}) mm\r\n", point.X * 1000, point.Y * 1000);
                foreach (var dimension in sketch.Dimensions)
                    text.AppendFormat("    dimension {0} = {1:0.###} mm\r\n", dimension.FullName, dimension.Value);
            }
            return text.ToString();
        }
    }

    // a property page: its title, message, the part's objects run through the page's filter, OK and Cancel
    internal sealed class PageWindow : Form
    {
        private readonly IStandInPage page;
        private readonly Label note = new Label { AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Color.DarkRed };

        public PageWindow(IStandInPage page)
        {
            this.page = page;
            Text = page.Title;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(380, 360);
            var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill, Padding = new Padding(8) };
            content.Controls.Add(new Label { Text = page.Message, AutoSize = true, MaximumSize = new Size(360, 0) });
            content.Controls.Add(new Label { Text = page.SelectionLabel, AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
            var choices = new ListBox { Width = 360, Height = 130 };
            choices.Items.Add(new Item(null));
            foreach (var choice in page.Choices())
            {
                choices.Items.Add(new Item(choice));
                if (page.Selection is ISwObject selected && choice.Item is ISwObject item && selected.Dispatch == item.Dispatch)
                    choices.SelectedIndex = choices.Items.Count - 1;
            }
            choices.SelectedIndexChanged += (s, e) => note.Text = page.Pick((choices.SelectedItem as Item)?.Choice) ?? "";
            content.Controls.Add(choices);
            content.Controls.Add(note);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            var ok = new Button { Text = "OK" };
            ok.Click += (s, e) => Finish(PageCloseReasons_e.Okay);
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => Finish(PageCloseReasons_e.Cancel);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            content.Controls.Add(buttons);
            Controls.Add(content);
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing && !closed) e.Cancel = !Finish(PageCloseReasons_e.Cancel);
            };
        }

        private bool closed;

        private bool Finish(PageCloseReasons_e reason)
        {
            var arg = page.Close(reason);
            if (arg.Cancel)
            {
                note.Text = arg.ErrorTitle + ": " + arg.ErrorMessage;
                return false;
            }
            closed = true;
            Close();
            return true;
        }

        private sealed class Item
        {
            public Item(StandInChoice choice) { Choice = choice; }
            public StandInChoice Choice { get; }
            public override string ToString() => Choice == null ? "(nothing)" : Choice.Name + (Choice.Allowed ? "" : "  (not allowed)");
        }
    }
}
