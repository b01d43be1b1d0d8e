/*
 * Builds the installer's dark-themed WPF controls in code. Colours are kept as hex strings, so one
 * value can feed both a brush and a XAML string. Each button, check box and progress bar template
 * is built from a XAML string parsed by XamlReader, so every call returns a new template. Hover,
 * pressed and disabled looks come from triggers inside those templates, which act on named inner
 * elements.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ElriVan.Setup;

/// <summary>Dark rounded buttons and controls for the installer.</summary>
static class SetupControls
{
    /// <summary>
    /// Each colour is a #RRGGBB string accepted by both ColorConverter and XAML attribute parsing.
    /// </summary>
    public const string Window = "#161616";
    public const string Raised = "#2B2B2B";
    public const string Control = "#343434";
    public const string Hover = "#424242";
    public const string Accent = "#FF2D2D";
    public const string Text = "#FFFFFF";
    public const string Muted = "#9A9A9A";
    public const string Danger = "#E0796B";

    public static Button Primary(string text) => Build(text, Accent, "#FF5C5C", null, bold: true);
    /// <summary>
    /// The eight-digit border value is ARGB, so its first pair is alpha: a translucent shade of the
    /// accent red on a grey fill.
    /// </summary>
    public static Button Neutral(string text) => Build(text, Control, Hover, border: "#7AFF2D2D", bold: false);

    /// <summary>
    /// The round template's hover trigger fills the button with the raised colour.
    /// </summary>
    public static Button Close() => new()
    {
        Content = "✕", Width = 30, Height = 30, FontSize = 13,
        Foreground = Brush(Muted), Background = Brushes.Transparent,
        Cursor = Cursors.Hand, Focusable = false,
        Template = RoundTemplate(15, Raised),
    };

    /// <summary>
    /// With no border, the brush is transparent and the thickness is 0, so primary buttons keep the
    /// same outline size as their content.
    /// </summary>
    static Button Build(string text, string fill, string hover, string? border, bool bold) => new()
    {
        Content = text,
        Height = 44,
        FontSize = 14,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Brush(Text),
        Background = Brush(fill),
        BorderBrush = border is null ? Brushes.Transparent : Brush(border),
        BorderThickness = new Thickness(border is null ? 0 : 1),
        Cursor = Cursors.Hand,
        Padding = new Thickness(22, 0, 22, 0),
        Template = RoundTemplate(10, hover),
    };

    static ControlTemplate RoundTemplate(double radius, string hoverFill)
    {
        // The double-dollar raw string uses double braces for interpolation, so single-brace
        // TemplateBinding markup passes into the XAML unchanged; the radius is formatted with the
        // invariant culture so a value such as 7.5 never becomes "7,5".
        string xaml =
            $$"""
            <ControlTemplate TargetType='Button'
                 xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
                 <Border x:Name='bd' CornerRadius='{{radius.ToString(System.Globalization.CultureInfo.InvariantCulture)}}'
                         Background='{TemplateBinding Background}'
                         BorderBrush='{TemplateBinding BorderBrush}'
                         BorderThickness='{TemplateBinding BorderThickness}'
                         SnapsToDevicePixels='True'>
                   <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                 </Border>
                 <ControlTemplate.Triggers>
                   <Trigger Property='IsMouseOver' Value='True'>
                     <Setter TargetName='bd' Property='Background' Value='{{hoverFill}}'/>
                   </Trigger>
                   <Trigger Property='IsPressed' Value='True'>
                     <Setter TargetName='bd' Property='Opacity' Value='0.78'/>
                   </Trigger>
                   <Trigger Property='IsEnabled' Value='False'>
                     <Setter TargetName='bd' Property='Opacity' Value='0.38'/>
                   </Trigger>
                 </ControlTemplate.Triggers>
               </ControlTemplate>
            """;
        // The hover setter targets the inner border bd, not the button, so the button's own
        // Background property keeps its value and returns when the mouse leaves.
        return (ControlTemplate)XamlReader.Parse(xaml);
    }

    /// <summary>A dark option row with a red check mark.</summary>
    public static CheckBox Check(string text)
    {
        // The tick path stays collapsed until IsChecked is true; the mouse-over trigger comes
        // after the checked trigger, so on a checked, hovered box its lighter border wins.
        string xaml =
            $$"""
            <ControlTemplate TargetType='CheckBox'
                xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
                <StackPanel Orientation='Horizontal'>
                  <Border x:Name='box' Width='18' Height='18' CornerRadius='5'
                          Background='{{Control}}' BorderBrush='#5A5A5A' BorderThickness='1'
                          VerticalAlignment='Center' SnapsToDevicePixels='True'>
                    <Path x:Name='tick' Width='10' Height='10' Stretch='Uniform' Visibility='Collapsed'
                          Data='M1,5 L4,8 L9,1' Stroke='{{Text}}' StrokeThickness='2'
                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'/>
                  </Border>
                  <ContentPresenter Margin='9,0,0,0' VerticalAlignment='Center'/>
                </StackPanel>
                <ControlTemplate.Triggers>
                  <Trigger Property='IsChecked' Value='True'>
                    <Setter TargetName='box' Property='Background' Value='{{Accent}}'/>
                    <Setter TargetName='box' Property='BorderBrush' Value='{{Accent}}'/>
                    <Setter TargetName='tick' Property='Visibility' Value='Visible'/>
                  </Trigger>
                  <Trigger Property='IsMouseOver' Value='True'>
                    <Setter TargetName='box' Property='BorderBrush' Value='#FF8A8A'/>
                  </Trigger>
                </ControlTemplate.Triggers>
              </ControlTemplate>
            """;
        // The template replaces the default check box look entirely, so only the box and the
        // content presenter inside it are drawn.
        return new CheckBox
        {
            Content = text,
            Foreground = Brush(Text),
            FontSize = 12.5,
            Cursor = Cursors.Hand,
            Template = (ControlTemplate)XamlReader.Parse(xaml),
        };
    }

    public static ControlTemplate ProgressBarTemplate(double height)
    {
        // Half the height makes the ends fully round: a height of 6 gives a radius of "3".
        string radius = (height / 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // ProgressBar sizes the elements named PART_Track and PART_Indicator, so the fill width
        // follows Value; the track takes its colour from Background and the fill from Foreground.
        string xaml =
            $$"""
            <ControlTemplate TargetType='ProgressBar'
                xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
                <Border x:Name='PART_Track' CornerRadius='{{radius}}'
                        Background='{TemplateBinding Background}' ClipToBounds='True'>
                  <Grid HorizontalAlignment='Left'>
                    <Border x:Name='PART_Indicator' CornerRadius='{{radius}}'
                            HorizontalAlignment='Left' Background='{TemplateBinding Foreground}'/>
                  </Grid>
                </Border>
              </ControlTemplate>
            """;
        return (ControlTemplate)XamlReader.Parse(xaml);
    }

    /// <summary>
    /// Each call returns a new brush; a string that ColorConverter cannot parse throws.
    /// </summary>
    public static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));
}
