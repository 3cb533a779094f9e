/*
 * Builds a borderless, centered splash window entirely in code. It holds a rounded themed panel
 * with a vector logo, a title, a tagline and a bottom caption, and it fades in while the logo
 * block slides up, but only when the system allows client-area animation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RIFT.Desktop;

public sealed class SplashWindow : Window
{
    public SplashWindow()
    {
        // WPF accepts AllowsTransparency only when WindowStyle is None, so these two settings must
        // stay together.
        Width = 520; Height = 300; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        // The transparent window background lets the rounded Border below act as the visible
        // outline.
        AllowsTransparency = true; Background = Brushes.Transparent; ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var shell = new Border { CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1) };
        // SetResourceReference looks the brush up by key, so the panel follows a later theme
        // switch instead of keeping the brush it had at construction.
        shell.SetResourceReference(Border.BackgroundProperty, "TitleBar");
        shell.SetResourceReference(Border.BorderBrushProperty, "Line");
        var root = new Grid();
        shell.Child = root;
        Content = shell;

        // The negative top margin lifts the logo and labels 25 units above true center, which
        // leaves room for the caption at the bottom.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -25, 0, 0)
        };
        // Starts 8 units low, and the Loaded handler animates it up to 0, so the resting position
        // is the layout position.
        var logoTransform = new TranslateTransform(0, 8);
        content.RenderTransform = logoTransform;
        var logo = new Path
        {
            Data = Geometry.Parse("M0,0 L28,0 15,39 31,39 14,72 14,98 0,98 Z M51,0 L79,29 79,52 56,74 31,74 57,49 42,32 Z M31,78 L79,112 50,112 20,87 Z"),
            Fill = new LinearGradientBrush(Color.FromRgb(95, 163, 255), Color.FromRgb(121, 74, 235), 45),
            Stretch = Stretch.Uniform,
            Width = 62,
            Height = 82,
            Margin = new Thickness(0, 0, 28, 0)
        };
        content.Children.Add(logo);

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = "RIFT", FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.Bold, FontSize = 52 };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        labels.Children.Add(title);
        var subtitle = new TextBlock { Text = "Your Server. Your Explorer.", FontSize = 13 };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        labels.Children.Add(subtitle);
        content.Children.Add(labels);
        root.Children.Add(content);
        var credit = new TextBlock
        {
            Text = "Developed by Jallevex",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 30)
        };
        credit.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        root.Children.Add(credit);

        // Set before the window is shown, so it never appears at full opacity before the fade
        // begins.
        Opacity = 0;
        Loaded += (_, _) =>
        {
            // With client-area animation turned off, both animations are skipped and the window is
            // made opaque at once, and the logo block is put straight at its layout position.
            if (SystemParameters.ClientAreaAnimation)
            {
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
                logoTransform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(650)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
            else
            {
                Opacity = 1;
                logoTransform.Y = 0;
            }
        };
    }
}
