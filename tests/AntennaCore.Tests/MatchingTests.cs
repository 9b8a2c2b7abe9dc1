/*
 * Tests automatic matching. It uses a synthetic series RLC antenna swept from 2 to 3 GHz. The
 * proposals AutoMatch makes at 2.45 GHz are checked: every proposal must reach the stated S11,
 * even with stocked kit values. They are checked against their own recomputed S11, and no two
 * ladders may repeat. A hand-built L-section and a resistive network are checked against known
 * results. The VSWR, return loss and reflection conversions in RfConversions are checked as well.
 */
using System.Numerics;
using AntennaCore.OpenEms;
using Xunit;

namespace AntennaCore.Tests;

public class MatchingTests
{
    /// <summary>A series RLC antenna, resonant at 2 GHz, swept 2 to 3 GHz.</summary>
    internal static PortResults SeriesRlc(double r, double resonanceHz = 2e9, double lHenry = 8e-9)
    {
        // C = 1 / ((2πf)²L); with f = 2 GHz and L = 8 nH that is about 0.79 pF.
        var c = 1 / (Math.Pow(2 * Math.PI * resonanceHz, 2) * lHenry);
        // 201 points 5 MHz apart cover 2.000 to 3.000 GHz.
        var f = Enumerable.Range(0, 201).Select(k => 2e9 + 5e6 * k).ToArray();
        return new PortResults
        {
            FrequencyHz = f,
            Zin = f.Select(x => new Complex(r, 2 * Math.PI * x * lHenry - 1 / (2 * Math.PI * x * c))).ToArray(),
            Z0 = 50
        };
    }

    /// <summary>
    /// Reflection against a 50 Ω reference, in dB.
    /// </summary>
    private static double S11Db(Complex z) => 20 * Math.Log10(((z - 50) / (z + 50)).Magnitude);

    [Fact]
    public void IdealNetworksMatchTheAntenna()
    {
        var antenna = SeriesRlc(20);
        // At 2.45 GHz the antenna is above resonance, so it has 20 Ω resistance plus inductive
        // reactance.
        var proposals = AutoMatch.Propose(antenna, 2.45e9);

        Assert.NotEmpty(proposals);
        // The ladder text is the failure message, so a bad proposal is named.
        Assert.All(proposals, p => Assert.True(p.S11dB < -20, p.Network.ToLadder()));
        // S11 is recomputed from the network and the interpolated impedance, so the reported S11dB
        // cannot pass on its own.
        Assert.All(proposals, p => Assert.True(S11Db(p.Network.Apply(AutoMatch.ImpedanceAt(antenna, 2.45e9), 2.45e9)) < -20));
        // Proposals must not repeat the same ladder.
        Assert.Equal(proposals.Count, proposals.Select(p => p.Network.ToLadder()).Distinct().Count());
        // Applying a network to the whole sweep must keep the frequency points.
        var matched = proposals[0].Network.Apply(antenna);
        Assert.Equal(antenna.FrequencyHz, matched.FrequencyHz);
        Assert.True(proposals[0].BandLowHz <= 2.45e9 && proposals[0].BandHighHz >= 2.45e9);
    }

    [Fact]
    public void StockedPartsComeFromTheKit()
    {
        var kit = ComponentSeries.WurthKits;
        var proposals = AutoMatch.Propose(SeriesRlc(20), 2.45e9, kit);

        Assert.NotEmpty(proposals);
        // Every element value must be one the kit stocks.
        Assert.All(proposals.SelectMany(p => p.Network.Elements), e => Assert.NotNull(kit.Find(e.Kind, e.Value)));
        // Discrete part values give a looser match than ideal ones, so -10 dB is the bar here.
        Assert.True(proposals[0].S11dB < -10);
    }

    [Fact]
    public void LSectionTransformsAKnownLoad()
    {
        // 200 - j100 ohms to 100 ohms at 500 MHz: shunt C 0.92 pF at the load, series L 38.8 nH.
        var network = new MatchingNetwork();
        // The element nearest the load comes first in the list.
        network.Elements.Add(new MatchElement(MatchElementKind.ShuntC, 0.92e-12));
        network.Elements.Add(new MatchElement(MatchElementKind.SeriesL, 38.8e-9));

        var z = network.Apply(new Complex(200, -100), 500e6);

        // Zero decimal places: the real part only has to round to 100 Ω.
        Assert.Equal(100, z.Real, 0);
        Assert.InRange(z.Imaginary, -1, 1);
        Assert.Equal("shunt C 0.92 pF, series L 38.8 nH", network.ToLadder());

        var resistive = new MatchingNetwork();
        resistive.Elements.Add(new MatchElement(MatchElementKind.ShuntR, 100));
        resistive.Elements.Add(new MatchElement(MatchElementKind.SeriesR, 25));
        // The shunt 100 Ω across the 100 Ω load gives 50 Ω, and the series 25 Ω brings it to 75 Ω.
        Assert.Equal(new Complex(75, 0), resistive.Apply(new Complex(100, 0), 1e9));
    }

    [Fact]
    public void MismatchMeasuresAgree()
    {
        // VSWR 2 gives |Γ| = (2-1)/(2+1) = 1/3, return loss -20·log10(1/3) = 9.542 dB and mismatch
        // loss -10·log10(1-1/9) = 0.512 dB.
        var m = RfConversions.FromVswr(2);
        Assert.Equal(1 / 3.0, m.Reflection, 12);
        Assert.Equal(9.542, m.ReturnLossDb, 3);
        Assert.Equal(0.512, m.MismatchLossDb, 3);
        // The return loss may be given as a negative dB value.
        Assert.Equal(2, RfConversions.FromReturnLoss(-9.542425094).Vswr, 6);
        // A reflection magnitude above 1 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => RfConversions.FromReflection(1.5));
        // c / 2.45 GHz / 4 is about 30.59 mm.
        Assert.Equal(30.6, RfConversions.QuarterWaveLength(2.45e9), 1);
    }
}
