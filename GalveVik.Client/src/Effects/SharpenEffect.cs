using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GalveVik.Client.Effects;

/// <summary>
/// GPU sharpen pass applied after the image has been upscaled, to counter the softness of the stretch.
/// Runs on the WPF composition thread with tunable strength and radius.
/// </summary>
public sealed class SharpenEffect : ShaderEffect
{
    // pack URI (not file://) so the compiled shader ships inside the assembly.
    private static readonly PixelShader Shader = new()
    {
        UriSource = new Uri("pack://application:,,,/GalveVik.Client;component/Effects/Sharpen.ps", UriKind.Absolute),
    };

    public static readonly DependencyProperty InputProperty =
        RegisterPixelShaderSamplerProperty("Input", typeof(SharpenEffect), 0);

    // shader constant registers: c0 = strength, c2 = radius.
    public static readonly DependencyProperty AmountProperty = DependencyProperty.Register(
        nameof(Amount), typeof(double), typeof(SharpenEffect),
        new UIPropertyMetadata(0.5, PixelShaderConstantCallback(0)));

    public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
        nameof(Radius), typeof(double), typeof(SharpenEffect),
        new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));

    public SharpenEffect()
    {
        PixelShader = Shader;
        // Register c1 receives the texel-size derivatives, which is why Amount and Radius use c0
        // and c2.
        DdxUvDdyUvRegisterIndex = 1;
        // Pushes the defaults into the shader registers, since the constant callbacks fire only on
        // change.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(AmountProperty);
        UpdateShaderValue(RadiusProperty);
    }

    public Brush? Input
    {
        get => (Brush?)GetValue(InputProperty);
        set => SetValue(InputProperty, value);
    }
    public double Amount
    {
        get => (double)GetValue(AmountProperty);
        set => SetValue(AmountProperty, value);
    }
    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    /// <summary>
    /// Fit policy + tunables for a given upscale factor (visible-image px per source px; &lt;1 = downscale).
    /// Null = don't sharpen (downscale/near parity, or no hardware rendering tier 2).
    /// </summary>
    public static SharpenEffect? For(double upscale, SharpenEffect? reuse)
    {
        // Returns null below 1.08 (image at, below or barely above native size) or when the
        // hardware rendering tier, the high word of RenderCapability.Tier, is under 2.
        if (upscale < 1.08 || (RenderCapability.Tier >> 16) < 2) return null;
        // Passing the previous instance back updates it in place instead of allocating a new
        // effect on every resize.
        var fx = reuse ?? new SharpenEffect();
        fx.Radius = Math.Clamp(upscale, 1.0, 2.5);               // wider mask the larger the stretch
        // Strength grows 0.5 per unit of stretch from 0.35 and is capped at 0.8; e.g. upscale 1.5
        // gives 0.35 + 0.25 = 0.60, and 2.0 reaches 0.85, clamped to 0.8.
        fx.Amount = Math.Clamp(0.35 + (upscale - 1.0) * 0.5, 0.35, 0.8);
        return fx;
    }
}
