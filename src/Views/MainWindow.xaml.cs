/*
 * Main launcher window for one selected server: it loads servers and settings, shows that server's
 * characters and launch templates, and launches the checked characters one after another. It
 * tracks running game clients in two ways: a per-process monitor started at launch, and a window
 * scan that runs 1.5 s after startup, then every 60 s, and after most edits. Running state lives
 * on each CharacterItem and is mirrored into the tray menu. Server, character and template edits
 * change the in-memory _servers and _settings, then save through TrySaveServers/TrySaveSettings.
 * After that they rebuild the combos and list in a fixed order: server combo, then characters,
 * then templates, then control state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Win32;
using PWOpener.Models;
using PWOpener.Services;
using PWOpener.ViewModels;
using Serilog;

namespace PWOpener.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads and saves servers and settings; every save in this window goes through the two TrySave
    /// helpers at the bottom.
    /// </summary>
    private readonly DataStore _store = new(null);
    /// <summary>
    /// Finds running client windows and brings a window forward by handle.
    /// </summary>
    private readonly WindowScanner _scanner = new();
    private readonly GameLauncher _launcher = new();
    /// <summary>
    /// Bound to CharacterListBox; holds only the characters of the server currently selected in
    /// ServerComboBox, rebuilt by RefreshCharacters.
    /// </summary>
    private readonly ObservableCollection<CharacterItem> _items = new();
    /// <summary>
    /// Periodic rescan every 60 s, started only by the one-shot _initialScanTimer, so the first
    /// periodic scan comes 61.5 s after startup.
    /// </summary>
    private readonly DispatcherTimer _scanTimer;
    private readonly DispatcherTimer _initialScanTimer;
    /// <summary>
    /// Stays null if the tray icon could not be created, so every use of it is null-conditional.
    /// </summary>
    private TrayService? _tray;

    private Settings _settings = new();
    private List<Server> _servers = new();
    /// <summary>
    /// Set while ServerComboBox is repopulated in code, so its SelectionChanged handler does not
    /// refresh and rescan in the middle of a rebuild.
    /// </summary>
    private bool _suppressServerChange;
    /// <summary>
    /// Same guard for ListComboBox, so rebuilding the template list does not apply a template to
    /// the checkboxes.
    /// </summary>
    private bool _suppressListChange;
    /// <summary>
    /// Set while the select-all checkbox is updated from item state, so its Changed handler does
    /// not write back to every item.
    /// </summary>
    private bool _updatingSelectAll;
    /// <summary>
    /// True for the whole launch loop; blocks a second launch and changes the launch button text.
    /// </summary>
    private bool _launching;
    /// <summary>
    /// Reentrancy guard: BringToFront can call ScanRunningWindows, and timers and handlers may
    /// overlap.
    /// </summary>
    private bool _scanning;
    private readonly bool _lowIntegrity;
    /// <summary>
    /// Loaded can fire more than once on a window, so the startup prompt and update check run only
    /// on the first.
    /// </summary>
    private bool _startupHandled;
    private bool _updateWindowOpen;
    /// <summary>
    /// An update found while the window was hidden or minimized, kept until the tray notification
    /// is clicked or the update window closes.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    public MainWindow()
    {
        InitializeComponent();
        CharacterListBox.ItemsSource = _items;
        Title = AppChannel.Title;
        VersionRun.Text = "v" + AppChannel.DisplayVersion;

        // The out value is only used for the log message below.
        _lowIntegrity = ProcessIntegrity.IsLowIntegrity(out int rid);
        if (_lowIntegrity)
        {
            Log.Warning("PW Opener запущен с пониженным уровнем целостности (RID 0x{IntegrityRid:X}). " +
                        "Клиент игры унаследует ограничения и может зависать на выборе персонажа.", rid);
            StatusText.ToolTip = "Программа запущена в папке с ограниченными правами (low integrity).\n" +
                                 "Скопируйте папку PW Opener в обычную папку и запустите оттуда — иначе игра может зависать.";
            // A second Loaded subscription, so the warning shows once the window exists and can
            // own the message box, and only when not starting minimized.
            Loaded += (_, _) => { if (!App.StartMinimized) ShowLowIntegrityWarning(); };
        }

        // LoadData must run before InitializeTray, because the tray's first menu update reads the
        // running items that LoadData fills in.
        LoadData();
        InitializeTray();

        _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _scanTimer.Tick += (_, _) => ScanRunningWindows();
        _initialScanTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        // The first scan is delayed so it runs after the window is up; the handler stops itself,
        // so it fires only once, then hands over to the 60 s timer.
        _initialScanTimer.Tick += (_, _) =>
        {
            _initialScanTimer?.Stop();
            ScanRunningWindows();
            _scanTimer?.Start();
        };
        _initialScanTimer.Start();

        Loaded += MainWindow_Loaded;
        StateChanged += MainWindow_StateChanged;
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Runs once: the master password prompt comes first, then after a 3 s delay an update check,
    /// skipped for test builds or when disabled in settings. A failed check is only logged.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_startupHandled) return;
        _startupHandled = true;

        if (!App.StartMinimized)
            PromptMasterPasswordIfNeeded();

        await Task.Delay(3000);
        if (AppChannel.IsTestBuild || !_settings.CheckForUpdates) return;
        try
        {
            var update = await UpdateService.CheckAsync();
            if (update != null)
                ShowUpdateAvailable(update);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось проверить обновления при запуске");
        }
    }

    private void PromptMasterPasswordIfNeeded()
    {
        // The flag is set before the dialog opens, so cancelling also counts as seen and the
        // prompt never appears again; settings are saved either way.
        if (MasterPasswordService.HasPassword(_settings) || _settings.MasterPasswordPromptSeen) return;
        _settings.MasterPasswordPromptSeen = true;

        var dialog = new PasswordPromptWindow(
            "Мастер-пароль",
            "Придумайте мастер-пароль для экспорта и импорта данных.",
            true, false, true,
            "Он понадобится для переноса серверов и персонажей на другое устройство. " +
            "Пароль не хранится в открытом виде, восстановить его невозможно.")
        { Owner = this };

        if (dialog.ShowDialog() == true)
        {
            MasterPasswordService.SetPassword(_settings, dialog.Password);
            Log.Information("Мастер-пароль создан");
        }
        TrySaveSettings(showError: false);
    }

    private void ShowUpdateAvailable(UpdateInfo update)
    {
        // A hidden or minimized window cannot usefully own a modal dialog, so the update is parked
        // and announced through the tray instead.
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            _pendingUpdate = update;
            _tray?.ShowUpdateNotification(update.Version.ToString());
            return;
        }
        OpenUpdateWindow(update);
    }

    private void OpenUpdateWindow(UpdateInfo update)
    {
        // Guards against opening two update dialogs, for example from the startup check and the
        // tray click.
        if (_updateWindowOpen) return;
        _updateWindowOpen = true;
        try
        {
            new UpdateWindow(update, false) { Owner = this }.ShowDialog();
        }
        finally
        {
            // Cleared in finally, so a dialog that throws still leaves the window able to open the
            // next update.
            _updateWindowOpen = false;
            _pendingUpdate = null;
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // The settings window gets OnDataChanged as a callback, so changes made inside it are
        // reflected here while it is still open.
        new SettingsWindow(_settings, _servers, _store, OnDataChanged) { Owner = this }.ShowDialog();
        UpdateControlsState();
    }

    private void OnDataChanged()
    {
        // Passing null selects the first server (see RefreshServerCombo) and clears the template
        // selection.
        RefreshServerCombo(null);
        RefreshCharacters(false);
        RefreshLists(null);
        UpdateControlsState();
    }

    private void ShowLowIntegrityWarning()
    {
        MessageBox.Show(this,
            "PW Opener запущен с ограниченными правами (low integrity).\n\n" +
            "В этом режиме клиент игры наследует ограничения и может зависать на экране выбора персонажа.\n\n" +
            "Скопируйте папку с программой в обычную папку (например, D:\\Games\\PWOpener) и запустите PWOpener.exe оттуда.",
            "PW Opener — ограниченный режим", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ------------------------------------------------------------------
    // Данные и выбор сервера
    // ------------------------------------------------------------------

    private Server? SelectedServer
    {
        get
        {
            // The combo holds only server names, so the Server object is looked up again by
            // case-insensitive name on every access; with duplicate names the first match wins.
            var key = ServerComboBox.SelectedItem as string;
            return string.IsNullOrEmpty(key) ? null : _servers.FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    private bool HasAnyServer => _servers.Count > 0;

    /// <summary>
    /// Loads both stores and normalizes them together, because templates refer to servers and
    /// characters. The data is written back only if normalization changed something, and save
    /// errors are not shown at startup.
    /// </summary>
    private void LoadData()
    {
        _servers = _store.LoadServers();
        _settings = _store.LoadSettings();
        bool normalized = DataNormalizer.Normalize(_servers, _settings);

        // последний сервер из настроек или последний в списке
        string? preferred = _servers.FirstOrDefault(s => string.Equals(s.Name, _settings.LastServerName, StringComparison.OrdinalIgnoreCase))?.Name
                            ?? (_servers.Count > 0 ? _servers[_servers.Count - 1].Name : null);

        RefreshServerCombo(preferred);
        RefreshCharacters(preserveSelection: false);
        RefreshLists(preferred: null);

        // The interval is shown in the current culture with at most two decimals, e.g. 2.5 becomes
        // "2,5" under a comma-decimal culture; ParseInterval accepts both separators.
        IntervalTextBox.Text = _settings.LaunchIntervalSeconds.ToString("0.##", CultureInfo.CurrentCulture);
        UpdateControlsState();

        if (normalized)
        {
            Log.Information("Данные нормализованы (созданы Id / восстановлены привязки шаблонов)");
            TrySaveServers(showError: false);
            TrySaveSettings(showError: false);
        }
    }

    /// <summary>
    /// Wires tray events to window actions. Any failure is logged and leaves _tray null, and the
    /// app keeps working without a tray.
    /// </summary>
    private void InitializeTray()
    {
        try
        {
            _tray = new TrayService();
            _tray.OpenRequested += (_, _) => RestoreFromTray();
            _tray.ExitRequested += (_, _) => Application.Current.Shutdown();
            _tray.UpdateNotificationClicked += (_, _) =>
            {
                RestoreFromTray();
                if (_pendingUpdate != null)
                    OpenUpdateWindow(_pendingUpdate);
            };
            _tray.RunningItemActivated += (_, name) =>
            {
                // The tray reports a character only by name, so it can only be resolved among the
                // current server's items; names from other servers are ignored.
                var item = _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
                if (item != null)
                    BringToFront(item);
            };
            UpdateTrayMenu();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Не удалось создать иконку в системном трее");
            _tray = null;
        }
    }

    private void RefreshServerCombo(string? selectName)
    {
        // ItemsSource and selection are set with the handler suppressed, so every caller must
        // refresh characters and templates itself afterwards.
        _suppressServerChange = true;
        try
        {
            ServerComboBox.ItemsSource = _servers.Select(s => s.Name).ToList();
            if (!string.IsNullOrEmpty(selectName))
                ServerComboBox.SelectedItem = selectName;
            else if (_servers.Count > 0)
                ServerComboBox.SelectedIndex = 0;
        }
        finally { _suppressServerChange = false; }
    }

    // ------------------------------------------------------------------
    // Персонажи
    // ------------------------------------------------------------------

    private void RefreshCharacters(bool preserveSelection)
    {
        Server? server = SelectedServer;
        // Checked state survives a rebuild only when asked, and is matched by name
        // case-insensitively, because all CharacterItem objects are recreated below.
        var preserved = preserveSelection
            ? new HashSet<string>(_items.Where(i => i.IsSelected).Select(i => i.Name), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Process, running flag and window handle are moved from the old item objects to the new
        // ones by name. Without this a rebuild would forget every running client until the next
        // scan.
        var running = _items.Where(i => i.IsRunning || i.Process != null)
            .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Handlers are detached from the discarded items so they cannot keep firing into this
        // window.
        foreach (var item in _items) item.PropertyChanged -= CharacterItem_PropertyChanged;
        _items.Clear();

        if (server != null)
        {
            // Characters with blank names are never shown.
            foreach (var c in server.Characters.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
            {
                var item = new CharacterItem(c) { IsSelected = preserved.Contains(c.Name) };
                if (running.TryGetValue(c.Name, out CharacterItem? runningItem))
                {
                    item.Process = runningItem.Process;
                    item.IsRunning = runningItem.IsRunning;
                    item.WindowHandle = runningItem.WindowHandle;
                }

                item.PropertyChanged += CharacterItem_PropertyChanged;
                _items.Add(item);
            }
        }

        // The highlighted row is cleared after every rebuild; callers that want a row highlighted
        // set it again afterwards.
        CharacterListBox.SelectedItem = null;
        UpdateSelectAllState();
        UpdateControlsState();
    }

    private void RefreshLists(string? preferred = null)
    {
        Server? server = SelectedServer;
        // With no server selected the template list is empty; otherwise it shows global templates
        // plus this server's own, sorted by name.
        List<LaunchList> visible = server == null
            ? new List<LaunchList>()
            : _settings.Lists
                .Where(l => l.IsGlobal || l.BelongsTo(server))
                .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        _suppressListChange = true;
        try
        {
            ListComboBox.ItemsSource = visible;
            // A null or unknown preferred name leaves no template selected, so a rebuild never
            // reapplies a template to the checkboxes.
            ListComboBox.SelectedItem = string.IsNullOrEmpty(preferred)
                ? null
                : visible.FirstOrDefault(l => string.Equals(l.Name, preferred, StringComparison.CurrentCultureIgnoreCase));
        }
        finally { _suppressListChange = false; }
        UpdateControlsState();
    }

    /// <summary>
    /// Derives the three-state checkbox from the items: none checked gives false, all checked gives
    /// true, and a mix such as 2 of 5 gives null (indeterminate). An empty list counts as
    /// unchecked.
    /// </summary>
    private void UpdateSelectAllState()
    {
        _updatingSelectAll = true;
        try
        {
            int total = _items.Count;
            int selected = _items.Count(i => i.IsSelected);
            if (total == 0 || selected == 0)
                SelectAllCheckBox.IsChecked = false;
            else if (selected == total)
                SelectAllCheckBox.IsChecked = true;
            else
                SelectAllCheckBox.IsChecked = null;
        }
        finally { _updatingSelectAll = false; }
    }

    /// <summary>
    /// The single place where button enablement, launch button text and the status line are
    /// computed; called after nearly every state change.
    /// </summary>
    private void UpdateControlsState()
    {
        bool hasServer = HasAnyServer && SelectedServer != null;
        bool hasItems = _items.Count > 0;
        var selectedItem = CharacterListBox.SelectedItem as CharacterItem;
        var selectedList = ListComboBox.SelectedItem as LaunchList;
        int selectedCount = _items.Count(i => i.IsSelected);

        AddServerButton.IsEnabled = true;
        EditServerButton.IsEnabled = hasServer;
        DeleteServerButton.IsEnabled = hasServer;
        AddCharacterButton.IsEnabled = true;
        EditCharacterButton.IsEnabled = hasServer && selectedItem != null;
        DeleteCharacterButton.IsEnabled = hasServer && selectedItem != null;
        AddListButton.IsEnabled = hasServer;
        EditListButton.IsEnabled = hasServer && selectedList != null;
        DeleteListButton.IsEnabled = hasServer && selectedList != null;
        ListComboBox.IsEnabled = hasServer && ListComboBox.Items.Count > 0;
        SelectAllCheckBox.IsEnabled = hasServer && hasItems;

        // Launch needs a server, at least one checked item, and no launch already in progress.
        LaunchButton.IsEnabled = hasServer && hasItems && selectedCount > 0 && !_launching;
        LaunchButton.Content = _launching ? "ЗАПУСК..." : "ЗАПУСТИТЬ";

        int running = _items.Count(i => i.IsRunning);
        string status;
        if (!hasServer) status = "Сервер не выбран";
        else if (!hasItems) status = "Нет персонажей";
        else status = $"Отмечено: {selectedCount} из {_items.Count}" + (running > 0 ? $" · запущено: {running}" : "");
        if (_lowIntegrity) status += " · ограниченный режим";
        StatusText.Text = status;
    }

    /// <summary>
    /// Only IsSelected and IsRunning matter here; running changes also update the tray list.
    /// </summary>
    private void CharacterItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CharacterItem.IsSelected))
        {
            UpdateSelectAllState();
            UpdateControlsState();
        }
        else if (e.PropertyName == nameof(CharacterItem.IsRunning))
        {
            UpdateControlsState();
            UpdateTrayMenu();
        }
    }

    private void UpdateTrayMenu()
    {
        // Sends only the current server's running character names to the tray.
        var names = _items.Where(i => i.IsRunning).Select(i => i.Name).ToList();
        _tray?.UpdateRunning(names);
    }

    // ------------------------------------------------------------------
    // Серверы
    // ------------------------------------------------------------------

    private void AddServerButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed and checked case-insensitively before the server is added, so "Main
        // " and "main" count as the same name.
        var dialog = new ServerEditWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;

        string name = dialog.Server.Name.Trim();
        if (_servers.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Сервер с таким именем уже существует.", "PW Opener",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        dialog.Server.Name = name;
        _servers.Add(dialog.Server);
        TrySaveServers();
        RefreshServerCombo(name);
        RefreshCharacters(preserveSelection: false);
        RefreshLists();
        // Scans right away so clients of the new server that are already running get matched.
        ScanRunningWindows();
        UpdateControlsState();
    }

    /// <summary>
    /// Edits the selected server in place and copies the name and client path back from the dialog.
    /// If the name changed, template keys are renamed and settings saved before the server file is
    /// saved.
    /// </summary>
    private void EditServerButton_Click(object sender, RoutedEventArgs e)
    {
        Server? server = SelectedServer;
        if (server == null) return;

        string oldName = server.Name;
        var dialog = new ServerEditWindow(server) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        string newName = dialog.Server.Name.Trim();
        // The duplicate check skips the server itself, so a case-only rename such as "Alpha" to
        // "alpha" is allowed. The ordinal comparison still treats it as a rename, so the template
        // keys follow the new spelling.
        if (!string.Equals(oldName, newName, StringComparison.Ordinal)
            && _servers.Any(s => !ReferenceEquals(s, server) && string.Equals(s.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Сервер с таким именем уже существует.", "PW Opener",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        server.Name = newName;
        server.ElementClientPath = dialog.Server.ElementClientPath;

        if (!string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            TemplateKeys.RenameServer(_settings, oldName, newName);
            TrySaveSettings();
        }

        TrySaveServers();
        RefreshServerCombo(newName);
        // Checked items survive because RefreshCharacters matches them by name.
        RefreshCharacters(preserveSelection: true);
        RefreshLists();
        UpdateControlsState();
    }

    /// <summary>
    /// After confirmation, the server's templates are removed before the server itself, then both
    /// files are saved. Running clients of its characters are left as they are.
    /// </summary>
    private void DeleteServerButton_Click(object sender, RoutedEventArgs e)
    {
        Server? server = SelectedServer;
        if (server == null) return;

        var result = MessageBox.Show(this,
            $"Удалить сервер \"{server.Name}\" и всех его персонажей ({server.Characters.Count})?\n" +
            "Шаблоны запуска этого сервера тоже будут удалены.",
            "Удаление сервера", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        TemplateKeys.RemoveServer(_settings, server);
        _servers.Remove(server);
        TrySaveServers();
        TrySaveSettings();
        RefreshServerCombo(null);
        RefreshCharacters(preserveSelection: false);
        RefreshLists();
        UpdateControlsState();
    }

    private void ServerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored during code-driven rebuilds; a user change rebuilds the server's characters and
        // templates, then rescans so the running state fits the new server.
        if (_suppressServerChange) return;
        RefreshCharacters(preserveSelection: false);
        RefreshLists();
        ScanRunningWindows();
        UpdateControlsState();
    }

    // ------------------------------------------------------------------
    // Персонажи: добавить / изменить / удалить / импорт
    // ------------------------------------------------------------------

    private void AddCharacterButton_Click(object sender, RoutedEventArgs e)
    {
        // The context menu is built on each click and opened in code, below the button.
        var menu = new ContextMenu { PlacementTarget = AddCharacterButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        var manual = new MenuItem { Header = "Создать нового персонажа" };
        manual.Click += (_, _) => AddCharacter();
        menu.Items.Add(manual);

        var import = new MenuItem { Header = "Импортировать из bat-файла" };
        import.Click += (_, _) => ImportCharactersFromBat();
        menu.Items.Add(import);

        menu.IsOpen = true;
    }

    /// <summary>
    /// Adds a character to the selected server after the dialog returns one, refusing a name that
    /// FindCharacter already finds on that server.
    /// </summary>
    private void AddCharacter()
    {
        Server? server = SelectedServer;
        if (server == null)
        {
            MessageBox.Show(this, "Сначала выберите сервер.", "PW Opener",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new CharacterEditWindow(server.Name) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Character == null) return;

        if (server.FindCharacter(dialog.Character.Name) != null)
        {
            MessageBox.Show(this, "Персонаж с таким ником уже есть на этом сервере.", "PW Opener",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        server.Characters.Add(dialog.Character);
        TrySaveServers();
        RefreshCharacters(preserveSelection: true);
        // Highlights the new character after the rebuild cleared the highlight.
        CharacterListBox.SelectedItem = _items.FirstOrDefault(i => string.Equals(i.Name, dialog.Character.Name, StringComparison.OrdinalIgnoreCase));
        ScanRunningWindows();
        UpdateControlsState();
    }

    /// <summary>
    /// Reads client launch lines from bat files, and lets the user pick an existing server or
    /// create a new one as the target. New characters are added and nicks already present are
    /// skipped; only added characters and the new server are persisted.
    /// </summary>
    private void ImportCharactersFromBat()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Выберите bat-файлы запуска клиента",
            Filter = "Bat-файлы (*.bat)|*.bat|Все файлы (*.*)|*.*",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        var parsed = BatCharacterParser.ParseFiles(dialog.FileNames);
        if (parsed.Count == 0)
        {
            MessageBox.Show(this,
                "В выбранных bat-файлах не найдено ни одного персонажа.\n\n" +
                "Ожидается строка вида:\nstart ElementClient.exe startbypatcher game:cpw console:1 user:ЛОГИН pwd:ПАРОЛЬ role:НИК",
                "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var importDialog = new BatImportWindow(parsed, _servers, SelectedServer) { Owner = this };
        if (importDialog.ShowDialog() != true || importDialog.Result == null) return;

        BatImportResult result = importDialog.Result;

        Server target;
        if (result.CreateNewServer)
        {
            // The new server dialog is pre-filled with a client path suggested from the bat files.
            var serverDialog = new ServerEditWindow(null, result.SuggestedElementClientPath) { Owner = this };
            if (serverDialog.ShowDialog() != true) return;

            string name = serverDialog.Server.Name.Trim();
            if (_servers.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show(this, "Сервер с таким именем уже существует.", "PW Opener",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _servers.Add(serverDialog.Server);
            target = serverDialog.Server;
        }
        else
        {
            // Falls back to the current server when the import dialog names no target; the null
            // check below covers the case where neither exists.
            target = result.TargetServer ?? SelectedServer!;
            if (target == null)
            {
                MessageBox.Show(this, "Не выбран сервер для импорта.", "PW Opener",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        if (target == null) return;

        int added = 0, skipped = 0;
        foreach (BatImportCharacter imported in result.Characters)
        {
            // Duplicates are matched ignoring case, as FindCharacter does, so "hero" is skipped
            // when the server has "Hero".
            if (target.FindCharacter(imported.Nick) != null)
            {
                skipped++;
                continue;
            }

            target.Characters.Add(new Character
            {
                Name = imported.Nick,
                Login = imported.Login,
                Password = PasswordProtector.Protect(imported.Password),
                Description = ""
            });
            added++;
        }

        // A newly created server is saved even when every character was skipped; otherwise it
        // would exist only in memory.
        if (added > 0 || result.CreateNewServer)
            TrySaveServers();

        // Switches to the target server, which may differ from the one shown before the import.
        RefreshServerCombo(target.Name);
        RefreshCharacters(preserveSelection: false);
        RefreshLists();
        ScanRunningWindows();
        UpdateControlsState();

        MessageBox.Show(this,
            "Импорт завершён.\n\n" +
            $"Добавлено: {added}" + (skipped > 0 ? $"\nПропущено (уже есть): {skipped}" : ""),
            "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EditCharacterButton_Click(object sender, RoutedEventArgs e) => EditSelectedCharacter();

    /// <summary>
    /// Writes the dialog's fields back into the existing Character object, so its identity stays
    /// the same. A rename also renames its template keys.
    /// </summary>
    private void EditSelectedCharacter()
    {
        Server? server = SelectedServer;
        if (server == null || CharacterListBox.SelectedItem is not CharacterItem item)
        {
            MessageBox.Show(this, "Выберите персонажа в списке.", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Character character = item.Character;
        string oldName = character.Name;

        var dialog = new CharacterEditWindow(server.Name, character) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Character == null) return;

        string newName = dialog.Character.Name;
        Character? duplicate = server.FindCharacter(newName);
        // A duplicate only counts when the name really changed ignoring case and belongs to
        // another character, so changing only the letter case is allowed.
        if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase) && duplicate != null && !ReferenceEquals(duplicate, character))
        {
            MessageBox.Show(this, "Персонаж с таким ником уже есть на этом сервере.", "PW Opener",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        character.Name = newName;
        character.Login = dialog.Character.Login;
        character.Password = dialog.Character.Password;
        character.Description = dialog.Character.Description;

        // Any ordinal change, including case only, updates the template keys, which store the
        // exact name.
        if (!string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            TemplateKeys.RenameCharacter(_settings, server.Name, oldName, newName);
            TrySaveSettings();
        }

        TrySaveServers();
        RefreshCharacters(preserveSelection: true);
        CharacterListBox.SelectedItem = _items.FirstOrDefault(i => string.Equals(i.Name, newName, StringComparison.OrdinalIgnoreCase));
        ScanRunningWindows();
        UpdateControlsState();
    }

    private void DeleteCharacterButton_Click(object sender, RoutedEventArgs e) => DeleteSelectedCharacter();

    /// <summary>
    /// After confirmation the character is removed from the server and from every template, and
    /// both files are saved.
    /// </summary>
    private void DeleteSelectedCharacter()
    {
        Server? server = SelectedServer;
        if (server == null || CharacterListBox.SelectedItem is not CharacterItem item)
        {
            MessageBox.Show(this, "Выберите персонажа в списке.", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Character character = item.Character;
        var result = MessageBox.Show(this,
            $"Удалить персонажа \"{character.Name}\"?\nОн также будет убран из шаблонов запуска.",
            "Удаление персонажа", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        server.Characters.Remove(character);
        TemplateKeys.RemoveCharacter(_settings, server.Name, character.Name);
        TrySaveServers();
        TrySaveSettings();
        RefreshCharacters(preserveSelection: false);
        UpdateControlsState();
    }

    private void CharacterName_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking a name of a running character brings its window forward; otherwise it toggles
        // the checkbox and highlights the row.
        if (sender is not TextBlock tb || tb.DataContext is not CharacterItem item) return;

        if (item.IsRunning)
        {
            BringToFront(item);
            return;
        }

        item.IsSelected = !item.IsSelected;
        CharacterListBox.SelectedItem = item;
        UpdateControlsState();
    }

    private void CharacterListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateControlsState();

    private void CharacterListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a row opens the character editor.
        if (CharacterListBox.SelectedItem is CharacterItem) EditSelectedCharacter();
    }

    /// <summary>
    /// Pushes the checkbox state to every item. WPF cycles a three-state box checked →
    /// indeterminate → unchecked, so clicking a fully checked box reaches null, which clears all
    /// items; UpdateSelectAllState then shows it as unchecked.
    /// </summary>
    private void SelectAllCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingSelectAll) return;
        bool checkAll = SelectAllCheckBox.IsChecked == true;
        foreach (var item in _items)
            item.IsSelected = checkAll;
    }

    // ------------------------------------------------------------------
    // Шаблоны запуска
    // ------------------------------------------------------------------

    private void AddListButton_Click(object sender, RoutedEventArgs e)
    {
        Server? server = SelectedServer;
        if (server == null) return;

        // The existing lists are passed to the dialog so it can see the templates already defined.
        var dialog = new ListEditWindow(server, _settings.Lists) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result == null) return;

        // A template picked in the dialog is replaced where it stands rather than added again.
        if (dialog.Target != null)
            _settings.Lists[_settings.Lists.IndexOf(dialog.Target)] = dialog.Result;
        else
            _settings.Lists.Add(dialog.Result);
        TrySaveSettings();
        RefreshLists(dialog.Result.Name);
        UpdateControlsState();
    }

    private void EditListButton_Click(object sender, RoutedEventArgs e) => EditSelectedList();

    private void EditSelectedList()
    {
        Server? server = SelectedServer;
        if (server == null || ListComboBox.SelectedItem is not LaunchList list)
        {
            MessageBox.Show(this, "Выберите шаблон в списке.", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new ListEditWindow(server, _settings.Lists, list) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result == null) return;

        // When the dialog reports a Target, that existing template is updated in place so its
        // object stays the same; otherwise the result is added as a new template.
        if (dialog.Target != null)
        {
            dialog.Target.Name = dialog.Result.Name;
            dialog.Target.Items = dialog.Result.Items;
            dialog.Target.ServerId = dialog.Result.ServerId;
        }
        else
        {
            _settings.Lists.Add(dialog.Result);
        }

        TrySaveSettings();
        // Reselecting by the saved name fires no selection handler, because RefreshLists
        // suppresses it.
        RefreshLists(dialog.Result.Name);
        UpdateControlsState();
    }

    private void DeleteListButton_Click(object sender, RoutedEventArgs e)
    {
        if (ListComboBox.SelectedItem is not LaunchList list) return;

        var result = MessageBox.Show(this, $"Удалить шаблон \"{list.Name}\"?", "Удаление шаблона",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        _settings.Lists.Remove(list);
        TrySaveSettings();
        RefreshLists();
        UpdateControlsState();
    }

    /// <summary>
    /// Choosing a template rewrites every checkbox. Template items are keys built from server name
    /// and character name, compared case-insensitively, so characters not in the template become
    /// unchecked.
    /// </summary>
    private void ListComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressListChange) return;

        Server? server = SelectedServer;
        if (server == null || ListComboBox.SelectedItem is not LaunchList list)
        {
            UpdateControlsState();
            return;
        }

        var keys = new HashSet<string>(list.Items, StringComparer.OrdinalIgnoreCase);
        foreach (var item in _items)
            item.IsSelected = keys.Contains(TemplateKeys.Make(server.Name, item.Name));

        UpdateControlsState();
    }

    // ------------------------------------------------------------------
    // Запуск
    // ------------------------------------------------------------------

    private async void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await LaunchSelectedAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при запуске персонажей");
            MessageBox.Show(this, $"Ошибка запуска: {ex.Message}", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Checks the server, checked characters, not-running characters and the client file, then
    /// launches one character at a time with the interval between starts. A failure for one
    /// character is collected and the loop continues.
    /// </summary>
    private async Task LaunchSelectedAsync()
    {
        if (_launching) return;
        Server? server = SelectedServer;
        if (server == null)
        {
            MessageBox.Show(this, "Выберите сервер.", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        List<CharacterItem> selected = _items.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Отметьте персонажей для запуска.", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Characters already running are skipped silently; the message only appears when all of
        // the checked ones are running.
        var toLaunch = selected.Where(i => !i.IsRunning).ToList();
        if (toLaunch.Count == 0)
        {
            MessageBox.Show(this, "Все выбранные персонажи уже запущены.", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!File.Exists(server.ElementClientPath))
        {
            MessageBox.Show(this, $"Файл клиента не найден:\n{server.ElementClientPath}\n\nПроверьте путь в настройках сервера.",
                "PW Opener", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Parsed once before the loop, so edits to the box during the launch do not affect it.
        double seconds = ParseInterval();
        _launching = true;
        UpdateControlsState();
        var failures = new List<string>();

        try
        {
            for (int i = 0; i < toLaunch.Count; i++)
            {
                CharacterItem item = toLaunch[i];
                try
                {
                    // Each launched character is marked running and unchecked right away, and its
                    // process is watched without awaiting, so the loop is not held up.
                    Process process = _launcher.Start(server, item.Character, _settings.RenameClientWindow);
                    item.Process = process;
                    item.IsRunning = true;
                    item.IsSelected = false;
                    _ = MonitorProcessAsync(item, process);
                }
                catch (Exception ex)
                {
                    failures.Add($"{item.Name}: {ex.Message}");
                    Log.Error(ex, "Не удалось запустить персонажа {Name}", item.Name);
                }

                // The delay comes only between starts, and also after a failed start. Example: 3
                // characters at 5 s give two waits, 10 s in total, with none after the last.
                if (i < toLaunch.Count - 1 && seconds > 0)
                    await Task.Delay(TimeSpan.FromSeconds(seconds));
            }
        }
        finally
        {
            // Runs even if the loop throws, so the launch button cannot stay stuck on "ЗАПУСК...";
            // the interval actually used is saved as the new default.
            _launching = false;
            _settings.LaunchIntervalSeconds = seconds;
            TrySaveSettings(showError: false);
            UpdateControlsState();
            UpdateTrayMenu();
        }

        if (failures.Count > 0)
        {
            MessageBox.Show(this, "Не удалось запустить:\n\n" + string.Join("\n", failures),
                "PW Opener", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Accepts comma or dot as the decimal separator and caps the value at 600 s. Example: "2,5"
    /// gives 2.5, "900" gives 600, and "abc" or a negative number falls back to the saved interval,
    /// or to 5 if that is 0.
    /// </summary>
    private double ParseInterval()
    {
        string text = (IntervalTextBox.Text ?? string.Empty).Trim().Replace(',', '.');
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value >= 0)
            return Math.Min(value, 600);

        return _settings.LaunchIntervalSeconds > 0 ? _settings.LaunchIntervalSeconds : 5;
    }

    /// <summary>Следит за завершением процесса, чтобы снять признак запуска.</summary>
    private async Task MonitorProcessAsync(CharacterItem item, Process process)
    {
        try
        {
            await Task.Run(() => process.WaitForExit());
        }
        catch
        {
            // игнорируем — просто помечаем как завершённый
        }

        // If the item has since been given another process, by a new launch or a scan, this stale
        // monitor must not clear it.
        if (!ReferenceEquals(item.Process, process)) return;

        item.Process = null;
        item.IsRunning = false;
        UpdateControlsState();
        UpdateTrayMenu();
    }

    // ------------------------------------------------------------------
    // Управление уже запущенными окнами
    // ------------------------------------------------------------------

    private void StopProcessButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not CharacterItem item) return;

        if (item.Process != null) StopProcess(item.Process);
        item.Process = null;
        item.IsRunning = false;
        item.WindowHandle = IntPtr.Zero;
        UpdateControlsState();
        UpdateTrayMenu();
    }

    /// <summary>
    /// Reads the process id first, because after a failed Kill only the id is left for the
    /// process-tree fallback; if even the id can't be read there is nothing to kill.
    /// </summary>
    private static void StopProcess(Process process)
    {
        int pid;
        try { pid = process.Id; } catch { return; }

        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                // Kill is asynchronous. If the process is still alive 3 s later, the whole tree is
                // ended by id.
                if (!process.WaitForExit(3000))
                    KillProcessTree(pid);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось завершить PID {Pid}, пробую taskkill /T", pid);
            KillProcessTree(pid);
        }
    }

    /// <summary>
    /// Runs the Windows taskkill tool with /T (whole tree) and /F (forced), hidden, and waits at
    /// most 4 s; a failure is only logged.
    /// </summary>
    private static void KillProcessTree(int pid)
    {
        try
        {
            var psi = new ProcessStartInfo("taskkill", $"/PID {pid} /T /F")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var tk = Process.Start(psi);
            tk?.WaitForExit(4000);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "taskkill не смог закрыть PID {Pid}", pid);
        }
    }

    private void OpenWindowButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is CharacterItem item)
            BringToFront(item);
    }

    /// <summary>
    /// Looks for a window handle in three steps: the handle cached by the last scan, then the
    /// process's refreshed main window, then a fresh scan. If all fail, it only logs.
    /// </summary>
    private void BringToFront(CharacterItem item)
    {
        IntPtr hwnd = item.WindowHandle;

        if (hwnd == IntPtr.Zero && item.Process != null)
        {
            try
            {
                // Refresh is needed because Process caches MainWindowHandle, which is zero until
                // the client has created its window.
                item.Process.Refresh();
                hwnd = item.Process.MainWindowHandle;
            }
            catch { }
        }

        if (hwnd == IntPtr.Zero)
        {
            ScanRunningWindows();
            hwnd = item.WindowHandle;
        }

        if (hwnd == IntPtr.Zero)
        {
            Log.Debug("Окно персонажа {Name} не найдено", item.Name);
            return;
        }

        _scanner.BringToFront(hwnd);
    }

    private void ScanButton_Click(object sender, RoutedEventArgs e) => ScanRunningWindows();

    /// <summary>
    /// Matches the open client windows to the current server's characters, at most one window per
    /// character and one character per window. It then updates each item's running flag, handle,
    /// process and checkbox. With no server selected it only refreshes the tray.
    /// </summary>
    private void ScanRunningWindows()
    {
        if (_scanning) return;
        Server? server = SelectedServer;
        if (server == null)
        {
            UpdateTrayMenu();
            return;
        }

        _scanning = true;
        try
        {
            IReadOnlyList<GameWindow> windows = _scanner.Scan();

            // Не более одного окна на персонажа и одного персонажа на окно:
            // жадно распределяем по убыванию длины ника, чтобы короткий ник не занял окно персонажа с более длинным ником.
            var matches = new Dictionary<CharacterItem, GameWindow>();
            var usedWindows = new HashSet<IntPtr>();

            // Example: with characters "Anna" and "Ann" and one window titled for Anna, "Anna" is
            // matched first and takes the window, so "Ann" cannot claim it.
            foreach (var item in _items.OrderByDescending(i => i.Name.Length))
            {
                GameWindow? best = null;
                int bestScore = 0;
                foreach (var window in windows)
                {
                    if (usedWindows.Contains(window.Handle)) continue;
                    int score = ScoreWindow(window, item, server);
                    // Only a score above 0 counts, and with equal scores the first window in scan
                    // order wins.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = window;
                    }
                }

                if (best != null)
                {
                    matches[item] = best;
                    usedWindows.Add(best.Handle);
                }
            }

            foreach (var item in _items)
            {
                if (matches.TryGetValue(item, out GameWindow? window))
                {
                    item.IsRunning = true;
                    item.WindowHandle = window.Handle;
                    // The process is looked up again only if it is missing or has a different id
                    // from the matched window; a dead process reads as -1.
                    if (item.Process == null || SafeProcessId(item.Process) != window.ProcessId)
                        item.Process = TryGetProcess(window.ProcessId);
                    // A character found running is unchecked, so it is not launched again.
                    if (item.IsSelected)
                        item.IsSelected = false;
                }
                else
                {
                    item.WindowHandle = IntPtr.Zero;
                    // An unmatched character stays running only while its own process is alive,
                    // for example a client still starting up with no titled window yet.
                    item.IsRunning = item.IsProcessAlive;
                    if (!item.IsProcessAlive) item.Process = null;
                }
            }

            Log.Debug("Скан окон: клиентов {Windows}, сопоставлено персонажей {Matched}", windows.Count, matches.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Ошибка при сканировании запущенных окон");
        }
        finally
        {
            _scanning = false;
            UpdateControlsState();
            UpdateTrayMenu();
        }
    }

    /// <summary>
    /// The title score decides whether a window matches at all. A window whose executable is in the
    /// same folder as the server's client path gets +20, e.g. 50 becomes 70, which favours it over
    /// an equally named client from another install.
    /// </summary>
    private static int ScoreWindow(GameWindow window, CharacterItem item, Server server)
    {
        int score = CharacterMatcher.Score(window.Title, item.Name);
        if (score == 0) return 0;

        // Бонус за то, что окно из той же папки клиента, что и сервер выбранного персонажа.
        if (!string.IsNullOrEmpty(window.ExecutablePath) && !string.IsNullOrEmpty(server.ElementClientPath))
        {
            string? clientDir = Path.GetDirectoryName(server.ElementClientPath);
            string? exeDir = Path.GetDirectoryName(window.ExecutablePath);
            if (!string.IsNullOrEmpty(clientDir) && string.Equals(clientDir, exeDir, StringComparison.OrdinalIgnoreCase))
                score += 20;
        }

        return score;
    }

    /// <summary>
    /// Process.Id throws for a process object with no id, so -1 stands for "no match" here.
    /// </summary>
    private static int SafeProcessId(Process process)
    {
        try { return process.Id; } catch { return -1; }
    }

    /// <summary>
    /// Returns null when the process has already exited or cannot be opened.
    /// </summary>
    private static Process? TryGetProcess(int pid)
    {
        try { return Process.GetProcessById(pid); }
        catch { return null; }
    }

    // ------------------------------------------------------------------
    // Трей и закрытие
    // ------------------------------------------------------------------

    internal void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;
        Topmost = false;
        UpdateTrayMenu();
    }

    private void MainWindow_StateChanged(object sender, EventArgs e)
    {
        // Minimizing hides the window from the taskbar; it comes back through the tray.
        if (WindowState == WindowState.Minimized)
        {
            Hide();
            UpdateTrayMenu();
        }
    }

    /// <summary>
    /// Stops both timers first so no scan runs during shutdown, then saves the last server and the
    /// current interval box value. Disposing the tray removes the icon.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        _scanTimer?.Stop();
        _initialScanTimer?.Stop();

        _settings.LastServerName = SelectedServer?.Name ?? string.Empty;
        _settings.LaunchIntervalSeconds = ParseInterval();
        TrySaveSettings(showError: false);

        _tray?.Dispose();
        _tray = null;
    }

    // ------------------------------------------------------------------
    // Вспомогательное
    // ------------------------------------------------------------------

    private void CopyrightLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось открыть ссылку {Uri}", e.Uri);
        }
        // Marked handled whether or not the link opened, so the Hyperlink does not try to navigate
        // by itself.
        e.Handled = true;
    }

    /// <summary>
    /// Saves the servers and returns false on failure. The error is always logged; a message box
    /// appears only when showError is set, which startup and background paths turn off.
    /// </summary>
    private bool TrySaveServers(bool showError = true)
    {
        try
        {
            _store.SaveServers(_servers);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Не удалось сохранить {Path}", AppPaths.CharactersFile);
            if (showError)
                MessageBox.Show(this, $"Не удалось сохранить данные:\n{ex.Message}\n\n{AppPaths.CharactersFile}",
                    "PW Opener", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Same contract as TrySaveServers, for the settings file.
    /// </summary>
    private bool TrySaveSettings(bool showError = true)
    {
        try
        {
            _store.SaveSettings(_settings);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Не удалось сохранить {Path}", AppPaths.SettingsFile);
            if (showError)
                MessageBox.Show(this, $"Не удалось сохранить настройки:\n{ex.Message}\n\n{AppPaths.SettingsFile}",
                    "PW Opener", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
