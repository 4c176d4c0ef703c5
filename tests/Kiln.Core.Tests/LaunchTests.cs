using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Kiln.Core.Tests;

/// <summary>
/// Launching through Launcher.Launch with this machine's Java and the stand-in game of
/// stubs/GameStub.java, which prints its arguments and exits. Launch sets the selected instance,
/// so these share the settings tests' collection.
/// </summary>
[Collection("Shared state")]
public class LaunchTests
{
    /// <summary>This machine's Java as a JDK lays it out (bin/java), not the /usr/bin link.</summary>
    static readonly string Java = new FileInfo("/usr/bin/java").ResolveLinkTarget(true)?.FullName ?? "/usr/bin/java";

    /// <summary>The stand-in compiled with this machine's JDK into a jar, once per test run.</summary>
    static readonly Lazy<string> StubJar = new(() =>
    {
        // Found from this source file, since the build output may live outside the checkout.
        var root = Path.Combine(SourceFolder(), "..", "..");
        var classes = TestEnvironment.NewFolder("stub-classes");
        using (var javac = Process.Start("/usr/bin/javac", ["-d", classes, Path.Combine(root, "stubs", "GameStub.java")]))
        {
            javac.WaitForExit();
            Assert.Equal(0, javac.ExitCode);
        }

        var jar = Path.Combine(TestEnvironment.NewFolder("stub-jar"), "GameStub.jar");
        ZipFile.CreateFromDirectory(classes, jar);
        return jar;
    });

    static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    static readonly Account Steve = new() { Kind = Account.AccountKind.Offline, Name = "Steve", Uuid = Account.OfflineUuid("Steve") };

