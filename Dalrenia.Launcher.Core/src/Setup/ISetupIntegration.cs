/*
 * Contract for installing a given version into an install layout and removing it.
 */
using Dalrenia.Launcher.Core.Updates;

namespace Dalrenia.Launcher.Core.Setup;

public interface ISetupIntegration
{
    void Install(InstallLayout layout, string version);
    void Remove(InstallLayout layout);
}
