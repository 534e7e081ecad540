/*
 * STAND-IN, not the real host. The part of BepInEx 6 (IL2CPP) the plug-in uses: the [BepInPlugin]
 * attribute, Paths.PluginPath, BasePlugin (Load, Log, AddComponent) and ManualLogSource, which
 * writes each line to the console and appends it to a log file. The namespaces the plug-in only
 * imports (Configuration, Core.Logging.Interpolation, Unity.IL2CPP.Utils) hold one empty type each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx
{
    /// <summary>Marks the plug-in class: its id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    /// <summary>Folders BepInEx knows; the loader (the game stand-in) sets the plug-in folder.</summary>
    public static class Paths
    {
        public static string PluginPath { get; set; } = AppContext.BaseDirectory;
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>
    /// A named log source. Each line reads "[Level  :Source] text" and goes to the console and, when a
    /// file was given, is appended to it and flushed at once. Sources writing the same file share one
    /// writer; one lock orders all lines.
    /// </summary>
    public class ManualLogSource : IDisposable
    {
        private static readonly object trava = new object();
        private static readonly Dictionary<string, StreamWriter> arquivos = new Dictionary<string, StreamWriter>(StringComparer.Ordinal);
        private readonly string caminho;

        public string SourceName { get; }

        public ManualLogSource(string sourceName, string logPath)
        {
            SourceName = sourceName;
            caminho = string.IsNullOrEmpty(logPath) ? null : Path.GetFullPath(logPath);
        }

        public void Log(LogLevel level, object data)
        {
            var linha = $"[{Nome(level),-7}:{SourceName,10}] {data}";
            lock (trava)
            {
                Console.Out.WriteLine(linha);
                Console.Out.Flush();
                if (caminho == null) return;
                try
                {
                    if (!arquivos.TryGetValue(caminho, out var w))
                    {
                        var pasta = Path.GetDirectoryName(caminho);
                        if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
                        var fluxo = new FileStream(caminho, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                        w = new StreamWriter(fluxo, new UTF8Encoding(false)) { AutoFlush = true };
                        arquivos[caminho] = w;
                    }
                    w.WriteLine(linha);
                }
                catch (Exception e) { Console.Error.WriteLine($"[ManualLogSource] {caminho}: {e.Message}"); }
            }
        }

        private static string Nome(LogLevel l) => l switch
        {
            LogLevel.Fatal => "Fatal",
            LogLevel.Error => "Error",
            LogLevel.Warning => "Warning",
            LogLevel.Message => "Message",
            LogLevel.Info => "Info",
            LogLevel.Debug => "Debug",
            _ => l.ToString(),
        };

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        /// <summary>Closes this source's file; a later line opens it again.</summary>
        public void Dispose()
        {
            if (caminho == null) return;
            lock (trava)
                if (arquivos.Remove(caminho, out var w)) w.Dispose();
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Logging;

    /// <summary>Base of an IL2CPP plug-in: the loader sets Log and calls Load once.</summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; set; }

        public abstract void Load();

        /// <summary>
        /// Adds a component of type T on a new GameObject kept across scenes; its Update then runs
        /// every frame of Hospedeiro.Motor.
        /// </summary>
        public T AddComponent<T>() where T : UnityEngine.Component, new()
        {
            var go = new UnityEngine.GameObject(typeof(T).FullName) { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Only the namespace is imported by the plug-in.</summary>
    public class ConfigFile { }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>Only the namespace is imported by the plug-in; its interpolated strings go to LogX(object).</summary>
    public class BepInExLogInterpolatedStringHandler { }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Only the namespace is imported by the plug-in.</summary>
    public static class MonoBehaviourExtensions { }
}
