/*
 * Adds exhaust backfire pops to the player's road vehicle in GTA V through ScriptHookVDotNet.
 * Pressing the configured key, or holding it when repeat is on, spawns flame effects at exhaust
 * points, plays a sound, may raise the vehicle's speed and adds heat. The constructor reads the
 * INI, builds a set of model hashes, and then hooks the key and per-frame tick events. Each tick
 * loads the effect asset until it is ready, checks that the player drives an allowed vehicle,
 * repeats pops for a held key, cools heat, and spawns a smaller repeating burn effect while heat
 * sits between two thresholds. Heat, burn state and timers are shared fields that reset when the
 * vehicle changes or the player stops driving.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

public class TurboPopMod : Script
{
    private bool _debug = false;
    /// <summary>
    /// Exhaust heat. TryPop raises it by _heatPerPop on each pop and caps it at _maxHeat, and
    /// OnTick lowers it by _heatCool per second of frame time, never below 0.
    /// </summary>
    private float _heat;
    /// <summary>
    /// True while the burn effect repeats. It turns on at _burnStart and off at _burnStop, so it
    /// does not flicker around a single threshold.
    /// </summary>
    private bool _burning;
    /// <summary>
    /// Game time in ms of the last pop. It is set to 0 on a vehicle change, so the first pop passes
    /// once game time exceeds the cooldown.
    /// </summary>
    private int _lastPop;
    /// <summary>
    /// Game time of the last burn effect, used to space burn effects _burnRate ms apart.
    /// </summary>
    private int _lastBurnTick;
    /// <summary>
    /// Set once the asset reports loaded. From then on TryLoadFx returns at once and SpawnFlame
    /// stops skipping.
    /// </summary>
    private bool _fxReady;
    /// <summary>
    /// Makes sure the asset request is sent only once, while its load is polled every tick.
    /// </summary>
    private bool _fxAsked;
    /// <summary>
    /// True between KeyDown and KeyUp of _key. Reset also clears it, so a key still held when the
    /// player stops driving no longer repeats.
    /// </summary>
    private bool _keyHeld;

    private Keys _key = Keys.X;
    /// <summary>
    /// When true, OnTick calls TryPop every frame while the key is held, and _popCooldown limits
    /// how often that succeeds.
    /// </summary>
    private bool _holdRepeat = true;

    /// <summary>
    /// When true, a pop needs HasTurbo to succeed unless ShouldBypassTurbo exempts the vehicle.
    /// </summary>
    private bool _requireTurbo = true;

    /// <summary>
    /// Each class flag exempts one vehicle class value from the turbo rule. _bypassUnmoddable
    /// exempts vehicles for which IsModdable returns false.
    /// </summary>
    private bool _bypassBikes = true;
    private bool _bypassEmergency = true;
    private bool _bypassMilitary = true;
    private bool _bypassService = true;
    private bool _bypassIndustrial = true;
    private bool _bypassUtility = true;
    private bool _bypassCommercial = true;
    private bool _bypassUnmoddable = true;
    /// <summary>
    /// Comma-separated model names that MakeBypassDict hashes into _bypassDict. Models listed here
    /// pop without the turbo check.
    /// </summary>
    private string _bypassModelsRaw = "POLICE,POLICE2,POLICE3,POLICE4,POLICEB,SHERIFF,SHERIFF2,PRANGER,FBI,FBI2,RIOT,FIRETRUK,AMBULANCE,BARRACKS,RHINO,TRASH,TRASH2,BUS,COACH,TOURBUS,TAXI,PBUS,PBUS2";

    /// <summary>
    /// Makes IsRoadVehicle reject the bicycle class, which in turn makes OnTick call Reset.
    /// </summary>
    private bool _noBicycles = true;

    /// <summary>
    /// Minimum ms between pops. ReadIni clamps it to at least 30.
    /// </summary>
    private int _popCooldown = 120;
    private float _heatPerPop = 8.0f;
    /// <summary>
    /// Heat lost per second, scaled by Game.LastFrameTime on each tick.
    /// </summary>
    private float _heatCool = 10.0f;
    private float _burnStart = 60.0f;
    /// <summary>
    /// Must stay below _burnStart. Otherwise ReadIni sets it to 60% of _burnStart, so 60 gives 36.
    /// </summary>
    private float _burnStop = 35.0f;
    private float _maxHeat = 100.0f;

    /// <summary>
    /// _nitroAdd is added to the current speed and capped at _nitroMax. Speeds below _nitroMin get
    /// nothing, and _nitroGround skips the boost when ApplyBoost's first check returns true.
    /// </summary>
    private bool _nitroOn = true;
    private float _nitroAdd = 3.5f;
    private float _nitroMax = 120.0f;
    private float _nitroMin = 1.0f;
    private bool _nitroGround = true;

    /// <summary>
    /// Asset that TryLoadFx requests and that SpawnFlame selects again before every spawn.
    /// </summary>
    private string _fxAsset = "core";
    private string _popFx = "veh_backfire";
    private float _popSize = 1.2f;

    private bool _burnOn = true;
    private string _burnFx = "veh_backfire";
    private float _burnSize = 0.9f;
    /// <summary>
    /// Ms between burn effects. ReadIni clamps it to at least 30.
    /// </summary>
    private int _burnRate = 90;

    private bool _sndOn = true;
    private string _sndName = "Explosion_9";
    private string _sndSet = "HUD_FRONTEND_DEFAULT_SOUNDSET";

    /// <summary>
    /// Handle of the vehicle that the heat state belongs to. -1 means none, so any vehicle counts
    /// as new.
    /// </summary>
    private int _curVehHandle = -1;
    /// <summary>
    /// Per-handle result of IsModdable. The whole cache is cleared once it holds more than 200
    /// entries.
    /// </summary>
    private Dictionary<int, bool> _modCache = new Dictionary<int, bool>();
    /// <summary>
    /// Used as a set of model hashes, so every stored value is true.
    /// </summary>
    private Dictionary<int, bool> _bypassDict = new Dictionary<int, bool>();

    /// <summary>
    /// ReadIni runs before MakeBypassDict because the list that gets hashed may come from the INI.
    /// If either throws, the defaults stay. Interval 0 makes Tick fire every frame.
    /// </summary>
    public TurboPopMod()
    {
        try { ReadIni(); } catch { }
        try { MakeBypassDict(); } catch { }

        Interval = 0;
        Tick += OnTick;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
    }

    private void ReadIni()
    {
        ScriptSettings ini = null;
        // A missing or unreadable file returns here and leaves every default in place.
        try { ini = ScriptSettings.Load("scripts\\TurboPopMod.ini"); } catch { }
        if (ini == null) return;

        try
        {
            string k = ini.GetValue("General", "ActivationKey", "X");
            // Parsing ignores case, and any unknown key name falls back to X.
            try { _key = (Keys)Enum.Parse(typeof(Keys), k, true); }
            catch { _key = Keys.X; }
        }
        catch { }

        // Each value has its own try and passes the current field as its default, so one bad entry
        // only keeps that field's default.
        try { _holdRepeat = ini.GetValue<bool>("General", "HoldToRepeat", _holdRepeat); } catch { }

        try { _requireTurbo = ini.GetValue<bool>("Turbo", "RequireTurbo", _requireTurbo); } catch { }
        try { _bypassBikes = ini.GetValue<bool>("Turbo", "BypassBikes", _bypassBikes); } catch { }
        try { _bypassEmergency = ini.GetValue<bool>("Turbo", "BypassEmergency", _bypassEmergency); } catch { }
        try { _bypassMilitary = ini.GetValue<bool>("Turbo", "BypassMilitary", _bypassMilitary); } catch { }
        try { _bypassService = ini.GetValue<bool>("Turbo", "BypassService", _bypassService); } catch { }
        try { _bypassIndustrial = ini.GetValue<bool>("Turbo", "BypassIndustrial", _bypassIndustrial); } catch { }
        try { _bypassUtility = ini.GetValue<bool>("Turbo", "BypassUtility", _bypassUtility); } catch { }
        try { _bypassCommercial = ini.GetValue<bool>("Turbo", "BypassCommercial", _bypassCommercial); } catch { }
        try { _bypassUnmoddable = ini.GetValue<bool>("Turbo", "BypassUnmoddable", _bypassUnmoddable); } catch { }
        try { _bypassModelsRaw = ini.GetValue("Turbo", "BypassModels", _bypassModelsRaw); } catch { }

        try { _noBicycles = ini.GetValue<bool>("Vehicle", "ExcludeBicycles", _noBicycles); } catch { }

        try { _popCooldown = ini.GetValue<int>("Pop", "CooldownMs", _popCooldown); } catch { }
        try { _heatPerPop = ini.GetValue<float>("Heat", "HeatPerPop", _heatPerPop); } catch { }
        try { _heatCool = ini.GetValue<float>("Heat", "CoolRate", _heatCool); } catch { }
        try { _burnStart = ini.GetValue<float>("Heat", "BurnStart", _burnStart); } catch { }
        try { _burnStop = ini.GetValue<float>("Heat", "BurnStop", _burnStop); } catch { }
        try { _maxHeat = ini.GetValue<float>("Heat", "MaxHeat", _maxHeat); } catch { }

        try { _nitroOn = ini.GetValue<bool>("Nitro", "Enabled", _nitroOn); } catch { }
        try { _nitroAdd = ini.GetValue<float>("Nitro", "Boost", _nitroAdd); } catch { }
        try { _nitroMax = ini.GetValue<float>("Nitro", "MaxSpeed", _nitroMax); } catch { }
        try { _nitroMin = ini.GetValue<float>("Nitro", "MinSpeed", _nitroMin); } catch { }
        try { _nitroGround = ini.GetValue<bool>("Nitro", "GroundOnly", _nitroGround); } catch { }

        try { _fxAsset = ini.GetValue("Effects", "Asset", _fxAsset); } catch { }

        try { _popFx = ini.GetValue("Effects", "PopFxName", _popFx); } catch { }
        try { _popSize = ini.GetValue<float>("Effects", "PopFxScale", _popSize); } catch { }

        try { _burnOn = ini.GetValue<bool>("Burn", "Enabled", _burnOn); } catch { }
        try { _burnFx = ini.GetValue("Burn", "FxName", _burnFx); } catch { }
        try { _burnSize = ini.GetValue<float>("Burn", "FxScale", _burnSize); } catch { }
        try { _burnRate = ini.GetValue<int>("Burn", "IntervalMs", _burnRate); } catch { }

        try { _sndOn = ini.GetValue<bool>("Sound", "Enabled", _sndOn); } catch { }
        try { _sndName = ini.GetValue("Sound", "Name", _sndName); } catch { }
        try { _sndSet = ini.GetValue("Sound", "Set", _sndSet); } catch { }

        try { _debug = ini.GetValue<bool>("Debug", "Enabled", _debug); } catch { }

        // These clamps keep timers and sizes in usable ranges. For example, CooldownMs=10 becomes
        // 30.
        if (_popCooldown < 30) _popCooldown = 30;
        if (_burnRate < 30) _burnRate = 30;
        if (_maxHeat < 1.0f) _maxHeat = 1.0f;
        // Keeps the burn hysteresis valid by forcing stop below start. BurnStart 60 with BurnStop
        // 70 gives 36.
        if (_burnStop >= _burnStart) _burnStop = _burnStart * 0.6f;
        if (_popSize < 0.1f) _popSize = 0.1f;
        if (_burnSize < 0.1f) _burnSize = 0.1f;
        if (_nitroAdd < 0.0f) _nitroAdd = 0.0f;
        if (_nitroMax < 1.0f) _nitroMax = 1.0f;
    }

    private void MakeBypassDict()
    {
        // Cleared first so that a rebuild does not keep models from an earlier list.
        _bypassDict.Clear();
        if (_bypassModelsRaw == null || _bypassModelsRaw.Length == 0) return;

        // "POLICE, ,TAXI" splits into three parts. The blank one is skipped after trimming, and a
        // duplicate hash is added only once.
        string[] parts = _bypassModelsRaw.Split(new char[] { ',' });
        for (int i = 0; i < parts.Length; i++)
        {
            string s = parts[i].Trim();
            if (s.Length == 0) continue;
            try
            {
                // Stored by hash because ShouldBypassTurbo compares the set against the integer
                // model value it queries for the vehicle.
                int h = Game.GenerateHash(s);
                if (!_bypassDict.ContainsKey(h)) _bypassDict.Add(h, true);
            }
            catch { }
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // Pops as soon as the key is pressed. OS key repeats also arrive here, but TryPop's
            // cooldown limits them.
            if (e.KeyCode == _key) { _keyHeld = true; TryPop(); }
        }
        catch { }
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        try { if (e.KeyCode == _key) _keyHeld = false; } catch { }
    }

    private void OnTick(object sender, EventArgs e)
    {
        try
        {
            // Polled every frame until the asset is ready, even when no vehicle is being driven.
            TryLoadFx();

            int ped = GetPlayerPedHandle();
            // Every failed gate calls Reset, so heat, burning and the held key clear as soon as
            // the player is not driving an allowed vehicle.
            if (ped == 0) { Reset(); return; }

            if (!IsPedInAnyVehicle(ped)) { Reset(); return; }

            int veh = GetVehiclePedIsIn(ped);
            if (veh == 0) { Reset(); return; }

            if (!IsDriver(ped, veh)) { Reset(); return; }

            if (!IsRoadVehicle(veh)) { Reset(); return; }

            // A new vehicle starts cold with fresh timers. Reset sets the handle to -1, so getting
            // back into the same car also starts cold.
            if (_curVehHandle != veh)
            {
                _curVehHandle = veh;
                _heat = 0f;
                _burning = false;
                _lastPop = 0;
                _lastBurnTick = 0;
            }

            // Runs every frame while the key is held. At 60 frames a second with the 120 ms
            // cooldown, 7 frames (about 117 ms) are not enough, so roughly every 8th frame pops.
            if (_holdRepeat && _keyHeld)
            {
                TryPop();
            }

            if (_heat > 0f)
            {
                try
                {
                    // Cooling is per second: at the default 10 and a 0.016 s frame, each tick
                    // removes 0.16.
                    _heat = _heat - (_heatCool * Game.LastFrameTime);
                    if (_heat < 0f) _heat = 0f;
                }
                catch { }
            }

            if (_burnOn)
            {
                // Hysteresis in practice: with the defaults, eight pops with no cooling between
                // them reach 64 and start the burn, which stops only once heat cools to 35.
                if (!_burning && _heat >= _burnStart) _burning = true;
                else if (_burning && _heat <= _burnStop) _burning = false;

                if (_burning)
                {
                    try
                    {
                        int now = Game.GameTime;
                        // The burn spawns at most once per _burnRate ms. It does not go through
                        // TryPop's safety or turbo checks.
                        if (now - _lastBurnTick >= _burnRate)
                        {
                            _lastBurnTick = now;
                            SpawnFlame(veh, _burnFx, _burnSize);
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// OnKeyDown calls this directly, so it repeats OnTick's driver gates and then adds the safety,
    /// turbo and cooldown checks.
    /// </summary>
    private void TryPop()
    {
        try
        {
            int ped = GetPlayerPedHandle();
            if (ped == 0) return;
            if (!IsPedInAnyVehicle(ped)) return;

            int veh = GetVehiclePedIsIn(ped);
            if (veh == 0) return;
            if (!IsDriver(ped, veh)) return;
            if (!IsRoadVehicle(veh)) return;
            if (!IsVehicleSafe(veh)) return;
            // The bypass is checked first, and only vehicles it does not exempt need HasTurbo.
            if (_requireTurbo)
            {
                if (!ShouldBypassTurbo(veh))
                {
                    if (!HasTurbo(veh)) return;
                }
            }

            int now = Game.GameTime;
            // For example, with the last pop at 1000 ms, now at 1100 and a cooldown of 120, the
            // gap is 100 < 120, so no pop happens.
            if (now - _lastPop < _popCooldown) return;
            _lastPop = now;

            SpawnFlame(veh, _popFx, _popSize);
            if (_sndOn) PlaySound(veh);
            if (_nitroOn) ApplyBoost(veh);

            // For example, heat 96 plus 8 gives 104, which is capped to 100.
            _heat += _heatPerPop;
            if (_heat > _maxHeat) _heat = _maxHeat;
        }
        catch { }
    }

    /// <summary>
    /// Returns 0 when there is no character or the lookup throws, and callers treat 0 as no player.
    /// </summary>
    private int GetPlayerPedHandle()
    {
        try
        {
            Ped p = Game.Player.Character;
            if (p == null) return 0;
            return p.Handle;
        }
        catch { return 0; }
    }

    private bool IsPedInAnyVehicle(int pedHandle)
    {
        try
        {
            unchecked
            {
                InputArgument[] a = new InputArgument[2];
                a[0] = pedHandle;
                a[1] = false;
                return Function.Call<bool>((Hash)(-7387383988179580405L), a);
            }
        }
        catch { return false; }
    }

    private int GetVehiclePedIsIn(int pedHandle)
    {
        try
        {
            unchecked
            {
                InputArgument[] a = new InputArgument[2];
                a[0] = pedHandle;
                a[1] = false;
                return Function.Call<int>((Hash)(-7309040237570013421L), a);
            }
        }
        catch { return 0; }
    }

    private bool IsDriver(int pedHandle, int vehHandle)
    {
        try
        {
            unchecked
            {
                InputArgument[] a = new InputArgument[2];
                a[0] = vehHandle;
                a[1] = -1;
                // Asks the vehicle for the ped in seat index -1 and compares that with the
                // player's handle. A throw counts as not driving.
                int d = Function.Call<int>((Hash)(-4953716450117921946L), a);
                return pedHandle == d;
            }
        }
        catch { return false; }
    }

    private bool IsRoadVehicle(int vehHandle)
    {
        try
        {
            unchecked
            {
                InputArgument[] a = new InputArgument[1];
                a[0] = vehHandle;
                // The class values below are rejected, and the bicycle class only when _noBicycles
                // is set. A throw returns false, which makes OnTick call Reset.
                int cls = Function.Call<int>((Hash)(2973386714919209570L), a);
                if (cls == 14) return false; // boat
                if (cls == 15) return false; // heli
                if (cls == 16) return false; // plane
                if (cls == 21) return false; // train

                if (_noBicycles && cls == 13) return false; // bicycle
                return true;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Six independent checks, each in its own try, so a check that throws is skipped rather than
    /// failing the vehicle. Any true flag, or a health at or below 0, rejects the vehicle.
    /// </summary>
    private bool IsVehicleSafe(int vehHandle)
    {
        try
        {
            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = vehHandle;
                    bool dead = Function.Call<bool>((Hash)(6887467227441538385L), a);
                    if (dead) return false;
                }
            }
            catch { }

            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = vehHandle;
                    bool onFire = Function.Call<bool>((Hash)(2941975181394786827L), a);
                    if (onFire) return false;
                }
            }
            catch { }

            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = vehHandle;
                    float engineHealth = Function.Call<float>((Hash)(-4297239183620527432L), a);
                    if (engineHealth <= 0f) return false;
                }
            }
            catch { }

            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = vehHandle;
                    float bodyHealth = Function.Call<float>((Hash)(-976977109682221294L), a);
                    if (bodyHealth <= 0f) return false;
                }
            }
            catch { }

            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = vehHandle;
                    bool upsideDown = Function.Call<bool>((Hash)(2142966313329761649L), a);
                    if (upsideDown) return false;
                }
            }
            catch { }

            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = vehHandle;
                    bool inWater = Function.Call<bool>((Hash)(-3481105658394098269L), a);
                    if (inWater) return false;
                }
            }
            catch { }

            return true;
        }
        catch { return false; }
    }

    private bool ShouldBypassTurbo(int vehHandle)
    {
        try
        {
            // Exemptions are tried in order: class flags, then the model set, then the moddable
            // test. If the class query throws, the outer catch returns true and the pop skips the
            // turbo rule.
            unchecked
            {
                InputArgument[] a = new InputArgument[1];
                a[0] = vehHandle;
                int cls = Function.Call<int>((Hash)(2973386714919209570L), a);

                // A cleared flag lets that class fall through to the model and moddable tests.
                if (_bypassBikes && cls == 8) return true;
                if (_bypassIndustrial && cls == 10) return true;
                if (_bypassUtility && cls == 11) return true;
                if (_bypassService && cls == 17) return true;
                if (_bypassEmergency && cls == 18) return true;
                if (_bypassMilitary && cls == 19) return true;
                if (_bypassCommercial && cls == 20) return true;

                try
                {
                    InputArgument[] b = new InputArgument[1];
                    b[0] = vehHandle;
                    // If the model query throws, that failure is ignored and the moddable test
                    // still runs.
                    int model = Function.Call<int>((Hash)(-6969408005420055371L), b);
                    if (_bypassDict.ContainsKey(model)) return true;
                }
                catch { }

                if (_bypassUnmoddable)
                {
                    try
                    {
                        // If this throws, the vehicle is exempted as well.
                        if (!IsModdable(vehHandle)) return true;
                    }
                    catch { return true; }
                }

                return false;
            }
        }
        catch { return true; }
    }

    private bool HasTurbo(int vehHandle)
    {
        try
        {
            unchecked
            {
                InputArgument[] a = new InputArgument[2];
                a[0] = vehHandle;
                a[1] = 18;
                // Passes 18 with the handle. A throw returns false, which blocks the pop when a
                // turbo is required.
                return Function.Call<bool>((Hash)(-8884982314829051161L), a);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Sums the positive results of one query run once for each of the values 11, 12, 13, 15 and
    /// 16, and calls the vehicle moddable when that sum is above 0.
    /// </summary>
    private bool IsModdable(int vehHandle)
    {
        try
        {
            // Cached per handle, so the queries run once per vehicle until the cache is cleared.
            if (_modCache.ContainsKey(vehHandle)) return _modCache[vehHandle];

            unchecked
            {
                InputArgument[] a0 = new InputArgument[2];
                a0[0] = vehHandle;
                a0[1] = 0;
                // Issued with 0 before the counts are read. If it throws, the outer catch returns
                // false, so the vehicle counts as unmoddable and, with _bypassUnmoddable set, is
                // exempt.
                Function.Call((Hash)(2245783831530643834L), a0);
            }

            int sum = 0;

            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[2];
                    a[0] = vehHandle; a[1] = 11;
                    int m = Function.Call<int>((Hash)(-2049540927591020986L), a);
                    // Negative results add nothing, and neither does a value whose query throws.
                    if (m > 0) sum += m;
                }
            }
            catch { }
            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[2];
                    a[0] = vehHandle; a[1] = 12;
                    int m = Function.Call<int>((Hash)(-2049540927591020986L), a);
                    if (m > 0) sum += m;
                }
            }
            catch { }
            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[2];
                    a[0] = vehHandle; a[1] = 13;
                    int m = Function.Call<int>((Hash)(-2049540927591020986L), a);
                    if (m > 0) sum += m;
                }
            }
            catch { }
            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[2];
                    a[0] = vehHandle; a[1] = 15;
                    int m = Function.Call<int>((Hash)(-2049540927591020986L), a);
                    if (m > 0) sum += m;
                }
            }
            catch { }
            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[2];
                    a[0] = vehHandle; a[1] = 16;
                    int m = Function.Call<int>((Hash)(-2049540927591020986L), a);
                    if (m > 0) sum += m;
                }
            }
            catch { }

            // For example, results 0, -1, 3, 0 and 2 sum to 5, so the vehicle is moddable.
            bool r = sum > 0;

            // Clears all entries once past 200 instead of evicting just one, then stores the
            // current result.
            if (_modCache.Count > 200) _modCache.Clear();
            _modCache[vehHandle] = r;
            return r;
        }
        catch { return false; }
    }

    private void TryLoadFx()
    {
        if (_fxReady) return;
        try
        {
            if (!_fxAsked)
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = _fxAsset;
                    Function.Call((Hash)(-5184338789570016586L), a);
                }
                _fxAsked = true;
            }

            unchecked
            {
                InputArgument[] b = new InputArgument[1];
                b[0] = _fxAsset;
                // Polled on every call, and stays false until the asset reports loaded.
                _fxReady = Function.Call<bool>((Hash)(-8718333986571631532L), b);
            }
        }
        catch { }
    }

    private void SpawnFlame(int vehHandle, string fxName, float scale)
    {
        // Skipped until the asset is ready, so early pops still play the sound, apply the boost
        // and add heat, but show no flame.
        if (!_fxReady) return;

        // Up to three exhaust points or a single fallback point. An empty list spawns nothing.
        List<Vector3> pts = GetExhaustPositions(vehHandle);
        for (int i = 0; i < pts.Count; i++)
        {
            try
            {
                unchecked
                {
                    InputArgument[] u = new InputArgument[1];
                    u[0] = _fxAsset;
                    // The asset is selected again before each spawn, once per exhaust point.
                    Function.Call((Hash)(7798175403732277905L), u);

                    // Arguments are the name, the position, zero rotation, the scale and three
                    // false flags. The returned handle is discarded.
                    InputArgument[] a = new InputArgument[11];
                    a[0] = fxName;
                    a[1] = pts[i].X;
                    a[2] = pts[i].Y;
                    a[3] = pts[i].Z;
                    a[4] = 0f;
                    a[5] = 0f;
                    a[6] = 0f;
                    a[7] = scale;
                    a[8] = false;
                    a[9] = false;
                    a[10] = false;

                    Function.Call<int>((Hash)(2671361570822135507L), a);
                }
            }
            catch { }
        }
    }

    private List<Vector3> GetExhaustPositions(int vehHandle)
    {
        List<Vector3> list = new List<Vector3>();

        // Names are tried in order until three points are found.
        string[] names = new string[] { "exhaust", "exhaust_1", "exhaust_2", "exhaust_3", "exhaust_4", "exhaust_5", "exhaust_6" };
        try
        {
            for (int ni = 0; ni < names.Length; ni++)
            {
                try
                {
                    int boneIndex;
                    unchecked
                    {
                        InputArgument[] a = new InputArgument[2];
                        a[0] = vehHandle;
                        a[1] = names[ni];
                        boneIndex = Function.Call<int>((Hash)(-328455959687549766L), a);
                    }
                    // A negative index means the vehicle has no bone by that name.
                    if (boneIndex < 0) continue;

                    Vector3 p;
                    unchecked
                    {
                        InputArgument[] b = new InputArgument[2];
                        b[0] = vehHandle;
                        b[1] = boneIndex;
                        p = Function.Call<Vector3>((Hash)(4947482061849130808L), b);
                    }
                    // A zero vector is treated as no position and skipped.
                    if (p.X == 0f && p.Y == 0f && p.Z == 0f) continue;

                    list.Add(p);
                    if (list.Count >= 3) break;
                }
                catch { }
            }
        }
        catch { }

        // Falls back to a point computed from the vehicle with offset (0, -1.8, 0.15). If this
        // throws, the list stays empty.
        if (list.Count == 0)
        {
            try
            {
                Vector3 f;
                unchecked
                {
                    InputArgument[] a = new InputArgument[4];
                    a[0] = vehHandle;
                    a[1] = 0f;
                    a[2] = -1.8f;
                    a[3] = 0.15f;
                    f = Function.Call<Vector3>((Hash)(1772715284438788168L), a);
                }
                list.Add(f);
            }
            catch { }
        }

        return list;
    }

    private void ApplyBoost(int vehHandle)
    {
        try
        {
            // Each check returns without a boost. A throw in the air or orientation check is
            // ignored, but a throw while reading speed ends the method through the outer catch.
            if (_nitroGround)
            {
                try
                {
                    unchecked
                    {
                        InputArgument[] a = new InputArgument[1];
                        a[0] = vehHandle;
                        bool inAir = Function.Call<bool>((Hash)(-8615887549129162570L), a);
                        if (inAir) return;
                    }
                }
                catch { }
            }

            try
            {
                unchecked
                {
                    InputArgument[] a = new InputArgument[1];
                    a[0] = vehHandle;
                    bool upsideDown = Function.Call<bool>((Hash)(2142966313329761649L), a);
                    if (upsideDown) return;
                }
            }
            catch { }

            float cur;
            unchecked
            {
                InputArgument[] a = new InputArgument[1];
                a[0] = vehHandle;
                cur = Function.Call<float>((Hash)(-3097496156443098769L), a);
            }
            // With the default MinSpeed of 1.0, a car at rest or barely moving gets nothing.
            if (cur < _nitroMin) return;

            // That speed has no sign: a reversing car, whose forward speed is below 0, gets no
            // boost rather than being set going forward.
            unchecked
            {
                InputArgument[] a = new InputArgument[2];
                a[0] = vehHandle;
                a[1] = true;
                if (Function.Call<Vector3>((Hash)(-7310063430528173299L), a).Y < 0f) return;
            }

            // Example: 50 + 3.5 gives 53.5, while 118 + 3.5 is capped at the default MaxSpeed of
            // 120. A car already past MaxSpeed keeps its speed.
            float target = cur + _nitroAdd;
            if (target > _nitroMax) target = Math.Max(_nitroMax, cur);

            unchecked
            {
                InputArgument[] b = new InputArgument[2];
                b[0] = vehHandle;
                // The capped target is passed along with the handle as the new value.
                b[1] = target;
                Function.Call((Hash)(-6101071032835299883L), b);
            }
        }
        catch { }
    }

    private void PlaySound(int vehHandle)
    {
        try
        {
            unchecked
            {
                // On each pop, plays _sndName from _sndSet with the vehicle handle. The leading -1
                // and the trailing false and 0 are passed as given.
                InputArgument[] a = new InputArgument[6];
                a[0] = -1;
                a[1] = _sndName;
                a[2] = vehHandle;
                a[3] = _sndSet;
                a[4] = false;
                a[5] = 0;
                Function.Call((Hash)(-1846684210194370067L), a);
            }
        }
        catch { }
    }

    /// <summary>
    /// Leaves _lastPop and _modCache alone, so the pop cooldown keeps running and cached results
    /// survive. On the next drive, the vehicle-change block in OnTick clears the timers.
    /// </summary>
    private void Reset()
    {
        _curVehHandle = -1;
        _heat = 0f;
        _burning = false;
        _keyHeld = false;
    }
}
