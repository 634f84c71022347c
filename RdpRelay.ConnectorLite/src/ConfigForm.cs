/*
 * A Windows Forms window that keeps a list of remote hosts, lets the user edit one host at a time,
 * and creates a desktop shortcut for it. The list box matches `_cfg.Hosts` index for index.
 * `_current` points at the entry being edited, or is null while the fields describe a new host.
 * Saves and deletes change the in-memory configuration first and then write it with `Save`. A
 * denied write goes to `HandleConfigWriteDenied`, which can relaunch the program elevated with
 * `/config`. Once the window is first shown, it checks the registry keys and either writes them or
 * offers the same elevated restart.
 */
using System.Security.Principal;
using RdpRelay.ConnectorCore;

namespace RdpRelay.ConnectorLite;

/// <summary>
/// Okno konfiguracji (uruchamiane z parametrem /config): lista zapamiętanych
/// połączeń, edycja, usuwanie i tworzenie skróconych plików .lnk na pulpicie.
/// </summary>
public sealed class ConfigForm : Form
{
    /// <summary>
    /// Replaced in the constructor by the loaded configuration; positions in the list box are
    /// indices into its `Hosts`.
    /// </summary>
    private LiteConfig _cfg = new();
    /// <summary>
    /// The entry whose data fills the fields; null means the next `SaveCurrent` adds a new entry
    /// instead of editing one.
    /// </summary>
    private HostEntry? _current;

    private readonly ListBox _list = new();
    private readonly TextBox _name = new() { Width = 280 };
    private readonly TextBox _host = new() { Width = 280 };
    /// <summary>
    /// Input is masked, and the box is narrower than the others to leave room for the .lic button
    /// beside it.
    /// </summary>
    private readonly TextBox _token = new() { Width = 210, UseSystemPasswordChar = true };
    private readonly TextBox _username = new() { Width = 280 };
    private readonly CheckBox _multimon = new() { Text = "Wszystkie monitory (pełny ekran)" };
    private readonly Label _status = new();

    public ConfigForm()
    {
        Text = "Konfiguracja połączeń RALDAREN";
        Width = 640;
        Height = 440;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        BuildLayout();
        // `Load` returns null when the file is missing or cannot be read or parsed, so the form
        // then starts with an empty configuration.
        _cfg = LiteConfig.Load() ?? new LiteConfig();
        RefreshList();

        // The registry check runs on `Shown` rather than in the constructor, so its message box or
        // elevation prompt appears over a visible window.
        Shown += (_, _) => EnsureRegistryKeys();
    }

    private void BuildLayout()
    {
        _list.Left = 16; _list.Top = 52; _list.Width = 220; _list.Height = 230;
        // Selecting a row fills the fields from that host; an index of -1, as after
        // `ClearSelected`, is ignored by `LoadSelected`.
        _list.SelectedIndexChanged += (_, _) => LoadSelected();
        Controls.Add(_list);

        var listLabel = new Label { Text = "Skonfigurowane hosty:", Left = 16, Top = 30, Width = 220 };
        Controls.Add(listLabel);

        var btnNew = new Button { Text = "Nowy", Left = 16, Top = 288, Width = 105 };
        btnNew.Click += (_, _) => NewHost();
        Controls.Add(btnNew);

        var btnDel = new Button { Text = "Usuń", Left = 131, Top = 288, Width = 105 };
        btnDel.Click += (_, _) => DeleteHost();
        Controls.Add(btnDel);

        var header = new Label
        {
            Text = "Dane hosta",
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            Left = 260, Top = 26, Width = 340, Height = 28
        };
        Controls.Add(header);

        Controls.Add(new Label { Text = "Nazwa:", Left = 260, Top = 66, Width = 70 });
        _name.Left = 335; _name.Top = 63;
        Controls.Add(_name);

        Controls.Add(new Label { Text = "Host:", Left = 260, Top = 100, Width = 70 });
        _host.Left = 335; _host.Top = 97;
        Controls.Add(_host);

        Controls.Add(new Label { Text = "Token:", Left = 260, Top = 134, Width = 70 });
        _token.Left = 335; _token.Top = 131;
        Controls.Add(_token);

        var fileBtn = new Button { Text = "z .lic", Left = 550, Top = 130, Width = 65, Height = 25 };
        // The .lic file only fills the token field; nothing is saved until the user presses the
        // save button.
        fileBtn.Click += (_, _) => LoadFromLic();
        Controls.Add(fileBtn);

        Controls.Add(new Label { Text = "Login:", Left = 260, Top = 168, Width = 70 });
        _username.Left = 335; _username.Top = 165;
        Controls.Add(_username);

        Controls.Add(new Label
        {
            Text = "opcjonalny — hasło zapamięta Windows; puste = zapyta przy łączeniu",
            Left = 335, Top = 190, Width = 280, Height = 30, ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 8F)
        });

