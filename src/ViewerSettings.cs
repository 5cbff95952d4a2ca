using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ProdDashViewer
{
    // What lasts between runs: the connections and the viewer's own preferences, in one
    // JSON file under the roaming settings folder. Every change is saved at once.
    internal sealed class ViewerSettings
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string RunValue = "ProdDash Viewer";

        public static ViewerSettings Shared { get; } = new ViewerSettings(Path.Combine(App.SettingsFolder, "settings.json"));

        // The file's shape.
        private sealed class Stored
        {
            public List<Connection> Connections { get; set; } = new List<Connection>();
            public bool KeepDisplayAwake { get; set; }
            public bool TitleBarPinned { get; set; }
            public string Selected { get; set; }
            public StoredWindow Window { get; set; }
            public bool ReopenFullScreen { get; set; }
        }

        private readonly string path;
        private readonly Stored stored;

        public event Action ConnectionsChanged;
        public event Action GeneralChanged;

        internal ViewerSettings(string path)
        {
            this.path = path;
            stored = Load(path);
        }

        private static Stored Load(string path)
        {
            if (!File.Exists(path)) return new Stored();
            try
            {
                return new JavaScriptSerializer().Deserialize<Stored>(File.ReadAllText(path)) ?? new Stored();
            }
            catch (Exception ex)
            {
                // A damaged file costs the settings, not the start.
                App.Log($"couldn't read the settings in {path}: {ex.Message}");
                return new Stored();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(stored));
        }

        // Copies, so nothing outside changes a stored connection behind the settings' back.
        public List<Connection> Connections => stored.Connections.Select(c => c.Copy()).ToList();

        public void AddOrUpdate(Connection connection)
        {
            var index = stored.Connections.FindIndex(c => c.Id == connection.Id);
            if (index >= 0) stored.Connections[index] = connection.Copy();
            else stored.Connections.Add(connection.Copy());
            ConnectionsSaved();
        }

        public void Remove(string id)
        {
            if (stored.Connections.RemoveAll(c => c.Id == id) > 0) ConnectionsSaved();
        }

        // Moves a connection by delta places, stopping at either end of the list.
        public void Move(string id, int delta)
        {
            var index = stored.Connections.FindIndex(c => c.Id == id);
            if (index < 0) return;
            var target = Math.Max(0, Math.Min(stored.Connections.Count - 1, index + delta));
            if (target == index) return;
            var connection = stored.Connections[index];
            stored.Connections.RemoveAt(index);
            stored.Connections.Insert(target, connection);
            ConnectionsSaved();
        }

        private void ConnectionsSaved()
        {
            Save();
            ConnectionsChanged?.Invoke();
        }

        // Windows keeps this one itself, in the Run key, so it's read from there each time.
        public bool StartWithWindows
        {
            get
            {
                using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                    return run?.GetValue(RunValue) != null;
            }
            set
            {
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) run.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
                    else run.DeleteValue(RunValue, false);
                }
                GeneralChanged?.Invoke();
            }
        }

        // Windows' own Startup-apps switch: the low bit of the first byte set means it's off.
        public bool StartupBlocked
        {
            get
            {
                using (var approved = Registry.CurrentUser.OpenSubKey(StartupApprovedKey))
                    return approved?.GetValue(RunValue) is byte[] state && state.Length > 0 && (state[0] & 1) != 0;
            }
        }

        public bool KeepDisplayAwake
        {
            get => stored.KeepDisplayAwake;
            set
            {
                var was = stored.KeepDisplayAwake;
                stored.KeepDisplayAwake = value;
                // A change that couldn't be saved is taken back, so the settings page shows what holds.
                try { Save(); }
                catch { stored.KeepDisplayAwake = was; throw; }
                GeneralChanged?.Invoke();
            }
        }

        public bool TitleBarPinned
        {
            get => stored.TitleBarPinned;
            set { stored.TitleBarPinned = value; Save(); }
        }

        public string Selected
        {
            get => stored.Selected;
            set { if (value == stored.Selected) return; stored.Selected = value; Save(); }
        }

        public StoredWindow Window
        {
            get => stored.Window;
            set { stored.Window = value; Save(); }
        }

        public bool ReopenFullScreen
        {
            get => stored.ReopenFullScreen;
            set { stored.ReopenFullScreen = value; Save(); }
        }
    }

    // The window's normal place, and whether it was maximized there.
    internal sealed class StoredWindow
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Maximized { get; set; }
    }
}
