using Clap.Platform;
using Microsoft.ML.OnnxRuntime;
using Vortice.DXGI;

namespace Clap.Media.Ml;

/// <summary>
/// Where the models live and how a session is opened.
/// </summary>
/// <remarks>
/// A missing model is a state the surface reports, not an error it throws.
/// </remarks>
internal static class MlRuntime
{
    public const string Category = "ml";

    /// <summary>An environment override for where the models are, for development and testing.</summary>
    public const string DirectoryVariable = "CLAP_MODELS_DIR";

    /// <summary>
    /// Forces the CPU provider. For when DirectML is the thing being debugged, or to see what a machine
    /// without a good GPU gets.
    /// </summary>
    public const string CpuVariable = "CLAP_ML_CPU";

    /// <summary>Where to look for a model: the override, else the exe's folder, then the app's models folder.</summary>
    public static IReadOnlyList<string> Folders()
    {
        // An empty variable counts as unset; a set one replaces both default folders instead of
        // adding to them.
        if (Environment.GetEnvironmentVariable(DirectoryVariable) is { Length: > 0 } folder)
            return [folder];

        return [Path.Combine(AppContext.BaseDirectory, "models"), AppPaths.Models];
    }

    /// <summary>The first existing copy of a model, or <c>null</c> - with why, for the surface to show.</summary>
    public static string? Find(string file, out string why)
    {
        var folders = Folders();
        foreach (var folder in folders)
        {
            var path = Path.Combine(folder, file);
            // why is set to empty on success because it's an out parameter and has to be assigned
            // on every path.
            if (File.Exists(path)) { why = ""; return path; }
        }

        // The message lists every folder searched, so the reported state says where the file was
        // expected.
        why = file + " isn't in " + string.Join(" or ", folders);
        return null;
    }

    /// <summary>The first adapter's name, for saying what a model runs on.</summary>
    public static string AdapterName()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Adapter 0 is the one DirectML is given as device 0 in Open, so the name matches the
            // device used.
            factory.EnumAdapters1(0, out var adapter).CheckError();
            using (adapter)
                return adapter.Description1.Description;
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            // A failed query only costs the label; it never stops a session that already opened.
            return "GPU";
        }
    }

    private static bool CpuOnly
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(CpuVariable);
            // Only the exact values "1" and "true" force the CPU; anything else, including "TRUE",
            // leaves the GPU allowed.
            return value is "1" or "true";
        }
    }

    private static SessionOptions Options()
    {
        var options = new SessionOptions
        {
            // Full graph optimisation: fusions and constant folding.
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,

            EnableMemoryPattern = false,

            // Sequential, with the intra-op pool not spinning, so a run doesn't take the whole machine.
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL
        };
        // Without spinning, idle intra-op threads sleep rather than busy-waiting between runs.
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        return options;
    }

    /// <summary>
    /// Open a model, DirectML first with a CPU fallback. Throws if the file can't be opened at all,
    /// which the caller turns into its reported state.
    /// </summary>
    public static InferenceSession Open(string path, bool allowGpu, out bool usesGpu, out string status)
    {
        if (allowGpu && !CpuOnly)
        {
            try
            {
                using var options = Options();
                // Device 0 is the first adapter, the same one AdapterName describes.
                options.AppendExecutionProvider_DML(0);
                var session = new InferenceSession(path, options);
                usesGpu = true;
                status = "DirectML (" + AdapterName() + ")";
                return session;
            }
            catch (Exception exception)
            {
                // Any failure to open on DirectML falls through to the CPU; only a CPU failure
                // reaches the caller.
                Log.Warn(Category, Path.GetFileName(path) + " didn't open on DirectML, trying the CPU: " + exception.Message);
            }
        }

        // Fresh options for the CPU session, because the DirectML provider was appended to the
        // earlier ones.
        using var cpu = Options();
        var cpuSession = new InferenceSession(path, cpu);
        usesGpu = false;
        status = "CPU";
        return cpuSession;
    }
}
