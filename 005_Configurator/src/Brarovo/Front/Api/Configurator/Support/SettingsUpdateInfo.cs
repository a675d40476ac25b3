/*
 * Settings response shape: outer string keys, each mapping to string-to-string dictionaries.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Configurator.Support
{
    internal class SettingsUpdateInfo : Dictionary<string, Dictionary<string, string>>
    {
    }
}
