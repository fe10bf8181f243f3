/*
 * Holds nine integer device options read from JSON; every property carries JsonRequired, so
 * System.Text.Json deserialization fails when any one is missing.
 */
using System.Text.Json.Serialization;

namespace Licensing
{
    internal sealed record DeviceSettings(
        [property: JsonRequired] int Renderer,
        [property: JsonRequired] int Gles3,
        [property: JsonRequired] int Cache,
        [property: JsonRequired] int GlobalCache,
        [property: JsonRequired] int DedicatedGpu,
        [property: JsonRequired] int Optimize,
        [property: JsonRequired] int VSync,
        [property: JsonRequired] int AdbDisable,
        [property: JsonRequired] int Root);
}
