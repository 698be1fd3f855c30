/*
 * A game folder for one test: mod packages and plugin DLLs made on the spot, and starts of the
 * stand-in game (stubs/Host) in a process of its own, exactly as a user starts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Unity.Mono;
using CradleLoader.Loader.Packages;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace CradleLoader.Tests
{
    /// <summary>
    /// Gives each test its own temporary game folder with a Mods directory. It builds mod packages
    /// (a zip or a folder) and plugin assemblies in memory with Mono.Cecil, and runs the host as a
    /// separate dotnet process against that folder. Repo climbs from the test build folder to the
    /// solution, and HostDll and PackSampleMod take their paths from it. Start writes all input at
    /// once and keeps the process's combined stdout and stderr in Output. State and Package read
    /// the mods-state.xml left under StateDir, and Dispose removes the whole folder.
    /// </summary>
    internal sealed class GameFolder : IDisposable
    {
        public GameFolder()
        {
            // The folder name is "cl-test-" plus the first 8 hex digits of a new Guid, such as
            // cl-test-3f9a1c07 under the temp path; Mods is created up front so Pack can write
            // into it at once.
            Root = Path.Combine(Path.GetTempPath(), "cl-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(Root, "Mods"));
        }

        public string Root { get; }
        public string Mods => Path.Combine(Root, "Mods");
        public string Plugins => Path.Combine(Root, "BepInEx", "plugins");
        public string StateDir => Path.Combine(Root, "BepInEx", "CradleLoader");
        public string Output { get; private set; }

        /// <summary>The repository's root folder.</summary>
        public static string Repo
        {
            get
            {
                var repo = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(repo.FullName, "CradleLoader.sln"))) repo = repo.Parent;
                return repo.FullName;
            }
        }

        /// <summary>The built host, beside this test assembly's own build folder.</summary>
        public static string HostDll
        {
            get
            {
                var here = new DirectoryInfo(AppContext.BaseDirectory);
                // The host's folder mirrors the last two folders of the test build path: a base
                // directory ending in A/B gives stubs/Host/bin/A/B/Host.dll under the repository.
                return Path.Combine(Repo, "stubs", "Host", "bin", here.Parent.Name, here.Name, "Host.dll");
            }
        }

        /// <summary>Packs the sample mod (tests/SampleMod: its Package/ files and built assembly) as Mods/sample.cmod.</summary>
        public string PackSampleMod()
        {
            var package = Path.Combine(Repo, "tests", "SampleMod", "Package");
            // Keys are paths relative to Package/ with backslashes turned into forward slashes, so
            // entry names are the same on every platform.
            var files = Directory.GetFiles(package, "*", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetRelativePath(package, f).Replace('\\', '/'), File.ReadAllBytes);
            // The built SampleMod.dll is taken from the samplemod folder beside the tests; set
            // after the scan, it replaces any file of that name found under Package/.
            files["Assemblies/SampleMod.dll"] = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "samplemod", "SampleMod.dll"));
            return Pack("sample.cmod", files);
        }

        /// <summary>The host this folder's starts run: the repository's build unless a test gives another.</summary>
        public string Host { get; init; } = HostDll;

        /// <summary>Starts the game, feeds it the lines, and returns everything it printed once it quits.</summary>
        public string Start(string input = "", params string[] arguments)
        {
            // All three streams are redirected so that input can be fed in and everything printed
            // can be captured.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The update check's server is pointed at a closed port of this machine: it fails at once, off the network.
            start.Environment["UNITY_WEBREQUEST_HOSTS"] = Environment.GetEnvironmentVariable("UNITY_WEBREQUEST_HOSTS") ?? "cradleloader.example=127.0.0.1:9";
            // The host DLL and the game root are always the first two arguments, and any extra
            // arguments follow in order.
            start.ArgumentList.Add(Host);
            start.ArgumentList.Add(Root);
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            // Stderr is drained asynchronously while stdout is read synchronously, so a full pipe
            // on either stream cannot block the child while the other is being read.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing stdin marks the end of input once every line has been written.
            process.StandardInput.Close();
            // ReadToEnd returns only when the process closes stdout; stderr text is appended after
            // all of stdout, not interleaved with it.
            Output = process.StandardOutput.ReadToEnd() + error.Result;
            // The wait is capped at 120000 ms; past that the process is killed, and the output
            // already read is still returned.
            if (!process.WaitForExit(120000)) process.Kill();
            return Output;
        }

        /// <summary>The state the preloader wrote in this folder.</summary>
        public ModsState State()
        {
            // Reads the file again on each call, so the result reflects the most recent Start.
            return ModStateFile.Read(Path.Combine(StateDir, "mods-state.xml"));
        }

        /// <summary>
        /// Single throws when no record, or more than one record, has the id.
        /// </summary>
        public ModPackageRecord Package(string id) => State().Packages.Single(p => p.Id == id);

        /// <summary>Writes About/About.xml for a package.</summary>
        public static string About(string id, string version = "1.0.0", string gameVersion = null, params (string Id, string Min)[] dependencies)
        {
            // About("a", "2.0.0") with no other arguments yields <Mod Id="a"
            // Version="2.0.0"><Name>a</Name></Mod>.
            var text = new StringBuilder($"<Mod Id=\"{id}\" Version=\"{version}\"><Name>{id}</Name>");
            if (gameVersion != null) text.Append($"<GameVersion>{gameVersion}</GameVersion>");
            if (dependencies.Length > 0)
            {
                text.Append("<Dependencies>");
                // A null Min leaves out MinVersion: ("b", null) gives <Mod Id="b"/>, while ("c",
                // "1.2") gives <Mod Id="c" MinVersion="1.2"/>.
                foreach (var (dependency, min) in dependencies) text.Append(min == null ? $"<Mod Id=\"{dependency}\"/>" : $"<Mod Id=\"{dependency}\" MinVersion=\"{min}\"/>");
                text.Append("</Dependencies>");
            }
            return text.Append("</Mod>").ToString();
        }

        /// <summary>Writes a package as Mods/&lt;name&gt; (a .cmod zip, or a folder when the name has no .cmod).</summary>
        public string Pack(string name, IDictionary<string, byte[]> files)
        {
            var path = Path.Combine(Mods, name);
            // Any name containing ".cmod", not only one ending in it, is written as a zip.
            if (name.Contains(".cmod"))
            {
                // ZipArchiveMode.Create needs a new file, so an earlier package with the same name
                // is deleted first.
                if (File.Exists(path)) File.Delete(path);
                using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
                foreach (var file in files)
                {
                    using var stream = zip.CreateEntry(file.Key).Open();
                    stream.Write(file.Value);
                }
            }
            else
            {
                foreach (var file in files)
                {
                    // Keys containing '/' become subfolders, and each folder is created before its
                    // file is written.
                    var target = Path.Combine(path, file.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllBytes(target, file.Value);
                }
            }
            return path;
        }

        /// <summary>A package with an About.xml, one assembly and a file under each content root.</summary>
        public string Pack(string name, string about, string assembly = null)
        {
            var files = new Dictionary<string, byte[]>
            {
                ["About/About.xml"] = Encoding.UTF8.GetBytes(about),
                ["Res/img/a.png"] = new byte[] { 1, 2, 3 },
                ["Data/Texts/hello.txt"] = Encoding.UTF8.GetBytes("hello"),
            };
            // The assembly is built by Library and stored under Assemblies/<name>.dll.
            if (assembly != null) files[$"Assemblies/{assembly}.dll"] = Library(assembly);
            return Pack(name, files);
        }

        /// <summary>A class library with one public interface (no base class to resolve).</summary>
        public static byte[] Library(string name)
        {
            using var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name, ModuleKind.Dll);
            var module = assembly.MainModule;
            // The interface's namespace is the assembly name, so the type is <name>.IMarker.
            module.Types.Add(new TypeDefinition(name, "IMarker", TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract));
            using var output = new MemoryStream();
            assembly.Write(output);
            return output.ToArray();
        }

        /// <summary>A plain BepInEx plugin DLL whose plugin class logs "&lt;guid&gt; awake" from Awake.</summary>
        public static byte[] PluginLibrary(string guid, string version = "1.0.0", params (string Guid, string Range)[] dependencies)
        {
            // Dots in the guid become underscores in the assembly name and namespace: com.x.y
            // gives Plugin_com_x_y.
            var name = "Plugin_" + guid.Replace('.', '_');
            using var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0, 0, 0)), name, ModuleKind.Dll);
            var module = assembly.MainModule;
            var type = new TypeDefinition(name, "Plugin", TypeAttributes.Public | TypeAttributes.Class, module.ImportReference(typeof(BaseUnityPlugin)));
            module.Types.Add(type);
            var attribute = new CustomAttribute(module.ImportReference(typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) })));
            // The BepInPlugin(string, string, string) arguments are filled with the guid as both
            // GUID and name, then the version.
            foreach (var value in new[] { guid, guid, version }) attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, value));
            type.CustomAttributes.Add(attribute);
            foreach (var (dependency, range) in dependencies)
            {
                // Each pair adds one BepInDependency holding the dependency's guid and its range
                // string.
                var constructor = module.ImportReference(typeof(BepInDependency).GetConstructor(new[] { typeof(string), typeof(string) }));
                var depends = new CustomAttribute(constructor);
                depends.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, dependency));
                depends.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, range));
                type.CustomAttributes.Add(depends);
            }
            // The constructor only calls BaseUnityPlugin's non-public parameterless constructor,
            // so the type can be instantiated.
            var ctor = new MethodDefinition(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
            var il = ctor.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, module.ImportReference(typeof(BaseUnityPlugin).GetConstructor(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, Type.EmptyTypes)));
            il.Emit(OpCodes.Ret);
            type.Methods.Add(ctor);
            // Awake writes "<guid> awake" to standard output, where Start captures it in Output.
            var awake = new MethodDefinition("Awake", MethodAttributes.Private, module.TypeSystem.Void);
            il = awake.Body.GetILProcessor();
            il.Emit(OpCodes.Ldstr, guid + " awake");
            il.Emit(OpCodes.Call, module.ImportReference(typeof(Console).GetMethod("WriteLine", new[] { typeof(string) })));
            il.Emit(OpCodes.Ret);
            type.Methods.Add(awake);
            using var output = new MemoryStream();
            assembly.Write(output);
            return output.ToArray();
        }

        public void Dispose()
        {
            // An IOException while deleting is swallowed, so a file still held open does not fail
            // the test that disposes the folder.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
