// Stands in for MelonLoader: the melon base classes with their lifecycle, the logger and the assembly attributes.
using System.Reflection;

namespace MelonLoader;

public abstract class MelonBase
{
    private MelonLogger.Instance? _logger;

    /// <summary>The melon's MelonInfo, read from its assembly.</summary>
    private MelonInfoAttribute? Info => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();

    public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);

    public virtual void OnInitializeMelon() { }
    public virtual void OnDeinitializeMelon() { }
}

public abstract class MelonMod : MelonBase
{
    public virtual void OnUpdate() { }
    public virtual void OnGUI() { }
}

public static class MelonLogger
{
    public static void Msg(string message) => Write(null, null, message);
    public static void Warning(string message) => Write(null, "WARNING", message);

    internal static void Write(string? section, string? level, string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] " + (section is null ? "" : $"[{section}] ") +
                   (level is null ? "" : $"[{level}] ") + message;
        // Writes only to the console; MelonLoader also writes each line to its log file.
        lock (typeof(MelonLogger)) Console.WriteLine(line);
    }

    public sealed class Instance
    {
        public Instance(string name) => Name = name;
        public string Name { get; }
        public void Msg(string message) => Write(Name, null, message);
        public void Warning(string message) => Write(Name, "WARNING", message);
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }

    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string? developer = null, string? name = null) { }
}
