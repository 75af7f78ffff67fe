// Stand-in for Silk.NET.WebGPU.Extensions.WGPU: an empty assembly so that Uno's X11 runtime restores.
namespace Silk.NET.WebGPU.Extensions.WGPU;

internal static class Placeholder
{
}
