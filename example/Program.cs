// Plays the host's part for TurboPopMod outside the game: it creates the script as the runtime
// does, turns typed lines into what the player does, and prints what the game showed.
using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

public static class Program
{
    private const string Usage = "drive MODEL CLASS | set FIELD VALUE | seat N | walk | down KEY | up KEY | wait MS";

    private static Vehicle _car;

    public static void Main()
    {
        // The current directory is the game folder, and the script reads scripts\TurboPopMod.ini.
        new TurboPopMod();

        int effects = 0;
        int sounds = 0;
        float speed = 0f;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            try { Do(w); }
            catch { Console.WriteLine("not understood: " + line + " (" + Usage + ")"); }

            // Effects and sounds since the last command, in the order they happened.
            while (effects < Host.Effects.Count || sounds < Host.Sounds.Count)
            {
                if (sounds == Host.Sounds.Count || (effects < Host.Effects.Count && Host.Effects[effects].Time <= Host.Sounds[sounds].Time))
                {
                    Effect e = Host.Effects[effects++];
                    Console.WriteLine("{0} ms  effect {1}/{2} at {3} scale {4}", e.Time, e.Asset, e.Name, e.Position, e.Scale);
                }
                else
                {
                    Sound s = Host.Sounds[sounds++];
                    Console.WriteLine("{0} ms  sound {1} ({2})", s.Time, s.Name, s.Set);
                }
            }
            if (_car != null && _car.Speed != speed)
            {
                speed = _car.Speed;
                Console.WriteLine("{0} ms  speed {1} m/s", Host.GameTime, speed);
            }
        }
    }

    private static void Do(string[] w)
    {
        switch (w[0])
        {
            case "drive": _car = Host.Drive(w[1], int.Parse(w[2])); break;
            case "set": Set(w[1], w[2]); break;
            case "seat": Host.Seat = int.Parse(w[1]); break;
            case "walk": Host.Vehicle = null; break;
            case "down":
            case "up": Host.Key((Keys)Enum.Parse(typeof(Keys), w[1], true), w[0] == "down"); break;
            case "wait": Host.Run(int.Parse(w[1])); break;
            default: throw new FormatException();
        }
    }

    /// <summary>
    /// bone.NAME takes an offset x,y,z and mod.SLOT a count; other names are the vehicle's fields.
    /// </summary>
    private static void Set(string field, string value)
    {
        if (field.StartsWith("bone.")) { _car.Bones[field.Substring(5)] = ToVector(value); return; }
        if (field.StartsWith("mod.")) { _car.Mods[int.Parse(field.Substring(4))] = int.Parse(value); return; }

        FieldInfo f = typeof(Vehicle).GetField(field, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
        f.SetValue(_car, f.FieldType == typeof(Vector3) ? ToVector(value) : Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
    }

    private static Vector3 ToVector(string value)
    {
        string[] p = value.Split(',');
        return new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
    }
}