        _multimon.Left = 335; _multimon.Top = 226; _multimon.Width = 280; _multimon.Height = 22;
        Controls.Add(_multimon);

        var saveBtn = new Button { Text = "Zapisz host", Left = 335, Top = 256, Width = 155, Height = 34, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        saveBtn.Click += (_, _) => SaveCurrent();
        Controls.Add(saveBtn);

        var shortcutBtn = new Button { Text = "Utwórz skrót na pulpicie", Left = 335, Top = 296, Width = 280, Height = 30 };
        shortcutBtn.Click += (_, _) => CreateShortcut();
        Controls.Add(shortcutBtn);

        // Single line of feedback that most actions overwrite.
        _status.Left = 16; _status.Top = 356; _status.Width = 600; _status.Height = 20;
        _status.ForeColor = Color.DimGray;
        Controls.Add(_status);

        var verLabel = new Label
        {
            Text = BuildVersionString(),
            Left = 16, Top = 382, Width = 600, Height = 16,
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 8F),
            TextAlign = ContentAlignment.MiddleRight
        };
        Controls.Add(verLabel);
    }

    private void RefreshList()
    {
        // Rows are added in `Hosts` order, so `SelectedIndex` maps straight to `_cfg.Hosts`; an
        // empty display name falls back to the host id.
        _list.Items.Clear();
        foreach (var host in _cfg.Hosts)
            _list.Items.Add(string.IsNullOrEmpty(host.DisplayName) ? host.HostId : host.DisplayName);
    }

    private void LoadSelected()
    {
        var idx = _list.SelectedIndex;
        // Returns on -1 when nothing is selected, leaving the fields and `_current` as they were.
        if (idx < 0 || idx >= _cfg.Hosts.Count) return;
        _current = _cfg.Hosts[idx];
        _name.Text = _current.DisplayName;
        _host.Text = _current.HostId;
        _token.Text = _current.Token;
        _username.Text = _current.Username ?? "";
        _multimon.Checked = _current.UseAllMonitors;
        _status.Text = "Adres lokalny: " + _current.ListenAddress;
    }

    private void NewHost()
    {
        // Clearing `_current` makes the next save add a new entry instead of overwriting the
        // previously selected one.
        _current = null;
        _name.Text = "";
        _host.Text = "";
        _token.Text = "";
        _username.Text = "";
        _multimon.Checked = false;
        _list.ClearSelected();
        _name.Focus();
        _status.Text = "Nowy host — wypełnij dane i zapisz.";
    }

    private void LoadFromLic()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Wybierz plik licencyjny",
            Filter = "Pliki licencyjne (*.lic)|*.lic|Wszystkie pliki (*.*)|*.*"
        };
        // Cancelling the dialog leaves the token field unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var token = LicFile.ReadToken(dialog.FileName);
        // A null token means the file held none; the user is warned and the field keeps its old
        // text.
        if (token == null)
        {
            MessageBox.Show("Nie znaleziono tokenu w wybranym pliku.", "Plik .lic", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _token.Text = token;
        _status.Text = "Wczytano token z pliku .lic.";
    }

    private void SaveCurrent()
    {
        // Values are trimmed before use, so "  srv01 " is stored as "srv01"; a blank login becomes
        // null, meaning no stored user name.
        var hostId = _host.Text.Trim();
        var token = _token.Text.Trim();
        var display = _name.Text.Trim();
        var username = string.IsNullOrWhiteSpace(_username.Text) ? null : _username.Text.Trim();
        // Host id and token are both required; only the display name has a fallback, the host id.
        if (string.IsNullOrWhiteSpace(hostId) || string.IsNullOrWhiteSpace(token))
        {
            MessageBox.Show("Podaj host i token.", "Brak danych", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(display))
            display = hostId;

        try
        {
            if (_current == null)
            {
                // `AddHost` gives the entry a new `Id` and an unused listen address; `_current`
                // now refers to the stored entry, so a second save edits it instead of adding a
                // duplicate.
                _current = _cfg.AddHost(display, hostId, token, username, _multimon.Checked);
            }
            else
            {
                _current.DisplayName = display;
                _current.HostId = hostId;
                _current.Token = token;
                _current.Username = username;
                _current.UseAllMonitors = _multimon.Checked;
            }
            // The entry is already changed in memory here; if `Save` throws, that change stays in
            // `_cfg` and the list is not rebuilt.
            _cfg.Save();
            RefreshList();
            // After the rebuild the saved entry is reselected by position, which also runs
            // `LoadSelected` and refills the fields from the stored values.
            var idx = _cfg.Hosts.IndexOf(_current);
            if (idx >= 0) _list.SelectedIndex = idx;
            _status.Text = $"Zapisano host „{display}” ({_current.ListenAddress}).";
        }
        catch (UnauthorizedAccessException)
        {
            HandleConfigWriteDenied();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie udało się zapisać:\n" + ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void DeleteHost()
    {
        // Nothing is deleted when no stored entry is loaded, including right after `NewHost`.
        if (_current == null) return;
        var result = MessageBox.Show("Usunąć host „" + _current.DisplayName + "”?", "Potwierdź", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result != DialogResult.Yes) return;
        // The position is taken before removal so the catch block can put the entry back in the
        // same place.
        var index = _cfg.Hosts.IndexOf(_current);
        try
        {
            _cfg.RemoveHost(_current);
            _cfg.Save();
            // `_current` is cleared only after `Save` succeeds; `NewHost` then blanks the fields,
            // and its status text is overwritten on the following line.
            _current = null;
            RefreshList();
            NewHost();
            _status.Text = "Host usunięty.";
        }
        catch (UnauthorizedAccessException)
        {
            // Save failed before _current was cleared: the entry goes back to its place, so the
            // list, its indices and the file still match.
            _cfg.Hosts.Insert(index, _current!);
            HandleConfigWriteDenied();
        }
    }

    private void CreateShortcut()
    {
        // Shortcuts address the host by `Id`, so an unsaved host, or one without an `Id`, cannot
        // get one.
        if (_current == null || string.IsNullOrWhiteSpace(_current.Id))
        {
            MessageBox.Show(
                "Najpierw zapisz host, potem utwórz dla niego skrót.",
                "Skrót", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath))
            {
                MessageBox.Show("Nie udało się ustalić ścieżki programu.", "Skrót", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var label = string.IsNullOrWhiteSpace(_current.DisplayName) ? _current.HostId : _current.DisplayName;
            // The file name is the display name, or the host id, with invalid characters replaced;
            // for example "A/B" becomes "A_B.lnk".
            var lnkPath = Path.Combine(desktop, SanitizeFileName(label) + ".lnk");
            // Uses app.ico from the program's folder when present, otherwise the icon embedded in
            // the executable.
            var icon = Path.Combine(Path.GetDirectoryName(exePath) ?? "", "app.ico");
            var iconTarget = File.Exists(icon) ? icon : exePath;

            // id zamiast /host: identyfikator stabilny; nazwa pliku = nazwa hosta
            ShellShortcut.Create(lnkPath, exePath, $"/id:{_current.Id}",
                iconTarget, "Zdalny pulpit: " + label);
            _status.Text = "Utworzono skrót „" + label + "” na pulpicie.";
            MessageBox.Show($"Skrót „{label}” został utworzony na pulpicie.", "Skrót", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Nie udało się utworzyć skrótu:\n" + ex.Message, "Skrót", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static string SanitizeFileName(string name)
    {
        // Each character that is invalid in a file name becomes '_', so the length never changes;
        // "a:b" becomes "a_b".
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    /// <summary>Wersja: data ostatniej modyfikacji pliku programu.</summary>
    private static string BuildVersionString()
    {
        try
        {
            // `Location` can be empty when the assembly is not loaded from its own file; the
            // process path is used then.
            var path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            if (string.IsNullOrEmpty(path)) path = Environment.ProcessPath ?? "";
            var write = File.GetLastWriteTime(path);
            return $"Zdalny Pulpit RALDAREN — build {write:yyyy-MM-dd HH:mm}";
        }
        catch { return "Zdalny Pulpit RALDAREN"; }
    }

    /// <summary>
    /// Przy starcie: gdy klucze rejestru nie są ustawione — zapisz je (jako administrator)
    /// albo zaproponuj ponowne uruchomienie jako administrator.
    /// </summary>
    private void EnsureRegistryKeys()
    {
        // Nothing is shown when every key is already present.
        if (RegistryKeys.AllPresent()) return;

        // Already elevated, so the keys are written at once; a failure is only reported in the
        // status line and not retried.
        if (RegistryKeys.IsRunningAsAdmin())
        {
            // Działamy jako admin, ale klucze nadal nie istnieją — zapiszmy od razu.
            try
            {
                RegistryKeys.Apply();
                _status.Text = "Zaktualizowano ustawienia systemu.";
            }
            catch (Exception ex)
            {
                _status.Text = "Nie ustawiono kluczy: " + ex.Message;
            }
        }
        else
        {
            var answer = MessageBox.Show(
                "Aby połączenie działało bez dodatkowych ostrzeżeń, program musi raz " +
                "zapisać ustawienia systemowe.\n\n" +
                "Uruchomić ponownie jako administrator?",
                "Ustawienia systemu",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Declining leaves the keys unset, and the question is asked again the next time this
            // window is opened.
            if (answer == DialogResult.Yes)
                RestartAsAdmin();
        }
    }

    /// <summary>
    /// Zapis konfiguracji odrzucony: jako administrator — komunikat o uprawnieniach folderu,
    /// w przeciwnym razie propozycja ponownego uruchomienia jako administrator.
    /// </summary>
    private void HandleConfigWriteDenied()
    {
        // An elevated process that is still denied would gain nothing from a restart, so only the
        // folder-permission message is shown.
        if (RegistryKeys.IsRunningAsAdmin())
        {
            MessageBox.Show(
                "Brak uprawnień do zapisu konfiguracji, mimo uprawnień administratora.\nSprawdź uprawnienia folderu:\nC:\\ProgramData\\RALDAREN\\ZdalnyPulpit",
                "Błąd zapisu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // A restart starts a new process that reads the configuration from file, so anything typed
        // but not saved is lost.
        var answer = MessageBox.Show(
            "Zapis konfiguracji wymaga uprawnień administratora.\n\n" +
            "Uruchomić ponownie jako administrator? (dane trzeba będzie wpisać ponownie)",
            "Wymagane uprawnienia",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer == DialogResult.Yes)
            RestartAsAdmin();
    }

    private void RestartAsAdmin()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Without a known executable path, nothing happens and the window stays open.
            if (string.IsNullOrEmpty(exe)) return;
            var psiNew = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = "/config",
                UseShellExecute = true,
                Verb = "runas"
            };
            // The "runas" verb with shell execute asks for elevation; if the user refuses, `Start`
            // throws, the catch keeps this window open, and `Exit` is never reached.
            System.Diagnostics.Process.Start(psiNew);
            Application.Exit();
        }
        catch { /* admin odmówił — zostajemy w oknie */ }
    }
}
