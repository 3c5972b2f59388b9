/*
 * Exercises LicenseManager against a licence file path that starts out absent, while trial state
 * lives in the static TrialTracker. Each test gets a fresh manager on its own temp path and a
 * reset trial record. It then drives one route: no licence, a local trial and its page quota, an
 * expired trial, licences whose signatures must fail, a licence bound to another machine, or an
 * online activation the server refuses. After each change, status, feature checks and lock reasons
 * are read back through ValidateCurrentLicense, IsFeatureAllowed and GetFeatureLockReason.
 */
using System.Text;
using System.Text.Json;
using RenreLin.License;
using RenreLin.Stubs.LicenseServer;

namespace RenreLin.License.Tests;

// TrialTracker and MachineFingerprint are static: the tests of this class run one after another.
public class LicenseManagerTests : IDisposable
{
    /// <summary>
    /// Shared by every instance and put into VHDOC_DATA_DIR once, unlike _root, which is new for
    /// each test.
    /// </summary>
    private static readonly string DataDir = Path.Combine(Path.GetTempPath(), "rl-license-data");
    /// <summary>
    /// Unique per test instance, so each test's licence file starts absent; the folder itself is
    /// not created here.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "rl-license-" + Guid.NewGuid().ToString("N"));
    private readonly LicenseManager _manager;

    /// <summary>
    /// Static constructor: it runs once before the first test instance, so every LicenseManager in
    /// this class sees the same VHDOC_DATA_DIR value.
    /// </summary>
    static LicenseManagerTests() => Environment.SetEnvironmentVariable("VHDOC_DATA_DIR", DataDir);

    public LicenseManagerTests()
    {
        // Needed because TrialTracker is static: a trial recorded by an earlier test, such as the
        // expired one, would otherwise change this test's status.
        TrialTracker.ResetTrialForTesting();
        _manager = new LicenseManager(Path.Combine(_root, "app.lic"));
    }

