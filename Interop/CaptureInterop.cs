/*
 * Converts between Win32 handles, Direct3D 11 objects and the WinRT capture types. A window or
 * monitor handle becomes a GraphicsCaptureItem, and a Direct3D 11 device is wrapped as a WinRT
 * IDirect3DDevice. A captured IDirect3DSurface is unwrapped back into an ID3D11Texture2D. Each
 * conversion goes through a COM interop interface declared at the bottom, passing the id of the
 * interface it wants back.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace FakeDilation.Interop;

/// <summary>
/// Bridges Win32 handles and Direct3D 11 objects to the WinRT capture types.
/// </summary>
internal static class CaptureInterop
{
    private static readonly Guid GraphicsCaptureItemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid Texture2DId = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    public static GraphicsCaptureItem CreateItem(nint handle, bool isMonitor)
    {
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        // The id is copied into a local because the interop method takes it by ref, and a static
        // readonly field can't be passed by ref here.
        var iid = GraphicsCaptureItemId;
        var item = isMonitor ? interop.CreateForMonitor(handle, ref iid) : interop.CreateForWindow(handle, ref iid);
        try
        {
            // The pointer from CreateForMonitor or CreateForWindow holds a reference this method
            // owns, and finally releases it whether or not FromAbi succeeds; the wrapper keeps its
            // own reference.
            return GraphicsCaptureItem.FromAbi(item);
        }
        finally
        {
            Marshal.Release(item);
        }
    }

    public static IDirect3DDevice CreateWinRtDevice(ID3D11Device device)
    {
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        // A failing HRESULT throws here, before winRtDevice is wrapped or released.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var winRtDevice));
        try
        {
            return MarshalInterface<IDirect3DDevice>.FromAbi(winRtDevice);
        }
        finally
        {
            Marshal.Release(winRtDevice);
        }
    }

    public static ID3D11Texture2D GetTexture(IDirect3DSurface surface)
    {
        var access = surface.As<IDirect3DDxgiInterfaceAccess>();
        var iid = Texture2DId;
        // The texture wraps the reference that GetInterface returns, which is not released here,
        // so disposing the texture is what releases it.
        return new ID3D11Texture2D(access.GetInterface(ref iid));
    }

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, ref Guid iid);

        nint CreateForMonitor(nint monitor, ref Guid iid);
    }

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface(ref Guid iid);
    }
}
