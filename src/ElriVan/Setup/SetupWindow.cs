/*
 * Builds a borderless, rounded WPF window in code and shows one page at a time by swapping the
 * children of _content through Show. The constructor chooses the uninstall page, or loads
 * SetupConfig and shows the install page. Each page's main button runs Installer asynchronously: a
 * failure returns to the form with the message, and success appends Finished, which sets ExitCode
 * to 0. _running holds a cancellation source only while an install runs, and the corner button
 * cancels through it instead of closing. OnClosed may then start the installed program.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElriVan.Setup;

/// <summary>
/// The installer's window, built in code with SetupControls: the install, or with --uninstall the
/// uninstall.
/// </summary>
sealed class SetupWindow : Window
{
    /// <summary>
    /// The close button sits outside this panel, so it stays on every page while Show replaces the
    /// rest.
    /// </summary>
    private readonly StackPanel _content = new() { Margin = new Thickness(32, 0, 32, 28) };
    private readonly Button _close = SetupControls.Close();
    private SetupConfig? _config;
    /// <summary>
    /// Non-null only while InstallAsync awaits the installer; cleared in its finally block.
    /// </summary>
    private CancellationTokenSource? _running;

    public SetupWindow(bool uninstall)
    {
        Title = uninstall ? "Удаление ElriVan" : "Установка ElriVan";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle None; with a transparent background only
        // the rounded frame is drawn.
        AllowsTransparency = true;
        Background = Brushes.Transparent;

        // During an install the close button cancels it; the window closes once the run has stopped.
        _close.HorizontalAlignment = HorizontalAlignment.Right;
        _close.Margin = new Thickness(0, 10, 10, 0);
        _close.Click += (_, _) =>
        {
            // Cancel only signals; InstallAsync's cancellation handler then closes the window.
            if (_running is not null)
                _running.Cancel();
            else
                Close();
        };

        var frame = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = SetupControls.Brush(SetupControls.Window),
            Child = new StackPanel { Children = { _close, _content } },
        };
        // Buttons and check boxes handle their own clicks, so only the bare frame drags the window.
        frame.MouseLeftButtonDown += (_, _) => DragMove();
        Content = frame;

        if (uninstall)
        {
            // The uninstall path never loads SetupConfig, so _config stays null and OnClosed never
            // starts the program.
            ShowUninstall(null);
            return;
        }

        try
        {
            _config = SetupConfig.Load();
        }
        catch (Exception ex)
        {
            // A page with no buttons: only the corner button closes it, leaving ExitCode at 1, and
            // ShowInstall, which needs _config, is never reached.
            Show(Heading(Title), Line(ex.Message, SetupControls.Danger));
            return;
        }

        ShowInstall(null);
    }

    /// <summary>0 once the install or the uninstall has finished; 1 when closed before, cancelled or failed.</summary>
    public int ExitCode { get; private set; } = 1;

    private void ShowInstall(string? error)
    {
        var desktop = SetupControls.Check("Создать ярлык на рабочем столе");
        desktop.IsChecked = true;
        desktop.Margin = new Thickness(0, 4, 0, 14);

        var install = SetupControls.Primary("Установить");
        install.Click += async (_, _) => await InstallAsync(desktop.IsChecked == true);
        var cancel = SetupControls.Neutral("Отмена");
        cancel.Click += (_, _) => Close();

        Show(Heading(Title),
            string.IsNullOrEmpty(_config!.ProfileId) ? null : Line("Профиль: " + _config.ProfileDisplayName, SetupControls.Muted),
            desktop,
            error is null ? null : Line(error, SetupControls.Danger),
            Buttons(install, cancel));
    }

    private async Task InstallAsync(bool desktopShortcut)
    {
        var bar = new ProgressBar
        {
            Height = 8, Maximum = 100, Margin = new Thickness(0, 4, 0, 12),
            Template = SetupControls.ProgressBarTemplate(8),
            Background = SetupControls.Brush(SetupControls.Control),
            Foreground = SetupControls.Brush(SetupControls.Accent),
        };
        var status = Line("", SetupControls.Muted);
        Show(Heading(Title), bar, status);

        // Progress<T> captures the UI thread's context here, so reports from the installer's work
        // update the bar and text on that thread.
        var progress = new Progress<(int Percent, string Message)>(report =>
        {
            bar.Value = report.Percent;
            status.Text = report.Message;
        });

        // Set before the await so that a click on the corner button during the install cancels it.
        _running = new CancellationTokenSource();

        try
        {
            await new Installer(progress) { CreateDesktopShortcut = desktopShortcut }.InstallAsync(_config!, _running.Token);
        }
        catch (OperationCanceledException)
        {
            // Close runs before the finally block; the window closes with ExitCode still 1.
            Close();
            return;
        }
        catch (Exception ex)
        {
            // The form is rebuilt from scratch, so the shortcut box is checked again whatever the
            // user chose; _config is still loaded, so the install can be retried.
            ShowInstall(ex.Message);
            return;
        }
        finally
        {
            _running.Dispose();
            _running = null;
        }

        _content.Children.Add(Finished());
    }

    private void ShowUninstall(string? error)
    {
        var data = SetupControls.Check("Удалить также профили и настройки");
        data.Margin = new Thickness(0, 4, 0, 14);

        var remove = SetupControls.Primary("Удалить");
        remove.Click += async (_, _) => await UninstallAsync(data.IsChecked == true);
        var cancel = SetupControls.Neutral("Отмена");
        cancel.Click += (_, _) => Close();

        Show(Heading(Title),
            Line("Удалить ElriVan с этого компьютера?", SetupControls.Text),
            data,
            error is null ? null : Line(error, SetupControls.Danger),
            Buttons(remove, cancel));
    }

    private async Task UninstallAsync(bool removeData)
    {
        Show(Heading(Title), Line("Удаляем ElriVan…", SetupControls.Muted));
        // The uninstall can't be stopped halfway, so the window stays until it ends.
        _close.IsEnabled = false;

        try
        {
            // Uninstall is synchronous, so Task.Run keeps the UI thread free; this Progress has no
            // handler, so its reports go nowhere.
            await Task.Run(() => new Installer(new Progress<(int, string)>()).Uninstall(removeData));
        }
        catch (Exception ex)
        {
            ShowUninstall(ex.Message);
            return;
        }
        finally
        {
            // Re-enabled after success and failure alike.
            _close.IsEnabled = true;
        }

        Show(Heading(Title), Line("ElriVan удалена.", SetupControls.Text), Finished());
    }

    /// <summary>Marks the job done (ExitCode 0) and gives the button that closes the window.</summary>
    private StackPanel Finished()
    {
        // Set as soon as the done page is built, so closing it by either button reports success.
        ExitCode = 0;
        var close = SetupControls.Primary("Закрыть");
        close.Click += (_, _) => Close();

        return Buttons(close);
    }

    /// <summary>Starts the installed program on its profile when payload.json asks for it.</summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        if (ExitCode != 0 || _config is not { AutoLaunchProfile: true })
            return;

        try
        {
            var start = new ProcessStartInfo(InstallPaths.AppExe) { WorkingDirectory = InstallPaths.ProgramDir };
            // ArgumentList quotes each entry itself, so a profile id with spaces stays one
            // argument.
            start.ArgumentList.Add("--profile");
            start.ArgumentList.Add(_config.ProfileId);

            // The Process handle is released at once; the program runs on and is not waited for,
            // and a null result is ignored.
            Process.Start(start)?.Dispose();
        }
        catch
        {
            // The install is done; the program can still be started from its shortcut.
        }
    }

    private void Show(params UIElement?[] items)
    {
        // Each page is passed whole; null items are skipped, so optional lines can be given as
        // null.
        _content.Children.Clear();

        foreach (var item in items)
        {
            if (item is not null)
                _content.Children.Add(item);
        }
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 20, FontWeight = FontWeights.SemiBold,
        Foreground = SetupControls.Brush(SetupControls.Text), Margin = new Thickness(0, 0, 0, 14),
    };

    private static TextBlock Line(string text, string colour) => new()
    {
        Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
        Foreground = SetupControls.Brush(colour), Margin = new Thickness(0, 0, 0, 12),
    };

    private static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        foreach (var button in buttons)
        {
            button.Margin = new Thickness(10, 0, 0, 0);
            row.Children.Add(button);
        }

        return row;
    }
}
