/*
 * Checks parameter handling. ParameterScope evaluates a set of named expressions with units and
 * functions and reports cycles per name. A bad function call in a project ends up in the build's
 * error list. ParameterTable turns pasted text into parameter updates and additions, converting
 * units to millimetres. The length-unit helpers format, convert and reject unknown suffixes.
 */
using AntennaCore.Expressions;
using AntennaCore.Geometry;
using AntennaCore.Model;
using Xunit;

namespace AntennaCore.Tests;

public class ParameterTests
{
    [Fact]
    public void ScopeEvaluatesExpressionsAndReportsCycles()
    {
        var scope = new ParameterScope(new Dictionary<string, string>
        {
            ["L"] = "2*W + 10mil",
            ["W"] = "max(1, 2)^2",
            ["A"] = "B + 1",
            ["B"] = "A",
        });
        var errors = scope.EvaluateAll();

        // W = max(1, 2)^2 = 4 and 10 mil = 0.254 mm, so L = 2·4 + 0.254 = 8.254 mm.
        Assert.Equal(8.254, scope.Values["L"], 9);
        // Powers bind tighter than the unary minus, so -2^2 is -(2^2).
        Assert.Equal(-4, ExpressionEvaluator.Evaluate("-2^2", _ => 0));
        // A and B refer to each other; the cycle is reported per name rather than thrown.
        Assert.Contains("Circular", errors["A"]);
        // Eval throws on an unknown name, unlike EvaluateAll, which collects errors.
        Assert.Throws<ExpressionException>(() => scope.Eval("nosuch + 1"));
    }

    [Fact]
    public void FunctionWithTooFewArgumentsIsAnErrorEntry()
    {
        var project = new AntennaProject();
        project.Parameters.Add(new Parameter { Name = "N", Expression = "mod(16)" });

        // mod called with one argument becomes a build error that names the function.
        Assert.Contains(GeometryBuilder.Build(project).Errors, e => e.Contains("mod"));
    }

    [Fact]
    public void TablePasteConvertsUnitsAndUpdatesByName()
    {
        var project = new AntennaProject();
        project.Parameters.Add(new Parameter { Name = "W", Expression = "1" });
        // The separators are a space, "=" and a tab; "1,5" is read as 1.5, and the line with three
        // words is skipped. W is updated, while L and T are added.
        var (updated, added) = ParameterTable.Apply(project, "W 10 mil\r\nL = 1,5\nbad line here\nT\t2 cm");

        Assert.Equal((1, 2), (updated, added));
        Assert.Equal("0.254", project.Parameters[0].Expression);
        Assert.Equal("1.5", project.Parameters.First(p => p.Name == "L").Expression);
        // 2 cm is stored as 20 mm.
        Assert.Equal("20", project.Parameters.First(p => p.Name == "T").Expression);
        // 0.06 mm is about 2.36 mil, which is shown rounded to one decimal.
        Assert.Equal("2.4 mil", LengthUnit.Mil.Format(0.06));
        Assert.Equal(25.4, LengthUnit.Inch.ToMm(1));
        Assert.False(LengthUnits.TryFactorOfSuffix("furlong", out _));
    }
}
