// Stand-in for ScriptHookVDotNet's API, so TurboPopMod builds and runs outside the game. It holds
// only the members TurboPopMod calls; the game behind them is the small world in Host.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        private int _lastTick;

        /// <summary>
        /// The runtime keeps every script it creates and drives it from Host.
        /// </summary>
        protected Script()
        {
            Host.Scripts.Add(this);
        }

        /// <summary>
        /// Milliseconds between ticks; 0 ticks on every frame.
        /// </summary>
        public int Interval { get; set; }

        public event EventHandler Tick;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        internal void RunTick(int now)
        {
            if (now - _lastTick < Interval) return;
            _lastTick = now;
            if (Tick != null) Tick(this, EventArgs.Empty);
        }

        internal void RaiseKey(Keys key, bool down)
        {
            KeyEventHandler handler = down ? KeyDown : KeyUp;
            if (handler != null) handler(this, new KeyEventArgs(key));
        }
    }

    public sealed class ScriptSettings
    {
        private Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads an INI file ([Section], Key=Value, ; comments) from a path relative to the game
        /// folder, written with Windows separators. A missing file gives settings with no keys.
        /// </summary>
        public static ScriptSettings Load(string path)
        {
            ScriptSettings settings = new ScriptSettings();
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path)) return settings;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) settings._values[section + "]" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return settings;
        }

        public string GetValue(string section, string name, string defaultValue)
        {
            string value;
            return _values.TryGetValue(section + "]" + name, out value) ? value : defaultValue;
        }

        public T GetValue<T>(string section, string name, T defaultValue)
        {
            string value;
            if (!_values.TryGetValue(section + "]" + name, out value)) return defaultValue;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public static class Game
    {
        public static Player Player { get { return new Player(); } }
        public static int GameTime { get { return Host.GameTime; } }
        public static float LastFrameTime { get { return Host.LastFrameTime; } }

        /// <summary>
        /// Jenkins one-at-a-time hash of the lower-cased name, as the game hashes model names.
        /// </summary>
        public static int GenerateHash(string input)
        {
            uint h = 0;
            foreach (char c in input.ToLowerInvariant())
            {
                h += c;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return (int)h;
        }
    }

    public sealed class Player
    {
        public Ped Character { get { return new Ped(); } }
    }

    public sealed class Ped
    {
        public int Handle { get { return Host.PlayerHandle; } }
    }
}

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
        }
    }
}

namespace GTA.Native
{
    public enum Hash : ulong
    {
    }

    public sealed class InputArgument
    {
        internal readonly object Value;

        private InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(int value) { return new InputArgument(value); }
        public static implicit operator InputArgument(bool value) { return new InputArgument(value); }
        public static implicit operator InputArgument(float value) { return new InputArgument(value); }
        public static implicit operator InputArgument(string value) { return new InputArgument(value); }
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Host.Invoke(hash, arguments);
        }

        /// <summary>
        /// The answer is read as T, as the game's return register would be: a bool asked for as
        /// an int gives 0 or 1.
        /// </summary>
        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Host.Invoke(hash, arguments);
            if (result is T) return (T)result;
            return (T)Convert.ChangeType(result, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
