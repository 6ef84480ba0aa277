using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using Xunit;

// The stand-in's world is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives TurboPopMod as the runtime does, through the stand-in host, and reads what the game
/// showed. Frames are Host.FrameMs (10 ms) apart.
/// </summary>
public class TurboPopModTests
{
    /// <summary>
    /// A new world and game folder whose scripts/TurboPopMod.ini is the shipped file followed by
    /// the extra lines, which override it, then the script as the runtime creates it.
    /// </summary>
    private static void Start(string extra)
    {
        Host.Reset();
        string game = Path.Combine(Path.GetTempPath(), "TurboPopModTests");
        Directory.CreateDirectory(Path.Combine(game, "scripts"));
        string shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TurboPopMod.ini"));
        File.WriteAllText(Path.Combine(game, "scripts", "TurboPopMod.ini"), shipped + "\n" + extra);
        Environment.CurrentDirectory = game;
        new TurboPopMod();
    }

    /// <summary>
    /// The player drives a moddable car with the turbo at 20 m/s, after frames that load the
    /// effects.
    /// </summary>
    private static Vehicle Car(string model = "ADDER", int vehicleClass = 7)
    {
        Vehicle v = Host.Drive(model, vehicleClass);
        v.Turbo = true;
        v.Mods[11] = 4;
        v.Speed = 20f;
        Host.Run(20);
        return v;
    }

    private static void Press(Keys key = Keys.X)
    {
        Host.Key(key, true);
        Host.Key(key, false);
    }

    private static List<Effect> Burns()
    {
        return Host.Effects.FindAll(e => e.Scale == 0.9f);
    }

    [Fact]
    public void SettingsComeFromTheIniWithItsClampsAndFallbacks()
    {
        // Key names ignore case, and a CooldownMs under 30 is raised to 30.
        Start("[General]\nActivationKey=f5\n[Pop]\nCooldownMs=1\n[Sound]\nName=Pop_1\nSet=MySet");
        Car();
        Press(Keys.X);
        Assert.Empty(Host.Sounds);
        Host.Key(Keys.F5, true);
        Host.Run(100);
        Assert.Equal(4, Host.Sounds.Count);
        Assert.Equal(30, Host.Sounds[1].Time - Host.Sounds[0].Time);
        Assert.Equal("Pop_1", Host.Sounds[0].Name);
        Assert.Equal("MySet", Host.Sounds[0].Set);

        // An unknown key name gives X. One pop's 150 heat is capped at MaxHeat 100, and BurnStop
        // 90 at or above BurnStart 80 gives 48, which heat falling 10 a second reaches in 5.2 s.
        Start("[General]\nActivationKey=NoSuchKey\n[Heat]\nHeatPerPop=150\nBurnStart=80\nBurnStop=90");
        Car();
        int pressed = Game.GameTime;
        Press();
        Host.Run(7000);
        Assert.Single(Host.Sounds);
        Assert.InRange(Burns()[Burns().Count - 1].Time - pressed, 5110, 5200);
    }

    [Fact]
    public void APressPopsFlamesAtTheExhaustsWithSoundAndBoost()
    {
        Start("");
        Vehicle v = Car();
        v.Position = new Vector3(10f, 20f, 5f);
        v.Bones.Add("exhaust", new Vector3(0.5f, -2f, 0.25f));
        v.Bones.Add("exhaust_1", new Vector3(-0.5f, -2f, 0.25f));
        v.Bones.Add("exhaust_3", new Vector3(1f, -2f, 0.5f));
        v.Bones.Add("exhaust_4", new Vector3(-1f, -2f, 0.5f));
        Press();

        // Three points at most, in the order the bone names are tried.
        Assert.Equal(3, Host.Effects.Count);
        Assert.Equal(new Vector3(10.5f, 18f, 5.25f), Host.Effects[0].Position);
        Assert.Equal(new Vector3(11f, 18f, 5.5f), Host.Effects[2].Position);
        Assert.Equal("core", Host.Effects[0].Asset);
        Assert.Equal("veh_backfire", Host.Effects[0].Name);
        Assert.Equal(1.2f, Host.Effects[0].Scale);
        Assert.Single(Host.Sounds);
        Assert.Equal("Explosion_9", Host.Sounds[0].Name);
        Assert.Equal(v.Handle, Host.Sounds[0].Entity);
        Assert.Equal("HUD_FRONTEND_DEFAULT_SOUNDSET", Host.Sounds[0].Set);
        Assert.Equal(23.5f, v.Speed);

        Host.Run(100);
        Press();
        Assert.Single(Host.Sounds);
        Host.Run(20);
        Press();
        Assert.Equal(2, Host.Sounds.Count);

        // With no exhaust bone the flame comes at the fixed offset behind the vehicle.
        Car();
        Press();
        Assert.Equal(new Vector3(0f, -1.8f, 0.15f), Host.Effects[Host.Effects.Count - 1].Position);
    }

    [Fact]
    public void HoldingTheKeyRepeatsPopsUntilRelease()
    {
        Start("");
        Car();
        Host.Key(Keys.X, true);
        Host.Run(400);
        Assert.Equal(4, Host.Sounds.Count);
        Assert.Equal(120, Host.Sounds[3].Time - Host.Sounds[2].Time);
        Host.Key(Keys.X, false);
        Host.Run(400);
        Assert.Equal(4, Host.Sounds.Count);

        Start("[General]\nHoldToRepeat=false");
        Car();
        Host.Key(Keys.X, true);
        Host.Run(400);
        Assert.Single(Host.Sounds);
        Host.Key(Keys.X, false);
        Press();
        Assert.Equal(2, Host.Sounds.Count);
    }

