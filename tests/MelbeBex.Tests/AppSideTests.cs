using MelbeBex.App;
using MelbeBex.Service;

namespace MelbeBex.Tests;

/// <summary>The app's side: what it reads from the management server through ServerClient.</summary>
public class AppSideTests
{
    [Fact]
    public async Task Detections_matrix_and_partner_notice_come_from_the_server()
    {
        using var s = new Stage();
        s.StartWorker();
        // The detection report needs a registration, so wait until the worker's first sync has
        // stored a RegId.
        Assert.True(Stage.WaitFor(() => AgentConfig.Load().RegId != ""));
        await DetectionReporter.ReportAsync(AgentConfig.Load(), "Win.Test.Melding", "/pad/bestand.exe", "detected", false);
        var client = new ServerClient();
        var d = Assert.Single(await client.Detections());
        // Only name, target and action are passed to ReportAsync; type "malware" and source "file"
        // must be filled in on the way to the server.
        Assert.Equal(("/pad/bestand.exe", "Win.Test.Melding", "malware", "file", "detected"), (d.Target, d.Name, d.Type, d.Source, d.Action));
        Assert.True(DateTime.TryParse(d.Ts, out _));
        // The matrix as the app reads it carries all 16 features.
        Assert.Equal(16, (await client.Matrix())!.Value.GetProperty("features").GetArrayLength());
        Assert.Equal("Voorbeeld IT-partner", (await client.Notices())!.Name);
    }
}
