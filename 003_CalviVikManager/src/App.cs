using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CalviVik.Manager.Localization;
using CalviVik.Manager.Models;
using CalviVik.Manager.Services;

namespace CalviVik.Manager;

/// <summary>
/// The manager's start: one instance at a time, the config, the language and the theme, the
/// migrations that must run before any bot starts, then the main window, which owns the services.
/// </summary>
public sealed class App : Application
{
    /// <summary>Held for the whole run: a second manager would start the same bots again.</summary>
    private static Mutex? _single;

    [STAThread]
    public static void Main() => new App().Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var config = ConfigStore.Load(out var recovered);
        // The config's language, else the one the bot was set to.
        Loc.Initialize(string.IsNullOrWhiteSpace(config.Language) ? ConfigStore.ReadBotLanguage() ?? string.Empty : config.Language);

        _single = new Mutex(true, "OneBot.Manager.Single", out var first);
        if (!first)
        {
            MessageBox.Show(Loc.Get("AlreadyRunning"), Loc.Get("AppTitle"));
            Shutdown();
            return;
        }

        Resources["PrimaryButton"] = ButtonStyle("AccentBrush", "AccentBrush", null);
        Resources["FlatButton"] = ButtonStyle("PanelBrush", "InputBorderBrush", "TextBrush");
        Theme.Apply(config.DarkTheme);

        var window = new MainWindow(config);
        MainWindow = window;
        window.Show();

        if (recovered)
            Dialogs.Message(window, Loc.Get("ConfigRecovered"), icon: MessageBoxImage.Warning);
        // The migrations move profiles and links the bots read, so they run before the first
        // start; each refuses by itself while bot processes are open.
        Report(window, "MigTitle", StorageMigration.Run(config));
        Report(window, "PmTitle", ProfileMigration.Run(config));
        Report(window, "InstallMigrationTitle", GameFolders.Migrate(config));
        ConfigStore.Save(config);
        window.StartServices();
    }

    private static void Report(Window owner, string titleKey, List<string>? lines)
    {
        // Null means there was nothing to do.
        if (lines is { Count: > 0 })
            Dialogs.Message(owner, Loc.Get(titleKey) + "\n\n" + string.Join("\n", lines), icon: MessageBoxImage.Information);
    }

    /// <summary>
    /// A plain rounded button. The colours are resource references, so a theme switch repaints
    /// it; a null foreground keeps white text on the accent.
    /// </summary>
    private static Style ButtonStyle(string background, string border, string? foreground)
    {
        var chrome = new FrameworkElementFactory(typeof(Border));
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        chrome.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chrome.AppendChild(content);

        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(background)));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension(border)));
        style.Setters.Add(foreground == null
            ? new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White)
            : new Setter(Control.ForegroundProperty, new DynamicResourceExtension(foreground)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = chrome }));

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        style.Triggers.Add(hover);
        style.Triggers.Add(disabled);
        return style;
    }
}