    /// <summary>An instance whose version JSON names the stand-in and whose setup names this machine's Java.</summary>
    static McInstance NewInstance(string gameArgs = "", string releaseTime = "2024-06-13T08:24:03+00:00", string name = "Stub")
    {
        var folder = TestEnvironment.NewFolder("launch");
        var dir = Path.Combine(folder, "versions", name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, name + ".json"), $$"""
            {"id": "{{name}}", "type": "release", "releaseTime": "{{releaseTime}}", "mainClass": "GameStub",
             "javaVersion": {"component": "java-runtime-gamma", "majorVersion": 17},
             "arguments": {"game": ["--username", "${auth_player_name}", "--uuid", "${auth_uuid}", "--gameDir", "${game_directory}"]} }
            """);
        File.Copy(StubJar.Value, Path.Combine(dir, name + ".jar"));
        var instance = new McInstance(folder, name);
        // 1 GB keeps -Xms (half, at least 512 MB) below -Xmx.
        var setup = new LauncherSettings.InstanceSetup { JavaPath = Java, MemoryGB = 1, GameArgs = gameArgs };
        LauncherSettings.Shared.SaveInstanceSetup(setup, instance.Dir);
        return instance;
    }

    /// <summary>Launches and waits for OnExit; <paramref name="whileRunning"/> acts on the running game first.</summary>
    static async Task<(GameProcess Game, GameProcess Exited)> Play(McInstance instance, Action<GameProcess>? whileRunning = null)
    {
        var exited = new TaskCompletionSource<GameProcess>(TaskCreationOptions.RunContinuationsAsynchronously);
        var game = await Launcher.Launch(instance, Steve, new LaunchOptions(), new Job("Play"), new LaunchCallbacks { OnExit = exited.SetResult });
        Assert.NotNull(game);
        whileRunning?.Invoke(game);
        return (game, await exited.Task.WaitAsync(TimeSpan.FromSeconds(60)));
    }

    [Fact]
    public async Task PlayRunsTheGameWithItsOutputInTheLogAndAddsPlayTime()
    {
        var instance = NewInstance();
        var (game, exited) = await Play(instance);

        Assert.Same(game, exited);
        Assert.Equal((GameProcess.GameState.Exited, 0), (exited.State, exited.ExitCode));
        // The stand-in printed the game arguments: the offline player and the instance's game folder.
        var lines = exited.Lines;
        Assert.Equal("Steve", lines[lines.ToList().IndexOf("--username") + 1]);
        Assert.Contains(instance.GameDir, lines);
        Assert.Contains("Steve", File.ReadAllText(exited.LogFilePath!));
        Assert.Equal(Java, exited.Java!.Path);
        Assert.Null(exited.Secret);
        Assert.Contains("GameStub --username Steve", exited.CommandLine);
        Assert.True(instance.Setup.PlayTime > 0);
        Assert.NotNull(instance.Setup.LastPlayed);
        Assert.Equal(instance.Name, LauncherSettings.Shared.SelectedInstance);
    }

    [Fact]
    public async Task ANonZeroExitIsACrashButAKilledGameIsNot()
    {
        var (_, crashed) = await Play(NewInstance("--exit 3"));
        Assert.Equal((GameProcess.GameState.Crashed, 3), (crashed.State, crashed.ExitCode));

        var (_, killed) = await Play(NewInstance("--wait"), game =>
        {
            // Killed once the stand-in has printed its last argument and is waiting.
            SpinWait.SpinUntil(() => game.Lines.Contains("--wait"), TimeSpan.FromSeconds(30));
            game.Kill();
        });
        Assert.NotEqual(0, killed.ExitCode);
        Assert.Equal(GameProcess.GameState.Exited, killed.State);
    }

    [Fact]
    public async Task PlayVariantsReachTheExportedScriptAndNothingStarts()
    {
        async Task<string> Export(McInstance instance, LaunchOptions options)
        {
            var script = Path.Combine(TestEnvironment.NewFolder("script"), "launch.bat");
            options.ExportScript = script;
            Assert.Null(await Launcher.Launch(instance, Steve, options, new Job("Export"), new LaunchCallbacks { OnExit = _ => Assert.Fail("started") }));
            // Read as bytes, so a byte-order mark, which cmd.exe would run as part of the first
            // command, stays in the text.
            return Encoding.UTF8.GetString(File.ReadAllBytes(script));
        }

        var instance = NewInstance();
        var demo = await Export(instance, new LaunchOptions { Demo = true });
        Assert.StartsWith("@echo off\r\n", demo, StringComparison.Ordinal);
        Assert.Contains($"cd /d \"{instance.GameDir}\"\r\n\"{Java}\" ", demo);
        Assert.Contains("\"GameStub\" \"--username\" \"Steve\"", demo);
        Assert.Contains("\"--demo\"", demo);
        // Exporting records no play: the instance was never started or selected.
        Assert.Null(instance.Setup.LastPlayed);

        // A world link opens the world and drops the server the instance would otherwise join.
        LauncherSettings.Shared.SaveInstanceSetup(new LauncherSettings.InstanceSetup { JavaPath = Java, MemoryGB = 1, ServerEnter = "play.example.org" }, instance.Dir);
        var world = await Export(instance, LaunchLink.Parse("kiln://launch/Stub?world=My%20World")!.Options());
        Assert.Contains("\"--quickPlaySingleplayer\" \"My World\"", world);
        Assert.DoesNotContain("play.example.org", world);
        Assert.Contains("\"--quickPlayMultiplayer\" \"mc.example.org:25566\"", await Export(instance, LaunchLink.Parse("kiln://launch/Stub?server=mc.example.org:25566")!.Options()));

        // Before quick play (April 2023) a server is passed as host and port.
        var old = await Export(NewInstance(releaseTime: "2019-12-10T10:18:42+00:00"), new LaunchOptions { ServerIp = "mc.example.org:25566", World = null });
        Assert.Contains("\"--server\" \"mc.example.org\" \"--port\" \"25566\"", old);
    }

    [Fact]
    public async Task PrecheckRefusesBeforeAnythingRuns()
    {
        async Task<string> Refusal(McInstance instance, Account account) =>
            (await Assert.ThrowsAsync<LauncherException>(() => Launcher.Launch(instance, account, new LaunchOptions(), new Job("Play"), new LaunchCallbacks { OnExit = _ => { } }))).Message;

        Assert.Contains("!", await Refusal(NewInstance(name: "Bang!"), Steve));
        var broken = new McInstance(TestEnvironment.NewFolder("broken"), "Missing");
        Assert.Contains(broken.Error!, await Refusal(broken, Steve));
        var quoted = new Account { Kind = Account.AccountKind.Offline, Name = "Ste\"ve", Uuid = Account.OfflineUuid("Ste\"ve") };
        Assert.Equal(AccountStore.ValidateOffline(quoted.Name), await Refusal(NewInstance(), quoted));
    }

    [Fact]
    public async Task ThisMachinesJavaIsInspectedAndChosenForAnInstanceWithoutOne()
    {
        var java = JavaManager.Inspect(Java);
        Assert.NotNull(java);
        Assert.Equal(Java, java.Path);
        Assert.Equal(ArchInfo.Native, java.Arch);
        Assert.StartsWith(java.Major + ".", java.Version);
        // Something that runs but isn't Java, and nothing at all.
        Assert.Null(JavaManager.Inspect("/bin/sh"));
        Assert.Null(JavaManager.Inspect(Path.Combine(TestEnvironment.Root, "no-java")));

        // With no Java set anywhere, a found one that fits the version's requirement is used.
        var instance = NewInstance();
        LauncherSettings.Shared.SaveInstanceSetup(new LauncherSettings.InstanceSetup(), instance.Dir);
        var chosen = await JavaManager.Select(instance, new Job("Java"));
        Assert.True(chosen.Compatible(instance.JavaMajor));
        Assert.Contains(chosen, await JavaManager.Search());
    }

    [Fact]
    public async Task AnOfflineSkinIsServedAsAuthlibInjectorAsksForIt()
    {
        // A checked authlib-injector jar is used without going online.
        File.WriteAllBytes(Path.Combine(Paths.Support, "authlib-injector.jar"), [1]);
        File.WriteAllBytes(Path.Combine(Paths.Support, "authlib-injector.checked"), []);
        var png = new byte[28];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 64, 0, 0, 0, 64, 7 }.CopyTo(png, 0);
        var alex = new Account
        {
            Kind = Account.AccountKind.Offline, Name = "Alex", Uuid = Account.OfflineUuid("Alex"),
            Skin = new Account.OfflineSkin { File = Skins.ImportSkin(png), Slim = true },
        };

        var login = await AccountStore.Shared.Login(alex);
        var agent = login.JvmArgs.Single(a => a.StartsWith("-javaagent:"));
        var root = agent[(agent.IndexOf('=') + 1)..];
        Assert.StartsWith("http://127.0.0.1:", root);

        using var http = new HttpClient();
        var meta = Json.Parse(await http.GetByteArrayAsync(root));
        // The metadata is also prefetched into the JVM arguments, so authlib-injector needn't ask.
        Assert.Contains("-Dauthlibinjector.yggdrasil.prefetched=" + Convert.ToBase64String(meta.Data()), login.JvmArgs);
        Assert.Contains("127.0.0.1", meta["skinDomains"].Array.Select(d => d.String));

        var profile = Json.Parse(await http.GetByteArrayAsync(root + "sessionserver/session/minecraft/profile/" + alex.Uuid + "?unsigned=false"));
        Assert.Equal("Alex", profile["name"].String);
        var property = profile["properties"].Array.Single(p => p["name"].String == "textures");
        var value = property["value"].String!;
        using var key = RSA.Create();
        key.ImportFromPem(meta["signaturePublickey"].String);
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(value), Convert.FromBase64String(property["signature"].String!), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
        var skin = Json.Parse(Convert.FromBase64String(value))["textures"]["SKIN"];
        Assert.Equal("slim", skin["metadata"]["model"].String);
        Assert.Equal(png, await http.GetByteArrayAsync(skin["url"].String));

        var unknown = await http.GetAsync(root + "sessionserver/session/minecraft/profile/" + Account.OfflineUuid("Nobody"));
        Assert.Equal(System.Net.HttpStatusCode.NoContent, unknown.StatusCode);
    }
}