    public void Dispose()
    {
        // Errors are swallowed because a test that never wrote a licence leaves no folder, and
        // Directory.Delete throws on a missing one.
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public void Without_licence_file_status_is_unlicensed_and_every_feature_is_refused()
    {
        Assert.Equal(LicenseStatus.Unlicensed, _manager.ValidateCurrentLicense().Status);
        foreach (var feature in LicenseFeature.AllFeatures)
        {
            Assert.False(_manager.IsFeatureAllowed(feature));
            Assert.Equal($"Tính năng '{LicenseFeature.GetDisplayName(feature)}' yêu cầu kích hoạt bản quyền.", _manager.GetFeatureLockReason(feature));
        }
        Assert.False(_manager.IsOcrAllowed());
        // With no licence the page quota check fails too, and its reason is the same text as the
        // Scan lock reason.
        Assert.False(_manager.ValidatePhysicalPageQuota(out var reason));
        Assert.Equal(_manager.GetFeatureLockReason(LicenseFeature.Scan), reason);
    }

    [Fact]
    public async Task Local_trial_allows_its_features_and_counts_the_page_quota_down()
    {
        using var server = new LicenseServerStub();
        // Seven-day trial; if activation fails, the returned message is shown as the assertion
        // text.
        var (success, message) = await _manager.ActivateTrialAsync(7, server.Url);
        Assert.True(success, message);

        var info = _manager.ValidateCurrentLicense();
        Assert.Equal(LicenseStatus.TrialValid, info.Status);
        Assert.All(LicenseFeature.GetDefaultFeaturesForEdition("Trial"), f => Assert.True(_manager.IsFeatureAllowed(f), f));
        // A new trial starts with the full DefaultTrialMaxPages pages left.
        Assert.Equal(TrialTracker.DefaultTrialMaxPages, _manager.GetRemainingPhysicalPages());

        // Worked case: recording max − 1 pages leaves 1, which still passes the quota check. The
        // parameterless call below records one more, leaving 0, and the refusal reason then
        // contains max/max.
        _manager.RecordPhysicalPagesScanned(TrialTracker.DefaultTrialMaxPages - 1);
        Assert.Equal(1, _manager.GetRemainingPhysicalPages());
        Assert.True(_manager.ValidatePhysicalPageQuota(out _));

        _manager.RecordPhysicalPagesScanned();
        Assert.Equal(0, _manager.GetRemainingPhysicalPages());
        Assert.False(_manager.ValidatePhysicalPageQuota(out var reason));
        Assert.Contains($"{TrialTracker.DefaultTrialMaxPages}/{TrialTracker.DefaultTrialMaxPages}", reason);
    }

    [Fact]
    public async Task Expired_trial_refuses_features_and_a_second_trial()
    {
        // Trial activated eight days ago for seven days, so it ended a day ago, and no licence
        // file exists.
        TrialTracker.RecordTrialActivation(DateTime.UtcNow.AddDays(-8), 7);

        Assert.Equal(LicenseStatus.TrialExpired, _manager.ValidateCurrentLicense().Status);
        Assert.False(_manager.IsFeatureAllowed(LicenseFeature.Scan));
        Assert.Contains("7 ngày đã kết thúc", _manager.GetFeatureLockReason(LicenseFeature.Scan));

        // A second trial is refused once one has expired, and the refusal writes no licence file.
        var (success, _) = await _manager.ActivateTrialAsync();
        Assert.False(success);
        Assert.False(_manager.HasLicenseFile);
    }

    /// <summary>
    /// Three licence JSON strings that must each fail the signature check: a plain Signature that
    /// does not verify, a v1 signed token whose signature part does not verify, and a TRIAL-LOCAL
    /// signature with no TrialTracker record behind it. All carry this machine's fingerprint, so
    /// only the signature can cause the rejection.
    /// </summary>
    public static TheoryData<string> TamperedLicences()
    {
        // Base64 JSON payload used as the middle part of a v1.payload.signature token.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ProductKey\":\"VHD-ENT-PERP-0000-0000\",\"Edition\":\"Enterprise\"}"));
        var badSignature = Convert.ToBase64String(new byte[256]);
        var features = LicenseFeature.AllFeatures.ToList();
        string Lic(object o) => JsonSerializer.Serialize(o);
        return new TheoryData<string>
        {
            Lic(new { ProductKey = "VHD-ENT-PERP-0000-0000", Edition = "Enterprise", MachineId = MachineFingerprint.GetFingerprint(), EnabledFeatures = features, Signature = badSignature }),
            Lic(new { ProductKey = "VHD-ENT-PERP-0000-0000", Edition = "Enterprise", MachineId = MachineFingerprint.GetFingerprint(), EnabledFeatures = features, Signature = "x", RawSignedToken = $"v1.{payload}.{badSignature}" }),
            // A hand-made local trial that TrialTracker never recorded.
            Lic(new { ProductKey = "VHD-TRL-01M-0000-0000", Edition = "Trial", MachineId = MachineFingerprint.GetFingerprint(), EnabledFeatures = features, Signature = "TRIAL-LOCAL" }),
        };
    }

    [Theory]
    [MemberData(nameof(TamperedLicences))]
    public async Task Licence_with_a_tampered_signature_is_rejected(string licenceJson)
    {
        // Stores the JSON as the current licence, so that validation reads it from the licence
        // file.
        await _manager.SaveLicenseAsync(licenceJson);

        Assert.Equal(LicenseStatus.InvalidSignature, _manager.ValidateCurrentLicense().Status);
        Assert.False(_manager.IsFeatureAllowed(LicenseFeature.Scan));
        Assert.StartsWith("Chữ ký bản quyền không hợp lệ", _manager.GetFeatureLockReason(LicenseFeature.Scan));

        // Activating the same JSON is refused as well, not only validating it.
        var (success, _) = await _manager.ActivateFromStringAsync(licenceJson);
        Assert.False(success);
    }

    [Fact]
    public async Task Licence_bound_to_another_machine_is_rejected()
    {
        Assert.True((await _manager.ActivateTrialAsync()).Success);
        // Reads the licence the trial wrote, changes only MachineId and saves it back; the result
        // must no longer count as active.
        var info = JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(_manager.LicenseFilePath))!;
        info.MachineId = "0000-1111-2222-3333";
        _manager.SaveLicense(info);

        Assert.False(_manager.ValidateCurrentLicense().IsActive);
        Assert.False(_manager.IsFeatureAllowed(LicenseFeature.Scan));
    }

    [Fact]
    public async Task Online_activation_is_refused_by_the_server_and_leaves_no_licence()
    {
        using var server = new LicenseServerStub();

        // The server refuses this key, so the returned message must be the server's RefusalMessage
        // and no licence file may be left behind.
        var (success, message) = await _manager.ActivateOnlineAsync(server.Url, "VHD-PRO-12M-0000-0000");

        Assert.False(success);
        Assert.Equal(LicenseServerStub.RefusalMessage, message);
        Assert.False(_manager.HasLicenseFile);
        Assert.Equal(LicenseStatus.Unlicensed, _manager.ValidateCurrentLicense().Status);
    }
}
