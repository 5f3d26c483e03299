// Stand-in for the ATAS host: the dash styles of its drawing side, the type the probe looks for.

namespace ATAS.Indicators.Drawing
{
    public enum LineDashStyle
    {
        Solid,
        Dash,
        Dot,
        DashDot
    }
}
