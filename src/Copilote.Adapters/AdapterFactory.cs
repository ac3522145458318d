/*
 * Turns command-line arguments into a simulator adapter. Mode reads the value after --mode and
 * defaults to auto, then Create maps that string to an adapter, with auto taking the same
 * SimConnect path as msfs. LogDirectory builds a per-user log folder path.
 */
using Copilote.Core;

namespace Copilote.Adapters;

public static class AdapterFactory
{
    public static ISimulatorAdapter Create(string mode) => mode switch
    {
        "demo" => new DemoAdapter(),
        "msfs" or "auto" => new SimConnectAdapter(),
        "xplane12" => new XPlane12Adapter(),
        _ => throw new ArgumentException("Mode attendu : auto, msfs, demo ou xplane12.")
    };

    public static string Mode(string[] args)
    {
        var index = Array.IndexOf(args, "--mode");
        if (index < 0) return "auto";
        // A trailing --mode with no value after it is an error rather than a fallback to auto.
        if (index + 1 >= args.Length) throw new ArgumentException("Valeur manquante après --mode.");
        // Lowercased so that input such as "MSFS" matches Create's lowercase cases.
        return args[index + 1].ToLowerInvariant();
    }

    public static string LogDirectory
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (!OperatingSystem.IsWindows())
            {
                var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                // A relative XDG_DATA_HOME is ignored, and the local application data folder is
                // kept.
                if (dataHome != null && Path.IsPathFullyQualified(dataHome)) root = dataHome;
            }
            // If no usable root was found, the temp folder is the last fallback.
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            return Path.Combine(root, "CopiloteVR", "logs");
        }
    }
}
