/*
 * Builds every dialog of the app on one dark WPF window: the constructor lays out a header with
 * icon, title and sub-line, a middle body and a footer holding a note and right-aligned buttons,
 * and subclasses fill TitleText, SubText, Body, FooterNote and FooterButtons after it returns. The
 * static builders make the shared pieces (text, buttons, pills, check boxes, grid tables, a
 * spinner), and the buttons and check boxes take their styles from application resources that must
 * be registered before a dialog is built. The data helpers read loosely typed JSON dictionaries
 * and poll a JSON-lines status file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NorvaRen
{
    // The app's dialog shell: a dark window with an icon, a title and a sub-line on top, the
    // body in the middle and a note and buttons in the footer, plus the small builders the
    // dialogs share.
    public class CareDialog : Window
    {
        /// <summary>
        /// Each brush is made by Br, which freezes it, so one instance can be shared by every
        /// dialog and used from any thread.
        /// </summary>
        protected static readonly Brush TextB = Br("#E6EAF2"), DimB = Br("#8D97AB"), GreenB = Br("#5BE08F"),
            BlueB = Br("#7DBDFF"), RedB = Br("#FF6B6B"), AmberB = Br("#F8C800"), InsetB = Br("#1B2232");
        /// <summary>
        /// These two stay private to the shell; GreenBtn uses BackB as text colour on a green
        /// button.
        /// </summary>
        static readonly Brush BackB = Br("#11161F"), LineB = Br("#262E3E");

        /// <summary>
        /// Filled in the constructor with empty text; subclasses set their Text after the base
        /// constructor has run.
        /// </summary>
        protected readonly TextBlock TitleText, SubText, FooterNote;
        protected readonly ContentControl Body = new ContentControl();
        /// <summary>
        /// Buttons are added in order and line up from the right edge, each with an 8-pixel left
        /// gap set by Btn.
        /// </summary>
        protected readonly Panel FooterButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        public CareDialog(Window owner, double width, string icon, bool scroll = false)
        {
            Owner = owner;
            Title = "Elvelix TrueTest";
            Width = width;
            // The width is fixed and the height follows the content, up to MaxHeight; taller
            // content is clipped unless the dialog was built with scroll set.
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height - 40;
            ResizeMode = ResizeMode.NoResize;
            // CenterOwner needs an owner, so a dialog with none, such as the main window, is
            // centred on the screen.
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Background = BackB;
            Foreground = TextB;
            FontFamily = new FontFamily("Segoe UI");

            var head = new DockPanel { Margin = new Thickness(24, 20, 24, 14) };
            // Geometry.Parse takes path markup, so a malformed icon string throws here during
            // construction; Uniform stretch fits any path size into the 30-by-30 box.
            var mark = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(icon), Stroke = BlueB, StrokeThickness = 2, Width = 30, Height = 30,
                Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top
            };
            head.Children.Add(mark);
            var titles = new StackPanel();
            titles.Children.Add(TitleText = T("", 20, TextB, true));
            titles.Children.Add(SubText = T("", 13, DimB, false, true));
            head.Children.Add(titles);

            Body.Margin = new Thickness(24, 4, 24, 12);
            UIElement middle = Body;
            // A body that can hold a list of any length scrolls inside the window.
            if (scroll) middle = new ScrollViewer { Content = Body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            // With LastChildFill off, the note keeps its own width and docks left by default
            // instead of stretching under the buttons.
            var foot = new DockPanel { Margin = new Thickness(24, 12, 24, 18), LastChildFill = false };
            DockPanel.SetDock(FooterButtons, Dock.Right);
            foot.Children.Add(FooterButtons);
            foot.Children.Add(FooterNote = T("", 12.5, DimB, false, true));
            FooterNote.VerticalAlignment = VerticalAlignment.Center;
            // Keeps a long note from pushing into the buttons: at width 460 the note wraps at 253
            // pixels.
            FooterNote.MaxWidth = width * 0.55;

            var root = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            var footBorder = new Border { BorderBrush = LineB, BorderThickness = new Thickness(0, 1, 0, 0), Child = foot };
            DockPanel.SetDock(footBorder, Dock.Bottom);
            // Order matters: the root's last child fills the space that is left, so the middle
            // must be added after the docked header and footer.
            root.Children.Add(head);
            root.Children.Add(footBorder);
            root.Children.Add(middle);
            Content = root;

            // PreviewKeyDown tunnels, so Escape is seen here before a focused control can handle
            // it; CanClose lets a subclass refuse while work is running.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape && CanClose()) Close(); };
        }

        // Whether the dialog's own close paths (Escape) may close it now.
        protected virtual bool CanClose() { return true; }

        // ---------- builders ----------
        protected static Brush Br(string hex)
        {
            // An invalid colour string makes ConvertFromString throw, and the result is frozen so
            // it can be shared.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        protected static TextBlock T(string text, double size, Brush brush, bool bold = false, bool wrap = false)
        {
            // A null brush leaves Foreground unset, so the text inherits the colour of its parent.
            var t = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
            if (brush != null) t.Foreground = brush;
            if (bold) t.FontWeight = FontWeights.Bold;
            if (wrap) t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        protected static TextBlock Head(string text)
        {
            // Small bold dim caption used as a section or column heading.
            return new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = DimB };
        }

        protected static Button Btn(string text, string styleKey, Action click, bool primary = false)
        {
            // FindResource throws if styleKey is not in the application's resources, and a primary
            // button is the default one that Enter presses.
            var b = new Button
            {
                Content = text, IsDefault = primary, Margin = new Thickness(8, 0, 0, 0),
                Style = (Style)Application.Current.FindResource(styleKey)
            };
            // The click action takes no arguments, so a method group such as Close can be passed
            // directly.
            b.Click += (s, e) => click();
            return b;
        }

        protected static Button GreenBtn(Button b)
        {
            // Local values override the style's setters, so this recolours one button and keeps
            // the rest of its style.
            b.Background = GreenB;
            b.Foreground = BackB;
            return b;
        }

        protected static Border Pill(string text, string bg, string fg)
        {
            // Creates new frozen brushes from the two hex strings on every call, and the radius of
            // 9 rounds the ends of a small one-line label.
            return new Border
            {
                Background = Br(bg), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Child = T(text, 11.5, Br(fg), true)
            };
        }

        protected static CheckBox Check(string title, string desc, bool isChecked)
        {
            var body = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            body.Children.Add(T(title, 14, TextB, true));
            body.Children.Add(T(desc, 12.5, DimB, false, true));
            // The content is the bold title over a wrapped description, both inside the check
            // box's clickable area.
            return new CheckBox { Content = body, IsChecked = isChecked, Style = (Style)Application.Current.FindResource("DarkCheck") };
        }

        protected static UIElement Row(UIElement content, bool divider)
        {
            // With divider set, a one-pixel bottom line separates this row from the next.
            return new Border
            {
                Child = content, Padding = new Thickness(0, 10, 0, 10), BorderBrush = LineB,
                BorderThickness = new Thickness(0, 0, 0, divider ? 1 : 0)
            };
        }

        // Positive widths are pixels, negative ones star weights (-1.3 is 1.3*).
        protected static Grid Table(params double[] widths)
        {
            // For example, Table(120, -1, -2) gives a 120-pixel column, then two star columns
            // splitting the rest one to two.
            var g = new Grid();
            foreach (var w in widths)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = w < 0 ? new GridLength(-w, GridUnitType.Star) : new GridLength(w) });
            return g;
        }

        protected static void AddRow(Grid g, bool divider, params UIElement[] cells)
        {
            // The new row's index is the count before adding it, so rows stack in call order.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The divider spans every column and is added before the cells, so it draws beneath
            // them.
            var line = new Border { BorderBrush = LineB, BorderThickness = new Thickness(0, 0, 0, divider ? 1 : 0) };
            Grid.SetRow(line, row);
            Grid.SetColumnSpan(line, g.ColumnDefinitions.Count);
            g.Children.Add(line);
            // Cells go into columns by position; a null cell leaves that column empty, and any
            // margin a cell had is replaced.
            for (int c = 0; c < cells.Length; c++)
            {
                if (cells[c] == null) continue;
                if (cells[c] is FrameworkElement fe) fe.Margin = new Thickness(0, 8, 10, 8);
                Grid.SetRow(cells[c], row);
                Grid.SetColumn(cells[c], c);
                g.Children.Add(cells[c]);
            }
        }

        protected static UIElement Spinner()
        {
            // The arc turns about its own centre because RenderTransformOrigin is set to the
            // middle.
            var arc = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M7 1a6 6 0 1 1-6 6"), Stroke = BlueB, StrokeThickness = 2,
                Width = 14, Height = 14, Margin = new Thickness(0, 0, 6, 0), RenderTransformOrigin = new Point(0.5, 0.5)
            };
            var turn = new RotateTransform();
            arc.RenderTransform = turn;
            // One full turn each second, repeating while the element exists.
            turn.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
            return arc;
        }

        // ---------- data ----------
        protected static string S(Dictionary<string, object> d, string key)
        {
            // A null dictionary, a missing key or a null value all give ""; numbers format with
            // invariant culture, so 1.5 becomes "1.5" on any locale.
            return d != null && d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        protected static double D(Dictionary<string, object> d, string key)
        {
            try { return d != null && d.TryGetValue(key, out var v) && v != null ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0; }
            catch { return 0; }
        }

        protected static string Size(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int u = 0;
            // Divides by 1024 until the value drops below 1024 or the unit reaches TB: 4096 gives
            // 4 KB, 1536 gives 1.5 KB, and 2048 TB stays in TB.
            while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
            // Bytes print whole, larger units with at most one decimal.
            return bytes.ToString(u == 0 ? "0" : "0.#") + " " + units[u];
        }

        // The objects of a JSON-lines file that another process is still appending to. The file
        // is shared for writing, a last line with no newline yet is left for the next read, and
        // a file that can't be read gives an empty list.
        protected static List<Dictionary<string, object>> ReadStatus(string path)
        {
            var list = new List<Dictionary<string, object>>();
            string text;
            try
            {
                // Sharing ReadWrite and Delete lets the writer keep the file open, and even delete
                // it, while it is read here.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs, Encoding.UTF8)) text = r.ReadToEnd();
            }
            catch { return list; }
            // The whole file is read each time, so callers get every object from the start on
            // every read, not only new ones.
            var lines = text.Split('\n');
            // The last piece is either empty after a final newline or a line still being written,
            // so stopping one short skips it.
            for (int i = 0; i < lines.Length - 1; i++)
            {
                try
                {
                    // Trim removes a trailing carriage return; a line that fails to parse, or
                    // parses to null, is dropped and the rest are kept.
                    var m = Json.Deserialize<Dictionary<string, object>>(lines[i].Trim());
                    if (m != null) list.Add(m);
                }
                catch { }
            }
            return list;
        }
    }
}
