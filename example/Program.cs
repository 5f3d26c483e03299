// The host's part, as ATAS plays it: creates the indicator, applies each Name=Value argument to
// its setting, and starts it. Then each line on standard input is either a number, which adds a
// bar with that value, or Name=Value, which changes that setting and recalculates; the end of
// input disposes the indicator. After each redraw one line shows the bar and every series' value.

using System;
using System.Globalization;
using System.Linq;
using CalvoRia.Indicators;

var indicator = new CalvoRia_Orderflow_Live();
foreach (var arg in args) Apply(arg);

indicator.ChartRedrawn += () =>
{
    int bar = indicator.SourceDataSeries.Count - 1;
    var values = indicator.DataSeries.Select(s => $"{s.Name}={s[bar].ToString(CultureInfo.InvariantCulture)}");
    Console.WriteLine($"bar {bar}: " + string.Join(" ", values));
};
indicator.Start();

string? line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
        indicator.AddBar(value);
    else if (line.Contains('='))
    {
        Apply(line);
        indicator.Recalculate();
    }
}
indicator.Dispose();

void Apply(string setting)
{
    int eq = setting.IndexOf('=');
    var property = indicator.GetType().GetProperty(setting.Substring(0, eq))
        ?? throw new ArgumentException("Unknown setting: " + setting);
    string text = setting.Substring(eq + 1);
    property.SetValue(indicator, property.PropertyType.IsEnum
        ? Enum.Parse(property.PropertyType, text)
        : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture));
}
