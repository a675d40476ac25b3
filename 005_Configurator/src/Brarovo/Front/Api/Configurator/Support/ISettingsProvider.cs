using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Configurator.Support
{
    /// <summary>
    /// Source of the terminal's plug-in settings: null when none could be had.
    /// </summary>
    internal interface ISettingsProvider
    {
        Task<SettingsUpdateInfo> GetSettingsAsync(CancellationToken token);
    }
}
