/*
 * Pins the exact output of small shared helpers: date truncation, list and enum extensions,
 * culture-fixed number text, time and offset conversions, bounded random numbers, unique file
 * names, exception text and subject keys. Each test calls a helper with fixed input and compares
 * the exact result, so any change in a helper's format or rounding shows up here.
 */
using Jaldevo.GmailReceiver.App;
using Jaldevo.GmailReceiver.Utils;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class HelperTests
{
    [Fact]
    public void TruncateToSecondsKeepsSecondsAndKind()
    {
        var time = new DateTime(2024, 5, 6, 7, 8, 9, 999, DateTimeKind.Utc);

        // Only the 999 ms are dropped. Kind is asserted on its own line because DateTime equality
        // compares ticks and ignores Kind.
        var truncated = time.TruncateToSeconds();

        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), truncated);
        Assert.Equal(DateTimeKind.Utc, truncated.Kind);
    }

    [Fact]
    public void CollectionRules()
    {
        var list = new List<string> { "a", "b", "c" };
        list.OverwriteWith(new[] { "x", "y" });
        Assert.Equal(new[] { "x", "y" }, list);

        // Batch(2) splits three items into [1, 2] and [3]; the last batch holds the remainder.
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3 } }, new[] { 1, 2, 3 }.Batch(2));
        // For an absent value List.BinarySearch returns the complement of its insertion index: 4
        // would go at index 2, between 3 and 5, so the result is ~2, which is -3.
        Assert.Equal(~2, new List<int> { 1, 3, 5 }.BinarySearch(4));
        Assert.Equal(new[] { 1, 2 }, new[] { 1, 2, 3 }.WithoutLast());
        // DistinctWith keeps the first of each equal group in order: "A" matches the earlier "a"
        // without regard to case and is dropped.
        Assert.Equal(new[] { "a", "B" }, new[] { "a", "B", "A" }.DistinctWith((p, q) => string.Equals(p, q, StringComparison.OrdinalIgnoreCase)));
        Assert.Equal(1, GeneralExtensions.FirstOrDefault(new[] { 1, 2 }));
        // An empty sequence gives default(int), 0.
        Assert.Equal(0, GeneralExtensions.FirstOrDefault(Array.Empty<int>()));
        // True when some item of the argument is absent from the receiver: 2 is not in [1].
        Assert.True(new[] { 1 }.HasMissingItem(new[] { 1, 2 }));
        Assert.False(new[] { 1, 2 }.HasMissingItem(new[] { 2 }));
        // 6 holds bits 2 and 4 and 3 holds bits 1 and 2; the result is true though bit 1 is
        // absent, so this HasFlag reports any shared bit. Tuesday (2) and Monday (1) share none.
        Assert.True(GeneralExtensions.HasFlag((AttributeTargets)6, (AttributeTargets)3));
        Assert.False(GeneralExtensions.HasFlag(DayOfWeek.Tuesday, DayOfWeek.Monday));
        // Two different enum types throw ArgumentException.
        Assert.Throws<ArgumentException>(() => GeneralExtensions.HasFlag(DayOfWeek.Monday, AttributeTargets.All));
    }

    [Fact]
    public void NumbersUseOneCultureWhateverTheMachines()
    {
        // Both directions use "." as the decimal separator whatever the current culture.
        Assert.Equal(1.5, "1.5".ToDouble());
        Assert.Equal("1.5", 1.5.DoubleToString());
    }

    [Fact]
    public void TimeConversions()
    {
        var utc = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        Assert.Equal(utc, global::TimeConversions.UnixToUtcTime(global::TimeConversions.UtcTimeToUnix(utc)));
        // Unix time here is in milliseconds: the instant is 1704164645 seconds after the epoch,
        // times 1000.
        Assert.Equal(1704164645000, global::TimeConversions.UtcTimeToUnix(utc));
        // The result is 8 hours minus the value: 8 - 5.5 = 2:30 and 8 - 9.5 = -1:30.
        Assert.Equal(new TimeSpan(2, 30, 0), global::TimeConversions.DoubleToTimeSpan(5.5));
        Assert.Equal(new TimeSpan(-1, -30, 0), global::TimeConversions.DoubleToTimeSpan(9.5));
        // TimeSpanToDouble does not undo DoubleToTimeSpan; it returns plain hours, so 2:30 gives
        // 2.5.
        Assert.Equal(2.5, global::TimeConversions.TimeSpanToDouble(new TimeSpan(2, 30, 0)));
        // Each part of a negative span carries its own sign.
        Assert.Equal("-2:-30", global::TimeConversions.FormatTimeSpan(new TimeSpan(-2, -30, 0)));
    }

    [Fact]
    public void RandomNumbersStayInTheirRange()
    {
        for (var i = 0; i < 200; i++)
            Assert.InRange(RandomHelper.NextInt(1, 6), 1, 6);
        RandomHelper.NextInt();

        // Equal bounds throw ReceiverException.
        Assert.Throws<ReceiverException>(() => RandomHelper.NextInt(5, 5));
        Assert.Equal(16, RandomHelper.NextBytes(16).Length);
    }

    [Fact]
    public void UniqueNameCountsUpIgnoringCase()
    {
        // Names compare without regard to case, so "A" takes "a" and "a(1)" is taken too; the
        // count moves on to "a(2)". A free name comes back unchanged.
        Assert.Equal("a(2)", FileUtils.GetUniqueName(new[] { "A", "a(1)" }, "a"));
        Assert.Equal("b", FileUtils.GetUniqueName(new[] { "A" }, "b"));
    }

    [Fact]
    public void StackTraceNamesTheInnerErrorTheLineAndTheOuterType()
    {
        Exception ex;
        try
        {
            throw new InvalidOperationException("inner");
        }
        catch (Exception inner)
        {
            ex = new ReceiverException("outer", inner);
        }
        // The entries in Data appear in the trace text as "Key: value" lines, as the "Line: 42"
        // check shows.
        ex.Data["Line"] = "42";

        var text = ex.GetStackTrace();

        // The text starts with the inner exception's message and ends with the outer exception's
        // type and message; an exception without an inner one gives only "Type: message".
        Assert.StartsWith("inner" + Environment.NewLine, text);
        Assert.Contains("Line: 42" + Environment.NewLine, text);
        Assert.EndsWith("ReceiverException: outer", text);
        Assert.Equal("System.Exception: plain", new Exception("plain").GetStackTrace());
    }

    [Fact]
    public void KeySubjectIsTheBracketedPartInHalfWidth()
    {
        // The reply prefix and the text after the bracket are dropped, and full-width letters and
        // digits become half-width. Text before the bracket that is not a prefix stays, and an
        // empty subject gives null.
        Assert.Equal("[AB1]", MessageUtils.GetKeySubject("Re: [ＡＢ１] report"));
        Assert.Equal("(x) y [z]", MessageUtils.GetKeySubject("(x) y [z] tail"));
        Assert.Null(MessageUtils.GetKeySubject(""));
    }
}
