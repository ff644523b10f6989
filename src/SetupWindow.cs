/*
 * Runs the setup user interface for a WiX bootstrapper as one borderless window that swaps whole
 * pages into a single content grid, with a sidebar list that marks how far the user has got. The
 * window starts on a waiting page; OnDetected then picks the first page from the bootstrapper's
 * mode and display setting. Choice pages write the user's folder and shortcut choices into the
 * bootstrapper object, and StartOperation builds the progress page before calling StartPlan. After
 * that, the public On* callbacks move the progress bar and step list, and OnFinished shows the
 * done or error page. The busy flag, the stage list and the progress controls are the state shared
 * across these steps, and the progress controls stay null until StartOperation creates them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TalveVia
{
    /// <summary>The steps of an operation, in the order they happen: OnStage counts earlier members as done.</summary>
    public enum Stage { Preparing, Downloading, Verifying, Installing, Registering, Shortcuts, Final }

    public class SetupWindow : Window
    {
        /// <summary>
        /// The bootstrapper object. Pages read its mode, versions and command from here, and only
        /// the Continue button on the preferences page and the welcome lanes change its install
        /// folder and shortcut settings.
        /// </summary>
        readonly QuarevikBA ba;
        /// <summary>
        /// Holds only the current page. ShowPage replaces its one child, and ShowChecks compares a
        /// page's parent with this grid to tell whether that page is still on screen.
        /// </summary>
        readonly Grid content = new Grid();
        readonly StackPanel stageList = new StackPanel();
        /// <summary>
        /// Sidebar labels. StartOperation selects the entry at Count - 2 and ShowDone the entry at
        /// Count - 1, so every stage list set before an operation ends with its progress step and
        /// then its complete step.
        /// </summary>
        readonly List<string> stages = new List<string>();
        /// <summary>
        /// Index of the highlighted sidebar stage. SetStages leaves it unchanged, so callers follow
        /// it with Go.
        /// </summary>
        int currentStage;
        /// <summary>
        /// Set by the welcome lanes. It selects the sidebar index of the system check (1 instead of
        /// 2) and the Back target. It also lets a clean check start the install without a click.
        /// </summary>
        bool express;
        /// <summary>
        /// Default state of the launch check boxes. Only the Continue button on the preferences
        /// page changes it.
        /// </summary>
        bool launchAfter = true;
        /// <summary>
        /// These controls exist only after StartOperation has run. The callbacks test for null, so
        /// events that arrive before then do nothing.
        /// </summary>
        TextBlock opTitle, opDetail, opNumbers, errorText;
        ProgressBar bar;
        StackPanel installSteps;
        /// <summary>
        /// Holds one label for each step of the current operation. It is rebuilt for every
        /// operation, and OnStage restyles all its labels by comparing enum order.
        /// </summary>
        readonly Dictionary<Stage, TextBlock> stepLabels = new Dictionary<Stage, TextBlock>();
        /// <summary>
        /// The stage last passed to OnStage. The progress callbacks compare against it before they
        /// change the step list.
        /// </summary>
        Stage stageNow;
        Button cancelButton;
        /// <summary>
        /// Results of the last check run that finished while its page was still shown.
        /// </summary>
        List<CheckResult> checks = new List<CheckResult>();
        /// <summary>
        /// True from StartOperation until OnFinished. While it is set, the Closing handler turns
        /// any close into a cancel request.
        /// </summary>
        bool busy;

        /// <summary>
        /// Creates a new WindowInteropHelper on each read. The handle is zero until the window's
        /// Win32 window exists.
        /// </summary>
        public IntPtr Handle { get { return new WindowInteropHelper(this).Handle; } }

        /// <summary>
        /// Builds a fixed 232-pixel sidebar column and a main column that takes the rest, then
        /// shows a waiting page until OnDetected decides what to do.
        /// </summary>
        public SetupWindow(QuarevikBA ba)
        {
            this.ba = ba;
            Title = "Quarevik Client Setup";
            Width = 920;
            Height = 600;
            ResizeMode = ResizeMode.CanMinimize;
            // With no system title bar, the drag handler below and the chrome buttons in MainArea
            // provide moving, minimizing and closing.
            WindowStyle = WindowStyle.None;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brand.B(Brand.Obsidian);
            FontFamily = Brand.Text;
            Foreground = Brand.B(Brand.Bone);
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // Asset returns null when the file is missing or fails to load, so the default icon
            // stays in that case.
            var icon = Asset("quarevik-logo.png");
            if (icon != null) Icon = icon;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(232) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(Sidebar());
            var main = MainArea();
            Grid.SetColumn(main, 1);
            grid.Children.Add(main);
            // Wraps the whole layout in a 1-pixel outline, because a borderless window draws no
            // frame of its own.
            Content = new Border { BorderBrush = Brand.B(Brand.Border), BorderThickness = new Thickness(1), Child = grid };

            MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down, so the state is checked and the exception caught.
                if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch (InvalidOperationException) { }
            };
            Closing += (s, e) =>
            {
                // During an operation the close is cancelled and becomes a cancel request. Once
                // OnFinished clears busy, the same Close call goes through.
                if (busy) { e.Cancel = true; RequestCancel(); }
            };

            ShowPage(Waiting("Looking for an existing Quarevik installation…"));
        }

        /// <summary>
        /// Docks the brand row and the SETUP caption to the top, the version line to the bottom,
        /// and then the stage list to the top beneath the caption.
        /// </summary>
        UIElement Sidebar()
        {
            var side = new Border { Background = Brand.B(Brand.Surface), BorderBrush = Brand.B(Brand.Border), BorderThickness = new Thickness(0, 0, 1, 0) };
            var panel = new DockPanel { Margin = new Thickness(22, 24, 18, 20) };

            var brand = new StackPanel { Orientation = Orientation.Horizontal };
            var logo = Asset("quarevik-logo.png");
            if (logo != null) brand.Children.Add(new Image { Source = logo, Width = 30, Height = 30, Margin = new Thickness(0, 0, 10, 0) });
            brand.Children.Add(new TextBlock { Text = "Quarevik Client", FontFamily = Brand.Display, FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(brand, Dock.Top);
            panel.Children.Add(brand);

            var stagesTitle = Small("SETUP", Brand.Muted);
            stagesTitle.Margin = new Thickness(2, 34, 0, 12);
            DockPanel.SetDock(stagesTitle, Dock.Top);
            panel.Children.Add(stagesTitle);

            // Docked to the bottom before the stage list is added, so the version line keeps its
            // strip at the foot of the sidebar.
            var version = new TextBlock { Text = "Version " + ba.BundleVersion, FontSize = 12, Foreground = Brand.B(Brand.Muted) };
            DockPanel.SetDock(version, Dock.Bottom);
            panel.Children.Add(version);

            // The same stageList field that DrawStages empties and refills on every stage change.
            DockPanel.SetDock(stageList, Dock.Top);
            panel.Children.Add(stageList);
            // A DockPanel stretches its last child over the space that is left, so this empty
            // border takes that space instead of the stage list.
            panel.Children.Add(new Border());
            side.Child = panel;
            return side;
        }

        /// <summary>
        /// Stacks its children in one grid cell, in order: background image, gradient scrim, tree
        /// line, page content and window buttons. Later children draw on top, so the window buttons
        /// stay above any page and can always be clicked.
        /// </summary>
        UIElement MainArea()
        {
            var host = new Grid { ClipToBounds = true };

            var bgImage = Asset("background.jpg");
            if (bgImage != null)
                host.Children.Add(new Image { Source = bgImage, Stretch = Stretch.UniformToFill, Opacity = 0.28, VerticalAlignment = VerticalAlignment.Center });

            var scrim = new Rectangle();
            // A vertical gradient over the image, running from alpha 216 at the top to 244 three
            // quarters of the way down. The image therefore grows darker toward the bottom, behind
            // the buttons.
            var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(216, 16, 19, 16), 0));
            grad.GradientStops.Add(new GradientStop(Color.FromArgb(244, 16, 19, 16), 0.75));
            scrim.Fill = grad;
            host.Children.Add(scrim);

            // Decorative only; it is built with hit testing off.
            host.Children.Add(VoxelTreeLine());

            var chrome = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 8, 0) };
            chrome.Children.Add(ChromeButton("\uE921", "Minimize", () => WindowState = WindowState.Minimized));
            // Close raises Closing, so while an operation runs this button requests a cancel
            // instead of closing.
            chrome.Children.Add(ChromeButton("\uE8BB", "Close", () => Close()));

            content.Margin = new Thickness(44, 46, 44, 34);
            host.Children.Add(content);
            host.Children.Add(chrome);
            return host;
        }

        /// <summary>
        /// Draws a strip of 6-pixel squares along the bottom edge: one column every 6 pixels from x
        /// = 0 to 696. Each column is 3 + int(4|sin(x/47)| + 3|sin(x/13)|) blocks high, which is 3
        /// to 10 blocks; at x = 0 it is 3. Clicks pass through to the window drag.
        /// </summary>
        UIElement VoxelTreeLine()
        {
            var line = new Canvas { VerticalAlignment = VerticalAlignment.Bottom, Height = 90, IsHitTestVisible = false, ClipToBounds = true };
            // A fixed seed gives the same sequence on every run, so the trees always stand at the
            // same columns.
            var rnd = new Random(11);
            var dark = Brand.B(Brand.Forest, 0.55);
            for (int x = 0; x < 700; x += 6)
            {
                int low = 3 + (int)(4 * Math.Abs(Math.Sin(x / 47.0)) + 3 * Math.Abs(Math.Sin(x / 13.0)));
                for (int y = 0; y < low; y++)
                {
                    var px = new Rectangle { Width = 6, Height = 6, Fill = dark };
                    Canvas.SetLeft(px, x);
                    Canvas.SetBottom(px, y * 6);
                    line.Children.Add(px);
                }
                // About one column in nine gets a tree. Its trunk is three blocks stacked on the
                // column top, followed by four canopy rows with half-widths 2, 2, 1 and 1, which
                // makes rows of 5, 5, 3 and 3 blocks.
                if (rnd.Next(9) == 0)
                {
                    // Block takes bottom offsets. For a 10-block column, top = 60 and the highest
                    // canopy block reaches 60 + 42 = 102 pixels, so the 90-pixel canvas clips its
                    // top off.
                    int top = low * 6;
                    for (int my = 0; my < 3; my++) Block(line, x, top + my * 6, dark);
                    for (int row = 0; row < 4; row++)
                    {
                        int half = 2 - row / 2;
                        for (int lx = -half; lx <= half; lx++) Block(line, x + lx * 6, top + (3 + row) * 6, dark);
                    }
                }
            }
            return line;
        }

        /// <summary>
        /// Adds one 6-by-6 square placed by its left and bottom offsets, matching the column
        /// squares above.
        /// </summary>
        static void Block(Canvas c, int x, int bottom, Brush b)
        {
            var r = new Rectangle { Width = 6, Height = 6, Fill = b };
            Canvas.SetLeft(r, x);
            Canvas.SetBottom(r, bottom);
            c.Children.Add(r);
        }

        /// <summary>
        /// Shows the glyph in an icon font, with a fallback font name listed after the first. The
        /// template gives the button a transparent face and highlights it on hover and press.
        /// </summary>
        Button ChromeButton(string glyph, string name, Action click)
        {
            var b = new Button
            {
                Content = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets, Segoe Fluent Icons"),
                FontSize = 11,
                Width = 40,
                Height = 30,
                Cursor = Cursors.Hand
            };
            AutomationName(b, name);
            b.Template = FlatTemplate(Brand.B(Brand.Bone, 0), Brand.B(Brand.Forest), Brand.B(Brand.Active));
            b.Foreground = Brand.B(Brand.Muted);
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Sets the name that UI Automation clients, such as screen readers, report for controls
        /// whose content is a glyph or a card.
        /// </summary>
        static void AutomationName(DependencyObject o, string name)
        {
            System.Windows.Automation.AutomationProperties.SetName(o, name);
        }

        /// <summary>
        /// Replaces the sidebar labels and redraws them with the current index unchanged.
        /// </summary>
        void SetStages(params string[] names)
        {
            stages.Clear();
            stages.AddRange(names);
            DrawStages();
        }

        void Go(int index)
        {
            currentStage = index;
            DrawStages();
        }

        /// <summary>
        /// Rebuilds every row. Rows before the current index show a check mark, the current row is
        /// bold on a filled pill, and later rows show their 1-based number. Example: five stages at
        /// index 2 show ✓, ✓, a highlighted 3, then 4 and 5.
        /// </summary>
        void DrawStages()
        {
            stageList.Children.Clear();
            for (int i = 0; i < stages.Count; i++)
            {
                bool done = i < currentStage, now = i == currentStage;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                var dot = new Border
                {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 12, 0),
                    Background = Brand.B(now ? Brand.Moss : done ? Brand.Active : Brand.Forest),
                    BorderBrush = Brand.B(now ? Brand.MossLight : Brand.Border), BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = done ? "✓" : (i + 1).ToString(), FontSize = 12, FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brand.B(now || done ? Brand.Bone : Brand.Muted)
                    }
                };
                row.Children.Add(dot);
                row.Children.Add(new TextBlock
                {
                    Text = stages[i], FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brand.B(now ? Brand.Bone : done ? Brand.Sage : Brand.Muted),
                    FontWeight = now ? FontWeights.SemiBold : FontWeights.Normal
                });
                var pill = new Border { Padding = new Thickness(8, 7, 8, 7), CornerRadius = new CornerRadius(8), Background = now ? Brand.B(Brand.Forest) : null, Child = row };
                stageList.Children.Add(pill);
            }
        }

        /// <summary>
        /// Puts the page in the content grid, fades it in over 220 ms and slides it up 10 pixels
        /// over 260 ms. A new TranslateTransform replaces any RenderTransform the page had.
        /// </summary>
        void ShowPage(UIElement page)
        {
            content.Children.Clear();
            content.Children.Add(page);
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var slide = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var shift = new TranslateTransform();
            page.RenderTransform = shift;
            page.BeginAnimation(OpacityProperty, fade);
            shift.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        /// <summary>
        /// Called once detection is done. In passive display no choice page appears: a newer
        /// installed version ends on the error page, and every other mode starts its operation at
        /// once with a two-step sidebar.
        /// </summary>
        public void OnDetected(int status)
        {
            if (ba.Command.Display == Display.Passive)
            {
                // A status of 0 keeps the error page from showing an error-code line.
                if (ba.Mode == Mode.Newer) { ShowError("A newer version of Quarevik Client (" + ba.InstalledVersion + ") is already installed.", 0); return; }
                SetStages("Update", "Complete");
                // Passive runs use only Uninstall or Install. Same mode runs Install here rather
                // than Repair.
                StartOperation(ba.Mode == Mode.Uninstall ? LaunchAction.Uninstall : LaunchAction.Install, ba.Mode == Mode.Uninstall ? "Removing Quarevik" : "Updating Quarevik");
                return;
            }
            switch (ba.Mode)
            {
                case Mode.Uninstall: ShowUninstall(); break;
                case Mode.Same: ShowMaintenance(); break;
                case Mode.Newer: ShowNewer(); break;
                // The default case covers both fresh installs and updates; ShowWelcome tells them
                // apart by Mode.Update.
                default: ShowWelcome(); break;
            }
        }

        /// <summary>
        /// Sets five stages. The Express lane replaces them with four that drop Preferences, which
        /// is why ShowChecks selects index 1 in express mode and index 2 otherwise.
        /// </summary>
        void ShowWelcome()
        {
            bool update = ba.Mode == Mode.Update;
            SetStages("Welcome", "Preferences", "System check", update ? "Update" : "Installation", "Complete");
            Go(0);
            var page = new StackPanel();
            page.Children.Add(Small(update ? "UPDATE AVAILABLE" : "WELCOME", Brand.Sage));
            page.Children.Add(Heading("Quarevik Client", 40));
            page.Children.Add(new TextBlock { Text = "A Client, that has EVERYTHING!", FontFamily = Brand.Display, FontSize = 20, Foreground = Brand.B(Brand.Sage), Margin = new Thickness(0, 4, 0, 18) });
            page.Children.Add(Body(update
                ? "Quarevik " + ba.InstalledVersion + " is installed. Setup will update it to " + ba.BundleVersion + ". Your worlds, profiles, skins and settings stay exactly where they are."
                : "A free Minecraft: Java Edition launcher with one-click FPS boosts, mods from Modrinth, skins and capes your friends can see, and World Hosting."));

            var facts = new StackPanel { Margin = new Thickness(0, 16, 0, 22) };
            // Uses the size from the release data when it exists, and a fixed wording otherwise.
            facts.Children.Add(Fact("Downloads Quarevik (" + (ba.Release != null ? SystemChecks.Mb(ba.Release.MsiSize) : "about 112 MB") + ") from Quarevik's server and checks it"));
            facts.Children.Add(Fact("Installs for your Windows user only: no administrator permission needed"));
            facts.Children.Add(Fact("Needs an internet connection"));
            page.Children.Add(facts);

            var lanes = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 0) };
            // Express goes straight to the checks with the bootstrapper's current folder and
            // shortcut settings and leaves launchAfter as it stands.
            lanes.Children.Add(Choice("Express", update ? "Update with your current choices." : "Recommended settings: your user folder, desktop and Start menu shortcuts.",
                true, () => { express = true; SetStages("Welcome", "System check", update ? "Update" : "Installation", "Complete"); ShowChecks(); }));
            lanes.Children.Add(Choice("Custom", "Choose the folder and shortcuts yourself.", false, () => { express = false; ShowPreferences(); }));
            page.Children.Add(lanes);
            ShowPage(page);
        }

        /// <summary>
        /// The edits stay in the controls until Continue, which alone writes them to the
        /// bootstrapper. Back drops them, and reopening the page reads the bootstrapper's values
        /// again.
        /// </summary>
        void ShowPreferences()
        {
            Go(1);
            var page = new StackPanel();
            page.Children.Add(Small("PREFERENCES", Brand.Sage));
            page.Children.Add(Heading("Choose how Quarevik is installed", 28));

            page.Children.Add(Label("Install folder"));
            var folderRow = new DockPanel { Margin = new Thickness(0, 6, 0, 4) };
            var browse = SecondaryButton("Browse…");
            DockPanel.SetDock(browse, Dock.Right);
            browse.Margin = new Thickness(8, 0, 0, 0);
            // Locked during updates, because the update keeps the existing folder.
            var box = new TextBox { Text = ba.InstallFolder, FontSize = 14, Padding = new Thickness(10, 8, 10, 8), Background = Brand.B(Brand.Obsidian), Foreground = Brand.B(Brand.Bone), BorderBrush = Brand.B(Brand.Border), CaretBrush = Brand.B(Brand.Bone), IsEnabled = ba.Mode != Mode.Update };
            AutomationName(box, "Install folder");
            folderRow.Children.Add(browse);
            folderRow.Children.Add(box);
            page.Children.Add(folderRow);
            var folderNote = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            page.Children.Add(folderNote);

            // A folder problem is shown first. Otherwise, free space below SpaceNeeded gives a red
            // note, for example "Only 50 MB free…". A negative FreeBytes is treated as unknown:
            // both the warning and the free amount are left out.
            Action validate = () =>
            {
                string path = box.Text.Trim();
                string problem = SystemChecks.FolderProblem(path);
                long free = SystemChecks.FreeBytes(path);
                if (problem != null) { folderNote.Text = problem; folderNote.Foreground = Brand.B(Brand.Danger); }
                else if (free >= 0 && free < SystemChecks.SpaceNeeded) { folderNote.Text = "Only " + SystemChecks.Mb(free) + " free on that drive; about " + SystemChecks.Mb(SystemChecks.SpaceNeeded) + " is needed."; folderNote.Foreground = Brand.B(Brand.Danger); }
                else { folderNote.Text = (free >= 0 ? SystemChecks.Mb(free) + " free. " : "") + "Quarevik itself takes about 180 MB here."; folderNote.Foreground = Brand.B(Brand.Muted); }
            };
            // In update mode neither the browse button nor validation is active, and the note
            // explains why.
            if (ba.Mode == Mode.Update)
            {
                browse.IsEnabled = false;
                folderNote.Text = "Updates keep the folder Quarevik is already installed in.";
                folderNote.Foreground = Brand.B(Brand.Muted);
            }
            else
            {
                // Validates on every edit and once straight away, so the note is filled when the
                // page appears.
                box.TextChanged += (s, e) => validate();
                validate();
            }
            browse.Click += (s, e) =>
            {
                // The WinForms folder dialog starts at the typed path. A chosen folder whose name
                // does not already end in the app's folder name gets that subfolder appended, so
                // D:\Games becomes D:\Games\Quarevik Client. Setting box.Text fires TextChanged,
                // which revalidates.
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Choose where to install Quarevik Client", SelectedPath = box.Text })
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    box.Text = dlg.SelectedPath.EndsWith("Quarevik Client", StringComparison.OrdinalIgnoreCase)
                        ? dlg.SelectedPath : Path.Combine(dlg.SelectedPath, "Quarevik Client");
            };

            page.Children.Add(Label("Shortcuts"));
            // The check boxes start from the bootstrapper's shortcut settings and from
            // launchAfter.
            var desktop = Check("Desktop shortcut", ba.DesktopShortcut);
            var start = Check("Start menu shortcut", ba.StartMenuShortcut);
            var launch = Check("Launch Quarevik when setup finishes", launchAfter);
            page.Children.Add(desktop);
            page.Children.Add(start);
            page.Children.Add(launch);

            page.Children.Add(Label("Optional components"));
            page.Children.Add(Note("None: everything in this package is needed to run Quarevik. Optional content (BOOST FPS packs, Minecraft versions, mods, shaders) is downloaded by the launcher only when you choose it."));
            page.Children.Add(Label("Where your things are kept"));
            page.Children.Add(Note("This folder holds only the app. Your worlds, profiles, skins and settings live in %APPDATA%\\.quarevikclient and stay there through updates, repairs and uninstalling."));

            var nav = NavRow();
            var back = SecondaryButton("Back");
            back.Click += (s, e) => ShowWelcome();
            var next = PrimaryButton("Continue");
            // Only a FolderProblem result blocks Continue. A low-space note does not, and the
            // system check reports space again later.
            next.Click += (s, e) =>
            {
                string path = box.Text.Trim();
                // In update mode the folder is neither checked nor written, so the installed
                // folder stays as it is.
                if (ba.Mode != Mode.Update)
                {
                    string problem = SystemChecks.FolderProblem(path);
                    if (problem != null) { folderNote.Text = problem; folderNote.Foreground = Brand.B(Brand.Danger); box.Focus(); return; }
                    ba.InstallFolder = path;
                }
                ba.DesktopShortcut = desktop.IsChecked == true;
                ba.StartMenuShortcut = start.IsChecked == true;
                launchAfter = launch.IsChecked == true;
                ShowChecks();
            };
            nav.Children.Add(back);
            nav.Children.Add(next);
            page.Children.Add(nav);
            // Wrapped in a ScrollViewer, because the preferences page can be taller than the
            // window.
            ShowPage(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) });
        }

        /// <summary>
        /// Shows the system check page with Install disabled, runs the checks on a thread-pool
        /// thread, and posts the results back to the UI thread. Install is enabled only when no
        /// result is Unsupported.
        /// </summary>
        void ShowChecks()
        {
            // Express stage lists have no Preferences entry, so the check is stage 1 there and
            // stage 2 otherwise.
            Go(express ? 1 : 2);
            var root = new DockPanel();
            var page = new StackPanel();
            page.Children.Add(Small("SYSTEM CHECK", Brand.Sage));
            page.Children.Add(Heading("Checking this PC", 28));
            var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            page.Children.Add(list);
            DockPanel.SetDock(page, Dock.Top);
            var nav = NavRow();
            DockPanel.SetDock(nav, Dock.Bottom);
            root.Children.Add(nav);
            root.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var back = SecondaryButton("Back");
            back.Click += (s, e) => { if (express) ShowWelcome(); else ShowPreferences(); };
            var again = SecondaryButton("Check again");
            var install = PrimaryButton(ba.Mode == Mode.Update ? "Update" : "Install");
            install.IsEnabled = false;
            nav.Children.Add(back);
            nav.Children.Add(again);
            nav.Children.Add(install);
            ShowPage(root);

            // Declared first and assigned afterwards so the lambda can pass itself to CheckRow as
            // the rerun after a Fix.
            Action run = null;
            run = () =>
            {
                list.Children.Clear();
                list.Children.Add(Note("Checking…"));
                install.IsEnabled = false;
                again.IsEnabled = false;
                // Folder and package location are read on the UI thread before the work is queued.
                string folder = ba.InstallFolder;
                bool local = ba.PackageIsLocal;
                // Always produces seven results, in a fixed order: Windows, folder, space,
                // connection, existing install, running app and other install.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var results = new List<CheckResult>();
                    results.Add(SystemChecks.Windows());
                    results.Add(SystemChecks.Folder(folder));
                    results.Add(SystemChecks.Space(folder));
                    results.Add(SystemChecks.Connection(ba.Release, local));
                    // An all-users install is Unsupported and comes with a Fix that removes it,
                    // sending its log lines through ba.Log.
                    var machine = SystemChecks.MachineWideInstall();
                    if (machine != null)
                    {
                        var r = SystemChecks.Existing("Older install for all users (" + machine.ProductVersion + ")", CheckStatus.Unsupported,
                            "Quarevik 0.1.0 was installed for all users of this PC. The new setup installs for your user only and can't replace it. Remove it first (Windows asks for permission once); your worlds and settings are kept.");
                        r.FixLabel = "Remove it";
                        r.Fix = () => SystemChecks.RemoveMachineWide(machine, s => ba.Log(s));
                        results.Add(r);
                    }
                    else if (ba.Mode == Mode.Update)
                        results.Add(SystemChecks.Existing("Quarevik " + ba.InstalledVersion + " will be updated", CheckStatus.Ready, "Your data is kept."));
                    else results.Add(SystemChecks.Existing("None found", CheckStatus.Ready, ""));
                    results.Add(SystemChecks.RunningApp(folder));
                    results.Add(SystemChecks.OtherInstall());

                    // Every control change after the checks happens back on the UI thread through
                    // the Dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The user may have left this page while the checks ran. Their results
                        // then belong to no page, and must not start an install in express mode.
                        if (root.Parent != content) return;
                        checks = results;
                        list.Children.Clear();
                        // Any Unsupported result blocks Install. Attention results still allow
                        // Install, but they stop an express run from starting on its own.
                        bool blocked = false, attention = false;
                        foreach (var c in results)
                        {
                            // Each row receives run, so a Fix button can rerun the full check.
                            list.Children.Add(CheckRow(c, run));
                            if (c.Status == CheckStatus.Unsupported) blocked = true;
                            if (c.Status == CheckStatus.Attention) attention = true;
                            ba.Log("Check " + c.Title + ": " + c.Status + " - " + c.Summary);
                        }
                        install.IsEnabled = !blocked;
                        again.IsEnabled = true;
                        if (blocked) list.Children.Add(Note("Fix the items marked Unsupported, then press Check again."));
                        else if (express && !attention) Begin();
                    }));
                });
            };
            again.Click += (s, e) => run();
            install.Click += (s, e) => Begin();
            // The checks start as soon as the page is shown, and Check again repeats them.
            run();
        }

        /// <summary>
        /// Builds one result card. Ready is shown in green and Attention in the warning colour; any
        /// other status is shown as Unsupported in the danger colour.
        /// </summary>
        UIElement CheckRow(CheckResult c, Action rerun)
        {
            Color col = c.Status == CheckStatus.Ready ? Brand.MossLight : c.Status == CheckStatus.Attention ? Brand.Warn : Brand.Danger;
            string word = c.Status == CheckStatus.Ready ? "Ready" : c.Status == CheckStatus.Attention ? "Attention" : "Unsupported";
            var inner = new StackPanel();
            var head = new DockPanel();
            var pill = new Border
            {
                CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 3, 8, 3),
                Background = Brand.B(col, 0.18), BorderBrush = Brand.B(col, 0.6), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = word, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brand.B(col) }
            };
            DockPanel.SetDock(pill, Dock.Right);
            head.Children.Add(pill);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = c.Title, FontSize = 14, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = c.Summary, FontSize = 13, Foreground = Brand.B(Brand.Muted), TextWrapping = TextWrapping.Wrap });
            head.Children.Add(text);
            inner.Children.Add(head);

            // The detail area starts collapsed and is opened for any result that is not Ready.
            var detail = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            if (!string.IsNullOrEmpty(c.Detail))
                detail.Children.Add(new TextBlock { Text = c.Detail, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brand.B(Brand.Sage) });
            if (c.Fix != null)
            {
                var fix = SecondaryButton(c.FixLabel);
                fix.Margin = new Thickness(0, 8, 0, 0);
                fix.HorizontalAlignment = HorizontalAlignment.Left;
                // The button is disabled while Fix runs on a thread-pool thread. The rerun then
                // runs on the UI thread and rebuilds the whole list, replacing this row.
                fix.Click += (s, e) =>
                {
                    fix.IsEnabled = false;
                    ThreadPool.QueueUserWorkItem(_ => { c.Fix(); Dispatcher.BeginInvoke(rerun); });
                };
                detail.Children.Add(fix);
            }
            if (c.Status != CheckStatus.Ready) detail.Visibility = Visibility.Visible;
            inner.Children.Add(detail);

            var row = new Border
            {
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 6), CornerRadius = new CornerRadius(8),
                Background = Brand.B(Brand.Surface, 0.92), BorderBrush = Brand.B(Brand.Border), BorderThickness = new Thickness(1),
                Child = inner, Cursor = Cursors.Hand
            };
            // The row toggles on the press: a press that reached the window would start DragMove,
            // which captures the mouse and swallows the release.
            row.MouseLeftButtonDown += (s, e) =>
            {
                // Rows whose detail area is empty do not toggle.
                if (detail.Children.Count > 0) detail.Visibility = detail.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                e.Handled = true;
            };
            return row;
        }

        void Begin()
        {
            StartOperation(LaunchAction.Install, ba.Mode == Mode.Update ? "Updating Quarevik" : "Installing Quarevik");
        }

        /// <summary>
        /// Sets busy first so closing is intercepted from now on, and builds the progress page so
        /// the callbacks' controls exist. The step list has three steps for Uninstall and seven
        /// otherwise. Preparing is shown before StartPlan hands control to the bootstrapper.
        /// </summary>
        void StartOperation(LaunchAction action, string title)
        {
            busy = true;
            // Selects the sidebar's next-to-last entry, which is the progress step in every stage
            // list.
            Go(stages.Count - 2);
            var page = new StackPanel();
            page.Children.Add(Small(action == LaunchAction.Repair ? "REPAIRING" : action == LaunchAction.Uninstall ? "REMOVING" : "INSTALLATION", Brand.Sage));
            opTitle = Heading(title, 28);
            page.Children.Add(opTitle);
            opDetail = new TextBlock { Text = "Preparing installation", FontSize = 14, Foreground = Brand.B(Brand.Sage), Margin = new Thickness(0, 2, 0, 14), TextWrapping = TextWrapping.Wrap };
            page.Children.Add(opDetail);
            // The bar stays indeterminate until the first numeric progress callback arrives.
            bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100, IsIndeterminate = true, Foreground = Brand.B(Brand.Moss), Background = Brand.B(Brand.Forest), BorderThickness = new Thickness(0) };
            AutomationName(bar, "Installation progress");
            page.Children.Add(bar);
            // Monospace font, with a fallback font name listed after the first.
            opNumbers = new TextBlock { FontSize = 13, Foreground = Brand.B(Brand.Muted), Margin = new Thickness(0, 8, 0, 18), FontFamily = new FontFamily("Cascadia Mono, Consolas") };
            page.Children.Add(opNumbers);

            installSteps = new StackPanel();
            // Cleared so the labels of an earlier operation, for example before a retry, are not
            // restyled by OnStage.
            stepLabels.Clear();
            foreach (var s in action == LaunchAction.Uninstall ? new[] { Stage.Preparing, Stage.Installing, Stage.Final } : new[] { Stage.Preparing, Stage.Downloading, Stage.Verifying, Stage.Installing, Stage.Registering, Stage.Shortcuts, Stage.Final })
            {
                var l = new TextBlock { Text = "•  " + StageName(s, action), FontSize = 13, Foreground = Brand.B(Brand.Muted), Margin = new Thickness(0, 0, 0, 4) };
                stepLabels[s] = l;
                installSteps.Children.Add(l);
            }
            page.Children.Add(installSteps);

            errorText = new TextBlock { FontSize = 13, Foreground = Brand.B(Brand.Danger), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            page.Children.Add(errorText);

            var nav = NavRow();
            cancelButton = SecondaryButton("Cancel");
            cancelButton.Click += (s, e) => RequestCancel();
            nav.Children.Add(cancelButton);
            page.Children.Add(nav);
            ShowPage(page);

            OnStage(Stage.Preparing, "Preparing installation");
            ba.StartPlan(action);
        }

        /// <summary>
        /// Only the Installing and Final names change for Uninstall. Any value not listed returns
        /// "Complete".
        /// </summary>
        static string StageName(Stage s, LaunchAction action)
        {
            switch (s)
            {
                case Stage.Preparing: return "Preparing";
                case Stage.Downloading: return "Downloading Quarevik";
                case Stage.Verifying: return "Verifying the download";
                case Stage.Installing: return action == LaunchAction.Uninstall ? "Removing application files" : "Installing Quarevik";
                case Stage.Registering: return "Registering with Windows";
                case Stage.Shortcuts: return "Creating shortcuts";
                case Stage.Final: return action == LaunchAction.Uninstall ? "Finishing" : "Final checks";
                default: return "Complete";
            }
        }

        /// <summary>
        /// Does nothing when no operation runs. It only sets the bootstrapper's cancel flag and
        /// updates the button and text; OnFinished later reads the flag to word its message.
        /// </summary>
        void RequestCancel()
        {
            if (!busy) return;
            ba.CancelRequested = true;
            if (cancelButton != null) { cancelButton.IsEnabled = false; cancelButton.Content = "Cancelling…"; }
            if (opDetail != null) opDetail.Text = "Cancelling; Windows Installer is rolling back any changes";
        }

        /// <summary>
        /// Returns before the progress page exists. Every label is compared with s by enum order.
        /// Example: s = Verifying gives ✓ Preparing and ✓ Downloading, a bold ▸ Verifying, and •
        /// for the rest.
        /// </summary>
        public void OnStage(Stage s, string text)
        {
            if (opDetail == null) return;
            stageNow = s;
            opDetail.Text = text;
            foreach (var pair in stepLabels)
            {
                bool done = pair.Key < s, now = pair.Key == s;
                pair.Value.Foreground = Brand.B(now ? Brand.Bone : done ? Brand.Sage : Brand.Muted);
                pair.Value.FontWeight = now ? FontWeights.SemiBold : FontWeights.Normal;
                pair.Value.Text = (done ? "✓  " : now ? "▸  " : "•  ") + StageName(pair.Key, ba.PlannedAction);
            }
        }

        /// <summary>
        /// The download fills 0 to 70 percent of the bar. Example: 56 MB done of 112 MB sets 70 ×
        /// 56 / 112 = 35. A total of 0 sets the bar to 0.
        /// </summary>
        public void OnDownload(long done, long total, double seconds, string status)
        {
            if (bar == null) return;
            // Any download progress switches the step list to Downloading if it shows any other
            // stage.
            if (stageNow != Stage.Downloading) OnStage(Stage.Downloading, "Downloading Quarevik");
            bar.IsIndeterminate = false;
            bar.Value = total > 0 ? 70.0 * done / total : 0;
            // Speed is shown only after more than one second, because earlier rates swing widely.
            double speed = seconds > 1 ? done / seconds : 0;
            string details = SystemChecks.Mb(done) + " of " + SystemChecks.Mb(total);
            if (speed > 0) details += "  ·  " + (speed / 1024 / 1024).ToString("0.0") + " MB/s";
            // The time left appears only after four seconds and before completion. Example: 60 MB
            // left at 2 MB/s gives 30 seconds, shown as "about 30 s left".
            if (speed > 0 && seconds > 4 && done < total) details += "  ·  about " + Remaining((total - done) / speed);
            opNumbers.Text = details + "  ·  " + status;
        }

        /// <summary>
        /// Under a minute it shows whole seconds, never less than 1, so 0.4 s reads "1 s left".
        /// Longer times round up to minutes, so 61 s reads "2 min left".
        /// </summary>
        static string Remaining(double s)
        {
            if (s < 60) return Math.Max(1, (int)s) + " s left";
            return (int)Math.Ceiling(s / 60.0) + " min left";
        }

        /// <summary>
        /// Package checking fills 70 to 75 percent, at 70 + overall × 0.05. Math.Max stops the bar
        /// from moving back. The step moves to Verifying only from an earlier stage.
        /// </summary>
        public void OnCacheProgress(int overall)
        {
            if (bar == null) return;
            if (stageNow < Stage.Verifying) OnStage(Stage.Verifying, "Verifying the package");
            bar.IsIndeterminate = false;
            bar.Value = Math.Max(bar.Value, 70 + overall * 0.05);
            opNumbers.Text = "Checking the package against its published fingerprint";
        }

        /// <summary>
        /// The Windows Installer step fills 75 to 100 percent, at 75 + overall × 0.25, so 40
        /// percent gives 85. The step moves to Installing only from an earlier stage.
        /// </summary>
        public void OnExecuteProgress(int overall)
        {
            if (bar == null) return;
            if (stageNow < Stage.Installing) OnStage(Stage.Installing, ba.PlannedAction == LaunchAction.Uninstall ? "Removing application files" : "Installing Quarevik");
            bar.IsIndeterminate = false;
            bar.Value = Math.Max(bar.Value, 75 + overall * 0.25);
            opNumbers.Text = overall + "% of the Windows Installer step";
        }

        /// <summary>
        /// Matches Windows Installer action names inside the message, and the first test that
        /// matches wins. Messages that match none leave the step list as it is.
        /// </summary>
        public void OnMsiAction(string message)
        {
            if (message == null) return;
            if (message.Contains("RegisterProduct") || message.Contains("PublishProduct")) OnStage(Stage.Registering, "Registering Quarevik with Windows");
            else if (message.Contains("CreateShortcuts")) OnStage(Stage.Shortcuts, "Creating shortcuts");
            else if (message.Contains("InstallFinalize")) OnStage(Stage.Final, "Final checks");
            else if (message.Contains("InstallFiles") || message.Contains("RemoveFiles")) OnStage(Stage.Installing, ba.PlannedAction == LaunchAction.Uninstall ? "Removing application files" : "Copying Quarevik's files");
        }

        /// <summary>
        /// Keeps the last non-empty error text. OnFinished falls back to it when no message is
        /// passed.
        /// </summary>
        public void OnErrorText(string message)
        {
            if (errorText != null && !string.IsNullOrEmpty(message)) errorText.Text = message;
        }

        /// <summary>
        /// Clears busy first so later Close calls go through. Success after an uninstall shows the
        /// removal page. A passive run launches the app if the bootstrapper says so and then
        /// closes. Any other success shows the done page with the launch option.
        /// </summary>
        public void OnFinished(bool ok, int status, string message)
        {
            busy = false;
            if (!ok)
            {
                // A failure with this one status value, or after the user asked to cancel, is
                // reported as a cancel. Otherwise the message used is the passed one, then the
                // last error text, then a generic sentence.
                bool cancelled = status == -2147023673 || ba.CancelRequested;
                ShowError(cancelled ? "Setup was cancelled. Nothing was changed: Windows Installer rolled back any partial work, and an existing Quarevik keeps working."
                    : (message ?? (errorText != null && errorText.Text.Length > 0 ? errorText.Text : "Windows Installer couldn't finish.")) + " Any partial changes were rolled back, so an existing Quarevik keeps working.", status);
                return;
            }
            if (ba.PlannedAction == LaunchAction.Uninstall)
            {
                ShowDone("Quarevik Client was removed.", "Your worlds, profiles, skins and settings are still in %APPDATA%\\.quarevikclient. Delete that folder yourself if you want them gone.", false);
                return;
            }
            if (ba.Command.Display == Display.Passive)
            {
                if (ba.LaunchAfter) ba.LaunchQuarevik();
                Close();
                return;
            }
            ShowDone("Quarevik is ready.", ba.PlannedAction == LaunchAction.Repair ? "Quarevik was repaired. Your data was not touched." : "Installed in " + ba.InstallFolder + ".", true);
        }

        /// <summary>
        /// Selects the last sidebar entry. The launch box appears only when offered and the
        /// installed executable exists, and it starts from launchAfter. Finish launches only when
        /// that box is present and checked.
        /// </summary>
        void ShowDone(string title, string body, bool offerLaunch)
        {
            Go(stages.Count - 1);
            var page = new StackPanel();
            page.Children.Add(SuccessMark());
            page.Children.Add(Heading(title, 34));
            page.Children.Add(Body(body));
            CheckBox launch = null;
            if (offerLaunch && File.Exists(ba.InstalledExe))
            {
                launch = Check("Launch Quarevik now", launchAfter);
                launch.Margin = new Thickness(0, 22, 0, 0);
                page.Children.Add(launch);
            }
            var nav = NavRow();
            var finish = PrimaryButton("Finish");
            finish.Click += (s, e) =>
            {
                if (launch != null && launch.IsChecked == true) ba.LaunchQuarevik();
                Close();
            };
            nav.Children.Add(finish);
            page.Children.Add(nav);
            ShowPage(page);
            // Gives Finish keyboard focus, so Enter completes setup.
            finish.Focus();
        }

        /// <summary>
        /// The check mark draws itself. Dash lengths count in stroke thicknesses, so a dash of 12
        /// is 48 pixels, longer than the path's roughly 42. Offset 12 puts the gap over the path,
        /// and animating the offset to 0 over 520 ms, after a 180 ms delay, brings the dash in.
        /// </summary>
        UIElement SuccessMark()
        {
            var grid = new Grid { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 18) };
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = Brand.B(Brand.Moss, 0.25), BorderBrush = Brand.B(Brand.MossLight), BorderThickness = new Thickness(1.5) });
            var check = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 18,33 L 28,43 L 47,22"), Stroke = Brand.B(Brand.Bone), StrokeThickness = 4,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                StrokeDashArray = new DoubleCollection { 12, 12 }, StrokeDashOffset = 12
            };
            grid.Children.Add(check);
            check.BeginAnimation(System.Windows.Shapes.Shape.StrokeDashOffsetProperty, new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(520)) { BeginTime = TimeSpan.FromMilliseconds(180), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            return grid;
        }

        /// <summary>
        /// Leaves the sidebar as it was. A non-zero status is shown as eight hex digits, so 5
        /// appears as 0x00000005 and negative codes show in two's complement. Failures to open the
        /// log folder are ignored.
        /// </summary>
        void ShowError(string message, int status)
        {
            var page = new StackPanel();
            page.Children.Add(Small("SOMETHING WENT WRONG", Brand.Danger));
            page.Children.Add(Heading("Setup didn't finish", 30));
            page.Children.Add(Body(message));
            if (status != 0) page.Children.Add(Note("Error code 0x" + status.ToString("X8") + "."));
            var log = new TextBlock { Margin = new Thickness(0, 14, 0, 0), FontSize = 13 };
            var link = new Hyperlink(new Run("Open the setup log folder")) { Foreground = Brand.B(Brand.Sage) };
            link.Click += (s, e) => { try { Process.Start("explorer.exe", "\"" + ba.LogFolder + "\""); } catch (Exception) { } };
            log.Inlines.Add(link);
            page.Children.Add(log);
            var nav = NavRow();
            var back = SecondaryButton("Close");
            back.Click += (s, e) => Close();
            nav.Children.Add(back);
            // Newer mode shows only Close. The retry targets are explained in the comment below.
            if (ba.Mode != Mode.Newer)
            {
                var retry = PrimaryButton("Try again");
                // A retry from Same mode goes back to the repair/uninstall choice, and one from
                // Uninstall mode to the removal question, since the system check ends in Install.
                // Every other mode reruns the system check. Newer mode offers no retry at all.
                retry.Click += (s, e) => { if (ba.Mode == Mode.Same) ShowMaintenance(); else if (ba.Mode == Mode.Uninstall) ShowUninstall(); else ShowChecks(); };
                nav.Children.Add(retry);
            }
            page.Children.Add(nav);
            ShowPage(page);
        }

        /// <summary>
        /// Sets a three-step sidebar. Repair starts at once; Uninstall first opens the confirmation
        /// page.
        /// </summary>
        void ShowMaintenance()
        {
            SetStages("Maintenance", "Progress", "Complete");
            Go(0);
            var page = new StackPanel();
            page.Children.Add(Small("ALREADY INSTALLED", Brand.Sage));
            page.Children.Add(Heading("Quarevik " + ba.BundleVersion + " is installed", 30));
            page.Children.Add(Body("Repair puts back any missing or damaged application files. Your worlds, profiles and settings aren't touched either way."));
            var lanes = new UniformGrid { Columns = 2, Margin = new Thickness(0, 22, 0, 0) };
            lanes.Children.Add(Choice("Repair", "Reinstall Quarevik's application files.", true, () => StartOperation(LaunchAction.Repair, "Repairing Quarevik")));
            lanes.Children.Add(Choice("Uninstall", "Remove the app. Your data stays.", false, ShowUninstall));
            page.Children.Add(lanes);
            var nav = NavRow();
            var close = SecondaryButton("Close");
            close.Click += (s, e) => Close();
            nav.Children.Add(close);
            page.Children.Add(nav);
            ShowPage(page);
        }

        /// <summary>
        /// Reached both from Uninstall mode and from the maintenance page. Either way it resets the
        /// sidebar to its own three steps.
        /// </summary>
        void ShowUninstall()
        {
            SetStages("Uninstall", "Progress", "Complete");
            Go(0);
            var page = new StackPanel();
            page.Children.Add(Small("UNINSTALL", Brand.Sage));
            page.Children.Add(Heading("Remove Quarevik Client?", 30));
            page.Children.Add(Body("This removes the app and its shortcuts. Your worlds, profiles, skins, settings and backups in %APPDATA%\\.quarevikclient are kept, so reinstalling picks up where you left off."));
            var nav = NavRow();
            var keep = SecondaryButton("Keep Quarevik");
            keep.Click += (s, e) => Close();
            var go = DangerButton("Uninstall");
            go.Click += (s, e) => StartOperation(LaunchAction.Uninstall, "Removing Quarevik");
            nav.Children.Add(keep);
            nav.Children.Add(go);
            page.Children.Add(nav);
            ShowPage(page);
        }

        /// <summary>
        /// A one-step sidebar and a single Close button: this page offers no action for an older
        /// bundle.
        /// </summary>
        void ShowNewer()
        {
            SetStages("Welcome");
            Go(0);
            var page = new StackPanel();
            page.Children.Add(Small("NEWER VERSION INSTALLED", Brand.Warn));
            page.Children.Add(Heading("You already have Quarevik " + ba.InstalledVersion, 30));
            page.Children.Add(Body("This setup is for version " + ba.BundleVersion + ", which is older. Installing it would replace the newer one, so setup won't do that. Quarevik updates itself; you don't need this file."));
            var nav = NavRow();
            var close = PrimaryButton("Close");
            close.Click += (s, e) => Close();
            nav.Children.Add(close);
            page.Children.Add(nav);
            ShowPage(page);
        }

        /// <summary>
        /// Shown from the constructor until OnDetected replaces it.
        /// </summary>
        UIElement Waiting(string text)
        {
            var page = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            page.Children.Add(Heading("Quarevik Client", 34));
            page.Children.Add(Note(text));
            return page;
        }

        static TextBlock Heading(string text, double size)
        {
            return new TextBlock { Text = text, FontFamily = Brand.Display, FontSize = size, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };
        }

        static TextBlock Small(string text, Color c)
        {
            return new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Brand.B(c), Margin = new Thickness(0, 0, 0, 8) };
        }

        static TextBlock Body(string text)
        {
            return new TextBlock { Text = text, FontSize = 15, LineHeight = 23, TextWrapping = TextWrapping.Wrap, Foreground = Brand.B(Brand.Bone, 0.88), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        }

        static TextBlock Note(string text)
        {
            return new TextBlock { Text = text, FontSize = 13, LineHeight = 19, TextWrapping = TextWrapping.Wrap, Foreground = Brand.B(Brand.Muted), MaxWidth = 580, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        }

        static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 2) };
        }

        static UIElement Fact(string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            panel.Children.Add(new Rectangle { Width = 7, Height = 7, Fill = Brand.B(Brand.MossLight), Margin = new Thickness(2, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = text, FontSize = 13.5, Foreground = Brand.B(Brand.Sage) });
            return panel;
        }

        static CheckBox Check(string text, bool on)
        {
            return new CheckBox { Content = text, IsChecked = on, Foreground = Brand.B(Brand.Bone), FontSize = 14, Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand };
        }

        /// <summary>
        /// Right-aligned row of buttons. StyledButton's 8-pixel left margin spaces the buttons
        /// apart.
        /// </summary>
        static WrapPanel NavRow()
        {
            return new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        }

        /// <summary>
        /// A whole card acts as one button. The primary card adds "recommended" to its title and
        /// gets the highlighted template.
        /// </summary>
        UIElement Choice(string title, string text, bool primary, Action click)
        {
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = title + (primary ? "  ·  recommended" : ""), FontFamily = Brand.Display, FontSize = 18, FontWeight = FontWeights.SemiBold });
            inner.Children.Add(new TextBlock { Text = text, FontSize = 13, Foreground = Brand.B(Brand.Muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            var card = new Button
            {
                Content = inner, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(18, 16, 18, 16), Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Left, Foreground = Brand.B(Brand.Bone)
            };
            AutomationName(card, title);
            card.Template = CardTemplate(primary);
            card.Click += (s, e) => click();
            return card;
        }

        /// <summary>
        /// Primary, secondary and danger buttons differ only in their normal, hover and pressed
        /// background brushes.
        /// </summary>
        static Button PrimaryButton(string text)
        {
            return StyledButton(text, Brand.B(Brand.Moss), Brand.B(Brand.MossLight), Brand.B(Brand.Active), Brand.B(Brand.Bone));
        }

        static Button SecondaryButton(string text)
        {
            return StyledButton(text, Brand.B(Brand.Forest, 0), Brand.B(Brand.Forest), Brand.B(Brand.Active), Brand.B(Brand.Bone));
        }

        static Button DangerButton(string text)
        {
            return StyledButton(text, Brand.B(Brand.Danger, 0.22), Brand.B(Brand.Danger, 0.35), Brand.B(Brand.Danger, 0.50), Brand.B(Brand.Bone));
        }

        static Button StyledButton(string text, Brush normal, Brush hover, Brush pressed, Brush fg)
        {
            var b = new Button { Content = text, Foreground = fg, FontSize = 14, FontWeight = FontWeights.SemiBold, Padding = new Thickness(20, 10, 20, 10), Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand, MinWidth = 96 };
            b.Template = FlatTemplate(normal, hover, pressed);
            return b;
        }

        /// <summary>
        /// Builds a button template in code. The border is named "bd" so that trigger setters can
        /// target it, and its padding is bound to the button's Padding. When several triggers
        /// apply, the later one wins, so the pressed background overrides the hover background.
        /// </summary>
        static ControlTemplate FlatTemplate(Brush normal, Brush hover, Brush pressed)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, normal);
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, Brand.B(Brand.Border));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            template.VisualTree = border;
            var over = new Trigger { Property = IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Border.BackgroundProperty, hover, "bd"));
            var press = new Trigger { Property = Button.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(Border.BackgroundProperty, pressed, "bd"));
            var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brand.B(Brand.Sage), "bd"));
            var off = new Trigger { Property = IsEnabledProperty, Value = false };
            // This setter has no target name, so it fades the whole button to 45 percent when
            // disabled.
            off.Setters.Add(new Setter(OpacityProperty, 0.45));
            template.Triggers.Add(over);
            template.Triggers.Add(press);
            template.Triggers.Add(focus);
            template.Triggers.Add(off);
            return template;
        }

        /// <summary>
        /// Cards change colour on hover and focus only; the template has no pressed or disabled
        /// state.
        /// </summary>
        static ControlTemplate CardTemplate(bool primary)
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, Brand.B(primary ? Brand.Forest : Brand.Surface, 0.92));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, Brand.B(primary ? Brand.MossLight : Brand.Border));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            border.AppendChild(presenter);
            template.VisualTree = border;
            var over = new Trigger { Property = IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Border.BackgroundProperty, Brand.B(Brand.Active), "bd"));
            over.Setters.Add(new Setter(Border.BorderBrushProperty, Brand.B(Brand.Sage), "bd"));
            var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Brand.B(Brand.Sage), "bd"));
            template.Triggers.Add(over);
            template.Triggers.Add(focus);
            return template;
        }

        /// <summary>
        /// Loads an image from the bootstrapper's folder. OnLoad reads the file during EndInit so
        /// the file is not held open, and Freeze makes the bitmap read-only. A missing file or any
        /// error returns null, and callers then skip the image.
        /// </summary>
        BitmapImage Asset(string name)
        {
            try
            {
                string path = Path.Combine(ba.BaFolder, name);
                if (!File.Exists(path)) return null;
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.UriSource = new Uri(path);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch (Exception) { return null; }
        }
    }
}
