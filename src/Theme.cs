namespace HighspeedMonitor;

/// <summary>
/// Apply glass-morphism theme colors to OxyPlot PlotModels.
/// </summary>
public static class Theme
{
    /// <summary>"Dark Glass" theme; currently leaves the model unchanged.</summary>
    public static void ApplyDarkGlass(OxyPlot.PlotModel m)
    {
    }

    /// <summary>Apply "Nord Soft" theme (used inside glass cards).</summary>
    public static void ApplyNordSoft(OxyPlot.PlotModel m)
    {
        // CardGlassColor = #19C9D7F8
        m.Background          = OxyPlot.OxyColor.FromArgb(25, 0xc9, 0xd7, 0xf8);
        // TextPrimary = #0E1526
        m.TextColor           = OxyPlot.OxyColor.FromRgb(0x0e, 0x15, 0x26);
        // Alpha 102/255 is 40% opacity.
        m.PlotAreaBorderColor = OxyPlot.OxyColor.FromArgb(102, 0x9b, 0xb1, 0xd6);

        // Only axes already in the model are styled, so call this after adding axes; later axes
        // keep their defaults.
        foreach (var ax in m.Axes)
        {
            ax.MajorGridlineStyle  = OxyPlot.LineStyle.Solid;
            ax.MinorGridlineStyle  = OxyPlot.LineStyle.Dot;
            // Alpha 51/255 is 20% opacity; minor gridlines use 25, about 10%.
            ax.MajorGridlineColor  = OxyPlot.OxyColor.FromArgb(51, 0x30, 0x41, 0x5f);
            ax.MinorGridlineColor  = OxyPlot.OxyColor.FromArgb(25, 0x30, 0x41, 0x5f);
            // TextMuted with 60%
            ax.TicklineColor       = OxyPlot.OxyColor.FromArgb(153, 0x9b, 0xb1, 0xd6);
            // Copies the model's text color set above, so that assignment must come first.
            ax.TextColor           = m.TextColor;
            ax.TitleColor          = m.TextColor;
        }
    }
}
