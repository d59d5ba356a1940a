using System.Reflection;
using Clap.Core;

namespace Clap.Platform;

/// <summary>
/// Which account service this copy signs in to, as <see cref="ServiceConfig.Resolve"/> decides
/// it: a release build names the feed it was published to in its assembly metadata
/// (<c>[assembly: AssemblyMetadata("UpdateFeed", "https://…")]</c>), and a build without one is a
/// development copy that reads the service from the environment.
/// </summary>
public static class StoredSignIn
{
    public const string FeedKey = "UpdateFeed";

    /// <summary>The service for the given assembly's build (the entry assembly when none is given).</summary>
    public static ServiceConfig.Choice Service(Assembly? assembly = null) =>
        ServiceConfig.Resolve(BakedFeed(assembly ?? Assembly.GetEntryAssembly()), Environment.GetEnvironmentVariable);

    /// <summary>The feed baked into the assembly, or null.</summary>
    public static string? BakedFeed(Assembly? assembly) =>
        assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(m => m.Key == FeedKey)?.Value;
}
