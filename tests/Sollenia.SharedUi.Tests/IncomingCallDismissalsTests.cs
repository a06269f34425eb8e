using Sollenia.SharedUi;
using Xunit;

public class IncomingCallDismissalsTests
{
    private const string Call = "call:0123456789abcdef0123456789abcdef";
    private long now = 1000;

    [Fact]
    public void ADismissedCallStaysDismissedForFiveMinutesForItsAccountOnly()
    {
        var dismissals = new IncomingCallDismissals(() => now);
        dismissals.Remember("7", Call);
        now += IncomingCallDismissals.RetentionMilliseconds - 1;
        Assert.True(dismissals.Contains("7", Call));
        Assert.False(dismissals.Contains("8", Call));
        now++;
        Assert.False(dismissals.Contains("7", Call));
    }

    [Fact]
    public void RepeatingADismissalRestartsItsFiveMinutes()
    {
        var dismissals = new IncomingCallDismissals(() => now);
        dismissals.Remember("7", Call);
        now += 200000;
        dismissals.Remember("7", Call);
        now += 200000;
        Assert.True(dismissals.Contains("7", Call));
    }

    [Fact]
    public void ADeadlinePastTheClockRangeSaturates()
    {
        now = long.MaxValue - 10;
        var dismissals = new IncomingCallDismissals(() => now);
        dismissals.Remember("7", Call);
        now = long.MaxValue - 1;
        Assert.True(dismissals.Contains("7", Call));
    }

    [Theory]
    [InlineData("0", Call)]
    [InlineData("07", Call)]
    [InlineData("12345678901234567890", Call)]
    [InlineData("9223372036854775808", Call)]
    [InlineData("7", "call:0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("7", "message:0123456789abcdef0123456789ab")]
    [InlineData("7", null)]
    public void MalformedKeysAreNeverStored(string account, string id)
    {
        var dismissals = new IncomingCallDismissals(() => now);
        dismissals.Remember(account, id);
        Assert.False(dismissals.Contains(account, id));
    }
}