    [Fact]
    public void HeatFromPopsKeepsASteadyFlameUntilItCools()
    {
        Start("");
        Car();
        int start = Game.GameTime;
        Host.Key(Keys.X, true);
        Host.Run(1200);
        Host.Key(Keys.X, false);
        Host.Run(6000);

        // Pops every 120 ms add 8 and cooling takes 1.2 between them, so the ninth pop (at 960
        // ms) passes 60. From 76 at the last pop, heat falls to 35 in 4.1 s.
        List<Effect> burns = Burns();
        Assert.Equal(start + 960, burns[0].Time);
        for (int i = 1; i < burns.Count; i++) Assert.Equal(90, burns[i].Time - burns[i - 1].Time);
        Assert.InRange(burns[burns.Count - 1].Time - start, 5200, 5310);

        Start("[Burn]\nEnabled=false");
        Car();
        Host.Key(Keys.X, true);
        Host.Run(1200);
        Assert.Empty(Burns());
    }

    [Fact]
    public void OnlyTheDriverOfASoundRoadVehicleMayPop()
    {
        List<Action<Vehicle>> refused = new List<Action<Vehicle>>
        {
            v => v.Class = 14, v => v.Class = 15, v => v.Class = 16, v => v.Class = 21, v => v.Class = 13,
            v => v.Dead = true, v => v.OnFire = true, v => v.UpsideDown = true, v => v.InWater = true,
            v => v.EngineHealth = 0f, v => v.BodyHealth = 0f, v => Host.Seat = 0, v => Host.Vehicle = null,
        };
        foreach (Action<Vehicle> setUp in refused)
        {
            Start("");
            setUp(Car());
            Press();
            Assert.Empty(Host.Sounds);
        }

        Start("[Vehicle]\nExcludeBicycles=false");
        Car("BMX", 13);
        Press();
        Assert.Single(Host.Sounds);

        // Leaving the seat drops heat, the flame and the held key at once; coming back brings none
        // of them back.
        Start("");
        Car();
        Host.Key(Keys.X, true);
        Host.Run(1200);
        Host.Seat = 0;
        Host.Run(10);
        int burns = Burns().Count;
        int pops = Host.Sounds.Count;
        Host.Run(500);
        Host.Seat = -1;
        Host.Run(500);
        Assert.True(burns > 0);
        Assert.Equal(burns, Burns().Count);
        Assert.Equal(pops, Host.Sounds.Count);
    }

    [Fact]
    public void WithoutTheTurboOnlyExemptVehiclesPop()
    {
        Start("");
        Car().Turbo = false;
        Press();
        Assert.Empty(Host.Sounds);

        Vehicle emergency = Car("AMBULANCE2", 18);
        emergency.Turbo = false;
        Press();
        Vehicle listed = Car("police", 7);
        listed.Turbo = false;
        Press();
        Vehicle unmoddable = Car();
        unmoddable.Turbo = false;
        unmoddable.Mods.Clear();
        Press();
        Assert.Equal(3, Host.Sounds.Count);

        // Listed names are trimmed and matched without regard to case; empty entries are skipped.
        Start("[Turbo]\nBypassModels=zentorno,, adder");
        Car().Turbo = false;
        Press();
        Car("POLICE", 7).Turbo = false;
        Press();
        Assert.Single(Host.Sounds);

        Start("[Turbo]\nRequireTurbo=false");
        Car().Turbo = false;
        Press();
        Assert.Single(Host.Sounds);
    }

    [Fact]
    public void TheBoostNeedsGroundAndMinSpeedAndStopsAtMaxSpeed()
    {
        Start("");
        Vehicle v = Car();
        v.InAir = true;
        Press();
        Assert.Equal(20f, v.Speed);
        v.InAir = false;
        v.Speed = 0.5f;
        Host.Run(200);
        Press();
        Assert.Equal(0.5f, v.Speed);
        v.Speed = 118f;
        Host.Run(200);
        Press();
        Assert.Equal(120f, v.Speed);
        // Reversing at 20 m/s, the pop gives no boost.
        v.Speed = -20f;
        Host.Run(200);
        Press();
        Assert.Equal(-20f, v.Speed);
        Assert.Equal(4, Host.Sounds.Count);

        Start("[Nitro]\nGroundOnly=false");
        v = Car();
        v.InAir = true;
        Press();
        Assert.Equal(23.5f, v.Speed);
    }

    [Fact]
    public void UntilTheAssetLoadsAPopHasNoFlame()
    {
        Start("");
        Vehicle v = Host.Drive("ADDER", 7);
        v.Turbo = true;
        v.Mods[11] = 4;
        v.Speed = 20f;
        Host.Run(10);
        Press();
        Assert.Empty(Host.Effects);
        Assert.Single(Host.Sounds);
        Assert.Equal(23.5f, v.Speed);

        Host.Run(1000);
        Press();
        Assert.Single(Host.Effects);
        Assert.Equal(new[] { "core" }, Host.AssetRequests);
    }
}
