/*
 * Starts the application: Main registers the button and check-box styles the dialogs look up by
 * key, then runs a small main window. That window offers two buttons, each opening a new modal
 * dialog owned by it, and passes on the folder of the running executable and a reports folder
 * under the user's local application data.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace NorvaRen
{
    // The start: the application with its shared styles, and a small main window that opens
    // the App updates and Tune-up dialogs.
    public class MainWindow : CareDialog
    {
        /// <summary>
        /// Path markup for the main window's header icon.
        /// </summary>
        const string HomeIcon = "M3 11l9-8 9 8M5 9v12h14V9";

        // The Tune-up script ships beside the .exe; reports go to one folder of the program.
        static readonly string EngineDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        static readonly string ReportsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elvelix TrueTest", "Reports");

        /// <summary>
        /// WPF needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The resources are added before the main window is built, because its constructor
            // calls Btn, which looks up styles in Application.Current.
            var app = new Application();
            var baseButton = new Style(typeof(Button));
            baseButton.Setters.Add(new Setter(Control.BackgroundProperty, BlueB));
            baseButton.Setters.Add(new Setter(Control.ForegroundProperty, Br("#0B1220")));
            baseButton.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            baseButton.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 7, 16, 7)));
            baseButton.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            // Based on baseButton, so it keeps its padding, border and weight and changes only the
            // colours.
            var darkButton = new Style(typeof(Button), baseButton);
            darkButton.Setters.Add(new Setter(Control.BackgroundProperty, InsetB));
            darkButton.Setters.Add(new Setter(Control.ForegroundProperty, TextB));
            var darkCheck = new Style(typeof(CheckBox));
            darkCheck.Setters.Add(new Setter(Control.ForegroundProperty, TextB));
            app.Resources["BaseButton"] = baseButton;
            app.Resources["DarkButton"] = darkButton;
            app.Resources["DarkCheck"] = darkCheck;
            app.Run(new MainWindow());
        }

        MainWindow() : base(null, 460, HomeIcon)
        {
            TitleText.Text = "Elvelix TrueTest";
            SubText.Text = "Keep this PC up to date and tidy.";
            var choices = new StackPanel();
            // Each click builds a fresh dialog and ShowDialog blocks until it closes.
            choices.Children.Add(Row(Btn("App updates", "BaseButton", () => new UpdatesWindow(this, ReportsRoot).ShowDialog()), true));
            choices.Children.Add(Row(Btn("Tune-up", "BaseButton", () => new TuneupWindow(this, EngineDir, ReportsRoot).ShowDialog()), false));
            Body.Content = choices;
            FooterButtons.Children.Add(Btn("Close", "DarkButton", Close));
        }
    }
}
