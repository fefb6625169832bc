/*
 * Gives each way of running the app its own instance name, registry key, display labels and data
 * and temp folders, so production, preview and test runs stay apart. Production and Preview are
 * shared instances, and test profiles can only be made through Test, which checks the id first.
 * Every derived member checks IsTest before IsPreview.
 */
namespace EllaRa.Core.Storage;

using System;
using System.Linq;

public sealed record AppProfile
{
    public static AppProfile Production { get; } = new(testId: null);
    public static AppProfile Preview { get; } = new(testId: null, preview: true);

    private readonly string? _testId;
    private readonly bool _preview;
    /// <summary>
    /// Being private, this constructor can only be reached from the two static instances and from
    /// Test, so any non-null _testId has passed Test's checks.
    /// </summary>
    private AppProfile(string? testId, bool preview = false) { _testId = testId; _preview = preview; }

    public string? TestId => _testId;
    public bool IsTest => _testId is not null;
    public bool IsPreview => _preview;
    public string InstanceName => IsTest ? "EllaRa.Test." + TestId : IsPreview ? "EllaRa.Preview" : "EllaRa";
    public string RegistryKey => IsTest ? @"Software\EllaRa-Test\" + TestId : IsPreview ? @"Software\EllaRa-Preview" : @"Software\EllaRa";
    public string DisplayName => IsTest ? "DOU 测试 · " + TestId : IsPreview ? "DOU 预发布" : "DOU";
    public string DeviceName(string hostname) =>
        IsTest ? hostname + " [test:" + TestId + "]" : IsPreview ? hostname + " · 预发布" : hostname;
    public string DataRoot(string localAppData) => IsTest
        ? System.IO.Path.Combine(localAppData, "EllaRa Test", TestId!)
        : IsPreview ? System.IO.Path.Combine(localAppData, "EllaRa Preview") : System.IO.Path.Combine(localAppData, "EllaRa");
    /// <summary>
    /// For test id "a1", tempPath "T" and productionFolder "EllaRa", this gives
    /// T\EllaRa-Test\a1\EllaRa, while production gives T\EllaRa.
    /// </summary>
    public string TempRoot(string tempPath, string productionFolder) => IsTest
        ? System.IO.Path.Combine(tempPath, "EllaRa-Test", TestId!, productionFolder)
        : IsPreview ? System.IO.Path.Combine(tempPath, "EllaRa-Preview", productionFolder) : System.IO.Path.Combine(tempPath, productionFolder);
    public string UpdateTempFolder => IsPreview ? "EllaRa-Preview-Update" : "EllaRa-Update";
    public string AttachmentRoot(string tempPath) => System.IO.Path.Combine(TempRoot(tempPath, "EllaRa"), "Attachments");

    public static AppProfile Test(string id)
    {
        // The id goes into folder names and the registry key. It must start with a lowercase
        // letter or digit, use only those and hyphens, and not be "nul" or a four-character name
        // like "com1".
        if (string.IsNullOrEmpty(id) || id.Length > 48 || id[0] is not (>= 'a' and <= 'z' or >= '0' and <= '9')
            || !id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
            || id is "con" or "prn" or "aux" or "nul" || id.Length == 4 && id[..3] is "com" or "lpt" && id[3] is >= '0' and <= '9')
            throw new ArgumentException("测试身份须为1至48位小写字母、数字或连字符，首位不能是连字符，也不能是Windows保留设备名。", nameof(id));
        return new AppProfile(id);
    }
}
