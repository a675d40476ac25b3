/*
 * Holds a fixed version string, readable only within this assembly.
 */
using System;
using System.Resources;

namespace Brarovo.Front.Api.FiskalyService
{
    internal static class VersionInformation
    {
        internal static string Version => "01.22.10.051";
    }
}
