/*
 * Contract for a scan module: name, description, whether it needs elevation, and a cancellable
 * asynchronous run.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BelveVan.Core.Scanning
{
    public interface IScanModule
    {
        string Name { get; }
        string Description { get; }
        bool RequiresElevation { get; }
        Task RunAsync(ScanContext context, ModuleRun run, CancellationToken cancellationToken);
    }
}
