using TelvaRia.Desktop.Services;
using Xunit;

namespace TelvaRia.Tests.Desktop;

public class Code39Tests
{
    // "KGS1-42" is 9 characters with start/stop: 9 x (6 narrow + 3 wide) modules plus 8 one-module
    // gaps. It opens with '*' (n w n n w n w n n) and a gap, then 'K' (w n n n n n n w w).
    [Theory]
    [InlineData(3, 143)]
    [InlineData(2, 116)]
    public void Encode_frames_a_receipt_number_with_start_and_stop(int ratio, int modules)
    {
        var runs = Code39.Encode("KGS1-42", ratio);

        Assert.Equal(modules, runs.Sum(r => r.Modules));
        Assert.Equal(9 * 9 + 8, runs.Count);
        Assert.True(runs[0].IsBar && runs[^1].IsBar);
        int w = ratio;
        Assert.Equal(new[] { 1, w, 1, 1, w, 1, w, 1, 1, 1, w, 1, 1, 1, 1, 1, 1, w, w }, runs.Take(19).Select(r => r.Modules));
        Assert.Equal(runs.Take(9), runs.TakeLast(9));
    }

    [Theory]
    [InlineData("KGS1-42", true)]
    [InlineData("kgs1-42", false)]
    [InlineData("A*B", false)]
    [InlineData("", false)]
    public void CanEncode_takes_only_code39_characters(string value, bool expected)
    {
        Assert.Equal(expected, Code39.CanEncode(value));
        if (!expected) Assert.Throws<ArgumentException>(() => Code39.Encode(value, 3));
    }
}
