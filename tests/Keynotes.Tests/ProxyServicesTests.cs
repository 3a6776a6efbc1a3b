/*
 * Tests the services that talk to the keynote proxy. They cover prompt building for each AI
 * operation and drafting through the proxy. They also cover cloud project upload, download and
 * entry deletion, the trial and licence gate, and the update check. Each proxy-backed test starts
 * its own local proxy and points the settings at its URL.
 */
using Keynotes.AI.Models;
using Keynotes.AI.Services;
using Keynotes.Core.Models;
using Keynotes.Core.Services;

namespace Keynotes.Tests;

public class ProxyServicesTests
{
    [Fact]
    public void EachSystemPromptCarriesTheIdentityAndItsTaskAndInstructionsOnlyWhenNotBlank()
    {
        // Maps each operation to the task header its system prompt must carry. Every prompt must
        // also share the same identity line and contain none of the other operations' headers.
        var tasks = new Dictionary<AIOperationType, string>
        {
            [AIOperationType.Rewrite] = "TASK: KEYNOTE TEXT REWRITE", [AIOperationType.Generate] = "TASK: KEYNOTE GENERATION",
            [AIOperationType.FindSpecRef] = "TASK: REFERENCE STANDARDS LOOKUP", [AIOperationType.Chat] = "TASK: KEYNOTE CONSULTATION",
        };
        foreach (var (operation, task) in tasks)
        {
            var prompt = PromptBuilder.GetSystemPrompt(operation);
            Assert.Contains("Senior Architect and Master Specifier", prompt);
            Assert.Contains(task, prompt);
            Assert.All(tasks.Values.Where(t => t != task), other => Assert.DoesNotContain(other, prompt));
        }
        // Instructions that are only whitespace are dropped. Otherwise they follow the request
        // after a blank line, prefixed with "Additional instructions: ".
        Assert.Equal("Generate a keynote for: SLAB EDGE", PromptBuilder.BuildUserPrompt(AIOperationType.Generate, "SLAB EDGE", " "));
        Assert.Equal("Generate a keynote for: SLAB EDGE\n\nAdditional instructions: use metric",
            PromptBuilder.BuildUserPrompt(AIOperationType.Generate, "SLAB EDGE", "use metric"));
    }

    [Fact]
    public async Task DraftingReturnsTheProxysAnswerToTheBuiltPromptsAndNeedsAProxyUrl()
    {
        using var proxy = TestEnv.StartProxy();
        var ai = new ProxyAIService(TestEnv.Settings(s => s.ProxyUrl = proxy.Url));
        Assert.True(ai.IsConfigured);
        // With a proxy URL set the service is configured and returns the proxy's answer. With
        // default settings it is not configured, and drafting throws InvalidOperationException.
        Assert.Equal("SEAL CONCRETE SLAB EDGE.", await ai.DraftKeynoteAsync("seal concrete slab edge", "Project units: Metric"));

        var unset = new ProxyAIService(TestEnv.Settings());
        Assert.False(unset.IsConfigured);
        await Assert.ThrowsAsync<InvalidOperationException>(() => unset.DraftKeynoteAsync("x", null));
    }

    [Fact]
    public async Task CloudProjectKeepsUploadedEntriesAndDeletesOne()
    {
        using var proxy = TestEnv.StartProxy();
        var cloud = new CloudKeynoteService(TestEnv.Settings(s => s.ProxyUrl = proxy.Url));
        var project = await cloud.CreateProjectAsync("Tower");
        Assert.Equal("Tower", project.ProjectName);

        var dir = TestEnv.NewDir();
        // The project is uploaded from a sample file. It is then downloaded into a cache folder
        // that does not exist yet, and the written file must match the sample lines exactly.
        await cloud.UploadFromFileAsync(project.Id, TestEnv.WriteFile(dir, "k.txt", TestEnv.SampleLines));
        var path = Path.Combine(dir, "cache", "cloud.txt");
        var tree = await cloud.DownloadToFileAsync(project.Id, path, CancellationToken.None);
        Assert.Equal(4, tree.AllEntries.Count);
        Assert.Equal(TestEnv.SampleLines, File.ReadAllLines(path));

        await cloud.DeleteEntryAsync(project.Id, "09.01");
        // DownloadEntriesAsync returns the entries together with the project's name; after the
        // deletion only three ids remain.
        var (after, name) = await cloud.DownloadEntriesAsync(project.Id, CancellationToken.None);
        Assert.Equal("Tower", name);
        Assert.Equal(new[] { "03", "03.01", "09" }, after.AllEntries.Select(e => e.Id));
        // Deleting the same entry a second time fails with HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => cloud.DeleteEntryAsync(project.Id, "09.01"));
    }

    [Fact]
    public async Task TrialRunsThirtyDaysAndEveryActivationIsRefused()
    {
        using var proxy = TestEnv.StartProxy();
        var store = TestEnv.Settings(s => s.ProxyUrl = proxy.Url);
        // Fresh settings start a 30-day trial, and the gate reports licensed.
        LicenseGate.EnsureTrialStarted(store);
        Assert.True(LicenseGate.IsLicensed(store));
        Assert.Equal("Trial: 30 day(s) left.", LicenseGate.GetStatusDescription(store.Load()));

        var expired = store.Load();
        expired.TrialStartDate = DateTime.UtcNow.AddDays(-31);
        store.Save(expired);
        // With the start date moved 31 days back, a second EnsureTrialStarted does not restart the
        // trial, so the gate reports unlicensed.
        LicenseGate.EnsureTrialStarted(store);
        Assert.False(LicenseGate.IsLicensed(store));

        // The proxy refuses any key. Activation returns false with the refusal message, and the
        // trial stays expired.
        var (activated, message) = await LicenseGate.ActivateAsync(store, "ANY-KEY-1234");
        Assert.False(activated);
        Assert.Equal("Licence key not recognised.", message);
        Assert.False(LicenseGate.IsLicensed(store));
        Assert.StartsWith("Trial expired", LicenseGate.GetStatusDescription(store.Load()));

        var future = store.Load();
        future.TrialStartDate = DateTime.UtcNow.AddDays(400);
        store.Save(future);
        // A trial start date in the future does not count as licensed either.
        Assert.False(LicenseGate.IsLicensed(store));
    }

    [Fact]
    public async Task NewerVersionIsOfferedUntilDismissedAndTheSameVersionNever()
    {
        using (var newer = TestEnv.StartProxy("99.1.0"))
        {
            var checker = new UpdateChecker(TestEnv.Settings(s => s.ProxyUrl = newer.Url));
            // A version above the assembly's is offered until it is dismissed, and then the check
            // returns null.
            Assert.Equal("99.1.0", (await checker.CheckAsync())!.Version);
            checker.DismissVersion("99.1.0");
            Assert.Null(await checker.CheckAsync());
        }
        // The first three parts of the add-in assembly's version; a proxy reporting exactly that
        // version offers no update.
        var current = typeof(UpdateChecker).Assembly.GetName().Version!.ToString(3);
        using var same = TestEnv.StartProxy(current);
        Assert.Null(await new UpdateChecker(TestEnv.Settings(s => s.ProxyUrl = same.Url)).CheckAsync());
    }
}
