using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace FenvoLia.App.Platform;

/// <summary>
/// Composites a stacked-alpha frame: the body's colour on the top half of the element, its matte
/// (in the red channel) on the bottom half. The top half comes out with the matte as alpha and
/// the colour clamped to it (premultiplied); the bottom half comes out transparent.
/// </summary>
/// <remarks>
/// ps_2_0 bytecode of:
/// <code>
/// sampler2D input : register(s0);
/// float4 main(float2 uv : TEXCOORD) : COLOR {
///     float a = tex2D(input, uv + float2(0, 0.5)).r;
///     float4 c = float4(min(tex2D(input, uv).rgb, a), a);
///     return 0.5 - uv.y >= 0 ? c : 0;
/// }
/// </code>
/// </remarks>
internal sealed class StackedAlphaEffect : ShaderEffect
{
    private static readonly uint[] Bytecode =
    [
        0xFFFF0200,                                                       // ps_2_0
        0x05000051, 0xA00F0000, 0x00000000, 0x3F000000, 0x00000000, 0x00000000, // def c0, 0, 0.5, 0, 0
        0x0200001F, 0x80000000, 0xB0030000,                               // dcl t0.xy
        0x0200001F, 0x90000000, 0xA00F0800,                               // dcl_2d s0
        0x03000002, 0x80030002, 0xB0E40000, 0xA0E40000,                   // add r2.xy, t0, c0
        0x03000042, 0x800F0001, 0x80E40002, 0xA0E40800,                   // texld r1, r2, s0
        0x03000042, 0x800F0000, 0xB0E40000, 0xA0E40800,                   // texld r0, t0, s0
        0x0300000A, 0x80070000, 0x80E40000, 0x80000001,                   // min r0.xyz, r0, r1.x
        0x02000001, 0x80080000, 0x80000001,                               // mov r0.w, r1.x
        0x03000002, 0x80010002, 0xA0550000, 0xB1550000,                   // add r2.x, c0.y, -t0.y
        0x04000058, 0x800F0000, 0x80000002, 0x80E40000, 0xA0000000,       // cmp r0, r2.x, r0, c0.x
        0x02000001, 0x800F0800, 0x80E40000,                               // mov oC0, r0
        0x0000FFFF,                                                       // end
    ];

    private static readonly PixelShader Shader = Load();

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(StackedAlphaEffect), 0);

    public StackedAlphaEffect()
    {
        PixelShader = Shader;
        UpdateShaderValue(InputProperty);
    }

    public Brush Input
    {
        get => (Brush)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }

    private static PixelShader Load()
    {
        var bytes = new byte[Bytecode.Length * 4];
        Buffer.BlockCopy(Bytecode, 0, bytes, 0, bytes.Length);
        var shader = new PixelShader();
        shader.SetStreamSource(new MemoryStream(bytes));
        shader.Freeze();
        return shader;
    }
}
