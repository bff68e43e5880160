/*
 * Builds a small framed icon for a game kind. Create picks the frame colours and tooltip, then one
 * Draw method stacks Path shapes onto a 34-unit canvas, and a Viewbox scales that canvas to fit
 * inside the border. Shapes are added in paint order, so later ones cover earlier ones. Any kind
 * outside the four known ones gets the default frame and the network mark.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Abyss.Launcher;

/// <summary>
/// Erzeugt kleine, gelayerte Spielsymbole aus WPF-Shapes.
/// </summary>
internal static class GameIconFactory
{
    /// <summary>
    /// Kind matching is exact and case-sensitive. Each call builds new elements, so every returned
    /// icon is its own visual tree.
    /// </summary>
    public static Border Create(string kind)
    {
        var (background, secondary, accent, tooltip) = kind switch
        {
            "ragnarok" => ("#173845", "#102A38", "#37DDF5", "Ragnarok · Schild von Midgard"),
            "hytale" => ("#263959", "#17263F", "#5DE6C2", "Hytale · Weltenkristall"),
            "fivem" => ("#332A58", "#1D2548", "#B69AFF", "AbyssV · Neon V"),
            "minecraft" => ("#214C3E", "#17362F", "#54E7A2", "AbyssSMP · Weltenblock"),
            _ => ("#26384B", "#172635", "#8FBED8", "Abyss Network")
        };
        // The path coordinates stay within 0 to 34. Inside the 42 by 46 border, the 1-unit border
        // and 5-unit padding leave 30 by 34. Uniform stretch takes the smaller side, so the
        // drawing renders at 30/34 of its size.
        var canvas = new Canvas { Width = 34, Height = 34 };
        switch (kind)
        {
            case "ragnarok":
                DrawRagnarok(canvas);
                break;
            case "hytale":
                DrawHytale(canvas);
                break;
            case "fivem":
                DrawFiveM(canvas);
                break;
            case "minecraft":
                DrawMinecraft(canvas);
                break;
            default:
                DrawNetwork(canvas);
                break;
        }
        return new Border
        {
            Width = 42,
            Height = 46,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            BorderBrush = Solid(accent),
            Background = Gradient(background, secondary),
            Margin = new Thickness(0, 0, 13, 0),
            Padding = new Thickness(5),
            ToolTip = tooltip,
            Child = new Viewbox { Child = canvas, Stretch = Stretch.Uniform }
        };
    }
    private static void DrawRagnarok(Canvas canvas)
    {
        // The stroked shield goes down first. The two crossing bars follow so they paint over it.
        canvas.Children.Add(Shape("M17,2 L29,7 L27,20 C25,27 20,31 17,32 C14,31 9,27 7,20 L5,7 Z", Gradient("#1D99B4", "#163E63"), "#6DEAFF", 1.2));
        canvas.Children.Add(Shape("M10,9 L14,9 L24,25 L20,25 Z", Solid("#D9F8FF")));
        canvas.Children.Add(Shape("M24,9 L20,9 L10,25 L14,25 Z", Solid("#72D8F2")));
        // A null fill leaves only the stroked line visible.
        canvas.Children.Add(Shape("M8,13 L26,13", null, "#E9FCFF", 1.5));
        canvas.Children.Add(Shape("M17,5 L19,9 L17,12 L15,9 Z", Solid("#86F4FF")));
    }
    private static void DrawHytale(Canvas canvas)
    {
        // The outer gem is drawn first, then a darker inner cut and a bright core on top, each
        // smaller than the one before.
        canvas.Children.Add(Shape("M17,2 L28,10 L25,26 L17,32 L9,26 L6,10 Z", Gradient("#51E7BB", "#2367A5"), "#8BFFE2", 1.2));
        canvas.Children.Add(Shape("M17,7 L22,12 L20,24 L17,28 L14,24 L12,12 Z", Solid("#10283C"), "#C9FFF1", 1));
        canvas.Children.Add(Shape("M17,10 L20,14 L17,21 L14,14 Z", Gradient("#FFECA5", "#56E4D4"), "#F5FFF4", .8));
        canvas.Children.Add(Shape("M4,6 L8,7 L6,10 Z", Solid("#75F3D0")));
        canvas.Children.Add(Shape("M27,5 L31,7 L28,10 Z", Solid("#FFC96D")));
    }
    private static void DrawFiveM(Canvas canvas)
    {
        canvas.Children.Add(Shape("M3,5 L11,5 L17,22 L23,5 L31,5 L21,31 L13,31 Z", Gradient("#BD8CFF", "#596BFF"), "#DCCAFF", 1.1));
        canvas.Children.Add(Shape("M8,8 L12,8 L17,23 L22,8 L26,8 L19,27 L15,27 Z", Solid("#111E3C")));
        canvas.Children.Add(Shape("M6,27 L28,27", null, "#43E8F6", 1.6));
        // Two M commands in one path give two separate vertical strokes in a single element.
        canvas.Children.Add(Shape("M9,24 L9,29 M25,22 L25,29", null, "#F28BFF", 1.1));
    }
    private static void DrawMinecraft(Canvas canvas)
    {
        // The top face and the two side faces each get their own gradient, so the three faces read
        // as a block seen from above.
        canvas.Children.Add(Shape("M17,3 L31,10 L17,17 L3,10 Z", Gradient("#79E26E", "#39B982"), "#A5FFD2", 1));
        canvas.Children.Add(Shape("M3,10 L17,17 L17,32 L3,25 Z", Gradient("#358A68", "#1A4D45"), "#76D9B1", 1));
        canvas.Children.Add(Shape("M31,10 L17,17 L17,32 L31,25 Z", Gradient("#256C61", "#143B43"), "#5BC7A8", 1));
        canvas.Children.Add(Shape("M8,9 L12,11 L9,13 L5,11 Z M19,7 L23,9 L20,11 L16,9 Z M25,11 L29,13 L26,15 L22,13 Z", Solid("#B3F18B")));
        canvas.Children.Add(Shape("M7,16 L12,19 L12,24 L7,21 Z M21,19 L27,16 L27,21 L21,24 Z", Solid("#74D8B0")));
    }
    private static void DrawNetwork(Canvas canvas) => canvas.Children.Add(Shape("M17,3 L31,30 L23,30 L17,17 L11,30 L3,30 Z", Gradient("#24E6F4", "#704CFF"), "#B8F8FF", 1));
    /// <summary>
    /// Stroke is set only when a colour is given, and the default thickness of 0 draws no outline
    /// for fill-only shapes. Round joins and caps soften the corners of thick strokes.
    /// </summary>
    private static Path Shape(string data, Brush? fill, string? stroke = null, double strokeThickness = 0) => new()
    {
        Data = Geometry.Parse(data),
        Fill = fill,
        Stroke = stroke is null ? null : Solid(stroke),
        StrokeThickness = strokeThickness,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round
    };
    private static SolidColorBrush Solid(string color) => new((Color)ColorConverter.ConvertFromString(color)!);
    /// <summary>
    /// Points (0,0) and (1,1) are relative to each shape's bounds, so the gradient runs diagonally
    /// from top-left to bottom-right at any shape size.
    /// </summary>
    private static LinearGradientBrush Gradient(string start, string end) => new(Solid(start).Color, Solid(end).Color, new Point(0, 0), new Point(1, 1));
}
