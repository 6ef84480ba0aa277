// Stand-in for the game behind ScriptHookVDotNet: a small in-memory world (the player, vehicles,
// effect assets) that answers the natives TurboPopMod calls, and the runtime's own part that runs
// the clock, ticks scripts and hands them keys. Effects and sounds are recorded, not shown.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public sealed class Vehicle
    {
        public int Handle;
        public int Model;
        public int Class;
        /// <summary>
        /// Forward speed, below 0 when reversing.
        /// </summary>
        public float Speed;
        public bool Turbo;
        public bool Dead;
        public bool OnFire;
        public bool UpsideDown;
        public bool InWater;
        public bool InAir;
        public float EngineHealth = 1000f;
        public float BodyHealth = 1000f;
        /// <summary>
        /// The vehicle faces north, so offsets from it add straight onto this.
        /// </summary>
        public Vector3 Position;
        /// <summary>
        /// Bone names with their offsets from the vehicle; a bone's index is its place here.
        /// </summary>
        public SortedList<string, Vector3> Bones = new SortedList<string, Vector3>();
        /// <summary>
        /// How many mods the vehicle offers in each slot, readable once a mod kit is set.
        /// </summary>
        public Dictionary<int, int> Mods = new Dictionary<int, int>();
        public int ModKit = -1;
    }

    public sealed class Effect
    {
        public int Time;
        public string Asset;
        public string Name;
        public Vector3 Position;
        public float Scale;
    }

    public sealed class Sound
    {
        public int Time;
        public string Name;
        public int Entity;
        public string Set;
    }

    public static class Host
    {
        public const int PlayerHandle = 1;
        public const int FrameMs = 10;

        public static int GameTime;
        public static float LastFrameTime;
        /// <summary>
        /// The vehicle the player sits in, null on foot, and the seat (-1 the driver's).
        /// </summary>
        public static Vehicle Vehicle;
        public static int Seat;
        public static List<Effect> Effects;
        public static List<Sound> Sounds;
        public static List<string> AssetRequests;
        internal static List<Script> Scripts;

        private static Dictionary<int, Vehicle> _vehicles;
        private static Dictionary<string, int> _requestFrame;
        private static string _useAsset;
        private static int _frame;

        static Host()
        {
            Reset();
        }

        /// <summary>
        /// An empty world with no scripts; the clock stands where a game that has run a while
        /// would be.
        /// </summary>
        public static void Reset()
        {
            GameTime = 60000;
            LastFrameTime = 0f;
            Vehicle = null;
            Seat = -1;
            Effects = new List<Effect>();
            Sounds = new List<Sound>();
            AssetRequests = new List<string>();
            Scripts = new List<Script>();
            _vehicles = new Dictionary<int, Vehicle>();
            _requestFrame = new Dictionary<string, int>();
            _useAsset = null;
            _frame = 0;
        }

        /// <summary>
        /// A new vehicle of that model and class, with the player in the driver's seat.
        /// </summary>
        public static Vehicle Drive(string model, int vehicleClass)
        {
            Vehicle v = new Vehicle();
            v.Handle = 100 + _vehicles.Count;
            v.Model = Game.GenerateHash(model);
            v.Class = vehicleClass;
            _vehicles.Add(v.Handle, v);
            Vehicle = v;
            Seat = -1;
            return v;
        }

        /// <summary>
        /// Runs frames of FrameMs for that many milliseconds, ticking every script on each.
        /// </summary>
        public static void Run(int ms)
        {
            for (int t = 0; t < ms; t += FrameMs)
            {
                _frame++;
                GameTime += FrameMs;
                LastFrameTime = FrameMs / 1000f;
                foreach (Script s in Scripts) s.RunTick(GameTime);
            }
        }

        public static void Key(Keys key, bool down)
        {
            foreach (Script s in Scripts) s.RaiseKey(key, down);
        }

        internal static object Invoke(Hash hash, InputArgument[] a)
        {
            switch ((ulong)hash)
            {
                case 0x997ABD671D25CA0B: // IS_PED_IN_ANY_VEHICLE
                    return (int)a[0].Value == PlayerHandle && Vehicle != null;
                case 0x9A9112A0FE9A4713: // GET_VEHICLE_PED_IS_IN
                    return (int)a[0].Value == PlayerHandle && Vehicle != null ? Vehicle.Handle : 0;
                case 0xBB40DD2270B65366: // GET_PED_IN_VEHICLE_SEAT
                    return Find(a) == Vehicle && (int)a[1].Value == Seat ? PlayerHandle : 0;
                case 0x29439776AAA00A62: // GET_VEHICLE_CLASS
                    return Find(a).Class;
                case 0x9F47B058362C84B5: // GET_ENTITY_MODEL
                    return Find(a).Model;
                case 0x5F9532F3B5CC2551: // IS_ENTITY_DEAD
                    return Find(a).Dead;
                case 0x28D3FED7190D3A0B: // IS_ENTITY_ON_FIRE
                    return Find(a).OnFire;
                case 0xC45D23BAF168AAB8: // GET_VEHICLE_ENGINE_HEALTH
                    return Find(a).EngineHealth;
                case 0xF271147EB7B40F12: // GET_VEHICLE_BODY_HEALTH
                    return Find(a).BodyHealth;
                case 0x1DBD58820FA61D71: // IS_ENTITY_UPSIDEDOWN
                    return Find(a).UpsideDown;
                case 0xCFB0A0D8EDD145A3: // IS_ENTITY_IN_WATER
                    return Find(a).InWater;
                case 0x886E37EC497200B6: // IS_ENTITY_IN_AIR
                    return Find(a).InAir;
                case 0x84B233A8C8FC8AE7: // IS_TOGGLE_MOD_ON, type 18 the turbo
                    return (int)a[1].Value == 18 && Find(a).Turbo;
                case 0x1F2AA07F00B3217A: // SET_VEHICLE_MOD_KIT
                    Find(a).ModKit = (int)a[1].Value;
                    return null;
                case 0xE38E9162A2500646: // GET_NUM_VEHICLE_MODS
                {
                    Vehicle v = Find(a);
                    int count;
                    return v.ModKit >= 0 && v.Mods.TryGetValue((int)a[1].Value, out count) ? count : 0;
                }
                case 0xB80D8756B4668AB6: // REQUEST_NAMED_PTFX_ASSET
                    AssetRequests.Add((string)a[0].Value);
                    if (!_requestFrame.ContainsKey((string)a[0].Value)) _requestFrame.Add((string)a[0].Value, _frame);
                    return null;
                case 0x8702416E512EC454: // HAS_NAMED_PTFX_ASSET_LOADED
                    return IsLoaded((string)a[0].Value);
                case 0x6C38AF3693A69A91: // USE_PARTICLE_FX_ASSET
                    _useAsset = (string)a[0].Value;
                    return null;
                case 0x25129531F77B9ED3: // START_PARTICLE_FX_NON_LOOPED_AT_COORD
                {
                    string asset = _useAsset;
                    _useAsset = null;
                    if (asset == null || !IsLoaded(asset)) return false;
                    Effect e = new Effect();
                    e.Time = GameTime;
                    e.Asset = asset;
                    e.Name = (string)a[0].Value;
                    e.Position = new Vector3((float)a[1].Value, (float)a[2].Value, (float)a[3].Value);
                    e.Scale = (float)a[7].Value;
                    Effects.Add(e);
                    return true;
                }
                case 0xFB71170B7E76ACBA: // GET_ENTITY_BONE_INDEX_BY_NAME
                    return Find(a).Bones.IndexOfKey((string)a[1].Value);
                case 0x44A8FCB8ED227738: // GET_WORLD_POSITION_OF_ENTITY_BONE
                    return Offset(Find(a), Find(a).Bones.Values[(int)a[1].Value]);
                case 0x1899F328B0E12848: // GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS
                    return Offset(Find(a), new Vector3((float)a[1].Value, (float)a[2].Value, (float)a[3].Value));
                case 0xD5037BA82E12416F: // GET_ENTITY_SPEED, which has no sign
                    return System.Math.Abs(Find(a).Speed);
                case 0x9A8D700A51CB7B0D: // GET_ENTITY_SPEED_VECTOR; facing north, relative is the same
                    return new Vector3(0f, Find(a).Speed, 0f);
                case 0xAB54A438726D25D5: // SET_VEHICLE_FORWARD_SPEED
                    Find(a).Speed = (float)a[1].Value;
                    return null;
                case 0xE65F427EB70AB1ED: // PLAY_SOUND_FROM_ENTITY
                {
                    Sound s = new Sound();
                    s.Time = GameTime;
                    s.Name = (string)a[1].Value;
                    s.Entity = (int)a[2].Value;
                    s.Set = (string)a[3].Value;
                    Sounds.Add(s);
                    return null;
                }
                default:
                    throw new NotSupportedException("Unknown native 0x" + ((ulong)hash).ToString("X16"));
            }
        }

        private static Vehicle Find(InputArgument[] a)
        {
            return _vehicles[(int)a[0].Value];
        }

        /// <summary>
        /// An asset loads on the frame after its first request.
        /// </summary>
        private static bool IsLoaded(string asset)
        {
            int frame;
            return _requestFrame.TryGetValue(asset, out frame) && frame < _frame;
        }

        private static Vector3 Offset(Vehicle v, Vector3 offset)
        {
            return new Vector3(v.Position.X + offset.X, v.Position.Y + offset.Y, v.Position.Z + offset.Z);
        }
    }
}
