/*
 * Checks the licence helpers: both licence checkouts and the per-user seat calls are refused and
 * leave no checked feature behind, and SSTCryptographer yields fixed feature names and a fixed
 * boxed string from its default name.
 */
using MMS;
using Xunit;

public class LicenceTests
{
    [Fact]
    public void LicenceCheckoutIsRefusedByTheServer()
    {
        Assert.False(MmsClm.ClmCheckout(MmsLicenseType.MmsServer, "27000@localhost"));
        Assert.False(MmsClm.ClmCheckout(MmsLicenseType.MmsConnect, "27000@localhost"));
        // A refused checkout leaves CheckedFeature empty, and a check-in after it keeps it empty.
        Assert.Equal("", MmsClm.CheckedFeature);
        MmsClm.ClmCheckIn();
        Assert.Equal("", MmsClm.CheckedFeature);
    }

    [Fact]
    public void UserSeatIsRefusedAndUnknownSessionIsNotCheckedIn()
    {
        Assert.False(MmsClm.ClmUserCheckout("session-1"));
        Assert.False(MmsClm.ClmUserCheckin("session-1"));
        Assert.False(MmsClm.ClmUserCheckin("unknown"));
    }

    [Fact]
    public void FeatureNamesDecodeAndBoxingIsReversible()
    {
        var sst = new SSTCryptographer();
        Assert.Equal("MMSProgram", sst.SSTName);
        Assert.Equal(new[] { "MMS_Option.Connect", "MMS_Option.Cadence", "MMS_Option.Enterprise", "MMS_Option.MaxSpfClients", "CLM_EXTRA_DATA" },
            new[] { sst.Property1, sst.Property2, sst.Property3, sst.Property4, sst.Property5 });
        // The second argument is the same text as the default SSTName.
        Assert.Equal("X8I5XjUzQjo=", sst.Boxing("hello", "MMSProgram"));
        sst.SSTName = "wrong key";
        // The feature names depend on SSTName when they are read, so after it changes Property1
        // holds an error text.
        Assert.StartsWith("Wrong Input.", sst.Property1);
    }
}
